/*
 * Launches background synchronization for each timeline a server is configured with and reports
 * progress as status events. SynchronizeAsync takes a per-server lock and marks each timeline as
 * running in _updatingTimelines. It then starts a run without awaiting it. That run's continuation
 * publishes Completed or ErrorOccured and, under the same server lock, clears the mark.
 * WaitForSynchronizationToCompleteAsync polls those shared marks until none remain, so callers can
 * wait for every launched run.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client
{
	public class ServerSynchronizationService
	{
		private readonly TimelineSynchronizationFactory _timelineSynchronizationFactory;

		private readonly TimelineSynchronizationService _timelineSynchronizationService;

		private readonly ITimelineSynchronizerMaxChangeIdFilterProvider _maxChangeIdFilterProvider;

		/// <summary>
		/// Keyed by server id. It is held while a server's timelines are launched and again by each
		/// continuation before it clears its mark.
		/// </summary>
		private readonly AsyncLockWithKey _lock = new AsyncLockWithKey(true);

		/// <summary>
		/// The set of server-and-timeline keys with a run in flight. The bool value means nothing;
		/// only the presence of a key matters.
		/// </summary>
		private readonly ConcurrentDictionary<string, bool> _updatingTimelines = new ConcurrentDictionary<string, bool>();

		private readonly Subject<TimelineSynchronizationStatusChanged> _statusChangedSubject = new Subject<TimelineSynchronizationStatusChanged>();

		public ServerSynchronizationService(TimelineSynchronizationFactory timelineSynchronizationFactory, TimelineSynchronizationService timelineSynchronizationService, ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider = null)
		{
			this._timelineSynchronizationFactory = timelineSynchronizationFactory;
			this._timelineSynchronizationService = timelineSynchronizationService;
			this._maxChangeIdFilterProvider = maxChangeIdFilterProvider;
		}

		public IObservable<TimelineSynchronizationStatusChanged> Observe()
		{
			// Subscribers receive events on Schedulers.TaskPool rather than on the thread that
			// called OnNext.
			return Observable.ObserveOn<TimelineSynchronizationStatusChanged>(this._statusChangedSubject, Schedulers.TaskPool);
		}

		public async Task SynchronizeAsync(SettingsServer server)
		{
			try
			{
				if (server == null)
				{
					return;
				}
				// A server without an id shares the empty-string key, and therefore the lock, with
				// every other server that has no id.
				string serverKey = server.Id ?? string.Empty;
				using (await this._lock.LockAsync(serverKey, CancellationToken.None).ConfigureAwait(false))
				{
					// ManicTime servers synchronize both ways. Every other server type only has
					// local changes pushed to it.
					TimelineSynchronizationDirection direction = server.ServerType == SettingsServerType.ManicTimeServer ? TimelineSynchronizationDirection.Both : TimelineSynchronizationDirection.LocalToRemote;
					foreach (SettingsServerTimeline serverTimeline in server.Timelines)
					{
						string serverTimelineUniqueKey = string.Format("{0};{1}", serverKey, serverTimeline.GetUniqueKey());
						// Fails while the same timeline on this server is still running, so a
						// second call skips it instead of starting an overlapping run.
						if (!this._updatingTimelines.TryAdd(serverTimelineUniqueKey, true))
						{
							continue;
						}
						this._statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(serverTimeline, TimelineStatusChangeType.Started, null));
						ILocalTimelineSynchronizationDatabase localDatabase = this._timelineSynchronizationFactory.CreateLocal(serverTimeline);
						IRemoteTimelineSynchronizationDatabase remoteDatabase = this._timelineSynchronizationFactory.CreateRemote(server, serverTimeline);
						ITimelineSynchronizationStateHandler stateHandler = this._timelineSynchronizationFactory.CreateHandler(server, serverTimeline);
						// Not awaited. SynchronizeAsync returns once every timeline is launched,
						// and failures surface only through the continuation's log entry and
						// ErrorOccured event.
						this._timelineSynchronizationService.SynchronizeAsync(remoteDatabase, localDatabase, stateHandler, direction, 1000, false, this._maxChangeIdFilterProvider, CancellationToken.None)
							.ContinueWith<Task>(async (Task t) =>
							{
								try
								{
									if (t.Exception == null)
									{
										this._statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(serverTimeline, TimelineStatusChangeType.Completed, null));
									}
									else
									{
										ApplicationLog.WriteError(t.Exception);
										this._statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(serverTimeline, TimelineStatusChangeType.ErrorOccured, t.Exception));
									}
									// Because this takes the server lock, a mark is cleared only
									// after the launching loop has released that lock.
									using (await this._lock.LockAsync(serverKey, CancellationToken.None))
									{
										bool removed;
										this._updatingTimelines.TryRemove(serverTimelineUniqueKey, out removed);
									}
								}
								catch (OperationCanceledException)
								{
								}
							})
							.Forget();
					}
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
			}
		}

		public async Task WaitForSynchronizationToCompleteAsync(CancellationToken cancellationToken)
		{
			while (this._updatingTimelines.Count > 0)
			{
				await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
			}
		}
	}
}
