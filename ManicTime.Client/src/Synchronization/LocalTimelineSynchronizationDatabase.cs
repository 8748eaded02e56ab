/*
 * Serves this device's timelines to the synchronizer through the timeline service. It reports a
 * timeline's state, hands out public changes after a given change, creates empty replicas, deletes
 * timelines, prepares and returns private changes, and appends public changes. Each write that
 * reads the timeline first takes that key's lock from TimelineLockService, then reads, changes and
 * saves, so two writers to one timeline never interleave. Plain reads and replica creation run
 * without the lock. Every state returned comes from CreateState, built from the timeline as saved.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client.Synchronization
{
	/// <summary>
	/// The timelines of this device as one side of a sync; every read-and-write holds the timeline's lock.
	/// </summary>
	public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase
	{
		private readonly ITimelineService _timelineService;
		private readonly TimelineLockService _timelineLockService;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

		public LocalTimelineSynchronizationDatabase(ITimelineService timelineService, TimelineLockService timelineLockService, IDeviceInfoReader deviceInfoReader, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
		{
			_timelineService = timelineService;
			_timelineLockService = timelineLockService;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		}

		public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			// A missing timeline gives null here, whereas the other methods throw
			// LocalTimelineNotFoundException.
			return timeline == null ? null : CreateState(timeline);
		}

		public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			var changes = timeline.PublicChangeLog.Changes;
			// With changes a, b, c, d and afterChangeId b, FindIndex gives 1 and two are skipped,
			// leaving c and d. A null id starts at a, and so does an id not in the log, because
			// FindIndex then returns -1.
			var after = afterChangeId == null ? 0 : Array.FindIndex(changes, c => c.ChangeId == afterChangeId) + 1;
			// The state comes from the same read as the changes, so the two match.
			return new TimelineSynchroniationChanges(CreateState(timeline), changes.Skip(after).Take(maxChangeCount).ToArray());
		}

		public async Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, SystemEnvironment homeEnvironment, int? lastMasterChangeSequence, CancellationToken cancellationToken)
		{
			// The home environment is stored before the timeline that refers to it.
			await _timelineEnvironmentDatabase.SaveEnvironmentAsync(homeEnvironment, cancellationToken).ConfigureAwait(false);
			var properties = new TimelineProperties();
			// The last master sequence becomes a timeline property only when one is given.
			if (lastMasterChangeSequence != null)
			{
				var property = LastMasterChangeSequenceHelper.CreateProperty(lastMasterChangeSequence.Value);
				properties.Add(property.Name, property);
			}
			// A replica starts with empty public and private change logs.
			var timeline = new Timeline(timelineKey, name, new ChangeLogSchema(schemaType), homeEnvironment, ChangeLog.Empty, ChangeLog.Empty, properties);
			return CreateState(await _timelineService.SaveTimelineAsync(timeline, cancellationToken).ConfigureAwait(false));
		}

		public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
		{
			ApplicationLog.WriteInfo("Deleting timeline {0}: {1}", timelineKey, reason);
			// Taking the lock waits for any locked step already running on this timeline before it
			// is deleted.
			using (await _timelineLockService.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
				await _timelineService.DeleteTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
		}

		public async Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			using (await _timelineLockService.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
				// With no private changes, nothing is prepared or saved and an empty array is
				// returned.
				if (timeline.PrivateChangeLog == null || timeline.PrivateChangeLog.Changes.Length == 0)
					return new Change[0];
				// The prepared timeline is saved before anything is returned, so what the caller
				// sends matches what is stored. At most maxChangeCount changes are returned,
				// counted from the start of the log.
				timeline = await _timelineService.SaveTimelineAsync(timeline.PreparePrivateChanges(expectedLastChangeId), cancellationToken).ConfigureAwait(false);
				return timeline.PrivateChangeLog.Changes.Take(maxChangeCount).ToArray();
			}
		}

		public async Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes, int? lastMasterChangeSequence, CancellationToken cancellationToken)
		{
			using (await _timelineLockService.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
				// The changes are appended only if the log still ends where the caller last saw
				// it. Otherwise this throws and nothing is saved.
				if (timeline.PublicChangeLog.LastChangeId != expectedLastChangeId)
					throw new TimelineSynchronizationException(string.Format("Timeline {0} has last change {1}, expected {2}.", timelineKey, timeline.PublicChangeLog.LastChangeId, expectedLastChangeId));
				// The new changes and the master sequence are stored in a single save.
				timeline = timeline.AddPublicChanges(changes).UpdateLastMasterChangeSequence(lastMasterChangeSequence);
				return CreateState(await _timelineService.SaveTimelineAsync(timeline, cancellationToken).ConfigureAwait(false));
			}
		}

		private async Task<Timeline> GetExistingTimelineAsync(string timelineKey, CancellationToken cancellationToken)
		{
			// A null from the service becomes LocalTimelineNotFoundException.
			return await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
				?? throw new LocalTimelineNotFoundException(timelineKey);
		}

		private static TimelineSynchronizationState CreateState(Timeline timeline)
		{
			// The local side always reports its public log as unlocked and writable, with no
			// garbage-collected change.
			return new TimelineSynchronizationState(
				timelineKey: timeline.TimelineKey,
				name: timeline.Name,
				homeEnvironment: timeline.HomeEnvironment,
				schemaType: timeline.Schema.Type,
				lastChangeId: timeline.PublicChangeLog.LastChangeId,
				publicChangeLogIsLocked: false,
				lastGarbageCollectedChangeId: null,
				isReadOnly: false);
		}
	}
}
