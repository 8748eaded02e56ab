/*
 * Declares the server side of timeline synchronization. On top of the shared reads, it reads
 * server state by schema name, creates a master timeline, accepts public changes and unlocks a
 * public change log. AddPublicChangesAsync takes an optional lock key plus an expected environment
 * id and last change id, while the unlock call needs a key.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
	public interface IRemoteTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
	{
		Task<TimelineSynchronizationState> GetServerTimelineStateAsync(
			string schemaName,
			CancellationToken cancellationToken);

		Task<TimelineSynchronizationState> CreateTimelineMasterAsync(
			string timelineKey,
			string name,
			ChangeLogSchemaType schemaType,
			bool isReadOnly,
			bool overwriteIfExists,
			CancellationToken cancellationToken);

		Task<TimelineSynchronizationState> AddPublicChangesAsync(
			string timelineKey,
			ChangeLogSchemaType schemaType,
			string expectedEnvironmentId,
			RandomSequence expectedLastChangeId,
			Change[] changes,
			string? publicChangeLogLockKey,
			CancellationToken cancellationToken);

		Task UnlockPublicIfLockedAsync(
			string timelineKey,
			string lockKey,
			CancellationToken cancellationToken);
	}
}
