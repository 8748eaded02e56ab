/*
 * Runs one server tag combination list synchronization at a time. It reads local list id 1, asks
 * the server for its list using the stored cache timestamp, and saves when the ETag differs.
 * Concurrent SynchronizeAsync calls share the running task. Progress goes to an observer as
 * Started, then Completed or ErrorOccured, plus Canceled on cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;

// ReSharper disable UseConfigureAwaitFalse

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationService
	{
		private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
		private readonly ServerTagCombinationListService _serverTagCombinationListService;
		private readonly IObserver<ServerTagCombinationListSynchronizationStatusChanged> _statusChangedObserver;
		private readonly object _syncRoot = new object();
		private Task? _synchronizationTask;
		private CancellationTokenSource? _synchronizationCancellationTokenSource;

		public ServerTagCombinationListSynchronizationService(
			ITagCombinationListDatabase tagCombinationListDatabase,
			ServerTagCombinationListService serverTagCombinationListService,
			IObserver<ServerTagCombinationListSynchronizationStatusChanged> statusChangedObserver)
		{
			_tagCombinationListDatabase = tagCombinationListDatabase;
			_serverTagCombinationListService = serverTagCombinationListService;
			_statusChangedObserver = statusChangedObserver;
		}

		public Task SynchronizeAsync()
		{
			lock (_syncRoot)
			{
				if (_synchronizationTask == null)
				{
					_synchronizationCancellationTokenSource = new CancellationTokenSource();

					_synchronizationTask = DoSynchronizeAsync(_synchronizationCancellationTokenSource.Token);

					// Runs whether the task succeeds, faults or is canceled, so a failed run never
					// blocks the next one; it takes the same lock before clearing state.
					_synchronizationTask.ContinueWith(t =>
					{
						lock (_syncRoot)
						{
							_synchronizationTask = null;
							_synchronizationCancellationTokenSource!.Dispose();
							_synchronizationCancellationTokenSource = null;
						}
					});
				}

				return _synchronizationTask;
			}
		}

		public void CancelSynchronization()
		{
			lock (_syncRoot)
			{
				// Does nothing between runs, when the token source is null.
				_synchronizationCancellationTokenSource?.Cancel();
			}
		}

		private async Task DoSynchronizeAsync(
			CancellationToken cancellationToken)
		{
			// Disposed when the method ends, so only cancellation during a run reports Canceled;
			// such a run can then also report ErrorOccured.
			using var _ = cancellationToken.Register(() => _statusChangedObserver.OnNext(
				ServerTagCombinationListSynchronizationStatusChanged.Canceled));

			_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Started);

			try
			{
				var clientServerCombinationList =
					await _tagCombinationListDatabase.GetTagCombinationListAsync(1, cancellationToken);

				if (clientServerCombinationList is null)
				{
					// A missing local list becomes an empty list with id 1 and a null cache
					// timestamp, which the server call then receives.
					clientServerCombinationList = new TagCombinationList(1, null, new TagCombinationDto[0], null);
				}

				var serverTagCombinationList = await _serverTagCombinationListService.GetTagCombinationListFromServerAsync(
					clientServerCombinationList.CacheTimestamp, cancellationToken);
				// When the server gives no list, or its ETag is the one saved with the list, no save
				// is made, and Completed is still reported.
				if (serverTagCombinationList is not null && clientServerCombinationList.CacheTimestamp != serverTagCombinationList.ETag)
				{
					// Checked again before writing, so a cancel during the fetch stops the save.
					cancellationToken.ThrowIfCancellationRequested();

					// Builds the saved list from the local id and Timestamp and the server's ETag
					// and tag combinations.
					await _tagCombinationListDatabase.SaveTagCombinationListAsync(
						new TagCombinationList(clientServerCombinationList.TagCombinationListId, serverTagCombinationList.ETag, serverTagCombinationList.TagCombinations, null, clientServerCombinationList.Timestamp),
						cancellationToken);
				}
			}
			catch (Exception ex)
			{
				_statusChangedObserver.OnNext(
					ServerTagCombinationListSynchronizationStatusChanged.ErrorOccured(ex));
				throw;
			}

			_statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Completed);
		}
	}
}
