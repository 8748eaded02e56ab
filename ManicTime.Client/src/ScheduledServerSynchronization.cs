/*
 * Tracks one server's pending sync as a countdown: the stopwatch starts when the entry is created,
 * and the time left is the requested delay minus the elapsed time.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Client
{
	public class ScheduledServerSynchronization
	{
		readonly Stopwatch _syncTimer;
		public readonly TimeSpan _nextSyncTime;

		public ScheduledServerSynchronization(string serverId, TimeSpan nextSyncTime)
		{
			ServerId = serverId;
			_syncTimer = Stopwatch.StartNew();
			_nextSyncTime = nextSyncTime;
		}

		public string ServerId { get; }

		/// <summary>
		/// Reaches zero or goes negative once the delay has passed.
		/// </summary>
		public TimeSpan TimeUntilNextSync => _nextSyncTime - _syncTimer.Elapsed;
	}
}
