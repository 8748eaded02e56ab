/*
 * Pairs a timeline synchronization state with an array of changes. Both are set once in the
 * constructor and exposed through getter-only properties.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
	public class TimelineSynchroniationChanges
	{
		public TimelineSynchronizationState TimelineSynchronizationState { get; }
		public Change[] Changes { get; }

		public TimelineSynchroniationChanges(TimelineSynchronizationState timelineSynchronizationState, Change[] changes)
		{
			TimelineSynchronizationState = timelineSynchronizationState;
			Changes = changes;
		}
	}
}
