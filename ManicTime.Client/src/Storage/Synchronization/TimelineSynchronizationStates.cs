/*
 * Immutable pair of a timeline's local and remote synchronization states.
 */
namespace ManicTime.Client.Storage.Synchronization
{
	public class TimelineSynchronizationStates
	{
		public TimelineSynchronizationStates(TimelineSynchronizationState local, TimelineSynchronizationState remote)
		{
			Local = local;
			Remote = remote;
		}

		public TimelineSynchronizationState Local { get; }
		public TimelineSynchronizationState Remote { get; }
	}
}
