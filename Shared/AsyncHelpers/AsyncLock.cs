/*
 * Provides two awaitable mutual-exclusion locks built on SemaphoreSlim with a count of one:
 * AsyncLock for a single lock and AsyncLockWithKey for one lock per string key. Both return a
 * Releaser, which runs its release action at most once however often it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// A lock that can be awaited; disposing the result releases it.
    /// </summary>
    public class AsyncLock
    {
        readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
        {
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Returned only after the wait succeeds; a cancelled wait throws and holds nothing.
            return new Releaser(() => _semaphore.Release());
        }

        internal class Releaser : IDisposable
        {
            Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                // Exchange clears the action atomically, so a second or concurrent Dispose finds
                // null and does not release the semaphore again.
                Interlocked.Exchange(ref _release, null)?.Invoke();
            }
        }
    }

    /// <summary>
    /// One awaitable lock per key; with removeUnusedKeys a key's lock is dropped when nobody holds or waits for it.
    /// </summary>
    public class AsyncLockWithKey
    {
        readonly bool _removeUnusedKeys;
        readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new Dictionary<string, (SemaphoreSlim, int)>();

        public AsyncLockWithKey(bool removeUnusedKeys)
        {
            _removeUnusedKeys = removeUnusedKeys;
        }

        public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            SemaphoreSlim semaphore;
            lock (_locks)
            {
                // Users is counted before waiting, so a key with waiters is never removed and
                // every caller of that key shares one semaphore.
                var entry = _locks.TryGetValue(key, out var existing) ? existing : (new SemaphoreSlim(1, 1), 0);
                _locks[key] = (entry.Item1, entry.Item2 + 1);
                semaphore = entry.Item1;
            }
            try
            {
                await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A cancelled or failed wait gives up its count without releasing a semaphore it
                // never got.
                Leave(key);
                throw;
            }
            return new AsyncLock.Releaser(() =>
            {
                // The semaphore is released before the count drops, so a waiter can enter while
                // the entry still exists.
                semaphore.Release();
                Leave(key);
            });
        }

        void Leave(string key)
        {
            lock (_locks)
            {
                var entry = _locks[key];
                // For example, A holds a key (Users 1) and B waits (Users 2). A's release leaves 1
                // and lets B in, and B's release removes the key. Without removal, the entry stays
                // with 0 users.
                if (entry.Users == 1 && _removeUnusedKeys)
                    _locks.Remove(key);
                else
                    _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }
}
