// Stand-in of the synchronization server, written from the client's calls: it keeps users, one tag combination list
// and timelines in memory (optionally loaded from a JSON state file) and answers the token endpoint, the v3 timeline
// calls and the v2 tag combination list on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SyncServer
{
    public class ServerState
    {
        public string EnvironmentId { get; set; } = Guid.NewGuid().ToString("N");
        public string DeviceName { get; set; } = "sync-server";
        public List<User> Users { get; set; } = new List<User>();
        public TagCombinationList TagCombinationList { get; set; } = new TagCombinationList();
        public List<JsonObject> Timelines { get; set; } = new List<JsonObject>();
    }

    public class User
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class TagCombinationList
    {
        public string ETag { get; set; } = "\"1\"";
        public string[] TagCombinations { get; set; } = new string[0];
    }

    /// <summary>
    /// Each timeline is the JSON object a client gets (without its changes), plus "changes" and "isReadOnly".
    /// </summary>
    public class SyncServer : IDisposable
    {
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        readonly HttpListener _listener = new HttpListener();
        readonly HashSet<string> _tokens = new HashSet<string>();
        readonly ServerState _state;

        public SyncServer(int port, ServerState state)
        {
            _state = state;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static ServerState LoadState(string path)
        {
            return path == null ? new ServerState() : JsonSerializer.Deserialize<ServerState>(File.ReadAllText(path), Json);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var (status, answer) = (404, (object)null);
            lock (_state)
            {
                response.AddHeader("X-Environment-Id", _state.EnvironmentId);
                var path = request.Url.AbsolutePath.Trim('/');
                if (path == "manictime/v3/token" && request.HttpMethod == "POST")
                    (status, answer) = Token(body);
                else if (_state.Users.Count > 0 && !_tokens.Contains((request.Headers["Authorization"] ?? "").Replace("Bearer ", "")))
                {
                    response.AddHeader("WWW-Authenticate", "Bearer");
                    status = 401;
                }
                else if (path == "manictime/v2/tagcombinationlist" && request.HttpMethod == "GET")
                {
                    response.AddHeader("ETag", _state.TagCombinationList.ETag);
                    (status, answer) = request.Headers["If-None-Match"] == _state.TagCombinationList.ETag
                        ? (304, null)
                        : (200, new { tagCombinationListId = 1, cacheTimestamp = _state.TagCombinationList.ETag, tagCombinations = _state.TagCombinationList.TagCombinations.Select(t => new { tags = t }) });
                }
                else if (path == "manictime/v3/timelines")
                    (status, answer) = request.HttpMethod == "POST"
                        ? CreateTimeline(JsonNode.Parse(body).AsObject())
                        : (200, new { timelines = _state.Timelines.Select(t => Resource(t, null)).ToArray() });
                else if (path.StartsWith("manictime/v3/timelines/"))
                {
                    var parts = path.Substring("manictime/v3/timelines/".Length).Split('/');
                    var timeline = _state.Timelines.FirstOrDefault(t => (string)t["timelineKey"] == parts[0]);
                    if (timeline == null)
                        status = 404;
                    else if (parts.Length == 2 && parts[1] == "changes")
                        (status, answer) = (200, Resource(timeline, GetChanges(timeline, request.QueryString["afterId"], int.Parse(request.QueryString["maxCount"] ?? "1000"))));
                    else if (request.HttpMethod == "POST")
                        (status, answer) = AddChanges(timeline, JsonNode.Parse(body).AsObject());
                    else
                        (status, answer) = (200, Resource(timeline, null));
                }
            }
            response.StatusCode = status;
            if (answer != null)
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(answer, Json);
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        (int, object) Token(string body)
        {
            var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.ElementAtOrDefault(1) ?? ""));
            if (!_state.Users.Any(u => u.UserName == form.GetValueOrDefault("username") && u.Password == form.GetValueOrDefault("password")))
                return (400, new { error = "invalid_grant" });
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return (200, new { token });
        }

        (int, object) CreateTimeline(JsonObject request)
        {
            var key = (string)request["timelineKey"] ?? Guid.NewGuid().ToString("N");
            if (_state.Timelines.Any(t => (string)t["timelineKey"] == key))
                return (409, null);
            var timeline = new JsonObject
            {
                ["timelineKey"] = key,
                ["name"] = (string)request["name"] ?? (string)request["schema"]?["name"],
                ["schema"] = request["schema"]?.DeepClone(),
                ["isReadOnly"] = (bool?)request["isReadOnly"] ?? false,
                ["properties"] = request["properties"]?.DeepClone(),
                ["homeEnvironment"] = new JsonObject { ["environmentId"] = _state.EnvironmentId, ["deviceName"] = _state.DeviceName },
                ["changes"] = new JsonArray(),
            };
            _state.Timelines.Add(timeline);
            return (200, Resource(timeline, null));
        }

        /// <summary>
        /// Changes are taken only after the last change the client expects, from the environment it expects (else 409).
        /// </summary>
        (int, object) AddChanges(JsonObject timeline, JsonObject request)
        {
            if ((string)request["expectedLastChangeId"] != (string)timeline["lastChangeId"] ||
                (string)request["expectedEnvironmentId"] != (string)timeline["homeEnvironment"]["environmentId"])
                return (409, null);
            var changes = request["changes"].AsArray();
            foreach (var change in changes)
                timeline["changes"].AsArray().Add(change.DeepClone());
            if (changes.Count > 0)
                timeline["lastChangeId"] = (string)changes.Last()["changeId"];
            return (200, Resource(timeline, null));
        }

        static JsonArray GetChanges(JsonObject timeline, string afterId, int maxCount)
        {
            var changes = timeline["changes"].AsArray().ToList();
            var after = string.IsNullOrEmpty(afterId) ? 0 : changes.FindIndex(c => (string)c["changeId"] == afterId) + 1;
            return new JsonArray(changes.Skip(after).Take(maxCount).Select(c => c.DeepClone()).ToArray());
        }

        static JsonObject Resource(JsonObject timeline, JsonArray changes)
        {
            var resource = timeline.DeepClone().AsObject();
            resource.Remove("isReadOnly");
            resource["changes"] = changes;
            resource["links"] = new JsonArray(new JsonObject { ["rel"] = "manictime/addchanges", ["href"] = "manictime/v3/timelines/" + timeline["timelineKey"] });
            return resource;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Arguments: the port on 127.0.0.1, then optionally the state file. Runs until Enter (or Ctrl+C).
        /// </summary>
        public static void Main(string[] args)
        {
            using (var server = new SyncServer(int.Parse(args[0]), SyncServer.LoadState(args.ElementAtOrDefault(1))))
            {
                server.Start();
                Console.WriteLine("Listening on http://127.0.0.1:{0}/", args[0]);
                if (Console.ReadLine() == null)
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
