/*
 * Lists the two ways to settle a synchronization conflict: republish or merge.
 */
namespace ManicTime.Client
{
	public enum SynchronizationConflictAction
	{
		Republish,
		Merge,
	}
}
