// Local stand-in for the outside document print service (the renderer/printer of transfer delivery-order documents):
// POST of the print job JSON {OrderId, RefNo, DocType, WarehouseId, DestinationWarehouseId, PickingId,
// DeliveryOrderId, DeliveryRefNo, Printer} keeps the job, as received, as one .json file in a folder (./print, or
// --print-dir / ERPSTUB_PrintDir) and as a row of Documents; the answer is a text line naming the document, printer
// and file. A job without a reference or for a printer other than 1 or 2 is refused (400).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class PrintService
    {
        const string S = "PrintService:URISettings:";

        public static string Folder = "print";
        static int counter;

        public static Service Build()
        {
            var s = new Service("Print service");
            s.Ports.Add(Settings.Port(null, S + "BaseUri", 5116));
            s.Map("POST", Settings.Get(S + "PrintTransferDOEndpoint", "api/print/transfer-do"), PrintTransferDO);
            return s;
        }

        static Task PrintTransferDO(Ctx c)
        {
            var job = c.Json() as JsonObject;
            if (job == null) return c.SendText(400, "text/plain; charset=utf-8", "The print job must be a JSON object");
            string refNo = Json.Str(job, "RefNo"), doRefNo = Json.Str(job, "DeliveryRefNo"), printer = Json.Str(job, "Printer");
            if (string.IsNullOrWhiteSpace(refNo) && string.IsNullOrWhiteSpace(doRefNo))
                return c.SendText(400, "text/plain; charset=utf-8", "RefNo or DeliveryRefNo is required");
            if (printer != "1" && printer != "2")
                return c.SendText(400, "text/plain; charset=utf-8", "No printer " + (printer ?? "(none)") + ": printers are 1 and 2");

            string document = string.IsNullOrWhiteSpace(doRefNo) ? refNo : doRefNo;
            string path = Keep(document, printer, c.Body);
            c.Store.Add("Documents", new JsonObject
            {
                ["Document"] = "TransferDO",
                ["RefNo"] = refNo,
                ["DeliveryRefNo"] = doRefNo,
                ["Printer"] = printer,
                ["File"] = path,
                ["Received"] = DateTime.UtcNow.ToString("o"),
            });
            return c.SendText(200, "text/plain; charset=utf-8", $"Transfer DO {document} of {refNo} sent to printer {printer} ({Path.GetFileName(path)})");
        }

        /// <summary>Writes the job as received to a new file of the folder (written aside, then moved in place).</summary>
        static string Keep(string document, string printer, string body)
        {
            string folder = Path.GetFullPath(Folder);
            Directory.CreateDirectory(folder);
            int n = Interlocked.Increment(ref counter);
            string safe = new string(document.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());
            string path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + n.ToString("D4") + "-transfer-do-" + safe + "-printer" + printer + ".json");
            File.WriteAllText(path + ".tmp", body, new UTF8Encoding(false));
            File.Move(path + ".tmp", path);
            return path;
        }
    }
}
