// Local stand-in for the outside sync engine: POST {SyncCoreUrl}/{area}/{action} with a JSON body (e.g.
// Inventory/ItemSerialList with the serials of an item in some locations) keeps the message as a row of Messages
// (Area, Action, Received, Body) and answers {Success, Message}; a body that is not JSON is refused (400).
// SyncCoreUrl is an appSettings entry of the program's App.config (beside its appsettings.json), read here too.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ErpServer
{
    public static class SyncService
    {
        public static Service Build()
        {
            var s = new Service("Sync engine");
            Uri url = Uri.TryCreate(SyncCoreUrl() ?? "", UriKind.Absolute, out var u) ? u : new Uri("http://127.0.0.1:5117/sync");
            s.Ports.Add(url.Port);
            s.Map("POST", url.AbsolutePath.Trim('/') + "/{area}/{action}", Receive);
            return s;
        }

        /// <summary>The SyncCoreUrl of App.config in the settings file's folder; null when there is none.</summary>
        static string SyncCoreUrl()
        {
            if (Settings.FilePath == null) return null;
            string config = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Settings.FilePath)), "App.config");
            if (!File.Exists(config)) return null;
            return XDocument.Load(config).Descendants("appSettings").Elements("add")
                .Where(e => (string)e.Attribute("key") == "SyncCoreUrl").Select(e => (string)e.Attribute("value")).FirstOrDefault();
        }

        static Task Receive(Ctx c)
        {
            var body = c.Json();
            if (body == null) return c.SendJson(400, new JsonObject { ["Success"] = false, ["Message"] = "The body must be JSON" });
            string area = c.Route["area"], action = c.Route["action"];
            var message = c.Store.Add("Messages", new JsonObject
            {
                ["Area"] = area,
                ["Action"] = action,
                ["Received"] = DateTime.UtcNow.ToString("o"),
                ["Body"] = body.DeepClone(),
            });
            return c.SendJson(200, new JsonObject { ["Success"] = true, ["Message"] = $"{area}/{action} received as message {Json.Str(message, "Id")}" });
        }
    }
}
