// Local stand-in for Firebase Cloud Messaging's HTTP v1 send endpoint, which the program's push notifications post to
// (FirebaseMessaging:URISettings:SendUrl, POST .../v1/projects/{project}/messages:send with "Authorization: Bearer"
// and {"message": {"token", "notification": {"title", "body"}, "data"}}). Each push is kept as a row of Pushes and
// answered as FCM does, {"name": "projects/{project}/messages/{id}"}; one without a bearer token is refused (401),
// one without a device token or notification (400, INVALID_ARGUMENT). The port is the one of SendUrl (5119).
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Push
    {
        public static Service Build()
        {
            var s = new Service("Push (FCM)");
            s.Ports.Add(Settings.Port(null, "FirebaseMessaging:URISettings:SendUrl", 5119));
            s.Map("POST", "v1/projects/{project}/messages:send", Send);
            return s;
        }

        static Task Send(Ctx c)
        {
            string auth = c.Header("Authorization") ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Length <= 7)
                return Error(c, 401, "UNAUTHENTICATED", "Request is missing required authentication credential.");
            var message = Json.Get(c.Json() as JsonObject, "message") as JsonObject;
            var notification = Json.Get(message, "notification") as JsonObject;
            if (message == null || string.IsNullOrWhiteSpace(Json.Str(message, "token")) || notification == null)
                return Error(c, 400, "INVALID_ARGUMENT", "The message must have a device token and a notification.");
            string project = c.Route["project"];
            var kept = (JsonObject)message.DeepClone();
            kept["Project"] = project;
            kept["Received"] = DateTime.UtcNow.ToString("o");
            c.Store.Add("Pushes", kept);
            return c.SendJson(200, new JsonObject { ["name"] = "projects/" + project + "/messages/" + Json.Str(kept, "Id") });
        }

        static Task Error(Ctx c, int status, string code, string message)
        {
            return c.SendJson(status, new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message, ["status"] = code } });
        }
    }
}
