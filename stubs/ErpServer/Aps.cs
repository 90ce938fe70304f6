// Local stand-in for the outside APS APIs on one port: the LMS ("Authorization: <api key>", 401 without it) takes
// delivery order creation and issuance, keyed by DORefNo; the ERP (Focus8-style, under /Focus8API) logs in with
// {"data": [{CompanyId, Username, Password}]} and answers a session id that later posts carry in "fSessionId".
// The ERP addresses are system parameters in the program's database, not appsettings: point them here.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Aps
    {
        const string S = "APS:LMS:";

        public static Service Build()
        {
            var s = new Service("APS");
            s.Ports.Add(Settings.Port(S + "URISettings:Port", null, 5112));
            s.Map("POST", Settings.Get(S + "URISettings:DOCreationEndpoint", "api/DOCreationEndpoint"), c => Lms(c, DOCreation));
            s.Map("POST", Settings.Get(S + "URISettings:DOIssuanceEndpoint", "api/DOIssuanceEndpoint"), c => Lms(c, DOIssuance));
            s.Map("POST", "Focus8API/Login", ErpLogin);
            s.Map("POST", "Focus8API/Transactions/{voucher}", ErpTransaction);
            return s;
        }

        static Task Lms(Ctx c, Func<Ctx, JsonObject, Task> next)
        {
            if (!Tokens.SameSecret(c.Header("Authorization"), Settings.Get(S + "AuthSettings:ApiKey")))
                return c.SendJson(401, new JsonObject { ["success"] = false, ["message"] = "Invalid or missing API key" });
            var body = c.Json() as JsonObject;
            if (body == null || string.IsNullOrWhiteSpace(Json.Str(body, "DORefNo")))
                return c.SendJson(400, new JsonObject { ["success"] = false, ["message"] = "DORefNo is required" });
            return next(c, body);
        }

        static Task DOCreation(Ctx c, JsonObject body)
        {
            string refNo = Json.Str(body, "DORefNo");
            var old = c.Store.Find("DeliveryOrders", "DORefNo", refNo);
            if (old != null) lock (c.Store.Lock) c.Store.List("DeliveryOrders").Remove(old);
            var kept = (JsonObject)body.DeepClone();
            kept.Remove("Id");
            kept["Status"] = "Created";
            c.Store.Add("DeliveryOrders", kept);
            int lines = Json.FindAll(body, "ItemCode").Count;
            return c.SendJson(200, new JsonObject { ["success"] = true, ["message"] = $"DO {refNo} {(old == null ? "created" : "replaced")} with {lines} line(s)", ["DORefNo"] = refNo, ["LmsId"] = Json.Get(kept, "Id").DeepClone() });
        }

        static Task DOIssuance(Ctx c, JsonObject body)
        {
            string refNo = Json.Str(body, "DORefNo");
            var order = c.Store.Find("DeliveryOrders", "DORefNo", refNo);
            if (order != null) lock (c.Store.Lock) order["Status"] = "Issued";
            var kept = (JsonObject)body.DeepClone();
            kept.Remove("Id");
            kept["KnownDO"] = order != null;
            c.Store.Add("Issuances", kept);
            return c.SendJson(200, new JsonObject { ["success"] = true, ["message"] = order != null ? $"DO {refNo} issued" : $"Issuance for DO {refNo} recorded (DO not created here)", ["DORefNo"] = refNo });
        }

        /// <summary>Checks the user against ApsErp:Username/Password/CompanyId when those are set for this server; else any non-empty ones.</summary>
        static Task ErpLogin(Ctx c)
        {
            var body = c.Json() as JsonObject;
            var d = (Json.Get(body, "data") as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
            string user = Json.Str(d, "Username"), password = Json.Str(d, "Password"), company = Json.Str(d, "CompanyId");
            bool ok = !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(company);
            foreach (var (key, value) in new[] { ("ApsErp:Username", user), ("ApsErp:Password", password), ("ApsErp:CompanyId", company) })
                if (ok && Settings.Get(key) != null) ok = Tokens.SameSecret(value, Settings.Get(key));
            if (!ok) return c.SendJson(401, new JsonObject { ["result"] = -1, ["message"] = "Login failed", ["data"] = new JsonArray() });
            return c.SendJson(200, new JsonObject { ["result"] = 1, ["message"] = "", ["data"] = new JsonArray(new JsonObject { ["fSessionId"] = Tokens.Issue("focus", company + "/" + user, TimeSpan.FromHours(1)) }) });
        }

        static Task ErpTransaction(Ctx c)
        {
            if (Tokens.Check("focus", c.Header("fSessionId")) == null)
                return c.SendJson(401, new JsonObject { ["result"] = -1, ["message"] = "Invalid or expired fSessionId" });
            var body = c.Json() as JsonObject;
            if (body == null) return c.SendJson(400, new JsonObject { ["result"] = -1, ["message"] = "Body must be a JSON object" });
            var data = Json.Get(body, "data") as JsonArray ?? new JsonArray(body.DeepClone());
            if (data.Count == 0) return c.SendJson(200, new JsonObject { ["result"] = -1, ["message"] = "data is empty" });
            var numbers = new JsonArray();
            foreach (var doc in data.OfType<JsonObject>())
            {
                var kept = (JsonObject)doc.DeepClone();
                kept["Voucher"] = c.Route["voucher"];
                kept.Remove("Id");
                c.Store.Add("Vouchers", kept);
                numbers.Add(new JsonObject { ["VoucherNo"] = Json.Get(kept, "Id").DeepClone(), ["Voucher"] = c.Route["voucher"] });
            }
            return c.SendJson(200, new JsonObject { ["result"] = 1, ["message"] = $"{numbers.Count} {c.Route["voucher"]} voucher(s) saved", ["data"] = numbers });
        }
    }
}
