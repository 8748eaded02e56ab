/*
 * Drives periodic server tag combination list synchronization with one one-shot timer, all guarded
 * by one lock. StartAsync creates the timer and arms it for five seconds. Each tick calls
 * SynchronizeNowAsync, which starts a run through the service and rearms the timer for ten
 * minutes. Schedule can only bring the next tick earlier, by comparing the time left against the
 * requested delay. StopAsync disposes the timer and cancels any running synchronization, after
 * which ticks and onlyIfStarted calls do nothing. The startup service adapter ties start and stop
 * to the application's startup sequence.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationScheduler
	{
		private readonly ServerTagCombinationListSynchronizationService _serverTagCombinationListSynchronizationService;
		private readonly object _syncRoot = new object();
		/// <summary>
		/// Restarted whenever the timer is armed, so Interval minus Elapsed gives the time left
		/// before the next tick.
		/// </summary>
		private readonly Stopwatch _updateTimerStopwatch = new Stopwatch();
		private Timer? _updateTimer;

		public ServerTagCombinationListSynchronizationScheduler(
			ServerTagCombinationListSynchronizationService serverTagCombinationListSynchronizationService)
		{
			_serverTagCombinationListSynchronizationService = serverTagCombinationListSynchronizationService;
		}

		public Task StartAsync(
			CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				if (_updateTimer != null)
				{
					throw new InvalidOperationException("Already started");
				}

				// AutoReset is off so each tick fires once; SynchronizeNowAsync rearms it, giving
				// ten minutes from each run's start rather than its end.
				_updateTimer = new Timer
				{
					AutoReset = false,
				};

				_updateTimer.Elapsed += (_, __) => SynchronizeNowAsync(onlyIfStarted: true).Forget();
			}

			StartTimer(TimeSpan.FromSeconds(5));

			return Task.FromResult(true);
		}

		public Task StopAsync(
			CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				_updateTimer?.Dispose();
				_updateTimer = null;
				_serverTagCombinationListSynchronizationService.CancelSynchronization();
			}

			return Task.FromResult(true);
		}

		public void Schedule(TimeSpan time)
		{
			lock (_syncRoot)
			{
				if (_updateTimer != null
					&& TimeSpan.FromMilliseconds(_updateTimer.Interval) - _updateTimerStopwatch.Elapsed > time)
				{
					StartTimer(time);
				}
			}
		}

		public Task SynchronizeNowAsync(bool onlyIfStarted)
		{
			lock (_syncRoot)
			{
				if (_updateTimer == null && onlyIfStarted)
				{
					return Task.FromResult(true);
				}

				var task = _serverTagCombinationListSynchronizationService.SynchronizeAsync();

				if (_updateTimer != null)
				{
					StartTimer(TimeSpan.FromMinutes(10));
				}

				return task;
			}
		}

		private void StartTimer(
			TimeSpan time)
		{
			if (time <= TimeSpan.Zero)
			{
				throw new ArgumentException($"Invalid time: {time}", nameof(time));
			}

			lock (_syncRoot)
			{
				_updateTimer!.Stop();
				_updateTimer.Interval = time.TotalMilliseconds;
				_updateTimer.Start();
				_updateTimerStopwatch.Restart();
			}
		}
	}

	public class ServerTagCombinationListSynchronizationSchedulerStartupService : IStartupService
	{
		private readonly ServerTagCombinationListSynchronizationScheduler
			_serverTagCombinationListSynchronizationScheduler;

		public ServerTagCombinationListSynchronizationSchedulerStartupService(
			ServerTagCombinationListSynchronizationScheduler serverTagCombinationListSynchronizationScheduler)
		{
			_serverTagCombinationListSynchronizationScheduler = serverTagCombinationListSynchronizationScheduler;
		}

		public async Task<StartupServiceStartResult> StartAsync(
			CancellationToken cancellationToken)
		{
			await _serverTagCombinationListSynchronizationScheduler.StartAsync(cancellationToken);
			return StartupServiceStartResult.None;
		}

		public async Task StopAsync(
			CancellationToken cancellationToken)
		{
			await _serverTagCombinationListSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);
		}
	}
}
