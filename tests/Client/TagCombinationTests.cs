/*
 * Tests tag combination lists on the client. A list fetched from the server by the synchronization
 * service is stored as list 1, pushed into the cache and announced once. A repeat run with an
 * unchanged server list saves nothing. Every run reports Started then Completed, even when the
 * login is refused and nothing is stored. The second test covers the local stores for lists and
 * certificate exceptions, whose timestamps carry a sequence that grows by one on each save and
 * guard list updates against stale writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Storage.SslCertificates;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using Shared.Storage.Caching;
using Xunit;
using static Tests.Client.ClientTestHost;

namespace Tests.Client
{
    public class TagCombinationTests
    {
        [Fact]
        public async Task ServerListIsSavedAsListOneAndCachedOnceUntilItChanges()
        {
            using var host = new ClientTestHost();
            // The test expects the first entry to be split on commas, trimmed, and to lose its
            // second "work" as a duplicate ignoring case, which leaves the tags Work and project
            // a.
            host.State.TagCombinationList = new SyncServer.TagCombinationList { ETag = "\"7\"", TagCombinations = new[] { "Work, project a,work", "Home" } };
            var client = host.StartClient(host.WriteSettings("tags", host.Server("main", "secret", "ManicTimeServer")));
            // A zero staleness window forces the cache to load now, before any subscription, so
            // the cache update awaited below can only come from the synchronization.
            await client.Resolve<TagCombinationListCache>().RefreshCacheIfStaleAsync(TimeSpan.Zero, None);
            var saved = new List<TagCombinationListSaved>();
            using var subscription = client.Resolve<IObservable<TagCombinationListSaved>>().Subscribe(saved.Add);
            // The wait starts before synchronizing so the update for list 1 cannot be missed.
            var cached = WaitForAsync(client.Resolve<IObservable<CachedValueUpdated<int, TagCombinationList>>>(), u => u.Key == 1);
            var statuses = new List<ServerTagCombinationListSynchronizationStatusChangeType>();
            using var statusSubscription = client.Resolve<IObservable<ServerTagCombinationListSynchronizationStatusChanged>>().Subscribe(s => statuses.Add(s.ChangeType));
            var synchronization = client.Resolve<ServerTagCombinationListSynchronizationService>();

            var first = synchronization.SynchronizeAsync();
            await first;
            var list = (await cached).NewValue;
            // CacheTimestamp holds the server's ETag exactly, quote marks included.
            Assert.Equal("\"7\"", list.CacheTimestamp);
            Assert.Equal(new[] { "Work, project a", "Home" }, list.TagCombinations.Select(tc => string.Join(", ", tc.Tags)));

            // Until the finished run is cleared away, a call gets that run's task back.
            Task second;
            // A call made while a run is still registered returns that same task, so the loop
            // polls every 10 ms until a genuinely new run starts.
            while ((second = synchronization.SynchronizeAsync()) == first)
                await Task.Delay(10);
            await second;
            // The second run finds the ETag unchanged, so only the first run raised a saved event
            // and the stored timestamp is still the cached one.
            Assert.Single(saved);
            Assert.Equal(list.Timestamp, (await client.Resolve<ITagCombinationListDatabase>().GetTagCombinationListAsync(1, None)).Timestamp);
            var startedThenCompleted = new[] { ServerTagCombinationListSynchronizationStatusChangeType.Started, ServerTagCombinationListSynchronizationStatusChangeType.Completed };
            // Two runs give Started, Completed, Started, Completed.
            Assert.Equal(startedThenCompleted.Concat(startedThenCompleted), statuses);

            // This client uses the wrong password; the refused login is still reported as
            // Completed rather than as an error, and no list is stored.
            var refused = host.StartClient(host.WriteSettings("refused", host.Server("main", "wrong", "ManicTimeServer")));
            var refusedStatuses = new List<ServerTagCombinationListSynchronizationStatusChangeType>();
            using var refusedSubscription = refused.Resolve<IObservable<ServerTagCombinationListSynchronizationStatusChanged>>().Subscribe(s => refusedStatuses.Add(s.ChangeType));
            await refused.Resolve<ServerTagCombinationListSynchronizationService>().SynchronizeAsync();
            Assert.Equal(startedThenCompleted, refusedStatuses);
            Assert.Null(await refused.Resolve<ITagCombinationListDatabase>().GetTagCombinationListAsync(1, None));
        }

        [Fact]
        public async Task ListsAndCertificateExceptionsAreStoredWithConcurrencyChecks()
        {
            using var host = new ClientTestHost();
            var client = host.StartClient(host.WriteSettings("store"));
            var lists = client.Resolve<ITagCombinationListDatabase>();
            // A null timestamp creates list 5; the update must pass the timestamp returned by the
            // create, and the stored sequence then rises by one.
            var created = await lists.SaveTagCombinationListAsync(new TagCombinationList(5, null, new[] { "a" }, null, null), None);
            var updated = await lists.SaveTagCombinationListAsync(new TagCombinationList(5, "e", new[] { "b" }, null, created.Timestamp), None);
            Assert.Equal(created.Timestamp.Sequence + 1, updated.Timestamp.Sequence);
            // Saving again with the now-stale timestamp is rejected, and so is supplying a
            // timestamp for list 6, which does not exist yet.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => lists.SaveTagCombinationListAsync(new TagCombinationList(5, null, new[] { "c" }, null, created.Timestamp), None));
            await Assert.ThrowsAsync<DBConcurrencyException>(() => lists.SaveTagCombinationListAsync(new TagCombinationList(6, null, new[] { "c" }, null, created.Timestamp), None));
            // Only the update survives: both rejected saves left the store untouched.
            Assert.Equal("b", (await lists.GetAllTagCombinationListsAsync(None)).Single().TagCombinations.Single().Tags.Single());
            await lists.DeleteTagCombinationListAsync(5, None);
            Assert.Null(await lists.GetTagCombinationListAsync(5, None));

            var certificates = client.Resolve<ISslCertificateExceptionDatabase>();
            Assert.Null(await certificates.GetAsync("AB12", None));
            // Certificate exceptions are keyed by thumbprint and need no timestamp on save: saving
            // the same thumbprint again updates the record, bumps its sequence by one and keeps
            // the newer UpdatedUtcTime.
            var first = await certificates.SaveAsync(new SslCertificateException("AB12", null, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc)), None);
            var second = await certificates.SaveAsync(new SslCertificateException("AB12", null, new DateTime(2026, 1, 3, 0, 0, 0, DateTimeKind.Utc)), None);
            Assert.Equal(first.Timestamp.Sequence + 1, second.Timestamp.Sequence);
            Assert.Null(await certificates.GetAsync("CD34", None));
            var stored = await certificates.GetAsync("AB12", None);
            Assert.Equal(new DateTime(2026, 1, 3, 0, 0, 0, DateTimeKind.Utc), stored.UpdatedUtcTime);
            Assert.Equal(second.Timestamp, stored.Timestamp);
        }
    }
}
