// Local stand-in for the web portal's classic ASP.NET SignalR endpoint (the program's NotificationHelper signals its
// hub "UserSessionHub" at the system parameter CurrentSystemURL + "/SignalR" with Microsoft.AspNet.SignalR.Client 2.x).
// It speaks the classic protocol for the calls that client makes: negotiate, connect over server-sent events or long
// polling (the client picks; web sockets are not offered), start, send (hub invocations), poll, reconnect and abort,
// under any path (the client adds its own "/signalr"). Each connection and each hub invocation is kept as one .json
// file in a folder (./portal, or --portal-dir / ERPSTUB_PortalDir) and as rows of Connections and Invocations. The
// invocation answer is the classic result message {"I": id}; a call to another hub than UserSessionHub, or without a
// known connection token, is refused. Port: Portal:Port of this server's settings, else 5118.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace ErpServer
{
    public static class Portal
    {
        const string Hub = "UserSessionHub";

        public static string Folder = "portal";
        static int counter;
        /// <summary>Open connections by connection token: the connection id.</summary>
        static readonly ConcurrentDictionary<string, string> connections = new ConcurrentDictionary<string, string>();

        public static Service Build()
        {
            var s = new Service("Web portal SignalR");
            s.Ports.Add(int.TryParse(Settings.Get("Portal:Port"), out int p) ? p : 5118);
            s.Map("GET", "{*path}", Handle);
            s.Map("POST", "{*path}", Handle);
            return s;
        }

        static Task Handle(Ctx c)
        {
            string path = c.Route["path"].TrimEnd('/');
            string action = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
            if (action == "negotiate") return Negotiate(c);
            if (action == "abort")
            {
                string token = c.Query("connectionToken");
                if (token != null) connections.TryRemove(token, out _);
                return c.SendText(200, "text/plain", "");
            }
            if (action == "ping") return c.SendJson(200, new JsonObject { ["Response"] = "pong" });
            string connectionId = Known(c);
            if (connectionId == null) return c.SendText(403, "text/plain", "Unrecognized user identity or connection token");
            switch (action)
            {
                case "connect":
                case "reconnect":
                    Keep("connect", connectionId, new JsonObject
                    {
                        ["Action"] = action,
                        ["ConnectionId"] = connectionId,
                        ["Transport"] = c.Query("transport"),
                        ["ConnectionData"] = c.Query("connectionData"),
                        ["QueryString"] = c.Request.QueryString.Value,
                        ["Received"] = DateTime.UtcNow.ToString("o"),
                    }, c.Store, "Connections");
                    return Connect(c, connectionId, action == "connect");
                case "start":
                    return c.SendJson(200, new JsonObject { ["Response"] = "started" });
                case "poll":
                    return Poll(c, connectionId);
                case "send":
                    return Send(c, connectionId);
                default:
                    return c.SendText(404, "text/plain", "No SignalR action " + action);
            }
        }

        static Task Negotiate(Ctx c)
        {
            string hubs = c.Query("connectionData");
            if (hubs != null && !NamesHub(hubs))
                return c.SendText(500, "text/plain", "No hub of the names asked for: " + hubs + " (this portal has " + Hub + ")");
            string connectionId = Guid.NewGuid().ToString();
            string token = Guid.NewGuid().ToString("N") + ":" + connectionId;
            connections[token] = connectionId;
            return c.SendJson(200, new JsonObject
            {
                ["Url"] = "/signalr",
                ["ConnectionToken"] = token,
                ["ConnectionId"] = connectionId,
                ["KeepAliveTimeout"] = null,
                ["DisconnectTimeout"] = 30.0,
                ["ConnectionTimeout"] = 110.0,
                ["TryWebSockets"] = false,
                ["ProtocolVersion"] = c.Query("clientProtocol") ?? "1.5",
                ["TransportConnectTimeout"] = 5.0,
                ["LongPollDelay"] = 0.0,
            });
        }

        static bool NamesHub(string connectionData)
        {
            try
            {
                return JsonNode.Parse(connectionData) is JsonArray a && a.OfType<JsonObject>().Any(h => string.Equals(Json.Str(h, "name"), Hub, StringComparison.OrdinalIgnoreCase));
            }
            catch (System.Text.Json.JsonException) { return false; }
        }

        static string Known(Ctx c)
        {
            string token = c.Query("connectionToken");
            return token != null && connections.TryGetValue(token, out var id) ? id : null;
        }

        static string Init(string connectionId)
        {
            return new JsonObject { ["C"] = "s-0," + connectionId.Substring(0, 8), ["S"] = 1, ["M"] = new JsonArray() }.ToJsonString();
        }

        /// <summary>Server-sent events: the stream stays open (nothing more is pushed) until the client leaves; long polling: the init answer.</summary>
        static async Task Connect(Ctx c, string connectionId, bool first)
        {
            string transport = c.Query("transport");
            if (transport == "serverSentEvents")
            {
                var response = c.Http.Response;
                response.StatusCode = 200;
                response.ContentType = "text/event-stream";
                await response.WriteAsync("data: initialized\n\n");
                if (first) await response.WriteAsync("data: " + Init(connectionId) + "\n\n");
                await response.Body.FlushAsync();
                try { await Task.Delay(Timeout.Infinite, c.Http.RequestAborted); }
                catch (OperationCanceledException) { }
                return;
            }
            if (transport == "longPolling")
            {
                await c.SendText(200, "application/json; charset=UTF-8", first ? Init(connectionId) : new JsonObject { ["C"] = "s-0," + connectionId.Substring(0, 8), ["M"] = new JsonArray() }.ToJsonString());
                return;
            }
            await c.SendText(400, "text/plain", "Transport " + (transport ?? "(none)") + " is not served here: serverSentEvents or longPolling");
        }

        /// <summary>Long polling: nothing is ever pushed, so each poll is answered empty after a while (or when the client leaves).</summary>
        static async Task Poll(Ctx c, string connectionId)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(20), c.Http.RequestAborted); }
            catch (OperationCanceledException) { return; }
            await c.SendText(200, "application/json; charset=UTF-8", new JsonObject { ["C"] = "s-0," + connectionId.Substring(0, 8), ["M"] = new JsonArray() }.ToJsonString());
        }

        /// <summary>A hub invocation, form field data = {"H": hub, "M": method, "A": [args], "I": id}: kept, answered {"I": id}.</summary>
        static Task Send(Ctx c, string connectionId)
        {
            string data = null;
            foreach (var pair in c.Body.Split('&'))
            {
                var kv = pair.Split('=', 2);
                if (kv.Length == 2 && kv[0] == "data") data = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
            }
            JsonObject call;
            try { call = data == null ? null : JsonNode.Parse(data) as JsonObject; }
            catch (System.Text.Json.JsonException) { call = null; }
            if (call == null) return c.SendText(400, "text/plain", "The send body must be the form field data with a hub invocation");
            string id = Json.Str(call, "I");
            if (!string.Equals(Json.Str(call, "H"), Hub, StringComparison.OrdinalIgnoreCase))
                return c.SendJson(200, new JsonObject { ["I"] = id, ["E"] = "'" + Json.Str(call, "H") + "' Hub could not be resolved." });
            Keep("send-" + Json.Str(call, "M"), connectionId, new JsonObject
            {
                ["ConnectionId"] = connectionId,
                ["Hub"] = Json.Str(call, "H"),
                ["Method"] = Json.Str(call, "M"),
                ["Arguments"] = Json.Get(call, "A")?.DeepClone() ?? new JsonArray(),
                ["InvocationId"] = id,
                ["Transport"] = c.Query("transport"),
                ["Received"] = DateTime.UtcNow.ToString("o"),
            }, c.Store, "Invocations");
            return c.SendJson(200, new JsonObject { ["I"] = id });
        }

        /// <summary>Keeps the record as a row of the collection and as a new .json file (written aside, then moved in place).</summary>
        static void Keep(string what, string connectionId, JsonObject record, Store store, string collection)
        {
            string folder = Path.GetFullPath(Folder);
            Directory.CreateDirectory(folder);
            int n = Interlocked.Increment(ref counter);
            string safe = new string(what.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
            string path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + n.ToString("D4") + "-" + safe + "-" + connectionId.Substring(0, 8) + ".json");
            record["File"] = path;
            File.WriteAllText(path + ".tmp", record.ToJsonString(), new UTF8Encoding(false));
            File.Move(path + ".tmp", path);
            store.Add(collection, record);
        }
    }
}
