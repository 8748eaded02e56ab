/*
 * Prepares synchronization for the timeline that belongs to this device. InitializeStatesAsync
 * reads the device's environment id and picks a cached timeline with that id that the server
 * timeline settings include for the device home. It then pairs that timeline's local state with
 * its remote state, creating a remote master when none exists. HandleSynchronizationExceptionAsync
 * answers true only for a missing remote timeline.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.Synchronization;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Storage.Synchronization
{
	public class DeviceTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
	{
		private readonly ITimelineCache _timelineCache;
		private readonly IDeviceInfoReader _deviceInfoReader;
		private readonly SettingsServer _server;
		private readonly SettingsServerTimeline _settingsServerTimeline;

		public DeviceTimelineSynchronizationStateHandler(ITimelineCache timelineCache, IDeviceInfoReader deviceInfoReader, SettingsServer server, SettingsServerTimeline settingsServerTimeline)
		{
			_timelineCache = timelineCache;
			_deviceInfoReader = deviceInfoReader;
			_server = server;
			_settingsServerTimeline = settingsServerTimeline;
		}
		public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken)
		{
			var deviceEnvironmentId = (await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
			// Only the first matching cached timeline is used. With no match, the method returns
			// null below.
			var timeline = _timelineCache.Timelines.FirstOrDefault(t =>
					t.EnvironmentId == deviceEnvironmentId &&
					t.IsIncludedByServerTimeline(TimelineHome.Device, _settingsServerTimeline));

			// A null here, from no timeline or no local state, ends the method with a null result
			// and no remote calls.
			var localState = timeline == null ? null : await local.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
			if (localState == null)
				return null;

			// When the remote has no state, a master is created from the local key, name and
			// schema type. The cloud flag is true only when the server type is Cloud.
			var remoteState = await remote.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false) ??
				await remote.CreateTimelineMasterAsync(localState.TimelineKey, localState.TimelineName, localState.SchemaType, _server.ServerType == SettingsServerType.Cloud, false, cancellationToken).ConfigureAwait(false);

			return new TimelineSynchronizationStates(localState, remoteState);
		}

		public Task<bool> HandleSynchronizationExceptionAsync(
			System.Exception exception,
			ILocalTimelineSynchronizationDatabase local,
			IRemoteTimelineSynchronizationDatabase remote,
			TimelineSynchronizationStates states,
			CancellationToken cancellationToken)
		{
			// The result is true only when the exception is a RemoteTimelineNotFoundException.
			return Task.FromResult(exception is RemoteTimelineNotFoundException);
		}
	}
}
