/*
 * Ties the sync scheduler to application startup and shutdown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Synchronization
{
	public class ServerSynchronizationStartupService : IStartupService
	{
		private readonly ServerSynchronizationScheduler _serverSynchronizationScheduler;
		private readonly ServerSynchronizationService _serverSynchronizationService;
		private readonly GlobalAppSettings _appSettings;

		public ServerSynchronizationStartupService(ServerSynchronizationScheduler serverSynchronizationScheduler, 
			ServerSynchronizationService serverSynchronizationService, GlobalAppSettings appSettings)
		{
			_appSettings = appSettings;
			_serverSynchronizationScheduler = serverSynchronizationScheduler;
			_serverSynchronizationService = serverSynchronizationService;
			_appSettings = appSettings;
		}

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			await _serverSynchronizationScheduler.StartAsync(cancellationToken).ConfigureAwait(false);
			return StartupServiceStartResult.Ok;
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			// Stopping the scheduler first means no timed sync starts while shutdown proceeds.
			await _serverSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);
			// Unless the quickExit setting is true, one final sync of the configured server runs,
			// and shutdown then waits for synchronization to complete.
			if (!_appSettings.GetSnapshot().Get<bool>("quickExit"))
			{
				await _serverSynchronizationService.SynchronizeAsync(_appSettings.GetSnapshot().GetServer()).ConfigureAwait(false);
				await _serverSynchronizationService.WaitForSynchronizationToCompleteAsync(cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
