// Local stand-in for the outside PELVILIX picking functions (Pelvilix:FunctionSettings), served on the Pelvilix
// stand-in's port (or their own, when their BaseUri names another): each takes a picking order request as JSON
// {CurrentWarehouse, DoNo, Request, SHIP_TO_BIN_B, SourceBin, TargetBin, LocationFrom, WhTo, LocFrom, LocTo, Remark,
// UserId, Details: [{ArticleNo, Qty, ValSeries}]} and replies with text "flag|message" ("Y" done, "N" refused).
// Create keeps the order as a row of PickingOrders (refused when the DoNo is open already or has no lines), remove
// marks the open order of that DoNo Removed, update sets the fields sent on the open order of that DoNo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class PelvilixFunction
    {
        const string S = "Pelvilix:FunctionSettings:";

        /// <summary>Adds the function routes to the Pelvilix stand-in (and their port, when it is another).</summary>
        public static void Map(Service s)
        {
            int port = Settings.Port(null, S + "BaseUri", s.Ports.FirstOrDefault());
            if (!s.Ports.Contains(port)) s.Ports.Add(port);
            s.Map("POST", Settings.Get(S + "CreateSubWarehouseTransferPickingEndpoint", "function/picking/subwarehouse-transfer"), c => Function(c, Create));
            s.Map("POST", Settings.Get(S + "RemovePickingOrderEndpoint", "function/picking/remove"), c => Function(c, Remove));
            s.Map("POST", Settings.Get(S + "UpdatePickingOrderEndpoint", "function/picking/update"), c => Function(c, Update));
        }

        static Task Function(Ctx c, Func<Ctx, JsonObject, string, string> function)
        {
            var request = c.Json() as JsonObject;
            if (request == null) return c.SendText(400, "text/plain; charset=utf-8", "The request must be a JSON object");
            string doNo = Json.Str(request, "DoNo");
            string reply = string.IsNullOrWhiteSpace(doNo) ? "N|DoNo must be entered" : function(c, request, doNo);
            return c.SendText(200, "text/plain; charset=utf-8", reply);
        }

        /// <summary>The order of this DoNo that is not removed; null when there is none. Call under the store's lock.</summary>
        static JsonObject Open(Ctx c, string doNo)
        {
            return c.Store.List("PickingOrders").FirstOrDefault(o => string.Equals(Json.Str(o, "DoNo"), doNo, StringComparison.OrdinalIgnoreCase) && Json.Str(o, "Status") != "Removed");
        }

        static string Create(Ctx c, JsonObject request, string doNo)
        {
            var lines = (Json.Get(request, "Details") as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            if (lines.Count == 0) return $"N|Picking order {doNo} has no article lines";
            var bad = lines.FirstOrDefault(l => string.IsNullOrWhiteSpace(Json.Str(l, "ArticleNo")) || !(Json.Compare(Json.Str(l, "Qty"), "0") > 0));
            if (bad != null) return $"N|Line {lines.IndexOf(bad) + 1} of {doNo} needs an ArticleNo and a quantity above 0";
            lock (c.Store.Lock)
            {
                if (Open(c, doNo) != null) return $"N|Picking order {doNo} already exists";
                var order = (JsonObject)request.DeepClone();
                order["Status"] = "Open";
                order["Created"] = DateTime.UtcNow.ToString("o");
                c.Store.Add("PickingOrders", order);
            }
            return $"Y|Picking order {doNo} created with {lines.Count} line(s)";
        }

        static string Remove(Ctx c, JsonObject request, string doNo)
        {
            lock (c.Store.Lock)
            {
                var order = Open(c, doNo);
                if (order == null) return $"N|Picking order {doNo} does not exist";
                order["Status"] = "Removed";
                order["Removed"] = DateTime.UtcNow.ToString("o");
            }
            return $"Y|Picking order {doNo} removed";
        }

        static readonly HashSet<string> Fixed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DoNo", "Details", "Id", "Status", "Created", "Removed", "Updated" };

        static string Update(Ctx c, JsonObject request, string doNo)
        {
            var changed = new List<string>();
            lock (c.Store.Lock)
            {
                var order = Open(c, doNo);
                if (order == null) return $"N|Picking order {doNo} does not exist";
                foreach (var kv in request.ToList())
                {
                    if (Fixed.Contains(kv.Key) || kv.Value == null) continue;
                    Json.Set(order, kv.Key, kv.Value.DeepClone());
                    changed.Add(kv.Key);
                }
                order["Updated"] = DateTime.UtcNow.ToString("o");
            }
            return $"Y|Picking order {doNo} updated ({(changed.Count == 0 ? "nothing" : string.Join(", ", changed))})";
        }
    }
}
