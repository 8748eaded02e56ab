/*
 * Lists whether synchronization runs both ways or only local to remote.
 */
namespace ManicTime.Client.Storage.Synchronization
{
	public enum TimelineSynchronizationDirection
	{
		Both,
		LocalToRemote,
	}
}
