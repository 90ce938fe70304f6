// Local stand-in for the outside PELVILIX ERP API (an M3-style MI REST service): OAuth2 password-grant token,
// then GET calls with the transaction fields in the query and a bearer token, answered in MI XML (miResult with
// MIRecord/NameValue rows, or ErrorMessage/Message). Message numbers (MSGN), transfer and delivery numbers are
// made here; delivery orders are listed back from what AddDO + PrcWhsTran posted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Pelvilix
    {
        const string S = "Pelvilix:";

        public static Service Build()
        {
            var s = new Service("Pelvilix");
            s.Ports.Add(Settings.Port(S + "URISettings:Port", S + "URISettings:BaseUri", 5101));

            s.Map("POST", Ep("TokenEndpoint"), Token);
            // inbound: warehouse message head, pack, lines, then process
            s.Map("GET", Ep("AddWhsHeadEndpoint"), c => Authed(c, "AddWhsHead", new[] { "CONO", "WHLO" }, AddWhsHead));
            s.Map("GET", Ep("AddWhsPackEndpoint"), c => Authed(c, "AddWhsPack", new[] { "MSGN", "PACN" }, AddToMessage("Packs")));
            s.Map("GET", Ep("AddWhsLineEndpoint"), c => Authed(c, "AddWhsLine", new[] { "MSGN", "ITNO" }, AddToMessage("Lines")));
            s.Map("GET", Ep("PrcWhsTranEndpoint"), c => Authed(c, "PrcWhsTran", new[] { "MSGN" }, PrcWhsTran));
            // outbound
            s.Map("GET", Ep("AddDOEndpoint"), c => Authed(c, "AddDO", new[] { "CONO", "WHLO", "ITNO" }, AddDO));
            s.Map("GET", Ep("AddDOPickEndpoint"), c => Authed(c, "AddDOPick", new[] { "WHLO", "ITNO" }, Record("Picks")));
            s.Map("GET", Ep("AddPOReceiptEndpoint"), c => Authed(c, "AddPoReceipt", new[] { "CONO", "WHLO", "ITNO", "QTY" }, Record("POReceipts")));
            s.Map("GET", Ep("FinishMarkEndpoint"), c => Authed(c, "FinishMark", new[] { "CONO", "PUNO" }, Record("ClosedPOs")));
            // PH lists
            s.Map("GET", Ep("LstDOHeadEndpoint"), c => Authed(c, "LstDOHead", new[] { "MGRORN" }, LstDOHead));
            s.Map("GET", Ep("LstGetDELEndpoint"), c => Authed(c, "LstGetDEL", new[] { "F_RORN" }, LstGetDEL));
            // picking functions (create / remove / update a picking order), see PelvilixFunction.cs
            PelvilixFunction.Map(s);
            return s;
        }

        static string Ep(string key) { return Settings.Get(S + "URISettings:" + key, "api/" + key); }

        /// <summary>Password grant (and refresh grant) checked against the configured client and user.</summary>
        static Task Token(Ctx c)
        {
            var form = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (c.Body ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                form[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            form.TryGetValue("grant_type", out var grant);
            form.TryGetValue("client_id", out var clientId);
            form.TryGetValue("client_secret", out var clientSecret);
            // Client credentials are read only from the form body, so a client that sends them
            // with HTTP Basic authentication gets invalid_client here, although OAuth 2.0 requires
            // the token endpoint to accept that scheme for clients with a password.
            if (!Tokens.SameSecret(clientId, Settings.Get(S + "AuthSettings:ClientId")) || !Tokens.SameSecret(clientSecret, Settings.Get(S + "AuthSettings:ClientSecret")))
                return c.SendJson(401, new JsonObject { ["error"] = "invalid_client" });
            string user;
            if (grant == "password")
            {
                form.TryGetValue("username", out user);
                form.TryGetValue("password", out var password);
                if (!Tokens.SameSecret(user, Settings.Get(S + "AuthSettings:Username")) || !Tokens.SameSecret(password, Settings.Get(S + "AuthSettings:Password")))
                    return c.SendJson(400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "bad user name or password" });
            }
            else if (grant == "refresh_token")
            {
                form.TryGetValue("refresh_token", out var refresh);
                user = Tokens.Check("pvx-refresh", refresh);
                if (user == null) return c.SendJson(400, new JsonObject { ["error"] = "invalid_grant" });
            }
            else return c.SendJson(400, new JsonObject { ["error"] = "unsupported_grant_type" });

            const int life = 3600;
            return c.SendJson(200, new JsonObject
            {
                ["access_token"] = Tokens.Issue("pvx", user, TimeSpan.FromSeconds(life)),
                ["token_type"] = "Bearer",
                ["expires_in"] = life,
                ["refresh_token"] = Tokens.Issue("pvx-refresh", user, TimeSpan.FromDays(1)),
            });
        }

        delegate Task Tx(Ctx c, string tx);

        static Task Authed(Ctx c, string tx, string[] mandatory, Tx handler)
        {
            var auth = c.Header("Authorization") ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || Tokens.Check("pvx", auth.Substring(7).Trim()) == null)
                return c.SendText(401, "application/xml", Error("Unauthorized: missing or invalid bearer token"));
            var missing = mandatory.Where(f => string.IsNullOrWhiteSpace(c.Query(f))).ToList();
            if (missing.Any())
                return c.SendText(200, "application/xml", Error($"Field {missing[0]} must be entered ({tx})"));
            return handler(c, tx);
        }

        static JsonObject QueryRecord(Ctx c)
        {
            var o = new JsonObject();
            foreach (var kv in c.Request.Query) o[kv.Key] = kv.Value.ToString();
            return o;
        }

        static string NewNumber(Ctx c) { return c.Store.Next().ToString("D10"); }

        static Task Ok(Ctx c, string tx, params IEnumerable<KeyValuePair<string, string>>[] rows)
        {
            return c.SendText(200, "application/xml", Result(tx, rows));
        }

        static KeyValuePair<string, string> F(string n, string v) { return new KeyValuePair<string, string>(n, v); }

        /// <summary>Keeps the call's fields as one row of a collection and answers an empty result.</summary>
        static Tx Record(string collection)
        {
            return (c, tx) =>
            {
                c.Store.Add(collection, QueryRecord(c));
                return Ok(c, tx);
            };
        }

        static Task AddWhsHead(Ctx c, string tx)
        {
            var head = QueryRecord(c);
            string msgn = NewNumber(c);
            head["MSGN"] = msgn;
            head["Status"] = "Open";
            c.Store.Add("Messages", head);
            return Ok(c, tx, new[] { F("MSGN", msgn) });
        }

        static Tx AddToMessage(string part)
        {
            return (c, tx) =>
            {
                string msgn = c.Query("MSGN");
                var head = c.Store.Find("Messages", "MSGN", msgn);
                if (head == null) return c.SendText(200, "application/xml", Error($"Message number {msgn} does not exist"));
                lock (c.Store.Lock)
                {
                    if (!(Json.Get(head, part) is JsonArray list)) head[part] = list = new JsonArray();
                    list.Add(QueryRecord(c));
                }
                return Ok(c, tx, new[] { F("MSGN", msgn) });
            };
        }

        /// <summary>AddDO: the first line (no MSGN) opens a message; every line is added to it.</summary>
        static Task AddDO(Ctx c, string tx)
        {
            string msgn = c.Query("MSGN");
            JsonObject head = string.IsNullOrWhiteSpace(msgn) ? null : c.Store.Find("Messages", "MSGN", msgn);
            if (!string.IsNullOrWhiteSpace(msgn) && head == null) return c.SendText(200, "application/xml", Error($"Message number {msgn} does not exist"));
            if (head == null)
            {
                msgn = NewNumber(c);
                head = QueryRecord(c);
                head.Remove("ITNO"); head.Remove("ALQT"); head.Remove("DLQT");
                head["MSGN"] = msgn;
                head["Type"] = "DO";
                head["Status"] = "Open";
                c.Store.Add("Messages", head);
            }
            lock (c.Store.Lock)
            {
                if (!(Json.Get(head, "Lines") is JsonArray lines)) head["Lines"] = lines = new JsonArray();
                lines.Add(new JsonObject { ["ITNO"] = c.Query("ITNO"), ["ALQT"] = c.Query("ALQT"), ["DLQT"] = c.Query("DLQT"), ["TRTP"] = c.Query("TRTP") });
            }
            return Ok(c, tx, new[] { F("MSGN", msgn) });
        }

        /// <summary>Processes a message once; a DO message becomes a delivery (transfer number and delivery index).</summary>
        static Task PrcWhsTran(Ctx c, string tx)
        {
            string msgn = c.Query("MSGN");
            var head = c.Store.Find("Messages", "MSGN", msgn);
            if (head == null) return c.SendText(200, "application/xml", Error($"Message number {msgn} does not exist"));
            lock (c.Store.Lock)
            {
                if (Json.Str(head, "Status") == "Processed") return c.SendText(200, "application/xml", Error($"Message number {msgn} is already processed"));
                head["Status"] = "Processed";
            }
            if (Json.Str(head, "Type") == "DO")
            {
                c.Store.Add("Deliveries", new JsonObject
                {
                    ["RORN"] = Json.Str(head, "RORN"),
                    ["TRNR"] = NewNumber(c),
                    ["WHLO"] = Json.Str(head, "WHLO"),
                    ["TWLO"] = Json.Str(head, "TWSL") ?? Json.Str(head, "CUNO"),
                    ["DLIX"] = NewNumber(c),
                    ["MSGN"] = msgn,
                });
            }
            return Ok(c, tx, new[] { F("MSGN", msgn) });
        }

        static IEnumerable<KeyValuePair<string, string>> DeliveryRow(JsonObject d, bool withDlix)
        {
            var row = new List<KeyValuePair<string, string>>
            {
                F("MGRORN", Json.Str(d, "RORN")), F("MGTRNR", Json.Str(d, "TRNR")), F("MGWHLO", Json.Str(d, "WHLO")), F("MGTWLO", Json.Str(d, "TWLO")),
            };
            if (withDlix) row.Add(F("OQDLIX", Json.Str(d, "DLIX")));
            return row;
        }

        static Task LstDOHead(Ctx c, string tx)
        {
            string rorn = c.Query("MGRORN");
            List<JsonObject> list;
            lock (c.Store.Lock) list = c.Store.List("Deliveries").Where(d => string.Equals(Json.Str(d, "RORN"), rorn, StringComparison.OrdinalIgnoreCase)).ToList();
            return Ok(c, tx, list.Select(d => DeliveryRow(d, false)).ToArray());
        }

        static Task LstGetDEL(Ctx c, string tx)
        {
            string from = c.Query("F_RORN"), to = c.Query("T_RORN") ?? from;
            List<JsonObject> list;
            lock (c.Store.Lock)
                list = c.Store.List("Deliveries").Where(d => string.Compare(Json.Str(d, "RORN"), from, StringComparison.OrdinalIgnoreCase) >= 0 && string.Compare(Json.Str(d, "RORN"), to, StringComparison.OrdinalIgnoreCase) <= 0).ToList();
            return Ok(c, tx, list.Select(d => DeliveryRow(d, true)).ToArray());
        }

        static string X(string s) { return SecurityElement.Escape(s ?? ""); }

        static string Result(string tx, IEnumerable<KeyValuePair<string, string>>[] rows)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><miResult>");
            sb.Append("<Transaction>").Append(X(tx)).Append("</Transaction><Metadata/>");
            int i = 0;
            foreach (var row in rows)
            {
                sb.Append("<MIRecord><RowIndex>").Append(i++).Append("</RowIndex>");
                foreach (var f in row) sb.Append("<NameValue><Name>").Append(X(f.Key)).Append("</Name><Value>").Append(X(f.Value)).Append("</Value></NameValue>");
                sb.Append("</MIRecord>");
            }
            sb.Append("</miResult>");
            return sb.ToString();
        }

        static string Error(string message)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ErrorMessage type=\"ServerReturnedNOK\"><Message>" + X(message) + "</Message></ErrorMessage>";
        }
    }
}
