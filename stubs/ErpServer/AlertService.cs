// Local stand-in for the outside alert service: POST of an API log entry {APICode, CompanyCode, IPAddress, IsAlert,
// IsSuccess, Message, Username} to NotifyV1Endpoint keeps it as a row of Alerts and answers {Success, Message}; an
// entry without APICode is refused (400).
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class AlertService
    {
        const string S = "AlertService:URISettings:";

        public static Service Build()
        {
            var s = new Service("Alert service");
            s.Ports.Add(Settings.Port(null, S + "BaseUri", 5115));
            s.Map("POST", Settings.Get(S + "NotifyV1Endpoint", "api/alert/v1/notify"), NotifyV1);
            return s;
        }

        static Task NotifyV1(Ctx c)
        {
            var entry = c.Json() as JsonObject;
            if (entry == null || string.IsNullOrWhiteSpace(Json.Str(entry, "APICode")))
                return c.SendJson(400, new JsonObject { ["Success"] = false, ["Message"] = "APICode is required" });
            entry = (JsonObject)entry.DeepClone();
            entry["Received"] = DateTime.UtcNow.ToString("o");
            c.Store.Add("Alerts", entry);
            return c.SendJson(200, new JsonObject { ["Success"] = true, ["Message"] = $"Alert for {Json.Str(entry, "APICode")} of {Json.Str(entry, "CompanyCode")} raised" });
        }
    }
}
