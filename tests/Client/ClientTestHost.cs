/*
 * Runs the in-memory sync server on a free loopback port and builds real client containers against
 * it. Each client gets its own settings file and data folder under one temporary directory. A test
 * creates the host with server timelines, writes settings with Server and WriteSettings, starts a
 * client with StartClient and awaits events with WaitForAsync. Dispose stops started services in
 * reverse order, disposes the containers, closes the server, clears SQLite pools and deletes the
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Timelines;
using SyncServer;

namespace Tests.Client
{
    /// <summary>
    /// The stand-in server on a free loopback port, and clients built as the client's start builds them.
    /// </summary>
    public sealed class ClientTestHost : IDisposable
    {
        public static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Each host gets its own new temporary folder, which Dispose deletes with everything in
        /// it.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("client").FullName;
        readonly List<IContainer> _containers = new List<IContainer>();
        readonly List<IStartupService> _started = new List<IStartupService>();
        readonly global::SyncServer.SyncServer _server;

        public ClientTestHost(params JsonObject[] serverTimelines)
        {
            // There is a single user, "ann" with password "secret". Server() always sends userName
            // "ann", so only its password argument decides whether the token request succeeds.
            State = new ServerState { EnvironmentId = "server-env", Users = { new User { UserName = "ann", Password = "secret" } } };
            State.Timelines.AddRange(serverTimelines);
            // Port 0 makes the system pick a free port. The port is read and the listener released
            // before the server binds that same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new global::SyncServer.SyncServer(Port, State);
            _server.Start();
        }

        public ServerState State { get; }
        public int Port { get; }

        public static JsonObject ServerTimeline(string key, string schema, int changeCount)
        {
            // Change ids run "1-s", "2-s" and so on, which RandomSequence reads as sequence 1, 2
            // with random part "s". lastChangeId matches the last of them, or is null when there
            // are no changes.
            var changes = new JsonArray(Enumerable.Range(1, changeCount).Select(i => (JsonNode)new JsonObject
            {
                ["changeId"] = i + "-s", ["changeType"] = "Create", ["entityType"] = "Tag", ["entityId"] = i, ["newValues"] = new JsonObject { ["name"] = "tag" + i },
            }).ToArray());
            return new JsonObject
            {
                ["timelineKey"] = key, ["name"] = key, ["lastChangeId"] = changeCount == 0 ? null : changeCount + "-s", ["changes"] = changes,
                ["schema"] = new JsonObject { ["name"] = schema, ["version"] = "1.0", ["baseSchema"] = new JsonObject { ["name"] = "Timeline", ["version"] = "1.0" } },
                ["homeEnvironment"] = new JsonObject { ["environmentId"] = "server-env", ["deviceName"] = "server" },
            };
        }

        public JsonArray ServerChanges(string key)
        {
            // Takes the same lock the server holds while handling a request. It returns the
            // server's own array, not a copy.
            lock (State)
                return State.Timelines.Single(t => (string)t["timelineKey"] == key)["changes"].AsArray();
        }

        /// <summary>
        /// Each timeline spec has the form "schema/home"; for example, "Tags/Server" becomes
        /// schemaName Tags and home Server. A spec without a slash throws IndexOutOfRangeException
        /// when the sequence is enumerated.
        /// </summary>
        public object Server(string id, string password, string serverType, params string[] timelines)
        {
            return new
            {
                id, serverType, url = "http://127.0.0.1:" + Port + "/", syncInterval = 1,
                credentials = new { userName = "ann", password },
                timelines = timelines.Select(t => new { schemaName = t.Split('/')[0], home = t.Split('/')[1] }),
            };
        }

        /// <summary>
        /// A settings file of a client with its own data dir.
        /// </summary>
        public string WriteSettings(string name, params object[] servers)
        {
            var path = Path.Combine(_dir, name + ".json");
            // The data dir is a sibling folder named after the client, so two clients from one
            // host keep separate databases.
            File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object> { ["paths.dataDir"] = Path.Combine(_dir, name), ["servers"] = servers }));
            return path;
        }

        /// <summary>
        /// Builds the client as its start does and starts its storage, or, with all, every start-up service.
        /// </summary>
        public IContainer StartClient(string settingsPath, bool all = false)
        {
            // The container is recorded before any service starts, so Dispose still releases it if
            // starting throws.
            var container = MainClass.BuildContainer(new GlobalAppSettings(settingsPath));
            _containers.Add(container);
            if (all)
                _started.AddRange(MainClass.StartServices(container));
            else
                foreach (var service in container.Resolve<IEnumerable<Lazy<IStartupService>>>().Select(s => s.Value).Where(s => s is SqlDatabaseUpdater || s is TimelineService))
                    service.StartAsync(None).GetAwaiter().GetResult();
            return container;
        }

        public static Task<T> WaitForAsync<T>(IObservable<T> observable, Func<T, bool> predicate, int seconds = 20)
        {
            // Completes with the first value that matches the predicate. If none arrives within
            // the given seconds, the task faults with a TimeoutException.
            return observable.FirstAsync(predicate).Timeout(TimeSpan.FromSeconds(seconds)).ToTask();
        }

        public void Dispose()
        {
            // Services stop in reverse start order before their containers are disposed.
            // ClearAllPools closes pooled SQLite connections that can keep database files open,
            // which would make the directory delete fail.
            _started.AsEnumerable().Reverse().ToList().ForEach(s => s.StopAsync(None).GetAwaiter().GetResult());
            _containers.ForEach(c => c.Dispose());
            _server.Dispose();
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dir, true);
        }
    }
}
