// Local stand-in for the outside OCEAN "Smart" accounting API: bearer API key, GET lists of master data
// (SKUs paged by edit date, locations, adjustment types, sales orders and invoices by document number) from the
// in-memory store, and POST of documents ({"<Kind>": {DocumentHeader, DocumentDetails}}) that are kept and
// answered with the document id made here. Master data goes in through POST /_stub/{Stocks|Locations|
// StockAdjustmentTypes|SalesOrders|CustomerInvoices}.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Ocean
    {
        const string S = "Ocean:";

        public static Service Build()
        {
            var s = new Service("Ocean");
            s.Ports.Add(Settings.Port(null, S + "URISettings:BaseUri", 5102));

            s.Map("GET", Ep("GetSkuEndPoint") + "/{*editDate}", c => Authed(c, GetSku));
            s.Map("GET", Ep("GetSkuEndPoint"), c => Authed(c, GetSku));
            s.Map("GET", Ep("GetWarehouseEndPoint"), c => Authed(c, cc => List(cc, "Locations")));
            s.Map("GET", Ep("GetAdjustmentTypeEndPoint"), c => Authed(c, cc => List(cc, "StockAdjustmentTypes")));
            // the code appends the document number straight to these two endpoint values
            s.Map("GET", Ep("GetCustomerSalesOrdersSimpleEndPoint") + "{*refNo}", c => Authed(c, cc => ByDocumentNo(cc, "SalesOrders")));
            s.Map("GET", Ep("GetCustomerInvoicesSimpleEndPoint") + "{*refNo}", c => Authed(c, cc => ByDocumentNo(cc, "CustomerInvoices")));

            foreach (var key in new[] { "PostCreateCustomerDeliveryOrderSimpleEndPoint", "PostCreateCustomerInvoiceEndPoint", "PostCreateStockAdjustmentRFIDSimpleEndPoint",
                "PostCreateStockAdjustmentSimpleEndPoint", "PostCreateSupplierGoodsReceiveNoteSimpleEndPoint", "PostCreateSupplierGoodsReturnNoteSimpleEndPoint",
                "PostCreateStockTransitSimpleEndPoint", "PostCreateStockTransferSimpleEndPoint", "PostCreateStockReceiveSimpleEndPoint", "PostCreateStockTakeSimpleEndPoint" })
            {
                string collection = key.Replace("PostCreate", "").Replace("EndPoint", "");
                s.Map("POST", Ep(key), c => Authed(c, cc => PostDocument(cc, collection)));
            }
            return s;
        }

        static string Ep(string key) { return Settings.Get(S + "URISettings:" + key, "api/" + key); }

        static Task Authed(Ctx c, Func<Ctx, Task> next)
        {
            var auth = c.Header("Authorization") ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !Tokens.SameSecret(auth.Substring(7).Trim(), Settings.Get(S + "AuthSettings:ApiKey")))
                return c.SendJson(401, new JsonObject { ["ResponseStatus"] = new JsonObject { ["ErrorCode"] = "Unauthorized", ["Message"] = "Invalid or missing API key" } });
            return next(c);
        }

        /// <summary>SKUs edited on or after the date in the path, RecordsPerPage a page, pages counted from 1.</summary>
        static Task GetSku(Ctx c)
        {
            c.Route.TryGetValue("editDate", out var editDate);
            int.TryParse(c.Query("RecordsPerPage"), out int per);
            int.TryParse(c.Query("Page"), out int page);
            if (per <= 0) per = 1000;
            if (page <= 0) page = 1;
            List<JsonObject> all;
            lock (c.Store.Lock)
                all = c.Store.List("Stocks").Where(x => string.IsNullOrEmpty(editDate) || Json.Get(x, "EditDate") == null || Json.Compare(Json.Str(x, "EditDate"), editDate) >= 0).ToList();
            var pageItems = all.Skip((page - 1) * per).Take(per).Select(x => x.DeepClone()).ToArray();
            return c.SendJson(200, new JsonObject { ["Stocks"] = new JsonArray(pageItems), ["TotalRecords"] = all.Count, ["Page"] = page });
        }

        static Task List(Ctx c, string collection)
        {
            JsonNode[] items;
            lock (c.Store.Lock) items = c.Store.List(collection).Select(x => x.DeepClone()).ToArray();
            return c.SendJson(200, new JsonObject { [collection] = new JsonArray(items) });
        }

        /// <summary>Documents whose header (or the record itself) has any field equal to the number asked for.</summary>
        static Task ByDocumentNo(Ctx c, string collection)
        {
            string refNo = c.Route["refNo"];
            if (refNo.StartsWith("?")) refNo = c.Query("DocumentNo") ?? c.Query("RefNo") ?? "";
            JsonNode[] found;
            lock (c.Store.Lock)
                found = c.Store.List(collection).Where(x =>
                {
                    var head = Json.Get(x, "DocumentHeader") as JsonObject ?? x;
                    return head.Any(kv => kv.Value is JsonValue && string.Equals(Json.Text(kv.Value), refNo, StringComparison.OrdinalIgnoreCase));
                }).Select(x => x.DeepClone()).ToArray();
            return c.SendJson(200, new JsonObject { [collection] = new JsonArray(found) });
        }

        /// <summary>
        /// Keeps a posted document. Its header gets the document id made here in every empty "...MID" field, and the
        /// answer repeats the document as kept, with that id.
        /// </summary>
        static Task PostDocument(Ctx c, string collection)
        {
            var body = c.Json() as JsonObject;
            if (body == null) return c.SendJson(400, new JsonObject { ["Success"] = false, ["Message"] = "Body must be a JSON object" });
            var doc = body.Count == 1 && body.First().Value is JsonObject inner ? inner : body;
            var header = Json.Get(doc, "DocumentHeader") as JsonObject;
            if (header == null) return c.SendJson(400, new JsonObject { ["Success"] = false, ["Message"] = "DocumentHeader is required" });
            var details = Json.Get(doc, "DocumentDetails") as JsonArray;
            string docNo = collection.Substring(0, Math.Min(3, collection.Length)).ToUpperInvariant() + c.Store.Next();
            foreach (var kv in header.ToList())
                if (kv.Key.EndsWith("MID", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(Json.Text(kv.Value))) header[kv.Key] = docNo;
            var kept = (JsonObject)doc.DeepClone();
            kept["DocumentNo"] = docNo;
            c.Store.Add(collection, kept);
            return c.SendJson(200, new JsonObject
            {
                ["Success"] = true,
                ["Message"] = $"{collection} {docNo} created with {details?.Count ?? 0} detail line(s)",
                ["DocumentNo"] = docNo,
                ["DocumentHeader"] = header.DeepClone(),
            });
        }
    }
}
