/*
 * Keeps an in-memory cache of tag combination lists keyed by list id, filled from the database and
 * kept current from save notifications. RefreshCacheIfStaleAsync reloads every list when the cache
 * is older than the given age, while each save event updates a single entry. Both paths run under
 * one lock and forward each resulting change to the observer. Notifications are chained on
 * background tasks so the observer never runs inside the lock. Dispose ends only the save
 * subscription.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Caching;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListCache : IDisposable
    {
        private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
        private readonly IObserver<CachedValueUpdated<int, TagCombinationList>> _tagCombinationListCacheUpdatedObserver;

        /// <summary>
        /// Timestamps are read null-safely from each list, while the key selector reads the id
        /// directly and so needs a non-null list.
        /// </summary>
        private readonly TimestampedValueCacheManager<int, TagCombinationList> _cacheManager;
        private readonly IDisposable _tagCombinationListSavedSubscription;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Tail of the notification chain; each new notification continues from it. It is only read
        /// and replaced under _syncRoot.
        /// </summary>
        private Task _lastCachedUpdated = Task.CompletedTask;

        public TagCombinationListCache(
            ITagCombinationListDatabase tagCombinationListDatabase,
            IObservable<TagCombinationListSaved> tagCombinationListSavedObservable,
            IObserver<CachedValueUpdated<int, TagCombinationList>> tagCombinationListCacheUpdatedObserver)
        {
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _tagCombinationListCacheUpdatedObserver = tagCombinationListCacheUpdatedObserver;

            _cacheManager = new TimestampedValueCacheManager<int, TagCombinationList>(
                timestampSelector: tcl => tcl?.Timestamp,
                keySelector: tcl => tcl.TagCombinationListId);

            _tagCombinationListSavedSubscription = tagCombinationListSavedObservable.Subscribe(
                OnTagCombinationListSaved);
        }

        public TagCombinationList[] TagCombinationLists => _cacheManager.Values;

        public async Task<TagCombinationList[]> RefreshCacheIfStaleAsync(
            TimeSpan maxAge,
            CancellationToken cancellationToken)
        {
            TagCombinationList[] tagCombinationListsBeforeRefresh;
            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                {
                    return TagCombinationLists;
                }

                // The snapshot is taken under the lock, so UpdateList compares the database result
                // with a consistent view.
                tagCombinationListsBeforeRefresh = TagCombinationLists;
            }

            // The database read happens outside the lock, so saves can still update the cache
            // while it runs.
            var tagCombinationListsFromDatabase = await _tagCombinationListDatabase
                .GetAllTagCombinationListsAsync(cancellationToken)
                .ConfigureAwait(false);

            lock (_syncRoot)
            {
                // Staleness is checked again because another refresh may have finished while this
                // one awaited the database; in that case the fetched lists are dropped and the
                // current values are returned.
                if (_cacheManager.IsListStale(maxAge))
                {
                    foreach (var updated in _cacheManager.UpdateList(tagCombinationListsBeforeRefresh, tagCombinationListsFromDatabase))
                    {
                        OnCachedUpdated(updated);
                    }
                }

                return TagCombinationLists;
            }
        }

        public void Dispose()
        {
            _tagCombinationListSavedSubscription.Dispose();
        }

        /// <summary>
        /// Runs on whatever thread the save observable delivers on. No notification is sent when
        /// Update returns null.
        /// </summary>
        private void OnTagCombinationListSaved(TagCombinationListSaved value)
        {
            lock (_syncRoot)
            {
                var updatedCachedValue = _cacheManager.Update(
                    key: value.TagCombinationListId,
                    value: value.TagCombinationListAfterSave);

                if (updatedCachedValue != null)
                {
                    OnCachedUpdated(updatedCachedValue);
                }
            }
        }

        private void OnCachedUpdated(CachedValueUpdated<int, TagCombinationList> value)
        {
            // Do this on another task thread so that OnNext would
            // not need to wait for cache manager to release the lock
            // Each update waits for the one before, so the observer gets them one at a time and in order
            _lastCachedUpdated = _lastCachedUpdated.ContinueWith(t => _tagCombinationListCacheUpdatedObserver.OnNext(value), TaskScheduler.Default);
        }
    }
}
