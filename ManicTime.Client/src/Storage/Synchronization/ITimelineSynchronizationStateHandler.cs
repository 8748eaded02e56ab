/*
 * Declares how synchronization states are set up from a local and a remote database, and how a
 * synchronization exception is handled with those states, answered by a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Synchronization
{
	public interface ITimelineSynchronizationStateHandler
	{
		Task<TimelineSynchronizationStates> InitializeStatesAsync(
			ILocalTimelineSynchronizationDatabase local,
			IRemoteTimelineSynchronizationDatabase remote,
			CancellationToken cancellationToken);

		Task<bool> HandleSynchronizationExceptionAsync(
			Exception exception,
			ILocalTimelineSynchronizationDatabase local,
			IRemoteTimelineSynchronizationDatabase remote,
			TimelineSynchronizationStates states,
			CancellationToken cancellationToken);
	}
}
