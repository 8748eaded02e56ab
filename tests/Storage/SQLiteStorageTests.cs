/*
 * Integration tests that run the SQLite storage stack against a fresh database file in a
 * per-instance temp folder. A settings file is written, turned into a connection string, and
 * passed to an Autofac container whose startup services create the schema through two versioned
 * scripts. Each test resolves a database from that container and runs connections, transactions,
 * sequences and error classification against it. Dispose clears the SQLite pools before deleting
 * the folder, so no pooled handle is left holding the database file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.Sequences;
using Xunit;

namespace Tests.Storage
{
    public class SQLiteStorageTests : IDisposable
    {
        static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Unique temp folder for this test instance; it holds both the settings file and the
        /// database and is removed in Dispose.
        /// </summary>
        readonly string _dataDir = Directory.CreateTempSubdirectory("sqlite").FullName;

        public void Dispose()
        {
            // Pooled connections can keep the database file open, so the pools are emptied first;
            // otherwise the recursive delete below could fail on a locked file.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dataDir, true);
        }

        /// <summary>
        /// Overwrites the same settings.json on every call, so each snapshot reflects only the JSON
        /// passed in last.
        /// </summary>
        GlobalAppSettingsSnapshot Settings(string json)
        {
            var path = Path.Combine(_dataDir, "settings.json");
            File.WriteAllText(path, json);
            return new GlobalAppSettings(path).GetSnapshot();
        }

        string ConnectionString()
        {
            // Points the data directory at a "data" subfolder; the first test shows this yields
            // "Data Source=<dataDir>/data/ManicTimeCore.db" for the Core/SQLite pair.
            return Settings("{\"paths.dataDir\": \"" + Path.Combine(_dataDir, "data") + "\"}").GetSQLiteConnectionString("Core", "SQLite");
        }

        /// <summary>
        /// Two schema versions applied in order: 1.0 creates the sequence tables, and 1.1 seeds a
        /// 'Documents' counter with 7, which the sequence test reads back.
        /// </summary>
        static readonly ISqlDatabaseVersionUpdater[] Updaters =
        {
            new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SequenceScripts.V1_0_0_0),
            new SqlScriptDatabaseVersionUpdater(new Version(1, 1, 0, 0), "insert into Sequence (Name, Value) values ('Documents', 7);"),
        };

        /// <summary>
        /// Runs every registered startup service in resolve order; the database updater is among
        /// them, so the schema exists only after this loop finishes.
        /// </summary>
        static async Task<IContainer> StartAsync(string connectionString)
        {
            var builder = new ContainerBuilder();
            builder.RegisterSQLiteStorage();
            builder.RegisterDatabaseUpdater(c => connectionString, "Core", Updaters);
            var container = builder.Build();
            foreach (var service in container.Resolve<IEnumerable<IStartupService>>())
                await service.StartAsync(None);
            return container;
        }

        /// <summary>
        /// Streams the values in batches of 2 and records each batch's size, so 3 rows give [2, 1]
        /// and 4 rows give [2, 2]; the table name is placed straight into the SQL text.
        /// </summary>
        static async Task<List<int>> BatchSizesAsync(IDatabaseQueryable queryable, string table = "Sequence")
        {
            var sizes = new List<int>();
            await queryable.EnumerateValuesAsync($"select Value from {table} order by Value", null, 2, (batch, ct) =>
            {
                sizes.Add(batch.Count);
                return Task.CompletedTask;
            }, None);
            return sizes;
        }

        [Fact]
        public async Task UpdaterCreatesTheDatabaseAndAppliesEachVersionOnce()
        {
            var connectionString = ConnectionString();
            Assert.Equal("Data Source=" + Path.Combine(_dataDir, "data", "ManicTimeCore.db"), connectionString);
            // Starts the container twice on the same file: the second pass must find version 1.1
            // already recorded and skip both scripts, so the seeded row is counted once.
            for (var start = 0; start < 2; start++)
            {
                using var container = await StartAsync(connectionString);
                var database = container.Resolve<ISqlDatabaseProvider>().GetDatabase(connectionString);
                using var connection = await database.OpenConnectionAsync(None);
                Assert.Equal(1L, await connection.ExecuteScalarAsync("select count(*) from Sequence", null, None));
                Assert.Equal("1.1.0.0", await connection.ExecuteScalarAsync("select Version from DatabaseRegistry where DatabaseName = 'Core'", null, None));
            }
        }

        [Fact]
        public async Task PooledAndUnpooledConnectionsRunEveryKindOfCall()
        {
            var connectionString = ConnectionString();
            using var container = await StartAsync(connectionString);
            var provider = container.Resolve<SQLiteDatabaseProvider>();
            // Runs the same calls once through the pooled database and once through the non-pooled
            // one, so both paths are checked with identical expectations.
            foreach (var database in new ISqlDatabase[] { ((ISqlDatabaseProvider)provider).GetDatabase(connectionString), provider.GetNonConnectionPooledDatabase(connectionString) })
            {
                using var connection = await database.OpenConnectionAsync(None);
                // The script empties the table first, because the 1.1 updater already seeded a row
                // that would otherwise change the sum and batch counts.
                await connection.ExecuteScriptAsync("delete from Sequence; insert into Sequence values ('a', 1); insert into Sequence values ('b', 2);", None);
                Assert.Equal(1, await connection.ExecuteNonQueryAsync("insert into Sequence values (@Name, @Value)", new[] { DbQueryParameter.Create("Name", "c"), DbQueryParameter.Create("Value", 3) }, None));
                // Rows a=1, b=2 and the parameterised c=3 give 1 + 2 + 3 = 6.
                Assert.Equal(6L, await connection.ExecuteScalarAsync("select sum(Value) from Sequence", null, None));
                Assert.Equal(new[] { 2, 1 }, await BatchSizesAsync(connection));
            }
            // Uses a separate non-pooled connection only to check that the provider's server-info
            // SQL reports a SQLite 3 version string.
            Assert.StartsWith("SQLite 3.", (string)await (await provider.GetNonConnectionPooledDatabase(connectionString).OpenConnectionAsync(None)).ExecuteScalarAsync(provider.GetServerInfoSql(), null, None));
            await provider.CloseConnectionPoolAsync(None);
        }

        [Fact]
        public async Task TransactionKeepsRowsOnlyWhenCommitted()
        {
            var connectionString = ConnectionString();
            using var container = await StartAsync(connectionString);
            var database = container.Resolve<ISqlDatabaseProvider>().GetDatabase(connectionString);
            // Column order here must match the value order in each DbRow below.
            var table = new DbTable("Note", new DbColumn("Name", typeof(string)), new DbColumn("Value", typeof(int)));

            using (var schema = await database.OpenConnectionAsync(None))
                await schema.ExecuteScriptAsync("create table Note (Name text not null primary key, Value integer);", None);

            using (var transaction = await database.StartTransactionAsync(None))
            {
                // Row "e" gives null for Value, which later checks show stored as SQL NULL.
                await transaction.InsertRowsAsync(table, new[] { new DbRow("a", 1), new DbRow("b", 2), new DbRow("e", null) }, None);
                await transaction.ExecuteScriptAsync("insert into Note values ('c', 3);", None);
                Assert.Equal(1, await transaction.ExecuteNonQueryAsync("update Note set Value = 4 where Name = 'c'", null, None));
                // The sum ignores the null row: a=1, b=2 and c updated from 3 to 4 give 1 + 2 + 4
                // = 7; the four rows then batch as [2, 2].
                Assert.Equal(7L, await transaction.ExecuteScalarAsync("select sum(Value) from Note", null, None));
                Assert.Equal(1L, await transaction.ExecuteScalarAsync("select count(*) from Note where Name = 'e' and Value is null", null, None));
                Assert.Equal(new[] { 2, 2 }, await BatchSizesAsync(transaction, "Note"));
                transaction.Commit();
            }
            using (var transaction = await database.StartTransactionAsync(None))
            {
                // Row "e" has one value for a two-column table, so the insert throws; the count
                // check below shows "d" was not kept either.
                await Assert.ThrowsAsync<ArgumentException>(() => transaction.InsertRowsAsync(table, new[] { new DbRow("d", 5), new DbRow("e") }, None));
                Assert.Equal(4L, await transaction.ExecuteScalarAsync("select count(*) from Note", null, None));
                // Deletes everything, then rolls back, so the four committed rows must survive.
                await transaction.ExecuteNonQueryAsync("delete from Note", null, None);
                transaction.Rollback();
            }
            // Disposed without Commit or Rollback; the final count of 4 shows the delete is
            // discarded.
            using (var transaction = await database.StartTransactionAsync(None))
                await transaction.ExecuteNonQueryAsync("delete from Note", null, None);

            using var connection = await database.OpenConnectionAsync(None);
            Assert.Equal(4L, await connection.ExecuteScalarAsync("select count(*) from Note", null, None));
        }

        [Fact]
        public async Task SequenceReadsAndDeletesACounter()
        {
            var connectionString = ConnectionString();
            using var container = await StartAsync(connectionString);
            using var connection = await container.Resolve<ISqlDatabaseProvider>().GetDatabase(connectionString).OpenConnectionAsync(None);
            var sequence = new SQLiteSequence();
            // 7 comes from the 1.1 updater script; an unknown name yields null rather than an
            // error.
            Assert.Equal(7, await sequence.GetCurrentValueAsync(connection, "Documents", None));
            Assert.Null(await sequence.GetCurrentValueAsync(connection, "Other", None));
            // Delete reports true only when a row was removed, so the repeat returns false.
            Assert.True(await sequence.DeleteAsync(connection, "Documents", None));
            Assert.False(await sequence.DeleteAsync(connection, "Documents", None));
            Assert.Null(await sequence.GetCurrentValueAsync(connection, "Documents", None));
        }

        [Fact]
        public async Task SettingsNameTheDatabaseAndErrorsAreClassified()
        {
            // An explicit connection-string setting is returned verbatim, without the
            // data-directory lookup.
            Assert.Equal("Data Source=x.db", Settings("{\"database.Core.SQLite.connectionString\": \"Data Source=x.db\"}").GetSQLiteConnectionString("Core", "SQLite"));
            // A name setting replaces the default file name and is joined to the data directory.
            Assert.Equal("Data Source=" + Path.Combine(_dataDir, "own.db"), Settings("{\"paths.dataDir\": \"" + _dataDir + "\", \"database.Core.SQLite.name\": \"own.db\"}").GetSQLiteConnectionString("Core", "SQLite"));

            var connectionString = ConnectionString();
            using var container = await StartAsync(connectionString);
            using var connection = await container.Resolve<ISqlDatabaseProvider>().GetDatabase(connectionString).OpenConnectionAsync(None);
            // 'Documents' already exists from the seed script, so this insert breaks the table's
            // uniqueness and SQLite raises an error.
            var error = await Assert.ThrowsAsync<SqliteException>(() => connection.ExecuteNonQueryAsync("insert into Sequence values ('Documents', 1)", null, None));
            var provider = container.Resolve<SQLiteDatabaseProvider>();
            Assert.Equal(SqlDatabaseExceptionType.ConstraintViolation, provider.GetExceptionType(error));
            // Exceptions that do not come from SQLite are not classified and give null.
            Assert.Null(provider.GetExceptionType(new InvalidOperationException()));
        }
    }
}
