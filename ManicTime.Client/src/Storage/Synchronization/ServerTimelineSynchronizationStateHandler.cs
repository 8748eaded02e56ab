/*
 * Prepares the local replica state and the remote master state that a server timeline sync needs,
 * and decides which sync errors are absorbed. The remote master is fetched, or created if absent,
 * for the schema named in settings. The local side is the first cached timeline from another
 * environment that the setting includes. A local timeline whose key no longer matches the master's
 * is deleted, and it is recreated from the master's state just as a missing one is.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Caching;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client.Storage.Synchronization
{
	public class ServerTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
	{
		private readonly ITimelineCache _timelineCache;
		private readonly IDeviceInfoReader _deviceInfoReader;
		private readonly SettingsServer _server;
		private readonly SettingsServerTimeline _settingsServerTimeline;

		public ServerTimelineSynchronizationStateHandler(ITimelineCache timelineCache, 
			IDeviceInfoReader deviceInfoReader, SettingsServer server, SettingsServerTimeline settingsServerTimeline)
		{
			_timelineCache = timelineCache;
			_deviceInfoReader = deviceInfoReader;
			_server = server;
			_settingsServerTimeline = settingsServerTimeline;
		}

		public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, 
			IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken)
		{
			// Single throws unless exactly one known schema has the configured name.
			var changeLogSchema = ChangeLogSchemas.All.Single(s => s.Type.Name == _settingsServerTimeline.SchemaName);
			var remoteState = await remote.GetServerTimelineStateAsync(changeLogSchema.Type.Name, cancellationToken).ConfigureAwait(false)
			                  ?? await remote.CreateTimelineMasterAsync(null, null, changeLogSchema.Type, _server.ServerType == SettingsServerType.TimelineSource, false, cancellationToken).ConfigureAwait(false);
			var deviceEnvironmentId = (await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
			// Timelines whose environment is this device's own are skipped, so they are never
			// picked here.
			var timeline = _timelineCache.Timelines.FirstOrDefault(t => t.EnvironmentId != deviceEnvironmentId && 
			                                                       t.IsIncludedByServerTimeline(TimelineHome.Server, _settingsServerTimeline));
			var localState = timeline != null ? await local.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false) : null;
			if (localState != null && localState.TimelineKey != remoteState.TimelineKey)
			{
				await local.DeleteTimelineAsync(timeline.TimelineKey, "Timeline key changed", cancellationToken).ConfigureAwait(false);
				localState = null;
			}

			if (localState == null)
			{
				// The replica starts from the master's last public change sequence, or from null
				// when the master has none.
				localState = await local.CreateTimelineReplicaAsync(remoteState.TimelineKey, remoteState.TimelineName, remoteState.SchemaType, 
					remoteState.HomeEnvironment, remoteState.LastPublicChangeId?.Sequence, cancellationToken).ConfigureAwait(false);
			}

			return new TimelineSynchronizationStates(localState, remoteState);
		}

		public async Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, 
			IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken)
		{
			// A missing timeline is absorbed without touching local data. A sync failure also
			// deletes the local timeline, with the exception message as the reason. Any other
			// exception returns false.
			if (exception is TimelineNotFoundException)
				return true;

			if (exception is TimelineSynchronizationException)
			{
				if (states.Local != null)
					await local.DeleteTimelineAsync(states.Local.TimelineKey, exception.Message, cancellationToken).ConfigureAwait(false);

				return true;
			}

			return false;
		}
	}
}
