// Local stand-in for the outside DORVANIX APIs: the SAP gateway (SAP and SAPTest ports) and the two warehouse
// systems (WMS15 and WMS21 ports). Every call needs the "X-Api-Key" configured for that port (401 without it).
// SAP: item master by sku, MC and AH by code, site list and site detail read from the store (POST
// /_stub/{Skus|MC|AH|Sites}); outlet GRN, RDO/GI/RPO, PGR/PGI and zone movement posts are kept and numbered.
// WMS: scanning posts are kept; ASN scanning puts its cartons at RECEIVING, container transfers move contents and
// location, outbound scanning ships cartons; the container location query answers from those cartons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Dorvanix
    {
        const string Sap = "Dorvanix:SAP:URISettings:";
        const string Wms = "Dorvanix:WMS15:URISettings:";

        public static Service BuildSap(string name, string section, int fallbackPort)
        {
            var s = new Service(name);
            s.Ports.Add(Settings.Port(section + ":URISettings:Port", null, fallbackPort));
            string key = section + ":AuthSettings:ApiKey";
            // endpoint paths are the SAP ones; the program sends some of them to the SAPTest client
            s.Map("GET", SapEp("GetItemMasterEndpoint"), c => Authed(c, key, cc => Lookup(cc, "Skus", "sku", new[] { "Sku", "Article", "ItemCode" }, true)));
            s.Map("GET", SapEp("GetMCEndpoint"), c => Authed(c, key, cc => Lookup(cc, "MC", "mccode", new[] { "MCCode", "Code" }, false)));
            s.Map("GET", SapEp("GetAHEndpoint"), c => Authed(c, key, cc => Lookup(cc, "AH", "ahcode", new[] { "AHCode", "Code" }, false)));
            s.Map("GET", SapEp("GetSiteListEndpoint"), c => Authed(c, key, SiteList));
            s.Map("GET", SapEp("GetSiteDetailEndpoint"), c => Authed(c, key, cc => Lookup(cc, "Sites", "site", new[] { "Site", "Site_code" }, false)));
            foreach (var ep in new[] { "PostOutletGRNEndpoint", "PostOutletRDOGIRPOEndpoint", "PostPGRPGIEndpoint", "PostZoneMovementEndpoint" })
            {
                string collection = ep.Replace("Post", "").Replace("Endpoint", "");
                s.Map("POST", SapEp(ep), c => Authed(c, key, cc => KeepSap(cc, collection)));
            }
            return s;
        }

        public static Service BuildWms(string name, string section, int fallbackPort)
        {
            var s = new Service(name);
            s.Ports.Add(Settings.Port(section + ":URISettings:Port", null, fallbackPort));
            string key = section + ":AuthSettings:ApiKey";
            // both warehouses take the same paths (the program keeps one set, under WMS15)
            s.Map("POST", WmsEp("PostASNScanningEndpoint"), c => Authed(c, key, AsnScanning));
            s.Map("POST", WmsEp("PostScanningAmendmentEndpoint"), c => Authed(c, key, cc => KeepWms(cc, "ScanningAmendments")));
            s.Map("POST", WmsEp("PostOutboundScanningEndpoint"), c => Authed(c, key, OutboundScanning));
            s.Map("POST", WmsEp("PostScanningCancellationEndpoint"), c => Authed(c, key, cc => KeepWms(cc, "ScanningCancellations")));
            s.Map("POST", WmsEp("PostInventoryContainerTransferEndpoint"), c => Authed(c, key, ContainerTransfer));
            s.Map("GET", WmsEp("GetContainerLocationEndpoint"), c => Authed(c, key, ContainerLocation));
            return s;
        }

        static string SapEp(string k) { return Settings.Get(Sap + k, "api/" + k); }
        static string WmsEp(string k) { return Settings.Get(Wms + k, "api/" + k); }

        static Task Authed(Ctx c, string settingKey, Func<Ctx, Task> next)
        {
            if (!Tokens.SameSecret(c.Header("X-Api-Key"), Settings.Get(settingKey)))
                return c.SendJson(401, new JsonObject { ["Message"] = "Invalid or missing X-Api-Key" });
            return next(c);
        }

        // ---------- SAP ----------

        /// <summary>One record by a code in the query; the item master answers it as a one-entry Sku_List.</summary>
        static Task Lookup(Ctx c, string collection, string param, string[] fields, bool asSkuList)
        {
            string code = c.Query(param);
            if (string.IsNullOrWhiteSpace(code)) return c.SendJson(400, new JsonObject { ["Response"] = null, ["Message"] = param + " is required" });
            JsonObject found;
            lock (c.Store.Lock)
                found = c.Store.List(collection).FirstOrDefault(r => fields.Any(f => string.Equals(Json.Str(r, f), code, StringComparison.OrdinalIgnoreCase)));
            if (found == null) return c.SendJson(404, new JsonObject { ["Response"] = null, ["Message"] = $"{param} {code} not found" });
            JsonNode response = asSkuList ? new JsonObject { ["Sku_List"] = new JsonArray(found.DeepClone()) } : found.DeepClone();
            return c.SendJson(200, new JsonObject { ["Response"] = response, ["Message"] = "OK" });
        }

        static Task SiteList(Ctx c)
        {
            string type = c.Query("store_type");
            int.TryParse(c.Query("offset"), out int offset);
            if (!int.TryParse(c.Query("page_size"), out int size) || size <= 0) size = 100;
            List<JsonNode> page;
            lock (c.Store.Lock)
                page = c.Store.List("Sites").Where(r => string.IsNullOrEmpty(type) || string.Equals(Json.Str(r, "Store_type"), type, StringComparison.OrdinalIgnoreCase))
                    .Skip(offset).Take(size).Select(r => r.DeepClone()).ToList();
            return c.SendJson(200, new JsonObject { ["Response"] = new JsonObject { ["Site_list"] = new JsonArray(page.ToArray()) }, ["Message"] = "OK" });
        }

        static Task KeepSap(Ctx c, string collection)
        {
            var body = c.Json() as JsonObject;
            if (body == null) return c.SendJson(400, new JsonObject { ["Response"] = null, ["Message"] = "Body must be a JSON object" });
            var kept = (JsonObject)body.DeepClone();
            kept.Remove("Id");
            c.Store.Add(collection, kept);
            string docNo = "49" + Json.Str(kept, "Id").PadLeft(8, '0');
            kept["SapDocumentNo"] = docNo;
            return c.SendJson(200, new JsonObject
            {
                ["Response"] = new JsonObject { ["Status"] = "S", ["DocumentNo"] = docNo, ["OrderNumber"] = Json.Str(body, "OrderNumber") },
                ["Message"] = $"{collection} posted as {docNo}",
            });
        }

        // ---------- WMS ----------

        static Task KeepWms(Ctx c, string collection)
        {
            var body = c.Json() as JsonObject;
            if (body == null) return c.SendJson(400, Detail(false, null, false, "Body must be a JSON object"));
            var kept = (JsonObject)body.DeepClone();
            kept.Remove("Id");
            c.Store.Add(collection, kept);
            return c.SendJson(200, Detail(true, null, true, collection + " accepted"));
        }

        static JsonObject Detail(bool success, string location, bool active, string message)
        {
            return new JsonObject { ["ResponseDetail"] = new JsonArray(new JsonObject { ["Success"] = success, ["Active"] = active, ["Location_code"] = location, ["Message"] = message }) };
        }

        static JsonObject Carton(Ctx c, string id, bool create)
        {
            var carton = c.Store.Find("Containers", "ContainerId", id);
            if (carton == null && create)
                carton = c.Store.Add("Containers", new JsonObject { ["ContainerId"] = id });
            if (carton != null)
                lock (c.Store.Lock)
                {
                    if (!(carton["Contents"] is JsonObject)) carton["Contents"] = new JsonObject();
                    if (Json.Get(carton, "Active") == null) carton["Active"] = true;
                    if (Json.Get(carton, "Location_code") == null) carton["Location_code"] = "RECEIVING";
                }
            return carton;
        }

        static void Put(JsonObject carton, string sku, long qty)
        {
            var contents = (JsonObject)carton["Contents"];
            long.TryParse(Json.Text(contents[sku]), out long had);
            contents[sku] = had + qty;
        }

        static Task AsnScanning(Ctx c)
        {
            var body = c.Json() as JsonObject;
            if (body == null || string.IsNullOrWhiteSpace(Json.Str(body, "AsnNumber"))) return c.SendJson(400, Detail(false, null, false, "AsnNumber is required"));
            int cartons = 0;
            lock (c.Store.Lock)
                foreach (var d in (Json.Get(body, "Details") as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    string id = Json.Str(d, "CartonID");
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    var carton = Carton(c, id, true);
                    carton["Active"] = true;
                    long.TryParse(Json.Str(d, "ReceiptQty"), out long qty);
                    Put(carton, Json.Str(d, "Sku") ?? "", qty);
                    cartons++;
                }
            var kept = (JsonObject)body.DeepClone();
            c.Store.Add("AsnScannings", kept);
            return c.SendJson(200, Detail(true, "RECEIVING", true, $"ASN {Json.Str(body, "AsnNumber")}: {cartons} carton line(s) received"));
        }

        /// <summary>Outbound scanning ships the cartons it names (Details may come as a JSON string).</summary>
        static Task OutboundScanning(Ctx c)
        {
            var body = c.Json() as JsonObject;
            if (body == null || string.IsNullOrWhiteSpace(Json.Str(body, "OrderNumber"))) return c.SendJson(400, Detail(false, null, false, "OrderNumber is required"));
            JsonNode details = Json.Get(body, "Details");
            if (details is JsonValue v && v.TryGetValue(out string text)) { try { details = JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { details = null; } }
            int shipped = 0;
            lock (c.Store.Lock)
                foreach (var id in Json.FindAll(details, "CartonID"))
                {
                    var carton = Carton(c, id, false);
                    if (carton == null) continue;
                    carton["Active"] = false;
                    carton["Location_code"] = "SHIPPED";
                    shipped++;
                }
            c.Store.Add("OutboundScannings", (JsonObject)body.DeepClone());
            return c.SendJson(200, Detail(true, null, true, $"Order {Json.Str(body, "OrderNumber")}: {shipped} carton(s) shipped"));
        }

        /// <summary>Moves the listed contents from one container to another; the target takes the source's location.</summary>
        static Task ContainerTransfer(Ctx c)
        {
            var body = c.Json() as JsonObject;
            string from = Json.Str(body, "FromContainer"), to = Json.Str(body, "ToContainer");
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) return c.SendJson(400, Detail(false, null, false, "FromContainer and ToContainer are required"));
            string location;
            lock (c.Store.Lock)
            {
                var source = Carton(c, from, false);
                if (source == null) return c.SendJson(404, Detail(false, null, false, $"Container {from} not found"));
                var target = Carton(c, to, true);
                location = Json.Str(source, "Location_code");
                target["Location_code"] = location;
                target["Active"] = true;
                foreach (var d in (Json.Get(body, "Details") as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    string sku = Json.Str(d, "Sku") ?? "";
                    long.TryParse(Json.Str(d, "Qty"), out long qty);
                    Put(source, sku, -qty);
                    Put(target, sku, qty);
                }
                if (((JsonObject)source["Contents"]).All(kv => !long.TryParse(Json.Text(kv.Value), out long left) || left <= 0)) source["Active"] = false;
            }
            c.Store.Add("ContainerTransfers", (JsonObject)body.DeepClone());
            return c.SendJson(200, Detail(true, location, true, $"{from} -> {to}"));
        }

        static Task ContainerLocation(Ctx c)
        {
            string id = c.Query("containerId");
            if (string.IsNullOrWhiteSpace(id)) return c.SendJson(400, Detail(false, null, false, "containerId is required"));
            var carton = Carton(c, id, false);
            if (carton == null) return c.SendJson(404, Detail(false, null, false, $"Container {id} not found"));
            lock (c.Store.Lock)
                return c.SendJson(200, Detail(true, Json.Str(carton, "Location_code"), Json.Str(carton, "Active") != "false", ""));
        }
    }
}
