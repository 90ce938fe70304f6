// Local stand-in for the outside PRILENOR (Petabytes) API. Order updates carry {"Orders": [...]} and are signed:
// "Authorization: Bearer <sign>" and a "sign" header, both MD5 (lowercase hex) of the API key followed by the RefNo
// of the first order; a wrong or missing signature is refused with 401. Answers are {"success","errors","message"}.
// The "ems/..." routes answer the unsigned posts that send serial/EPC lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Prilenor
    {
        const string S = "PRILENOR:";

        public static Service Build()
        {
            var s = new Service("PRILENOR");
            s.Ports.Add(Settings.Port(null, S + "URISettings:BaseUri", 5104));

            s.Map("PUT", Ep("UpdateReceivingEndPoint"), c => Signed(c, "Receivings"));
            s.Map("PUT", Ep("UpdatePickingEndPoint"), c => Signed(c, "Pickings"));
            s.Map("PUT", Ep("UpdateDeliveryEndPoint"), c => Signed(c, "Deliveries"));
            s.Map("POST", Ep("UpdateReturnEndPoint"), c => Signed(c, "Returns"));
            s.Map("POST", Ep("UpdateDisposalEndPoint"), c => Signed(c, "Disposals"));
            s.Map("POST", Ep("UpdateWriteOffEndPoint"), c => Signed(c, "WriteOffs"));

            s.Map("POST", "ems/civ/v5/DO/add", DeliveryAdd);
            s.Map("POST", "ems/common/epc/update/rejects", c => Serials(c, "Rejects"));
            s.Map("POST", "ems/civ/v5/Rejects/epc/update/disposal", c => Serials(c, "RejectDisposals"));
            s.Map("POST", "ems/civ/v5/Rejects/epc/update/write-off", c => Serials(c, "RejectWriteOffs"));
            return s;
        }

        static string Ep(string key) { return Settings.Get(S + "URISettings:" + key, "api/" + key); }

        static string Md5(string s)
        {
            using (var md5 = MD5.Create()) return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).ToLowerInvariant();
        }

        static Task Fail(Ctx c, int status, string message)
        {
            return c.SendJson(status, new JsonObject { ["success"] = false, ["errors"] = new JsonArray(message), ["message"] = message });
        }

        static Task Signed(Ctx c, string collection)
        {
            var body = c.Json() as JsonObject;
            var orders = Json.Get(body, "Orders") as JsonArray;
            var auth = c.Header("Authorization") ?? "";
            string sign = c.Header("sign");
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(sign)) return Fail(c, 401, "Missing signature");
            if (orders == null || orders.Count == 0 || !(orders[0] is JsonObject first)) return Fail(c, 400, "Orders is required");
            string expected = Md5(Settings.Get(S + "AuthSettings:ApiKey") + Json.Str(first, "RefNo"));
            if (!Tokens.SameSecret(sign, expected) || !Tokens.SameSecret(auth.Substring(7).Trim(), expected)) return Fail(c, 401, "Invalid signature");

            var refNos = new List<string>();
            foreach (var o in orders.OfType<JsonObject>())
            {
                string refNo = Json.Str(o, "RefNo");
                if (string.IsNullOrWhiteSpace(refNo)) return Fail(c, 400, "Every order needs a RefNo");
                refNos.Add(refNo);
                var kept = (JsonObject)o.DeepClone();
                kept["ReceivedAt"] = DateTime.UtcNow.ToString("o");
                c.Store.Add(collection, kept);
            }
            int serials = Json.FindAll(orders, "Serial").Count + Json.FindAll(orders, "EPC").Count;
            return c.SendJson(200, new JsonObject
            {
                ["success"] = true,
                ["errors"] = new JsonArray(),
                ["message"] = $"{collection}: {refNos.Count} order(s) updated ({string.Join(", ", refNos)}), {serials} serial value(s)",
            });
        }

        /// <summary>A delivery with serials; the answer names the delivery by the RefNo an update sent for it, if any.</summary>
        static Task DeliveryAdd(Ctx c)
        {
            var body = c.Json();
            if (body == null) return c.SendJson(400, new JsonObject { ["Response"] = new JsonObject { ["Header"] = new JsonObject { ["Status"] = "Error", ["Message"] = "Body is not JSON" } } });
            var doList = Json.Get(Json.Get(Json.Get(body as JsonObject, "Response") as JsonObject, "Body") as JsonObject, "DO") as JsonArray;
            var first = doList?.OfType<JsonObject>().FirstOrDefault();
            string deliveryId = Json.Str(first, "delivery_id");
            var known = c.Store.List("Deliveries").FirstOrDefault(d => Json.Str(d, "DeliveryId") == deliveryId || Json.Str(d, "delivery_id") == deliveryId);
            string refNo = known != null ? Json.Str(known, "RefNo") : "DO" + deliveryId;
            int serials = Json.FindAll(body, "serial_no").Count;
            c.Store.Add("DeliverySerials", new JsonObject { ["DeliveryId"] = deliveryId, ["DeliveryRefNo"] = refNo, ["Serials"] = serials });
            return c.SendJson(200, new JsonObject
            {
                ["Response"] = new JsonObject
                {
                    ["Header"] = new JsonObject { ["Status"] = "Success" },
                    ["Body"] = new JsonObject { ["DeliveryRefNo"] = refNo, ["delivery_id"] = deliveryId, ["SerialCount"] = serials },
                },
            });
        }

        static Task Serials(Ctx c, string collection)
        {
            var body = c.Json();
            if (body == null) return c.SendJson(400, new JsonObject { ["Response"] = new JsonObject { ["Header"] = new JsonObject { ["Status"] = "Error", ["Message"] = "Body is not JSON" } } });
            var serials = Json.FindAll(body, "serial_no");
            var epcs = Json.FindAll(body, "epc_code");
            c.Store.Add(collection, new JsonObject { ["Serials"] = new JsonArray(serials.Select(x => (JsonNode)x).ToArray()), ["EPCs"] = epcs.Count });
            return c.SendJson(200, new JsonObject
            {
                ["Response"] = new JsonObject
                {
                    ["Header"] = new JsonObject { ["Status"] = "Success" },
                    ["Body"] = new JsonObject { ["Updated"] = serials.Count, ["EpcCount"] = epcs.Count },
                },
            });
        }
    }
}
