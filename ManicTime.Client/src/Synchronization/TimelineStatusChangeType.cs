/*
 * Lists the status points of a timeline synchronization: started, completed, error.
 */
namespace ManicTime.Client.Synchronization
{
	public enum TimelineStatusChangeType
	{
		Started,
		Completed,
		ErrorOccured,
	}
}
