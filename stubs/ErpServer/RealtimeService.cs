// Local stand-in for the outside realtime service: POST api/realtime/order-arrival-notice with the order's
// {OrderId, RefNo, DocType, WarehouseId, SubWarehouseId, DestinationSubWarehouseId} keeps the notice as a row of
// OrderArrivalNotices and answers {Success, Message, ReceivedDate}; a notice without RefNo is refused (400).
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class RealtimeService
    {
        public static Service Build()
        {
            var s = new Service("Realtime service");
            s.Ports.Add(Settings.Port(null, "RealtimeService:URISettings:BaseUri", 5114));
            // the caller names this endpoint itself (no setting)
            s.Map("POST", "api/realtime/order-arrival-notice", OrderArrivalNotice);
            return s;
        }

        static Task OrderArrivalNotice(Ctx c)
        {
            var notice = c.Json() as JsonObject;
            if (notice == null || string.IsNullOrWhiteSpace(Json.Str(notice, "RefNo")))
                return c.SendJson(400, new JsonObject { ["Success"] = false, ["Message"] = "RefNo is required" });
            var received = DateTime.Now;
            notice = (JsonObject)notice.DeepClone();
            notice["ReceivedDate"] = received.ToString("o");
            c.Store.Add("OrderArrivalNotices", notice);
            return c.SendJson(200, new JsonObject
            {
                ["Success"] = true,
                ["Message"] = $"Arrival of {Json.Str(notice, "DocType")} {Json.Str(notice, "RefNo")} noticed",
                ["ReceivedDate"] = received.ToString("o"),
            });
        }
    }
}
