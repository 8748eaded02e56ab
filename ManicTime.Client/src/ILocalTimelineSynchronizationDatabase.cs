/*
 * Declares the local side of timeline synchronization. On top of the shared reads, it adds calls
 * that create a replica, delete a timeline with a reason, prepare and hand out private changes,
 * and store public changes. The change calls pair a Change array with an expected last
 * RandomSequence id.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
	public interface ILocalTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
	{
		Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
			string timelineKey,
			string name,
			ChangeLogSchemaType schemaType,
			SystemEnvironment homeEnvironment,
			int? lastMasterChangeSequence,
			CancellationToken cancellationToken);

		Task DeleteTimelineAsync(
			string timelineKey,
			string reason,
			CancellationToken cancellationToken);

		Task<Change[]> PrepareAndGetPrivateChangesAsync(
			string timelineKey,
			RandomSequence expectedLastChangeId,
			int maxChangeCount,
			CancellationToken cancellationToken);

		Task<TimelineSynchronizationState> AddPublicChangesAsync(
			string timelineKey,
			RandomSequence expectedLastChangeId,
			Change[] changes,
			int? lastMasterChangeSequence,
			CancellationToken cancellationToken);
	}
}
