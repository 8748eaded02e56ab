/*
 * Keeps one due time per server id and starts a background sync for a server when its countdown
 * runs out. A one-second timer checks the entries, and a settings subscription adds entries for
 * valid servers; both work under one lock, as do the public calls. A due entry is removed, its
 * sync starts without being awaited, and the server is rescheduled at its interval. Servers no
 * longer in settings are dropped. StartAsync must run before scheduling has any effect, and
 * StopAsync clears every entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared.Helpers;
using Timer = System.Timers.Timer;

namespace ManicTime.Client
{
	public class ServerSynchronizationScheduler
	{
		private readonly object _syncRoot = new object();
		private readonly ConcurrentDictionary<string, ScheduledServerSynchronization> _scheduledServers = new ConcurrentDictionary<string, ScheduledServerSynchronization>();
		private readonly GlobalAppSettings _appSettings;
		private readonly ServerSynchronizationService _serverSynchronizationService;
		private Timer _updateTimer;
		private IDisposable _appSettingsSubscription;

		public ServerSynchronizationScheduler(GlobalAppSettings appSettings, ServerSynchronizationService serverSynchronizationService)
		{
			_appSettings = appSettings;
			_serverSynchronizationService = serverSynchronizationService;
		}

		public Task StartAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				if (_updateTimer != null)
					throw new InvalidOperationException("Already started");
				_updateTimer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
				_updateTimer.Elapsed += (_, __) => OnUpdateTimerElapsed();
				_updateTimer.Start();
				_appSettingsSubscription = _appSettings.ObserveUpdates().ObserveOn(Schedulers.TaskPool).Subscribe(OnAppSettingsChanged);
				_appSettings.GetSnapshot().GetAllValidServers().Each(Schedule);
			}

			return Task.FromResult(true);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				_appSettingsSubscription.Dispose();
				_appSettingsSubscription = null;
				_updateTimer?.Dispose();
				_updateTimer = null;
				_scheduledServers.Clear();
			}

			return Task.FromResult(true);
		}

		public void Schedule(string serverId, TimeSpan time)
		{
			lock (_syncRoot)
			{
				// Calls made before StartAsync or after StopAsync are ignored.
				if (_updateTimer == null)
					return;

				DoSchedule(serverId, time, time);
			}
		}

		void OnUpdateTimerElapsed()
		{
			lock (_syncRoot)
			{
				// A tick that arrives after StopAsync has run finds the timer gone and does
				// nothing.
				if (_updateTimer == null)
					return;

				Dictionary<string, SettingsServer> servers = null;

				foreach (var s in _scheduledServers.Values)
				{
					if (s.TimeUntilNextSync <= TimeSpan.Zero)
					{
						if (servers == null)
							servers = _appSettings.GetSnapshot().GetAllValidServers().ToDictionary(settingsServer => settingsServer.Id ?? string.Empty);

						var server = servers.GetValueOrDefault(s.ServerId);
						_scheduledServers.TryRemove(s.ServerId, out _);

						if (server != null)
						{
							_serverSynchronizationService.SynchronizeAsync(server).Forget();
							// The lock is reentrant, so this nested Schedule proceeds; the entry
							// was just removed, so it is recreated at the full interval.
							Schedule(server.Id, GetSyncInterval(server));
						}
				    }
				}
			}
		}

		void OnAppSettingsChanged(GlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			lock (_syncRoot)
			{
				if (_appSettingsSubscription == null)
					return;

				_appSettings.GetSnapshot().GetAllValidServers().Each(Schedule);
			}
		}

		void Schedule(SettingsServer server)
		{
			DoSchedule(server.Id, TimeSpan.FromSeconds(5), GetSyncInterval(server));
		}

		TimeSpan GetSyncInterval(SettingsServer settingsServer)
		{
		    // A server without its own interval setting syncs every 180 seconds.
		    return TimeSpan.FromSeconds(settingsServer.SyncInterval ?? 180);
		}

		void DoSchedule(string serverId, TimeSpan timeIfNotScheduled, TimeSpan timeIfAlreadyScheduled)
		{
			serverId = serverId ?? string.Empty;
			var scheduled = _scheduledServers.GetValueOrDefault(serverId);
			var nextSyncTime = scheduled == null ? timeIfNotScheduled : timeIfAlreadyScheduled;

			// An existing entry is replaced only when the new interval brings the sync closer:
			// with 150 s left and a 60 s interval it becomes 60 s, but with 30 s left it stays.
			if (scheduled == null || scheduled.TimeUntilNextSync > timeIfAlreadyScheduled)
				_scheduledServers[serverId] = new ScheduledServerSynchronization(serverId, nextSyncTime);
		}
	}
}
