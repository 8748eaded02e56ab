/*
 * Runs CheckTimelines once a minute from a repeating timer and again on every global settings
 * update, for as long as the service is started. StartAsync wires up both triggers. StopAsync
 * removes them, cancels _cancellationTokenSource and then waits until _checkCount falls to zero.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace ManicTime.Client.Synchronization
{
	public partial class TimelineMasterAndReplicaChangeService : IStartupService
	{
		private readonly GlobalAppSettings _appSettings;

		private readonly TimelineMasterAndReplicaChanger _changer;

		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		private readonly System.Timers.Timer _checkTimer;

		private IDisposable _settingsSubscription;

		private int _checkCount;

		public TimelineMasterAndReplicaChangeService(GlobalAppSettings appSettings, TimelineMasterAndReplicaChanger changer)
		{
			this._appSettings = appSettings;
			this._changer = changer;
			// The interval is 60,000 ms. AutoReset defaults to true, so the timer fires repeatedly
			// until it is stopped.
			this._checkTimer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
			this._checkTimer.Elapsed += new ElapsedEventHandler((object sender, ElapsedEventArgs args) => this.CheckTimelines());
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			this._settingsSubscription = Observable.ObserveOn<GlobalAppSettingsSnapshot>(this._appSettings.ObserveUpdates(), Schedulers.TaskPool).Subscribe<GlobalAppSettingsSnapshot>((GlobalAppSettingsSnapshot _) => this.CheckTimelines());
			this._checkTimer.Start();
			return Task.FromResult<StartupServiceStartResult>(StartupServiceStartResult.Success);
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			// Both triggers are shut off before cancelling, so they stop firing while in-flight
			// checks are told to stop. The loop below then polls every 100 ms.
			this._checkTimer.Stop();
			this._settingsSubscription?.Dispose();
			this._cancellationTokenSource.Cancel();
			while (this._checkCount > 0)
			{
				await Task.Delay(100, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
