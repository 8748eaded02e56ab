/*
 * Caches one connection pool and one database object per connection string and creates both on the
 * first request, under a lock. Disposing takes every pool out of the cache and disposes it; a
 * later request for the same string starts a fresh pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Database;

namespace Shared.Storage.Databases.Sql
{
    /// <summary>
    /// One connection pool and one database per connection string, made on first use.
    /// </summary>
    public class SqlDatabaseProviderWithConnectionPool<TDatabase> : IDisposable where TDatabase : ISqlDatabase
    {
        readonly Func<string, DbConnectionPool> _createConnectionPool;
        readonly Func<DbConnectionPool, TDatabase> _createDatabase;
        /// <summary>
        /// Keyed by the exact connection string, so two spellings that reach the same database get
        /// separate pools.
        /// </summary>
        readonly Dictionary<string, (DbConnectionPool Pool, TDatabase Database)> _databases = new Dictionary<string, (DbConnectionPool, TDatabase)>();

        public SqlDatabaseProviderWithConnectionPool(Func<string, DbConnectionPool> createConnectionPool, Func<DbConnectionPool, TDatabase> createDatabase)
        {
            _createConnectionPool = createConnectionPool;
            _createDatabase = createDatabase;
        }

        public TDatabase GetDatabase(string connectionString)
        {
            // Creation happens inside the lock, so concurrent first requests for one string build
            // only one pool.
            lock (_databases)
            {
                if (!_databases.TryGetValue(connectionString, out var entry))
                {
                    var pool = _createConnectionPool(connectionString);
                    entry = (pool, _createDatabase(pool));
                    _databases.Add(connectionString, entry);
                }
                return entry.Database;
            }
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            Dispose();
            // Disposal runs synchronously, so the returned task is already complete.
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            DbConnectionPool[] pools;
            lock (_databases)
            {
                // The pools are collected and the cache is cleared under the lock, then the pools
                // are disposed outside it, so a slow Dispose does not block GetDatabase.
                pools = _databases.Values.Select(d => d.Pool).ToArray();
                _databases.Clear();
            }
            foreach (var pool in pools)
                pool.Dispose();
        }
    }
}
