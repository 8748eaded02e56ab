/*
 * Declares the reads both sides share: a timeline's synchronization state by key, and public
 * changes after a given change id, bounded by maxChangeCount.
 */
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;

namespace ManicTime.Client
{
	public interface ITimelineSynchronizationDatabase
	{
		Task<TimelineSynchronizationState> GetTimelineStateAsync(
			string timelineKey,
			CancellationToken cancellationToken);

		Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(
			string timelineKey,
			RandomSequence afterChangeId,
			int maxChangeCount,
			CancellationToken cancellationToken);
	}
}
