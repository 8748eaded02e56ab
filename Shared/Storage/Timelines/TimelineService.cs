/*
 * Stores timelines as documents keyed by TimelineKey and mirrors them in an in-memory cache. At
 * start-up the service loads every stored timeline into the cache. After that, each save or delete
 * first goes to the database and then updates or removes the cache entry, so the cache only
 * follows changes made through this service. A separate service hands out async locks by timeline
 * key, and the cache returns snapshot copies of its values.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Null when there is no timeline with the key.
        /// </summary>
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Keeps timelines as documents of type "Timeline" and the timeline cache in step with them; at start it fills
    /// the cache.
    /// </summary>
    public class TimelineService : ITimelineService, IStartupService
    {
        readonly DocumentDatabase _documentDatabase;
        readonly TimelineCache _timelineCache;

        public TimelineService(DocumentDatabase documentDatabase, TimelineCache timelineCache)
        {
            _documentDatabase = documentDatabase;
            _timelineCache = timelineCache;
            // The mapping is registered in the constructor, so it is in place before any get, save
            // or delete runs.
            _documentDatabase.Configure(DocumentConfiguration.Create<Timeline>()
                .SetDocumentType("Timeline")
                .SetId(t => t.TimelineKey, false)
                .DisableSequence());
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The cache is filled before Started is reported. Update adds or replaces entries by
            // key but never removes entries already present.
            foreach (var timeline in await GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                _timelineCache.Update(timeline);
            return StartupServiceStartResult.Started;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            return (await _documentDatabase.GetAsync<Timeline>(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).ToArray();
        }

        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // SingleOrDefault gives null when no document matches and throws if more than one
            // comes back.
            return (await _documentDatabase.GetAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        public async Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            // The returned timeline, not the argument, goes into the cache. If SaveAsync throws,
            // the cache is left unchanged.
            var saved = await _documentDatabase.SaveAsync(timeline, null, true, cancellationToken).ConfigureAwait(false);
            _timelineCache.Update(saved);
            return saved;
        }

        public async Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // The cache entry is removed only after the database delete has finished. Removing a
            // key that is not cached does nothing.
            await _documentDatabase.DeleteAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);
            _timelineCache.Remove(timelineKey);
        }
    }

    /// <summary>
    /// One lock per timeline key, for changes that read a timeline and write it back.
    /// </summary>
    public class TimelineLockService
    {
        readonly AsyncLockWithKey _locks = new AsyncLockWithKey(true);

        /// <summary>
        /// Passes the key straight to the keyed lock. Hold the returned IDisposable across the
        /// whole read and write-back, then dispose it.
        /// </summary>
        public Task<System.IDisposable> LockAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _locks.LockAsync(timelineKey, cancellationToken);
        }
    }
}

namespace Shared.Storage.Timelines.Caching
{
    public interface ITimelineCache
    {
        IEnumerable<Timeline> Timelines { get; }
    }

    public class TimelineCache : ITimelineCache
    {
        readonly ConcurrentDictionary<string, Timeline> _timelines = new ConcurrentDictionary<string, Timeline>();

        public IEnumerable<Timeline> Timelines
        {
            // Returns a copy made at this moment, so callers can enumerate it while other threads
            // update the cache.
            get { return _timelines.Values.ToArray(); }
        }

        public void Update(Timeline timeline)
        {
            // Inserts or replaces by key. A timeline whose key is null makes the dictionary throw
            // ArgumentNullException.
            _timelines[timeline.TimelineKey] = timeline;
        }

        public void Remove(string timelineKey)
        {
            // Keys that are not present are ignored.
            _timelines.TryRemove(timelineKey, out _);
        }
    }
}
