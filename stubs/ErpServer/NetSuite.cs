// Local stand-in for the outside GARVONIA Oracle NetSuite RESTlets: POST /app/site/hosting/restlet.nl?script=&deploy=
// signed with OAuth 1.0a (HMAC-SHA256, token-based): the consumer key, token and signature are checked against
// the ABJ settings and a missing or wrong one is refused with 401. Item receipts (script 164/273), fulfilments (165)
// and adjustments (171) are kept and answered {"Success", "Message", "Receipt_Id"}. The port is NetSuite:Port of
// this server's settings, else the port of the program's ABJ:BaseUrl (5113).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class NetSuite
    {
        static readonly HashSet<string> nonces = new HashSet<string>();

        public static Service Build()
        {
            var s = new Service("GARVONIA NetSuite");
            s.Ports.Add(int.TryParse(Settings.Get("NetSuite:Port"), out int p) ? p : Settings.Port(null, "ABJ:BaseUrl", 5113));
            s.Map("POST", "app/site/hosting/restlet.nl", Restlet);
            return s;
        }

        static string Enc(string s) { return Uri.EscapeDataString(s ?? ""); }

        /// <summary>Checks the OAuth 1.0a header; returns an error text, or null when it is valid.</summary>
        static string CheckOAuth(Ctx c)
        {
            var header = c.Header("Authorization") ?? "";
            if (!header.StartsWith("OAuth ", StringComparison.OrdinalIgnoreCase)) return "missing OAuth authorization";
            var p = new Dictionary<string, string>();
            foreach (var part in header.Substring(6).Split(','))
            {
                var kv = part.Trim().Split('=', 2);
                if (kv.Length == 2) p[kv[0].Trim()] = Uri.UnescapeDataString(kv[1].Trim().Trim('"'));
            }
            string Get(string k) { return p.TryGetValue(k, out var v) ? v : null; }
            // The realm parameter is read from the header but never checked here, while NetSuite
            // refuses a token-based login whose realm does not name the account.
            if (!Tokens.SameSecret(Get("oauth_consumer_key"), Settings.Get("ABJ:ConsumerKey"))) return "INVALID_LOGIN_ATTEMPT: consumer key";
            if (!Tokens.SameSecret(Get("oauth_token"), Settings.Get("ABJ:Token"))) return "INVALID_LOGIN_ATTEMPT: token";
            if (!string.Equals(Get("oauth_signature_method"), "HMAC-SHA256", StringComparison.OrdinalIgnoreCase)) return "INVALID_LOGIN_ATTEMPT: signature method";
            if (!long.TryParse(Get("oauth_timestamp"), out long ts) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 300) return "INVALID_LOGIN_ATTEMPT: timestamp";

            // signature base string: method, URL without query, then every query and oauth_ parameter sorted
            var all = new List<KeyValuePair<string, string>>();
            foreach (var q in c.Request.Query) foreach (var v in q.Value) all.Add(new KeyValuePair<string, string>(Enc(q.Key), Enc(v)));
            foreach (var kv in p.Where(x => x.Key.StartsWith("oauth_") && x.Key != "oauth_signature")) all.Add(new KeyValuePair<string, string>(Enc(kv.Key), Enc(kv.Value)));
            string normalized = string.Join("&", all.OrderBy(x => x.Key, StringComparer.Ordinal).ThenBy(x => x.Value, StringComparer.Ordinal).Select(x => x.Key + "=" + x.Value));
            var req = c.Request;
            string url = req.Scheme.ToLowerInvariant() + "://" + req.Host.Value.ToLowerInvariant() + req.PathBase + req.Path;
            string baseString = req.Method.ToUpperInvariant() + "&" + Enc(url) + "&" + Enc(normalized);
            string key = Enc(Settings.Get("ABJ:ConsumerSecret")) + "&" + Enc(Settings.Get("ABJ:TokenSecret"));
            string expected;
            using (var h = new HMACSHA256(Encoding.ASCII.GetBytes(key))) expected = Convert.ToBase64String(h.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            if (!Tokens.SameSecret(Get("oauth_signature"), expected)) return "INVALID_LOGIN_ATTEMPT: signature";
            lock (nonces) if (!nonces.Add(Get("oauth_nonce") + ts)) return "INVALID_LOGIN_ATTEMPT: nonce used before";
            return null;
        }

        static Task Restlet(Ctx c)
        {
            string error = CheckOAuth(c);
            if (error != null)
                return c.SendJson(401, new JsonObject { ["error"] = new JsonObject { ["code"] = "INVALID_LOGIN_ATTEMPT", ["message"] = error } });
            string script = c.Query("script"), deploy = c.Query("deploy");
            // The deploy value is only echoed back, and any value or none is accepted, whereas
            // NetSuite finds a RESTlet by its script id and its deployment id together.
            string kind = script == "164" || script == "273" ? "ItemReceipts" : script == "165" ? "ItemFulfillments" : script == "171" ? "ItemAdjustments" : null;
            if (kind == null) return c.SendJson(400, new JsonObject { ["error"] = new JsonObject { ["code"] = "SSS_INVALID_SCRIPTLET_ID", ["message"] = "No RESTlet script " + script } });
            var body = c.Json();
            if (body == null) return c.SendJson(200, new JsonObject { ["Success"] = false, ["Message"] = "Body is not JSON", ["Receipt_Id"] = null });
            var kept = new JsonObject { ["Script"] = script, ["Deploy"] = deploy, ["Body"] = body.DeepClone() };
            c.Store.Add(kind, kept);
            string id = Json.Str(kept, "Id");
            int lines = body is JsonArray a ? a.Count : (body as JsonObject)?.Select(kv => kv.Value as JsonArray).Where(x => x != null).Sum(x => x.Count) ?? 0;
            return c.SendJson(200, new JsonObject
            {
                ["Success"] = true,
                ["Message"] = $"{kind.TrimEnd('s')} {id} created ({lines} line(s), script {script} deploy {deploy})",
                ["Receipt_Id"] = id,
            });
        }
    }
}
