// Local stand-in for the outside POC "Leatherware" production-line API: "Authorization: <api key>" (401 without the
// configured key); POST of {"EPCs": [...], "line", "process"} moves each EPC to that process and line, and the
// answer counts the EPCs seen before and the new ones. GET /_stub/Tags lists where every EPC is.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Poc
    {
        const string S = "POC:Leatherware:";

        public static Service Build()
        {
            var s = new Service("POC Leatherware");
            s.Ports.Add(Settings.Port(S + "URISettings:Port", null, 5111));
            s.Map("POST", Settings.Get(S + "URISettings:UpdateProcess", "api/UpdateProcess"), UpdateProcess);
            return s;
        }

        static Task UpdateProcess(Ctx c)
        {
            if (!Tokens.SameSecret(c.Header("Authorization"), Settings.Get(S + "AuthSettings:ApiKey")))
                return c.SendJson(401, new JsonObject { ["success"] = false, ["message"] = "Invalid or missing API key" });
            var body = c.Json() as JsonObject;
            var epcs = Json.Get(body, "EPCs") as JsonArray;
            string process = Json.Str(body, "process"), line = Json.Str(body, "line");
            if (epcs == null || string.IsNullOrWhiteSpace(process))
                return c.SendJson(400, new JsonObject { ["success"] = false, ["message"] = "EPCs and process are required" });
            int known = 0, added = 0;
            foreach (var epc in epcs.Select(Json.Text).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
            {
                var tag = c.Store.Find("Tags", "EPC", epc);
                if (tag == null) { c.Store.Add("Tags", new JsonObject { ["EPC"] = epc, ["process"] = process, ["line"] = line, ["updated"] = DateTime.UtcNow.ToString("o") }); added++; }
                else lock (c.Store.Lock) { tag["previousProcess"] = Json.Str(tag, "process"); tag["process"] = process; tag["line"] = line; tag["updated"] = DateTime.UtcNow.ToString("o"); known++; }
            }
            return c.SendJson(200, new JsonObject { ["success"] = true, ["message"] = $"{known + added} EPC(s) moved to {process} on line {line}", ["updated"] = known, ["new"] = added });
        }
    }
}
