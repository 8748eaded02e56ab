/*
 * Pools open database connections behind a semaphore that counts the connections handed out.
 * GetConnectionAsync takes a slot, then reuses the newest idle connection or opens a new one.
 * ReleaseConnection puts a connection back, closes idle ones past idleTime, and frees the slot.
 * Every connection taken must be released exactly once, or its slot stays used.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Database
{
    /// <summary>
    /// Hands out at most maxCount open connections at a time; a released connection is kept for reuse, and connections
    /// idle longer than idleTime are closed, down to minCount.
    /// </summary>
    public class DbConnectionPool : IDisposable
    {
        readonly Func<DbConnection> _createConnection;
        readonly int _minCount;
        readonly TimeSpan _idleTime;
        readonly SemaphoreSlim _available;
        /// <summary>
        /// Newest first: releases add at the front and takes remove from there, so the least
        /// recently used connections sit at the back, where expiry looks.
        /// </summary>
        readonly LinkedList<(DbConnection Connection, DateTime ReleasedAt)> _idle = new LinkedList<(DbConnection, DateTime)>();

        public DbConnectionPool(Func<DbConnection> createConnection, int minCount, int maxCount, TimeSpan idleTime, string name)
        {
            _createConnection = createConnection;
            _minCount = minCount;
            _idleTime = idleTime;
            _available = new SemaphoreSlim(maxCount, maxCount);
            Name = name;
        }

        public string Name { get; }

        public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            // This wait caps the connections handed out at maxCount; further callers wait until
            // one is released.
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (_idle)
                {
                    // Reusing the most recently released connection lets older ones age out.
                    if (_idle.Count > 0)
                    {
                        var connection = _idle.First.Value.Connection;
                        _idle.RemoveFirst();
                        return connection;
                    }
                }
                // The connection is opened outside the idle lock, so a slow open does not block
                // other callers.
                var newConnection = _createConnection();
                try
                {
                    await newConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // A connection that fails to open is disposed here, not handed out.
                    newConnection.Dispose();
                    throw;
                }
                return newConnection;
            }
            catch
            {
                // Any failure gives back the slot, so failed calls never reduce the pool's
                // capacity.
                _available.Release();
                throw;
            }
        }

        public void ReleaseConnection(DbConnection connection)
        {
            var expired = new List<DbConnection>();
            lock (_idle)
            {
                _idle.AddFirst((connection, DateTime.UtcNow));
                // Expiry runs only on release. For example, with minCount 1, idleTime 5 minutes
                // and an idle list holding A, released 10 minutes ago, releasing B makes [B, A].
                // The count of 2 is over 1 and A has been idle 10 minutes, so A is removed and B
                // stays.
                while (_idle.Count > _minCount && DateTime.UtcNow - _idle.Last.Value.ReleasedAt > _idleTime)
                {
                    expired.Add(_idle.Last.Value.Connection);
                    _idle.RemoveLast();
                }
            }
            // Expired connections are disposed outside the lock, before the slot is freed.
            expired.ForEach(c => c.Dispose());
            _available.Release();
        }

        public void Dispose()
        {
            // Only idle connections are disposed here, and the list is emptied.
            lock (_idle)
            {
                foreach (var idle in _idle)
                    idle.Connection.Dispose();
                _idle.Clear();
            }
        }
    }
}
