/*
 * Checks end to end that a client started with all its start-up services syncs with the local test
 * server. The server holds a Tags timeline "team" with two changes, and the client's settings
 * point at it with the matching password. The test waits for the first status other than Started,
 * then expects Completed and both changes in the client's public change log.
 */
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client;
using ManicTime.Client.Synchronization;
using Shared.Storage.Timelines;
using Xunit;
using static Tests.Client.ClientTestHost;

namespace Tests.Client
{
    public class ClientStartTests
    {
        [Fact]
        public async Task StartedClientSyncsWithTheServer()
        {
            using var host = new ClientTestHost(ServerTimeline("team", "Tags", 2));
            var client = host.StartClient(host.WriteSettings("client", host.Server("main", "secret", "ManicTimeServer", "Tags/Server")), all: true);
            var completed = await WaitForAsync(client.Resolve<ServerSynchronizationService>().Observe(), s => s.ChangeType != TimelineStatusChangeType.Started);
            Assert.Equal(TimelineStatusChangeType.Completed, completed.ChangeType);
            Assert.Equal(2, (await client.Resolve<ITimelineService>().GetTimelineAsync("team", None)).PublicChangeLog.Changes.Length);
        }
    }
}
