/*
 * Starts one background refresh of the tag combination list cache at startup and reports Started
 * without waiting for it. StopAsync cancels the refresh through the service's own token source,
 * then waits for it to end or for one minute, whichever comes first. The caller's token only cuts
 * that minute short. StopAsync expects StartAsync to have run, because Task.WhenAny rejects a null
 * task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListCacheStartupService : IStartupService
    {
        private readonly TagCombinationListCache _tagCombinationListCache;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private Task _refreshTask;

        public TagCombinationListCacheStartupService(TagCombinationListCache tagCombinationListCache)
        {
            _tagCombinationListCache = tagCombinationListCache;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }

        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            await _tagCombinationListCache
                .RefreshCacheIfStaleAsync(TimeSpan.Zero, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
