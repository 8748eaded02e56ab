/*
 * Switches this device's own timelines between master and replica form, according to which server
 * timelines in the current settings include them. Each run is serialized by _asyncLock and reads
 * the device environment id and all server timelines once. Then, for each cached timeline that
 * needs a change, it locks that timeline through TimelineLockService, reloads it and saves the
 * converted copy.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Synchronization
{
	public class TimelineMasterAndReplicaChanger
	{
		private readonly GlobalAppSettings _appSettings;

		private readonly ITimelineCache _timelineCache;

		private readonly ITimelineService _timelineService;

		private readonly TimelineLockService _timelineLockService;

		private readonly IDeviceInfoReader _deviceInfoReader;

		private readonly AsyncLock _asyncLock = new AsyncLock();

		public TimelineMasterAndReplicaChanger(GlobalAppSettings appSettings, ITimelineCache timelineCache, ITimelineService timelineService, TimelineLockService timelineLockService, IDeviceInfoReader deviceInfoReader)
		{
			this._appSettings = appSettings;
			this._timelineCache = timelineCache;
			this._timelineService = timelineService;
			this._timelineLockService = timelineLockService;
			this._deviceInfoReader = deviceInfoReader;
		}

		/// <summary>
		/// Turns this device's timelines into replicas (their changes become private, to be published) or back into
		/// masters, as the server timelines in the settings now say.
		/// </summary>
		public async Task ChangeTimelinesAsync(CancellationToken cancellationToken)
		{
			using (await this._asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
			{
				var deviceEnvironmentId = (await this._deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
				// The timelines of all valid servers are flattened into one array, so a timeline
				// included by any server counts.
				var serverTimelines = this._appSettings.GetSnapshot().GetAllValidServers().SelectMany(s => s.Timelines).ToArray();
				foreach (var timeline in this._timelineCache.Timelines)
				{
					var toReplica = ShouldChangeToReplica(timeline, deviceEnvironmentId, serverTimelines);
					if (!toReplica && !ShouldChangeToMaster(timeline, deviceEnvironmentId, serverTimelines))
						continue;
					using (await this._timelineLockService.LockAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false))
					{
						var current = await this._timelineService.GetTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
						// The cached copy may be stale, so the stored timeline is checked again. A
						// switch to replica still needs a null PrivateChangeLog, and a switch to
						// master a non-null one. For example, if the stored copy already has a log
						// when a replica switch was chosen, nothing is saved.
						if (current != null && (current.PrivateChangeLog == null) == toReplica)
							await this._timelineService.SaveTimelineAsync(toReplica ? current.ToReplica() : current.ToMaster(), cancellationToken).ConfigureAwait(false);
					}
				}
			}
		}

		private bool ShouldChangeToMaster(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
		{
			// Only timelines from this device's environment that have a private change log
			// qualify, and only when no server timeline includes them as Device-home.
			return (!(timeline.EnvironmentId != deviceEnvironmentId) && timeline.PrivateChangeLog != null ? !Enumerable.Any<SettingsServerTimeline>(serverTimelines, (SettingsServerTimeline st) => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st)) : false);
		}

		private bool ShouldChangeToReplica(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
		{
			// Mirrors ShouldChangeToMaster. For example, a timeline in environment E1 on a device
			// in E1, with no private change log and one server timeline that includes it, yields
			// true.
			return (!(timeline.EnvironmentId != deviceEnvironmentId) && timeline.PrivateChangeLog == null ? Enumerable.Any<SettingsServerTimeline>(serverTimelines, (SettingsServerTimeline st) => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st)) : false);
		}

	}
}
