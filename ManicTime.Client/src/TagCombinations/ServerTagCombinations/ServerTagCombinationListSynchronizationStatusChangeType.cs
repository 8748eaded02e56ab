/*
 * Lists the states a server tag combination list synchronization reports.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public enum ServerTagCombinationListSynchronizationStatusChangeType
	{
		Started,
		Completed,
		Canceled,
		ErrorOccured,
	}
}
