/*
 * Tests for the document store's rules on an SQLite file, for the timestamp cache, for timeline
 * property updates and for RandomSequence. Each document test builds a fresh database by hand: a
 * provider, a versioned updater for the "Documents" schema, and a DocumentDatabase configured for
 * Note. Note timestamps are RandomSequence strings: each write stores Next() of the incoming
 * timestamp, and reads copy the stored value back into the object. The cache test feeds Note
 * values through TimestampedValueCacheManager using the same timestamps, and the last two tests
 * use only in-memory objects.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Storage.Documents;
using Shared.Storage.Caching;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DatabaseRegistry;
using Shared.Storage.Timelines;
using Xunit;

namespace Tests.Storage
{
    public class SharedStorageRulesTests : IDisposable
    {
        /// <summary>
        /// Test document; Timestamp is not serialized but is filled from stored metadata on every
        /// read and write.
        /// </summary>
        public class Note
        {
            public string Key { get; set; }
            public string Owner { get; set; }
            public string Timestamp { get; set; }
        }

        static readonly CancellationToken None = CancellationToken.None;
        readonly string _dataDir = Directory.CreateTempSubdirectory("documents").FullName;

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dataDir, true);
        }

        async Task<DocumentDatabase> CreateDatabaseAsync()
        {
            // Each test gets its own file in the temp folder, removed with the folder in Dispose.
            var connectionString = SQLiteHelper.CreateConnectionString(Path.Combine(_dataDir, "test.db"));
            var provider = new SQLiteDatabaseProvider(new Shared.Storage.SQLite.Platform.MicrosoftDataSqliteDatabaseProvider());
            // Applies the version 1.0 document script to the "Documents" database before any
            // document call, so the tables exist when CreateDatabaseAsync returns.
            await new SqlDatabaseUpdater(new Shared.Storage.SQLite.DatabaseInitialization.SQLiteDatabaseUpdateProviderFactory(provider, new Shared.Storage.SQLite.Platform.MicrosoftDataSqliteDatabaseProvider()),
                new SQLiteDatabaseRegistryTableProvider(), connectionString, "Documents",
                new[] { new SqlScriptDatabaseVersionUpdater(new Version(1, 0), DocumentScripts.V1_0_0_0) }).StartAsync(None);
            var database = new DocumentDatabase(((Shared.Storage.Databases.Sql.ISqlDatabaseProvider)provider).GetDatabase(connectionString));
            // The computed timestamp parses the incoming value and stores Next(), so a document
            // saved with sequence n comes back with n + 1.
            database.Configure(DocumentConfiguration.Create<Note>()
                .SetDocumentType("Note")
                .SetId(n => n.Key, false)
                .SetComputedTimestamp(n => n.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(n => n.Timestamp)
                .SetUpdateDocumentMetadata((n, dm) =>
                {
                    // Copies the stored timestamp onto the returned Note, which is how callers
                    // learn the value needed for their next update.
                    n.Timestamp = dm.Timestamp;
                    return n;
                }));
            return database;
        }

        [Fact]
        public async Task StaleTimestampIsRefusedAndTheStoredDocumentStays()
        {
            var database = await CreateDatabaseAsync();
            var created = await database.CreateAsync(new Note { Key = "a", Owner = "ann" }, None);
            // The update presents the timestamp from the create, so it is accepted, and the stored
            // sequence moves up by exactly one.
            var updated = await database.UpdateAsync(new Note { Key = "a", Owner = "bob", Timestamp = created.Timestamp }, None);
            Assert.Equal(RandomSequence.Parse(created.Timestamp).Sequence + 1, RandomSequence.Parse(updated.Timestamp).Sequence);

            // created.Timestamp is now one behind, so this update is refused as a concurrency
            // conflict.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => database.UpdateAsync(new Note { Key = "a", Owner = "cid", Timestamp = created.Timestamp }, None));
            // A save with no timestamp is refused for a key that already exists when the flag
            // passed here is true.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveAsync(new Note { Key = "a", Owner = "cid" }, null, true, None));
            // Creating a key that already exists is refused with the same exception.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => database.CreateAsync(new Note { Key = "a", Owner = "cid" }, None));
            // After three refused writes the only document still carries bob and the timestamp
            // from the accepted update.
            var stored = (await database.GetAsync<Note>(DocumentQuery.All, None)).Single();
            Assert.Equal("bob", stored.Owner);
            Assert.Equal(updated.Timestamp, stored.Timestamp);
        }

        [Fact]
        public async Task QueriesFindOnlyMatchingDocumentsAndDeleteOnlyThose()
        {
            var database = await CreateDatabaseAsync();
            var a = await database.CreateAsync(new Note { Key = "a", Owner = "Ann" }, None);
            await database.CreateAsync(new Note { Key = "b", Owner = "bob" }, None);

            // A property match on "owner" with the exact value "Ann" finds only document a.
            Assert.Equal(new[] { "a" }, (await database.GetAsync<Note>(new DocQueryMatchProperty("owner", "Ann"), false, None)).Select(n => n.Key));
            // The lowercase value misses "Ann" when the flag is false and matches it when true, so
            // the flag alone decides whether case must agree here.
            Assert.Empty(await database.GetAsync<Note>(new DocQueryMatchAll("owner", "ann"), false, None));
            Assert.Single(await database.GetAsync<Note>(new DocQueryMatchAll("owner", "ann"), true, None));
            // Ids with no stored document, such as "c", are skipped rather than reported.
            Assert.Equal(new[] { "b" }, (await database.GetAsync<Note>(DocumentQuery.All.WithIds("b", "c"), None)).Select(n => n.Key));

            // A timestamp that does not match the stored one deletes nothing, and so does an id
            // that does not exist.
            Assert.Equal(0, await database.DeleteAsync<Note>(DocumentQuery.All.WithIds("a").WithTimestamp("1-stale"), None));
            Assert.Equal(0, await database.DeleteAsync<Note>(DocumentQuery.All.WithIds("c"), None));
            // Only the exact stored timestamp lets the delete go through, returning a count of 1.
            Assert.Equal(1, await database.DeleteAsync<Note>(DocumentQuery.All.WithIds("a").WithTimestamp(a.Timestamp), None));
            Assert.Equal(new[] { "b" }, (await database.GetAsync<Note>(DocumentQuery.All, None)).Select(n => n.Key));
        }

        [Fact]
        public void CacheReportsOnlyNewerValuesAndRemovedEntries()
        {
            // Keys entries by Note.Key and orders them by the parsed Timestamp.
            var cache = new TimestampedValueCacheManager<string, Note>(timestampSelector: n => RandomSequence.Parse(n?.Timestamp), keySelector: n => n.Key);
            // The list counts as stale until UpdateList has filled it.
            Assert.True(cache.IsListStale(TimeSpan.FromHours(1)));
            var first = new Note { Key = "a", Timestamp = "2-x" };
            // On a first load every incoming value is reported as an update.
            var updates = cache.UpdateList(new Note[0], new[] { first, new Note { Key = "b", Timestamp = "1-y" } }).ToArray();
            Assert.Equal(new[] { "a", "b" }, updates.Select(u => u.Key));
            Assert.False(cache.IsListStale(TimeSpan.FromHours(1)));

            // An older timestamp (1 against 2) and an equal one both give null; only the strictly
            // newer 3 reports a change, which carries the replaced object.
            Assert.Null(cache.Update("a", new Note { Key = "a", Timestamp = "1-z" }));
            Assert.Null(cache.Update("a", new Note { Key = "a", Timestamp = "2-x" }));
            var newer = cache.Update("a", new Note { Key = "a", Timestamp = "3-z" });
            Assert.Same(first, newer.OldValue);

            // Passing the cached values with only the new "a" reports "b" as removed, with a null
            // NewValue, and leaves only "a" in the cache.
            var removed = cache.UpdateList(cache.Values, new[] { newer.NewValue }).Single();
            Assert.Equal("b", removed.Key);
            Assert.Null(removed.NewValue);
            Assert.Equal(new[] { "a" }, cache.Values.Select(v => v.Key));
        }

        [Fact]
        public void TimelinePropertyChangesGiveANewTimeline()
        {
            var timeline = new Timeline("k", "n", null, null, Shared.Storage.Timelines.ChangeLogs.ChangeLog.Empty, null, null);
            // SetProperty and DeleteProperty each return a new timeline; the checks show the
            // object they were called on keeps its old properties.
            var withProperty = timeline.SetProperty("p", "1", false);
            Assert.Null(timeline.Properties.GetValueOrDefault("p"));
            Assert.Equal("1", withProperty.Properties.GetValueOrDefault("p").Value);
            var without = withProperty.DeleteProperty("p");
            Assert.Null(without.Properties.GetValueOrDefault("p"));
            Assert.Equal("1", withProperty.Properties.GetValueOrDefault("p").Value);
        }

        [Fact]
        public void RandomSequenceRoundTripsAndNextOrdersAfter()
        {
            var sequence = RandomSequence.Create(41);
            // Format and Parse round-trip to an equal value, and ToString gives the same text as
            // Format.
            Assert.Equal(sequence, RandomSequence.Parse(sequence.Format()));
            Assert.Equal(sequence.Format(), sequence.ToString());
            // Parse accepts null and returns null, which the cache's timestamp selector above
            // relies on for notes without a timestamp.
            Assert.Null(RandomSequence.Parse(null));
            // Next raises the sequence by one, from 41 to 42, and orders after the original.
            var next = sequence.Next();
            Assert.Equal(42, next.Sequence);
            Assert.True(next.CompareTo(sequence) > 0);
            // Equality compares both parts, so the same sequence with different text is not equal.
            Assert.NotEqual(new RandomSequence(42, "a"), new RandomSequence(42, "b"));
        }
    }
}
