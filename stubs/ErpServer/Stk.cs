// Local stand-in for the outside STK (Xilnex-style retail) API: a bearer API key plus "appid" and "auth" headers,
// answers wrapped as {"ok", "status", "data"}. Lists (items, purchase orders, transfer notes) are read page by
// page after a timestamp; each record gets the running sequence as its timestamp when it is put in through
// POST /_stub/{items|purchaseOrders|outlets|transferNotes}. Goods receiving marks the purchase order's lines
// received; issuance, stock adjustments and transfer note cancels are kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Stk
    {
        const string S = "STK:";

        public static Service Build()
        {
            var s = new Service("STK");
            s.Ports.Add(Settings.Port(null, S + "URISettings:BaseUri", 5103));
            s.Seeded = (collection, added) =>
            {
                // the running sequence is the record's timestamp, so later records come after earlier ones
                foreach (var r in added.OfType<JsonObject>())
                {
                    var kept = s.Store.Find(collection, "Id", Json.Str(r, "Id"));
                    if (kept != null && Json.Get(kept, "timestamp") == null) kept["timestamp"] = s.Store.Next().ToString();
                }
            };

            s.Map("GET", Ep("GetSkuEndPoint"), c => Authed(c, cc => Page(cc, "items", cc.Query("start"))));
            s.Map("GET", Ep("GetPOEndPoint"), c => Authed(c, cc => Page(cc, "purchaseOrders", cc.Query("starttimestamp"))));
            s.Map("GET", Ep("GetTransferNoteEndPoint"), c => Authed(c, cc => Page(cc, "transferNotes", cc.Query("starttimestamp"), "TransferNotes")));
            s.Map("GET", Ep("GetPOByIdEndPoint") + "/{id}", c => Authed(c, GetPOById));
            s.Map("GET", Ep("GetWarehouseEndPoint"), c => Authed(c, cc =>
            {
                JsonNode[] outlets;
                lock (cc.Store.Lock) outlets = cc.Store.List("outlets").Select(x => x.DeepClone()).ToArray();
                return Ok(cc, new JsonObject { ["outlets"] = new JsonArray(outlets) });
            }));
            s.Map("POST", Ep("PostGoodsReceivingEndPoint"), c => Authed(c, GoodsReceiving));
            s.Map("POST", Ep("PostGoodsIssuanceEndPoint"), c => Authed(c, cc => Keep(cc, "salesOrders", "SalesOrder", "salesOrder")));
            s.Map("POST", Ep("PostStockAdjustmentEndPoint"), c => Authed(c, cc => Keep(cc, "stockAdjustments", "StocksTakeTitle", "stocksTakeTitle")));
            s.Map("PUT", Ep("CancelTransferNoteEndPoint") + "/{id}/cancel", c => Authed(c, CancelTransferNote));
            return s;
        }

        static string Ep(string key) { return Settings.Get(S + "URISettings:" + key, "api/" + key); }

        static Task Authed(Ctx c, Func<Ctx, Task> next)
        {
            var auth = c.Header("Authorization") ?? "";
            bool ok = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && Tokens.SameSecret(auth.Substring(7).Trim(), Settings.Get(S + "AuthSettings:ApiKey"))
                && Tokens.SameSecret(c.Header("appid"), Settings.Get(S + "AuthSettings:appid"))
                && Tokens.SameSecret(c.Header("auth"), Settings.Get(S + "AuthSettings:Auth"));
            if (!ok) return c.SendJson(401, new JsonObject { ["ok"] = false, ["status"] = "Unauthorized", ["warning"] = "invalid api key, appid or auth" });
            return next(c);
        }

        static Task Ok(Ctx c, JsonObject data)
        {
            return c.SendJson(200, new JsonObject { ["ok"] = true, ["status"] = "Success", ["data"] = data });
        }

        /// <summary>Records with a timestamp after the one asked for, oldest first, at most "limit" of them.</summary>
        static Task Page(Ctx c, string collection, string after, string listName = null)
        {
            long.TryParse(after, out long start);
            int.TryParse(c.Query("limit"), out int limit);
            if (limit <= 0) limit = 100;
            List<JsonObject> page;
            lock (c.Store.Lock)
                page = c.Store.List(collection)
                    .Select(x => new { x, ts = long.TryParse(Json.Str(x, "timestamp"), out long t) ? t : 0 })
                    .Where(x => x.ts > start).OrderBy(x => x.ts).Take(limit).Select(x => (JsonObject)x.x.DeepClone()).ToList();
            string last = page.Count > 0 ? Json.Str(page.Last(), "timestamp") : (after ?? "0");
            return Ok(c, new JsonObject { [listName ?? collection] = new JsonArray(page.ToArray()), ["lastTimestamp"] = last });
        }

        static Task GetPOById(Ctx c)
        {
            var po = c.Store.Find("purchaseOrders", "Id", c.Route["id"]);
            if (po == null) return c.SendJson(404, new JsonObject { ["ok"] = false, ["status"] = "NotFound", ["warning"] = "purchase order " + c.Route["id"] + " not found" });
            return Ok(c, new JsonObject { ["purchaseOrder"] = po.DeepClone() });
        }

        /// <summary>Receiving against a purchase order adds the received quantities to its lines.</summary>
        static Task GoodsReceiving(Ctx c)
        {
            var body = c.Json() as JsonObject;
            if (body == null) return c.SendJson(400, new JsonObject { ["ok"] = false, ["status"] = "BadRequest", ["warning"] = "body must be a JSON object" });
            string poId = Json.Str(body, "Id");
            var po = c.Store.Find("purchaseOrders", "Id", poId);
            if (po == null) return c.SendJson(404, new JsonObject { ["ok"] = false, ["status"] = "NotFound", ["warning"] = "purchase order " + poId + " not found" });
            int lines = 0;
            lock (c.Store.Lock)
            {
                var poItems = Json.Get(po, "PoItems") as JsonArray ?? new JsonArray();
                foreach (var entry in Json.Get(body, "ReceivedItems") as JsonArray ?? new JsonArray())
                {
                    // lines may come as objects or as JSON text
                    var item = entry as JsonObject;
                    if (item == null && entry is JsonValue v && v.TryGetValue(out string text)) { try { item = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { } }
                    if (item == null) continue;
                    var line = poItems.OfType<JsonObject>().FirstOrDefault(p => string.Equals(Json.Str(p, "ItemCode"), Json.Str(item, "ItemCode"), StringComparison.OrdinalIgnoreCase));
                    if (line == null) continue;
                    decimal.TryParse(Json.Str(line, "ReceivedQuantity"), out decimal had);
                    decimal.TryParse(Json.Str(item, "QuantityReceived"), out decimal got);
                    line["ReceivedQuantity"] = had + got;
                    lines++;
                }
                po["ReceivedStatus"] = Json.Str(body, "ReceivedStatus") ?? "Received";
            }
            var receipt = (JsonObject)body.DeepClone();
            receipt.Remove("Id");
            receipt["PurchaseOrderId"] = poId;
            c.Store.Add("goodsReceives", receipt);
            return Ok(c, new JsonObject { ["goodsReceive"] = new JsonObject { ["id"] = Json.Str(receipt, "Id"), ["purchaseOrderId"] = poId, ["linesMatched"] = lines } });
        }

        /// <summary>Keeps the posted document (the object under "wrapper") and answers it with the id made here.</summary>
        static Task Keep(Ctx c, string collection, string wrapper, string answerName)
        {
            var body = c.Json() as JsonObject;
            var doc = Json.Get(body, wrapper) as JsonObject;
            if (doc == null) return c.SendJson(400, new JsonObject { ["ok"] = false, ["status"] = "BadRequest", ["warning"] = wrapper + " is required" });
            var kept = (JsonObject)doc.DeepClone();
            if (Json.Get(kept, "Id") != null && Json.Str(kept, "Id") != "0") kept["SourceId"] = Json.Str(kept, "Id");
            kept.Remove("Id");
            kept.Remove("id");
            c.Store.Add(collection, kept);
            var answer = (JsonObject)kept.DeepClone();
            return Ok(c, new JsonObject { [answerName] = answer });
        }

        static Task CancelTransferNote(Ctx c)
        {
            string id = c.Route["id"];
            var note = c.Store.Find("transferNotes", "Id", id);
            if (note != null)
                lock (c.Store.Lock) note["status"] = "Cancelled";
            c.Store.Add("cancelledTransferNotes", new JsonObject { ["TransferNoteId"] = id, ["Known"] = note != null, ["CancelledAt"] = DateTime.UtcNow.ToString("o") });
            return Ok(c, new JsonObject { ["transferNote"] = new JsonObject { ["id"] = id, ["status"] = "Cancelled" } });
        }
    }
}
