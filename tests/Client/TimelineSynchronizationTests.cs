/*
 * Tests timeline synchronization against the test server. A server-homed timeline is copied to the
 * client as a replica, and local changes are published and then seen by a second client. A
 * device-homed timeline is turned into a replica whose private changes become public on sync, and
 * back into a master once settings drop it. The tests also cover which failures each home's
 * handler treats as handled, and how the startup scheduler syncs every configured server and
 * reports errors per timeline. The helpers run one sync, wait for its outcome and then for the run
 * to finish fully.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using Autofac;
using ManicTime.Client;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;
using static Tests.Client.ClientTestHost;

namespace Tests.Client
{
    public class TimelineSynchronizationTests
    {
        /// <summary>
        /// Builds a local Create change for a Tag whose name comes from the id; for example, 3
        /// gives "local3", which the second client later reads back.
        /// </summary>
        static Change NewChange(int entityId)
        {
            return new Change(null, ChangeType.Create, "Tag", entityId, null, new EntityValues { ["name"] = "local" + entityId }, true, DateTime.UtcNow);
        }

        /// <summary>
        /// Returns the first status after Started, which is Completed or an error; the waiter is
        /// set up before the run so that status cannot be missed.
        /// </summary>
        static async Task<TimelineSynchronizationStatusChanged> SyncAsync(IContainer client)
        {
            var service = client.Resolve<ServerSynchronizationService>();
            var done = WaitForAsync(service.Observe(), s => s.ChangeType != TimelineStatusChangeType.Started);
            // The server to sync is read from the current settings snapshot, exactly as the client
            // configured it.
            await service.SynchronizeAsync(client.Resolve<GlobalAppSettings>().GetSnapshot().GetServer());
            var status = await done;
            // The timeline counts as in sync until just after its status is out.
            await service.WaitForSynchronizationToCompleteAsync(None);
            return status;
        }

        /// <summary>
        /// Each test configures one timeline, so Single also asserts that no extra timeline was
        /// created.
        /// </summary>
        static async Task<Timeline> SingleTimelineAsync(IContainer client)
        {
            return (await client.Resolve<ITimelineService>().GetTimelinesAsync(None)).Single();
        }

        [Fact]
        public async Task ServerTimelineIsCopiedAndLocalChangesArePublished()
        {
            // The server starts with timeline "team" of schema Tags, and the test expects its
            // changes for entities 1 and 2.
            using var host = new ClientTestHost(ServerTimeline("team", "Tags", 2));
            // The last argument is a schema/home pair; here a Tags timeline that lives on the
            // server.
            var server = host.Server("main", "secret", "ManicTimeServer", "Tags/Server");
            var client = host.StartClient(host.WriteSettings("first", server));

            Assert.Equal(TimelineStatusChangeType.Completed, (await SyncAsync(client)).ChangeType);
            var replica = await SingleTimelineAsync(client);
            Assert.Equal("team", replica.TimelineKey);
            Assert.Equal(new[] { 1, 2 }, replica.PublicChangeLog.Changes.Select(c => c.EntityId));
            // The replica records 2 as the last change sequence it took from the master.
            Assert.Equal("2", replica.Properties.GetValueOrDefault("lastMasterChangeSequence").Value);

            // The new change goes into the replica; after the sync the server holds 3 changes and
            // the replica's private log is empty.
            await client.Resolve<ITimelineService>().SaveTimelineAsync(replica.AddChanges(NewChange(3)), None);
            Assert.Equal(TimelineStatusChangeType.Completed, (await SyncAsync(client)).ChangeType);
            var published = await SingleTimelineAsync(client);
            Assert.Equal(3, host.ServerChanges("team").Count);
            Assert.Equal(new[] { 1, 2, 3 }, published.PublicChangeLog.Changes.Select(c => c.EntityId));
            Assert.Empty(published.PrivateChangeLog.Changes);
            // The replica's last change id matches the change id the server gave the published
            // change, so the replica is level with the server.
            Assert.Equal((string)host.ServerChanges("team").Last()["changeId"], published.PublicChangeLog.LastChangeId.Format());

            // A sync with nothing new neither sends the change again nor duplicates it locally.
            await SyncAsync(client);
            Assert.Equal(3, host.ServerChanges("team").Count);
            Assert.Equal(3, (await SingleTimelineAsync(client)).PublicChangeLog.Changes.Length);

            // A second client on the same server receives the published change under its name
            // "local3".
            var second = host.StartClient(host.WriteSettings("second", server));
            await SyncAsync(second);
            Assert.Equal("local3", (await SingleTimelineAsync(second)).PublicChangeLog.Changes.Last().NewValues["name"]);
        }

        [Fact]
        public async Task DeviceTimelineIsPublishedAsReplicaAndBecomesMasterWhenNoLongerConfigured()
        {
            using var host = new ClientTestHost();
            var client = host.StartClient(host.WriteSettings("device", host.Server("main", "secret", "ManicTimeServer", "Activities/Device")));
            var timelines = client.Resolve<ITimelineService>();
            var environmentId = (await client.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(None)).EnvironmentId;
            var schema = ChangeLogSchemas.All.Single(s => s.Type.Name == "Activities");
            // The timeline's home environment is this device's own environment id, which makes it
            // a device timeline, and it holds two changes.
            await timelines.SaveTimelineAsync(new Timeline("mine", "My activities", schema, new SystemEnvironment { EnvironmentId = environmentId }, ChangeLog.Empty, null, null).AddChanges(NewChange(1), NewChange(2)), None);

            // Because settings list this timeline as device-homed, the changer makes it a replica:
            // its public log is emptied and the two changes move to the private log to await
            // publishing.
            await client.Resolve<TimelineMasterAndReplicaChanger>().ChangeTimelinesAsync(None);
            var replica = await timelines.GetTimelineAsync("mine", None);
            Assert.Empty(replica.PublicChangeLog.Changes);
            Assert.Equal(2, replica.PrivateChangeLog.Changes.Length);

            // The sync publishes both private changes to the server, and they come back as public
            // changes.
            Assert.Equal(TimelineStatusChangeType.Completed, (await SyncAsync(client)).ChangeType);
            Assert.Equal(2, host.ServerChanges("mine").Count);
            Assert.Equal(2, (await timelines.GetTimelineAsync("mine", None)).PublicChangeLog.Changes.Length);

            // These settings no longer list the timeline; a changer built by hand with them, but
            // sharing the client's cache, service, locks and device reader, turns the replica back
            // into a master.
            var withoutTimeline = new GlobalAppSettings(host.WriteSettings("other", host.Server("main", "secret", "ManicTimeServer")));
            await new TimelineMasterAndReplicaChanger(withoutTimeline, client.Resolve<ITimelineCache>(), timelines, client.Resolve<TimelineLockService>(), client.Resolve<IDeviceInfoReader>()).ChangeTimelinesAsync(None);
            var master = await timelines.GetTimelineAsync("mine", None);
            // As a master the timeline has no private log, and its public log keeps both changes.
            Assert.Null(master.PrivateChangeLog);
            Assert.Equal(2, master.PublicChangeLog.Changes.Length);
        }

        [Fact]
        public async Task HandlersDecideWhichFailuresAreHandled()
        {
            using var host = new ClientTestHost(ServerTimeline("team", "Tags", 1));
            var client = host.StartClient(host.WriteSettings("rules", host.Server("main", "secret", "ManicTimeServer", "Tags/Server")));
            var factory = client.Resolve<TimelineSynchronizationFactory>();
            var server = client.Resolve<GlobalAppSettings>().GetSnapshot().GetServer();
            var remote = factory.CreateRemote(server, server.Timelines[0]);
            var local = factory.CreateLocal(server.Timelines[0]);
            var handler = factory.CreateHandler(server, server.Timelines[0]);
            var deviceHandler = factory.CreateHandler(server, new SettingsServerTimeline { SchemaName = "Tags", Home = TimelineHome.Device });
            // Only the homes the factory knows get a handler; any other value throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => factory.CreateHandler(server, new SettingsServerTimeline { Home = "Elsewhere" }));

            var remoteState = await remote.GetTimelineStateAsync("team", None);
            var change = NewChange(2).With(RandomSequence.Create(2), false);
            // The previous change id "9-x" does not match the server's state, so adding is refused
            // as a conflict.
            var conflict = await Assert.ThrowsAsync<TimelineHasChangedException>(() => remote.AddPublicChangesAsync("team", remoteState.SchemaType, "server-env", RandomSequence.Parse("9-x"), new[] { change }, null, None));
            // Neither handler treats a conflict as handled, and the server still holds only its
            // one change.
            Assert.False(await handler.HandleSynchronizationExceptionAsync(conflict, local, remote, null, None));
            Assert.False(await deviceHandler.HandleSynchronizationExceptionAsync(conflict, local, remote, null, None));
            Assert.Single(host.ServerChanges("team"));

            // A missing timeline gives a null state when asked for it, but a not-found exception
            // when its changes are fetched; both handlers treat that exception as handled.
            Assert.Null(await remote.GetTimelineStateAsync("missing", None));
            var notFound = await Assert.ThrowsAsync<RemoteTimelineNotFoundException>(() => remote.GetNewPublicChangesAsync("missing", null, 10, None));
            Assert.True(await handler.HandleSynchronizationExceptionAsync(notFound, local, remote, null, None));
            Assert.True(await deviceHandler.HandleSynchronizationExceptionAsync(notFound, local, remote, null, None));

            var localState = await local.CreateTimelineReplicaAsync("team", "team", remoteState.SchemaType, remoteState.HomeEnvironment, null, None);
            // The local replica expects a different previous change id, so adding fails with a
            // synchronization exception.
            var stale = await Assert.ThrowsAsync<TimelineSynchronizationException>(() => local.AddPublicChangesAsync("team", RandomSequence.Parse("9-x"), new[] { change }, 2, None));
            // The server-home handler handles this by removing the local replica, which the null
            // state afterwards confirms.
            Assert.True(await handler.HandleSynchronizationExceptionAsync(stale, local, remote, new TimelineSynchronizationStates(localState, remoteState), None));
            Assert.Null(await local.GetTimelineStateAsync("team", None));
        }

        [Fact]
        public async Task SchedulerSyncsEachServerAtStartAndIntervalAndReportsErrors()
        {
            using var host = new ClientTestHost(ServerTimeline("team", "Tags", 1));
            var client = host.StartClient(host.WriteSettings("scheduled",
                host.Server("good", "secret", "ManicTimeServer", "Tags/Server"),
                host.Server("refused", "wrong", "ManicTimeServer", "Activities/Server")));
            // Replaying, connected before the start, keeps events from the startup run that fire
            // before the waits below subscribe.
            var events = client.Resolve<ServerSynchronizationService>().Observe().Replay();
            using var connection = events.Connect();
            var startup = client.Resolve<System.Collections.Generic.IEnumerable<IStartupService>>().OfType<ServerSynchronizationStartupService>().Single();
            await startup.StartAsync(None);

            // The refused server's Activities timeline reports an error whose base exception is
            // the authentication failure.
            var error = await WaitForAsync(events, s => s.ChangeType == TimelineStatusChangeType.ErrorOccured);
            Assert.Equal("Activities", error.ServerTimeline.SchemaName);
            Assert.Equal("Invalid username or password.", Assert.IsType<ManicTimeAuthenticationException>(error.Exception.GetBaseException()).Message);
            var completed = events.Where(s => s.ServerTimeline.SchemaName == "Tags" && s.ChangeType == TimelineStatusChangeType.Completed);
            // Skipping one Completed means this waits for a second completed Tags run, the one
            // that follows the startup run.
            await WaitForAsync(System.Reactive.Linq.Observable.Skip(completed, 1), s => true);
            await startup.StopAsync(None);
        }
    }
}
