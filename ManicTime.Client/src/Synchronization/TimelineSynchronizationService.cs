using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Storage.Synchronization;

namespace ManicTime.Client.Synchronization
{
	/// <summary>
	/// Syncs one timeline: pulls the remote's new public changes into the local timeline page by page (when both
	/// ways), then publishes the local private changes to the remote and records them as public locally.
	/// </summary>
	public class TimelineSynchronizationService
	{
		/// <param name="republish">Whether the local timeline replaces the remote one; the sync never asks for it,
		/// so the changes are always merged.</param>
		public async Task SynchronizeAsync(
			IRemoteTimelineSynchronizationDatabase remote,
			ILocalTimelineSynchronizationDatabase local,
			ITimelineSynchronizationStateHandler handler,
			TimelineSynchronizationDirection direction,
			int maxChangeCount,
			bool republish,
			ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
			CancellationToken cancellationToken)
		{
			TimelineSynchronizationStates states = null;
			try
			{
				states = await handler.InitializeStatesAsync(local, remote, cancellationToken).ConfigureAwait(false);
				// Null means there is nothing to sync.
				if (states == null)
					return;

				var localState = states.Local;
				var remoteState = states.Remote;
				if (direction == TimelineSynchronizationDirection.Both)
				{
					while (true)
					{
						var page = await remote.GetNewPublicChangesAsync(localState.TimelineKey, localState.LastPublicChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
						var changes = page.Changes;
						var stop = false;
						var maxChangeId = maxChangeIdFilterProvider?.GetMaxChangeId(changes, out stop);
						if (maxChangeId != null)
							changes = changes.Where(c => c.ChangeId.CompareTo(maxChangeId) <= 0).ToArray();
						if (changes.Length > 0)
							localState = await local.AddPublicChangesAsync(localState.TimelineKey, localState.LastPublicChangeId, changes, changes.Last().ChangeId.Sequence, cancellationToken).ConfigureAwait(false);
						remoteState = page.TimelineSynchronizationState;
						if (stop)
							return;
						if (page.Changes.Length < maxChangeCount)
							break;
					}
				}

				while (true)
				{
					var changes = await local.PrepareAndGetPrivateChangesAsync(localState.TimelineKey, remoteState.LastPublicChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
					if (changes.Length == 0)
						break;
					remoteState = await remote.AddPublicChangesAsync(remoteState.TimelineKey, remoteState.SchemaType, remoteState.HomeEnvironment?.EnvironmentId, remoteState.LastPublicChangeId, changes, null, cancellationToken).ConfigureAwait(false);
					localState = await local.AddPublicChangesAsync(localState.TimelineKey, localState.LastPublicChangeId, changes, remoteState.LastPublicChangeId?.Sequence, cancellationToken).ConfigureAwait(false);
					if (changes.Length < maxChangeCount)
						break;
				}
			}
			catch (Exception exception)
			{
				if (!await handler.HandleSynchronizationExceptionAsync(exception, local, remote, states, cancellationToken).ConfigureAwait(false))
					throw;
			}
		}
	}
}
