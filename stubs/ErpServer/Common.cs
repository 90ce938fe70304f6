// Local stand-in for the outside ERP/WMS web APIs that the integrations call (development and tests only):
// the shared pieces. A tiny router per integration port, an in-memory store per integration, signed tokens that
// survive a restart of this server, and the settings read from the program's own appsettings.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace ErpServer
{
    public delegate Task Handler(Ctx c);

    /// <summary>One request as a handler sees it.</summary>
    public sealed class Ctx
    {
        public HttpContext Http;
        public Service Service;
        public Dictionary<string, string> Route = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";

        public HttpRequest Request { get { return Http.Request; } }
        public Store Store { get { return Service.Store; } }

        public string Query(string name)
        {
            return Http.Request.Query.TryGetValue(name, out var v) ? v.ToString() : null;
        }

        public string Header(string name)
        {
            return Http.Request.Headers.TryGetValue(name, out var v) ? v.ToString() : null;
        }

        /// <summary>The body as JSON; null when it is empty or not JSON.</summary>
        public JsonNode Json()
        {
            if (string.IsNullOrWhiteSpace(Body)) return null;
            try { return JsonNode.Parse(Body); } catch (JsonException) { return null; }
        }

        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public Task SendJson(int status, JsonNode node)
        {
            Http.Response.StatusCode = status;
            Http.Response.ContentType = "application/json; charset=utf-8";
            return Http.Response.WriteAsync(node == null ? "null" : node.ToJsonString(Plain));
        }

        public Task SendText(int status, string contentType, string text)
        {
            Http.Response.StatusCode = status;
            Http.Response.ContentType = contentType;
            return Http.Response.WriteAsync(text ?? "");
        }
    }

    /// <summary>One outside API: its ports, routes and store.</summary>
    public sealed class Service
    {
        sealed class Route
        {
            public string Method;
            public string[] Segments;   // segment template; "{x}" captures one segment
            public string Prefix;       // set for "literal{*x}" templates: raw string prefix
            public string RestName;
            public Handler Handler;
        }

        public string Name;
        public List<int> Ports = new List<int>();
        public Store Store = new Store();
        readonly List<Route> routes = new List<Route>();

        public Service(string name) { Name = name; }

        /// <summary>
        /// Adds a route. The path is normalised to start with one slash; "{x}" takes one segment, a
        /// trailing "{*x}" takes the rest of the path after the literal text before it.
        /// </summary>
        public void Map(string method, string path, Handler handler)
        {
            if (path == null) return;
            path = "/" + path.Trim().TrimStart('/');
            var r = new Route { Method = method, Handler = handler };
            int star = path.IndexOf("{*", StringComparison.Ordinal);
            if (star >= 0)
            {
                r.Prefix = path.Substring(0, star);
                r.RestName = path.Substring(star + 2).TrimEnd('}');
            }
            else
            {
                r.Segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            }
            routes.Add(r);
        }

        /// <summary>Finds the handler; false when no route has this path (405 is told apart from 404).</summary>
        public bool TryMatch(string method, string path, Ctx ctx, out Handler handler, out bool pathKnown)
        {
            handler = null;
            pathKnown = false;
            var segs = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // literal routes win over capturing ones
            foreach (var r in routes.OrderBy(x => x.Prefix != null ? 2 : (x.Segments.Any(s => s.StartsWith("{")) ? 1 : 0)))
            {
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool ok;
                if (r.Prefix != null)
                {
                    ok = path.StartsWith(r.Prefix, StringComparison.OrdinalIgnoreCase) && path.Length > r.Prefix.Length;
                    if (ok) values[r.RestName] = Uri.UnescapeDataString(path.Substring(r.Prefix.Length).TrimEnd('/'));
                }
                else
                {
                    ok = r.Segments.Length == segs.Length;
                    for (int i = 0; ok && i < segs.Length; i++)
                    {
                        var t = r.Segments[i];
                        if (t.StartsWith("{") && t.EndsWith("}")) values[t.Trim('{', '}')] = Uri.UnescapeDataString(segs[i]);
                        else ok = string.Equals(t, segs[i], StringComparison.OrdinalIgnoreCase);
                    }
                }
                if (!ok) continue;
                pathKnown = true;
                if (!string.Equals(r.Method, method, StringComparison.OrdinalIgnoreCase)) continue;
                handler = r.Handler;
                foreach (var kv in values) ctx.Route[kv.Key] = kv.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Routes every service has, for filling master data and reading what the program posted:
        /// GET /_stub (collections and counts), GET/POST/DELETE /_stub/{collection}.
        /// </summary>
        public void MapStoreRoutes()
        {
            Map("GET", "_stub", c =>
            {
                var o = new JsonObject { ["service"] = Name };
                foreach (var name in c.Store.Names()) o[name] = c.Store.List(name).Count;
                return c.SendJson(200, o);
            });
            Map("GET", "_stub/{collection}", c => c.SendJson(200, new JsonArray(c.Store.List(c.Route["collection"]).Select(x => x.DeepClone()).ToArray())));
            Map("DELETE", "_stub/{collection}", c => { c.Store.Clear(c.Route["collection"]); return c.SendJson(200, new JsonObject { ["cleared"] = c.Route["collection"] }); });
            Map("POST", "_stub/{collection}", c =>
            {
                var node = c.Json();
                if (node == null) return c.SendJson(400, new JsonObject { ["error"] = "body must be a JSON object or array" });
                var items = node is JsonArray a ? a.ToList() : new List<JsonNode> { node };
                var added = new JsonArray();
                foreach (var item in items)
                {
                    if (item is JsonObject obj) added.Add(c.Store.Add(c.Route["collection"], (JsonObject)obj.DeepClone()).DeepClone());
                }
                Seeded?.Invoke(c.Route["collection"], added);
                return c.SendJson(200, added);
            });
        }

        /// <summary>Called after records are put in through /_stub, for services that keep derived data.</summary>
        public Action<string, JsonArray> Seeded;
    }

    /// <summary>In-memory collections of JSON records, with ids and a running sequence per service.</summary>
    public sealed class Store
    {
        readonly Dictionary<string, List<JsonObject>> collections = new Dictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);
        long sequence = 1000;
        public readonly object Lock = new object();

        public long Next() { lock (Lock) return ++sequence; }

        public List<JsonObject> List(string name)
        {
            lock (Lock)
            {
                if (!collections.TryGetValue(name, out var list)) collections[name] = list = new List<JsonObject>();
                return list;
            }
        }

        public IEnumerable<string> Names() { lock (Lock) return collections.Keys.ToList(); }

        public void Clear(string name) { lock (Lock) collections.Remove(name); }

        /// <summary>Adds a record; one without an "Id" gets the next number of the sequence.</summary>
        public JsonObject Add(string name, JsonObject record)
        {
            lock (Lock)
            {
                if (Json.Get(record, "Id") == null) record["Id"] = Next();
                else if (long.TryParse(Json.Str(record, "Id"), out long id) && id > sequence) sequence = id;
                List(name).Add(record);
                return record;
            }
        }

        public JsonObject Find(string name, string field, string value)
        {
            lock (Lock) return List(name).FirstOrDefault(r => string.Equals(Json.Str(r, field), value, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Small helpers over System.Text.Json nodes (property names matched without regard to case).</summary>
    public static class Json
    {
        public static JsonNode Get(JsonObject o, string name)
        {
            if (o == null) return null;
            foreach (var kv in o) if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        public static string Str(JsonObject o, string name) { return Text(Get(o, name)); }

        public static string Text(JsonNode n)
        {
            if (n == null) return null;
            if (n is JsonValue v)
            {
                if (v.TryGetValue(out string s)) return s;
                return v.ToJsonString().Trim('"');
            }
            return n.ToJsonString();
        }

        public static void Set(JsonObject o, string name, JsonNode value)
        {
            var key = o.Select(kv => kv.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;
            o[key] = value;
        }

        /// <summary>Every value of a property of this name anywhere in the tree, in document order.</summary>
        public static List<string> FindAll(JsonNode n, string name)
        {
            var found = new List<string>();
            Walk(n, (k, v) => { if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase) && v is JsonValue) found.Add(Text(v)); });
            return found;
        }

        public static void Walk(JsonNode n, Action<string, JsonNode> visit)
        {
            if (n is JsonObject o)
                foreach (var kv in o.ToList()) { visit(kv.Key, kv.Value); Walk(kv.Value, visit); }
            else if (n is JsonArray a)
                foreach (var x in a.ToList()) { visit(null, x); Walk(x, visit); }
        }

        /// <summary>Compares two scalars as numbers when both are numbers, else as text.</summary>
        public static int Compare(string a, string b)
        {
            if (decimal.TryParse(a, NumberStyles.Any, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(b, NumberStyles.Any, CultureInfo.InvariantCulture, out var y)) return x.CompareTo(y);
            if (DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d1) && DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d2)) return d1.CompareTo(d2);
            return string.Compare(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Tokens signed with this server's secret: "kind.subject.expiry.signature". They need no server memory, so a
    /// token that the program cached in its database still works after this server restarts.
    /// </summary>
    public static class Tokens
    {
        public static string Secret = "erp-stub-local-secret";

        public static string Issue(string kind, string subject, TimeSpan lifetime)
        {
            string payload = kind + "." + B64(subject) + "." + DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            return payload + "." + Sign(payload);
        }

        /// <summary>The subject of a valid, unexpired token of this kind; null otherwise.</summary>
        public static string Check(string kind, string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var parts = token.Split('.');
            if (parts.Length != 4 || parts[0] != kind) return null;
            string payload = parts[0] + "." + parts[1] + "." + parts[2];
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(payload)), Encoding.ASCII.GetBytes(parts[3]))) return null;
            if (!long.TryParse(parts[2], out long exp) || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp) return null;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '='))); }
            catch (FormatException) { return null; }
        }

        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        static string Sign(string payload)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }

        public static bool SameSecret(string a, string b)
        {
            if (a == null || b == null) return false;
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
        }
    }

    /// <summary>The program's settings file: ports, endpoint paths and the credentials it sends.</summary>
    public static class Settings
    {
        public static IConfiguration Config;
        public static string FilePath;

        public static void Load(string path)
        {
            FilePath = path;
            var b = new ConfigurationBuilder();
            if (path != null && File.Exists(path)) b.AddJsonFile(path, optional: false, reloadOnChange: false);
            b.AddEnvironmentVariables("ERPSTUB_");
            Config = b.Build();
        }

        public static string Get(string key, string fallback = null)
        {
            var v = Config?[key];
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        /// <summary>A port read from a Port key, else from the port of a BaseUri key, else the fallback.</summary>
        public static int Port(string portKey, string baseUriKey, int fallback)
        {
            if (portKey != null && int.TryParse(Get(portKey), out int p)) return p;
            if (baseUriKey != null && Uri.TryCreate(Get(baseUriKey) ?? "", UriKind.Absolute, out var u)) return u.Port;
            return fallback;
        }

        /// <summary>Looks for Cyrivel.Api/appsettings.json from the working folder and this program's folder upward.</summary>
        public static string FindProgramSettings()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                var d = new DirectoryInfo(start);
                while (d != null)
                {
                    var f = Path.Combine(d.FullName, "Cyrivel.Api", "appsettings.json");
                    if (File.Exists(f)) return f;
                    d = d.Parent;
                }
            }
            return null;
        }
    }
}
