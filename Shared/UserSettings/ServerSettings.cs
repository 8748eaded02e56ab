/*
 * Counts running server-side loads with interlocked operations. Each Begin call increments the
 * count and returns an object built with the matching decrement. The flag reads true while the
 * count is above zero.
 */
using System;
using System.Threading;

namespace Oblatix.ManicTime.UserSettings
{
    /// <summary>
    /// Counts the loads from the server that are running.
    /// </summary>
    public class ServerSettings
    {
        int _serverSideLoadCount;

        public bool IsServerSideLoadInProgress
        {
            get { return Volatile.Read(ref _serverSideLoadCount) > 0; }
        }

        public IDisposable BeginServerSidePerformLoadProcess()
        {
            Interlocked.Increment(ref _serverSideLoadCount);
            return new Oblatix.ManicTime.Shared.AsyncHelpers.AsyncLock.Releaser(() => Interlocked.Decrement(ref _serverSideLoadCount));
        }
    }
}
