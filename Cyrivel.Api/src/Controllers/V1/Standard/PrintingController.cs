/*
 * Serves label print jobs to polling print clients and handles their follow-up calls. The two
 * retrieval endpoints each read at most ten unprinted a_printing_queue rows created in the last
 * five hours. Each row becomes a JsonItemPrint whose PrintCode is a printing template filled by
 * string.Format, or extended with appended ZPL field commands. Unless a Message was set along the
 * way, every fetched row is then marked printed in one save. UpdatePrintItem confirms a single job
 * by queue id, and WriteReprintJobs copies existing rows into new unprinted rows for a chosen
 * printer and user. The only state kept across calls is the injected user service and the local
 * data service field; each endpoint builds its own data context.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using JsonDataClass;
using JsonDataClass.TeldeLix;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using static JsonDataClass.TeldeLix.ApsWrapDoc;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// Endpoints that serve label print jobs to print clients. Jobs come from a_printing_queue, and
    /// each label body is filled in from a customer-specific printing template using string.Format.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/v1/[controller]")]
    [Microsoft.AspNetCore.Mvc.ApiController]
    [Microsoft.AspNetCore.Mvc.ApiExplorerSettings(IgnoreApi = false)]
    public class PrintingController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username and company id for every log entry, and checks reprint
        /// credentials in ReprintAuthentication. It is the only dependency the constructor
        /// receives.
        /// </summary>
        private readonly IUserService _userService;
        private ILocalDataService _localDataService;

        /// <summary>
        /// Only the user service comes through dependency injection. Each endpoint below creates
        /// its own data context, so no tracked entity or open connection is carried from one
        /// request to the next.
        /// </summary>
        public PrintingController(IUserService userService)
        {
            _userService = userService;
            // The local data service is built directly here and not injected.
            _localDataService = new LocalDataService();
        }

        /// <summary>
        /// Builds label payloads for up to ten recent unprinted jobs. The response carries Success,
        /// Message and ItemPrintList. Whenever a branch sets Message, Success ends false and the
        /// queue rows stay unprinted, so the same jobs come back on the next poll while they are
        /// still inside the five-hour window.
        /// </summary>
        [ApiKeyAuthorize]

        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Retrieve all pending print jobs")]
        [Microsoft.AspNetCore.Mvc.Route("GetAllPrintQueue")]
        [Microsoft.AspNetCore.Mvc.HttpGet]

        /// Get available print jobs
        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.JsonResult> GetAllPrintQueue()
        {
            // Each endpoint creates its own EF context. Lazy-loaded navigation properties
            // (a_item_serial, a_printer, ...) are read on demand through this context in the loop
            // below.
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            // Success starts true and is overwritten before returning. It becomes false when
            // Message is set or an exception occurs, and true otherwise, including the empty-queue
            // case.
            JsonDataClass.JsonItemPrintListResp resp = new JsonDataClass.JsonItemPrintListResp();
            resp.Success = true;
            // The logging context is fixed here once per request: controller label, caller IP,
            // username and action. The same instance writes the exception entry from the catch and
            // the outgoing payload entry after it.
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper { Controller = "GetAllPrintQueue API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Retrieve" };
            // Any exception inside this block ends the request with the generic error. This
            // includes a lazy load that finds a required navigation row absent, or a template with
            // more placeholders than arguments. The queue rows are left untouched, because
            // SaveChangesAsync is only reached at the end.
            try
            {
                // Only jobs created in the last 5 hours are served. Older unprinted jobs are never
                // returned or marked printed by this endpoint.
                DateTime extract_time = DateTime.Now.AddHours(-5);

                // At most 10 jobs are handled per call. A client drains a larger backlog by
                // polling repeatedly. No ordering is applied, so which 10 come back is up to the
                // database.
                List<Cyrivel.Data.Model.a_printing_queue> printingQueues = await db.a_printing_queue.Where(s => s.IsPrinted == false && s.CreatedDate >= extract_time).Take(10).ToListAsync();

                // ToListAsync returns a list even when no row matches, so the empty case is
                // decided by the Count check below.
                if (printingQueues != null)
                {
                    if (printingQueues.Count > 0)
                    {
                        // Active printers are loaded once per call. Only the garvonia branch uses
                        // them, to find a fallback printer when the job has none.
                        var PrinterRes = db.a_printer.Where(s => s.IsActive == true).ToList();
                        // Collects one entry per produced label. A wrap-up job can add several
                        // entries, and a job with no target adds none. The list length therefore
                        // need not equal the number of queue rows fetched.
                        List<JsonDataClass.JsonItemPrint> ItemList = new List<JsonDataClass.JsonItemPrint>();
                        // The company code selects the label layout branch below. The same lookup
                        // is repeated in each else-if, so every branch keys on this one value.
                        string CompanyCode = Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower();
                        // Jobs are processed in list order and share one response object. The
                        // first goto ends processing for every later job in this batch, including
                        // jobs that would have built without trouble.
                        foreach (Cyrivel.Data.Model.a_printing_queue job in printingQueues)
                        {
                            // The queue row's target decides the label type: an item serial comes
                            // first, then warehouse, zone, bin. A row with none of these produces
                            // no label but is still marked printed.
                            if (job.ItemSerialId != null)

                            {
                                // This is the only layout that can print a regraded item's code
                                // and serial. The template guard below is repeated in most serial
                                // branches: a missing template id or template row ends the whole
                                // batch.
                                if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "gcbfg")

                                {
                                    // If the item has no template, the goto leaves the whole loop.
                                    // Labels already built stay in the response, but the fetched
                                    // jobs are then not marked printed.
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }

                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    // ItemCode holds the queue id. The client sends this value
                                    // back to UpdatePrintItem as JobId.
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    // SerialNo and Barcode both carry the stored serial even for a
                                    // regraded serial, while the label body gets Serial_No below.
                                    // For a regraded row, the item fields and the printed serial
                                    // can therefore differ.
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    // EPC is copied as stored in EncodedEPC; nothing here encodes
                                    // or checks it.
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    // IsPrinted is always sent as false. The queue row's own flag
                                    // is set separately, either at OUTER for the whole batch or
                                    // later through UpdatePrintItem.
                                    Item.IsPrinted = false;

                                    // Without a PrinterId, IsUSB, Address and Port keep the
                                    // JsonItemPrint defaults. Port uses ?? 0, so a printer row
                                    // with no port sends 0 and does not throw.
                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    // A regraded serial prints the regraded item's code and serial
                                    // number. The description and template still come from the
                                    // original item master.
                                    string Item_code = (job.a_item_serial.RegradedItemMasterId == null) ? job.a_item_serial.a_item_master.Code : job.a_item_serial.a_item_master1.Code;
                                    // The two tests differ. The code choice keys on
                                    // RegradedItemMasterId and the serial choice keys on
                                    // RegradedSerialNo, so a row can print the regraded code with
                                    // the original serial, or the original code with the regraded
                                    // serial.
                                    string Serial_No = (job.a_item_serial.RegradedSerialNo != null) ? job.a_item_serial.RegradedSerialNo : job.a_item_serial.Serial;

                                    // The argument order must match the template placeholders:
                                    // {0}=item code, {1}=serial, {2}=qty, {3}=weight, {4}=brand
                                    // code, {5}=original serial.
                                    Item.PrintCode = string.Format(
                                        job.a_item_serial.a_item_master.a_printing_template.Template,
                                        Item_code,
                                        Serial_No,
                                        job.a_item_serial.Qty,
                                        job.a_item_serial.Weight,
                                        job.a_item_serial.a_item_master.a_item_brand.Code,
                                        job.a_item_serial.Serial);

                                    // The item is added only after Format succeeds. A template
                                    // using a placeholder above {5} makes string.Format throw
                                    // FormatException, and the catch ends the request. Because
                                    // OUTER is then skipped, none of the labels built so far are
                                    // returned.
                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "sprint")
                                {
                                    // This is the same guard as the first serial layout. The
                                    // PrintingTemplateId key and the loaded template row must both
                                    // be present, or the batch stops at OUTER with this message.
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;


                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    // Print time is formatted here as day-month-year and 24-hour
                                    // time, for example 05-03-2024 14:07:09.
                                    string CDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                                    // vendorCode starts empty, so {4} prints nothing when no
                                    // vendor is found.
                                    string vendorCode = "";
                                    // The vendor comes from the first active receiving record of
                                    // the serial. It stays empty when the serial has no receiving
                                    // record or the receiving has no vendor.
                                    var recvDtl = job.a_item_serial.a_receiving_serial.FirstOrDefault(s => s.IsActive == true);
                                    if (recvDtl != null)
                                    {
                                        // VendorId is checked before a_vendor is read, so a
                                        // receiving with no vendor gives an empty code instead of
                                        // reading a null navigation. The detail and receiving rows
                                        // themselves are read without checks, so each active
                                        // receiving serial needs both.
                                        vendorCode = (recvDtl.a_receiving_detail.a_receiving.VendorId != null) ? recvDtl.a_receiving_detail.a_receiving.a_vendor.Code : string.Empty;
                                    }
                                    string FirstHalf = "";
                                    string SecHalf = "";
                                    string ThirdHalf = "";

                                    // The description is cut in a local copy, so the tracked item
                                    // master entity keeps its stored value.
                                    string descText = job.a_item_serial.a_item_master.Description;
                                    // Length is read directly, so this layout needs a non-null
                                    // Description on the item master.
                                    if (descText.Length > 150)
                                    {
                                        // For example, a 180-character description keeps
                                        // characters 0 to 149 before it is split.
                                        descText = descText.Substring(0, 150);
                                    }

                                    // The description, at most 150 characters, is split at word
                                    // breaks into chunks of about 50, and up to three chunks go
                                    // into the template. This layout uses only the first two.
                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 50);
                                    // The null test covers a split that returns no list. In that
                                    // case the three lines stay empty strings, not null, so the
                                    // template gets blanks.
                                    if (spl != null)
                                    {

                                        // Pieces after the third are dropped without notice, so
                                        // the printed text can stop mid-description even within
                                        // the 150-character cap.
                                        if (spl.Count >= 3)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                            ThirdHalf = spl[2];
                                        }
                                        else if (spl.Count == 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }


                                    }

                                    // {0}=item code, {1},{2}=description lines, {3}=uom,
                                    // {4}=vendor code, {5}=print time, {6}=serial, {7}=EPC,
                                    // {8}=qty truncated to an integer (the cast drops decimals, so
                                    // 2.9 prints as 2).
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    SecHalf,
                                    job.a_item_serial.a_item_uom.Code,
                                    vendorCode,
                                    CDate,
                                    job.a_item_serial.Serial,
                                    job.a_item_serial.EncodedEPC,
                                    (int)job.a_item_serial.Qty
                                    );
                                    // As above, a template whose placeholders go beyond {8} throws
                                    // at Format before this add, and the whole request fails.
                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "inchz")
                                {
                                    // Same guard as the other serial layouts. This layout also
                                    // needs a_item_uom to be set, since {4} reads its Code with no
                                    // null check.
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;


                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string FirstHalf = "";
                                    string SecHalf = "";
                                    string ThirdHalf = "";

                                    // The description is cut to 150 and split near 50, as in the
                                    // default layout. Unlike the layout above, all three
                                    // description lines reach the template here.
                                    string descText = job.a_item_serial.a_item_master.Description;
                                    if (descText.Length > 150)
                                    {
                                        descText = descText.Substring(0, 150);
                                    }

                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 50);
                                    if (spl != null)
                                    {

                                        if (spl.Count >= 3)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                            ThirdHalf = spl[2];
                                        }
                                        else if (spl.Count == 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }
                                    }

                                    // recvNo stays empty when the serial has no active receiving
                                    // record. ReceivingRefNo itself may be null; string.Format
                                    // prints a null argument as empty text.
                                    string recvNo = "";
                                    var recvDtl = job.a_item_serial.a_receiving_serial.FirstOrDefault(s => s.IsActive == true);
                                    if (recvDtl != null)
                                    {
                                        // Only the active receiving record is used.
                                        // a_receiving_detail and a_receiving are read without null
                                        // checks, so the record needs both.
                                        recvNo = recvDtl.a_receiving_detail.a_receiving.ReceivingRefNo;
                                    }

                                    // {0}=code, {1}-{3}=description lines, {4}=uom, {5}=integer
                                    // qty, {6}=serial, {7}=EPC, {8}=supplier serial, {9}=receiving
                                    // ref no.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    SecHalf,
                                    ThirdHalf,
                                    job.a_item_serial.a_item_uom.Code,
                                    (int)job.a_item_serial.Qty,
                                    job.a_item_serial.Serial,
                                    job.a_item_serial.EncodedEPC,
                                    job.a_item_serial.SupplierSerial,
                                    recvNo
                                    );

                                    // The int cast in {5} drops decimals as in the layout above,
                                    // so 7.8 prints as 7.
                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "ams")
                                {
                                    // Same template guard as the other serial branches. This
                                    // layout then picks its argument list by the template's Code
                                    // and not by its id.
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;

                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string FirstHalf = string.Empty;
                                    string SecHalf = string.Empty;
                                    string ThirdHalf = string.Empty;

                                    // Here the description is capped at 100 characters and split
                                    // near 35, giving at most three lines. A split into more than
                                    // three pieces leaves all three lines empty, because only
                                    // Count==3 fills them.
                                    string descText = job.a_item_serial.a_item_master.Description;
                                    // Because the test is > 1, a one-character description is kept
                                    // as it is. Math.Min leaves shorter text whole: 40 characters
                                    // stay 40, and 130 become 100.
                                    if (descText.Length > 1)
                                    {
                                        descText = descText.Substring(0, Math.Min(100, descText.Length));

                                    }

                                    // The split width here is 35, narrower than the 50 used by the
                                    // default layout.
                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 35);
                                    if (spl != null)
                                    {
                                        if (spl.Count == 3)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                            ThirdHalf = spl[2];
                                        }
                                        else if (spl.Count == 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }


                                    }


                                    // Template codes "serial_rfid" and "serial_nonrfid" are the
                                    // same layout except that the RFID one adds the EPC as {7}.
                                    // Any other template code leaves PrintCode unset, and the item
                                    // is still added.
                                    if (string.Equals(job.a_item_serial.a_item_master.a_printing_template.Code, "serial_rfid", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The arguments are {0}=serial, {1}=item type, {2}=item
                                        // code, {3}=supplier serial, {4} to {6}=description lines,
                                        // and {7}=EPC.
                                        Item.PrintCode = string.Format(
                                        job.a_item_serial.a_item_master.a_printing_template.Template,
                                        job.a_item_serial.Serial,
                                        job.a_item_serial.a_item_master.Type,
                                        job.a_item_serial.a_item_master.Code,
                                         job.a_item_serial.SupplierSerial,
                                        FirstHalf,
                                        SecHalf,
                                        ThirdHalf,
                                        job.a_item_serial.EncodedEPC
                                        );                                        
                                    }
                                    else if (string.Equals(job.a_item_serial.a_item_master.a_printing_template.Code, "serial_nonrfid", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // These are the same arguments without the EPC. A template
                                        // under this code that uses {7} would make string.Format
                                        // throw and end the request.
                                        Item.PrintCode = string.Format(
                                        job.a_item_serial.a_item_master.a_printing_template.Template,
                                        job.a_item_serial.Serial,
                                        job.a_item_serial.a_item_master.Type,
                                        job.a_item_serial.a_item_master.Code,
                                        job.a_item_serial.SupplierSerial,
                                        FirstHalf,
                                        SecHalf,
                                        ThirdHalf
                                        );
                                    }
                                    // The item is added whether or not a template code matched.
                                    // With neither code, the client receives an entry whose
                                    // PrintCode is unset.
                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "garvonia")
                                {
                                    // Unlike the other branches, a missing template here records
                                    // the error and moves on to the next job. Other jobs are still
                                    // built, but the final Message check marks the whole response
                                    // failed, so no jobs are marked printed.
                                    Cyrivel.Data.Model.a_printing_template template = job.a_item_serial.a_item_master.PrintingTemplateId != null ? job.a_item_serial.a_item_master.a_printing_template : null;
                                    if (template == null)
                                    {
                                        // template is null both when PrintingTemplateId is null
                                        // and when the navigation finds no row, and both cases
                                        // give this message. Success is set false here, and the
                                        // final Message check keeps it false.
                                        resp.Success = false;
                                        resp.Message = "No Serial Print Template Found";
                                    }
                                    else
                                    {
                                        // The item is built only when a template exists. A job
                                        // skipped above adds nothing to ItemList but stays in
                                        // printingQueues.
                                        JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                        Item.ItemCode = job.QueueId.ToString();
                                        Item.Description = job.a_item_serial.a_item_master.Description;
                                        Item.SerialNo = job.a_item_serial.Serial;
                                        Item.Barcode = job.a_item_serial.Serial;
                                        Item.EPC = job.a_item_serial.EncodedEPC;
                                        Item.IsPrinted = false;


                                        // Of the layouts that read the job's printer with ?? 0,
                                        // this is the only one that also copies Darkness and
                                        // PrintingDelayMs.
                                        if (job.PrinterId != null)
                                        {

                                            Item.IsUSB = job.a_printer.IsUSB;
                                            Item.Address = job.a_printer.Address;
                                            Item.Port = job.a_printer.Port ?? 0;
                                            // Darkness and PrintingDelayMs fall back to 0 when the
                                            // printer columns are null.
                                            Item.Darkness = job.a_printer.Darkness ?? 0;
                                            Item.PrintingDelayMs = job.a_printer.PrintingDelayMs ?? 0;
                                        }
                                        else
                                        {
                                            // When the job has no printer, the template's
                                            // AlternateTemplate value is matched against an active
                                            // printer id given as text. A non-numeric value such
                                            // as "OXT" finds no printer, and the connection fields
                                            // stay at their defaults.
                                            var printer = PrinterRes.FirstOrDefault(s => s.PrinterId.ToString() == template.AlternateTemplate);
                                            // When nothing matches, IsUSB, Address, Port, Darkness
                                            // and PrintingDelayMs keep their defaults. The item is
                                            // still built and added.
                                            if (printer != null)
                                            {
                                                Item.IsUSB = printer.IsUSB;
                                                Item.Address = printer.Address;
                                                Item.Port = printer.Port ?? 0;
                                                Item.Darkness = printer.Darkness ?? 0;
                                                Item.PrintingDelayMs = printer.PrintingDelayMs ?? 0;
                                            }
                                        }

                                        string FirstHalf = "";
                                        string SecHalf = "";
                                        string ThirdHalf = "";

                                        // The description handling matches the default layout:
                                        // capped at 150 characters and split near 50 into up to
                                        // three lines.
                                        string descText = job.a_item_serial.a_item_master.Description;
                                        if (descText.Length > 150)
                                        {
                                            descText = descText.Substring(0, 150);
                                        }

                                        List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 50);
                                        if (spl != null)
                                        {
                                            if (spl.Count >= 3)
                                            {
                                                FirstHalf = spl[0];
                                                SecHalf = spl[1];
                                                ThirdHalf = spl[2];
                                            }
                                            else if (spl.Count == 2)
                                            {
                                                FirstHalf = spl[0];
                                                SecHalf = spl[1];
                                            }
                                            else if (spl.Count == 1)
                                            {
                                                FirstHalf = spl[0];
                                            }
                                        }

                                        // These three custom item-master fields are found by field
                                        // name, case ignored. If a field definition is missing,
                                        // FirstOrDefault returns null and reading
                                        // CustomFieldDetailId throws, which fails the whole call
                                        // through the catch. A missing value for a defined field
                                        // just prints empty.
                                        int mu_custom_field_detail = db.a_custom_field_detail.Where(x => x.a_custom_field.Database == "a_item_master" && x.FieldName.ToLower() == "material used").FirstOrDefault().CustomFieldDetailId;
                                        // The item master id comes from the serial. The ?. gives
                                        // null when the item has no value row for this field, and
                                        // string.Format prints that null as empty.
                                        string mu = db.a_item_master_ext.Where(x => x.ItemMasterId == job.a_item_serial.ItemMasterId && x.CustomFieldDetailId == mu_custom_field_detail).FirstOrDefault()?.StringValue;

                                        // Each of these six statements is a separate database
                                        // query per job. A batch of ten jobs in this branch can
                                        // therefore issue up to sixty queries here.
                                        int cm_custom_field_detail = db.a_custom_field_detail.Where(x => x.a_custom_field.Database == "a_item_master" && x.FieldName.ToLower() == "car model").FirstOrDefault().CustomFieldDetailId;
                                        string cm = db.a_item_master_ext.Where(x => x.ItemMasterId == job.a_item_serial.ItemMasterId && x.CustomFieldDetailId == cm_custom_field_detail).FirstOrDefault()?.StringValue;

                                        int color_custom_field_detail = db.a_custom_field_detail.Where(x => x.a_custom_field.Database == "a_item_master" && x.FieldName.ToLower() == "color").FirstOrDefault().CustomFieldDetailId;
                                        // hex holds the text of the custom field named color. It
                                        // is printed as stored, with no conversion.
                                        string hex = db.a_item_master_ext.Where(x => x.ItemMasterId == job.a_item_serial.ItemMasterId && x.CustomFieldDetailId == color_custom_field_detail).FirstOrDefault()?.StringValue;

                                        // "OXT" templates take their date and ref no from the
                                        // receiving record. Other templates take the serial's
                                        // received date and the work order it is linked to.
                                        if (template.AlternateTemplate == "OXT")
                                        {
                                            // recvNo and recvDate stay empty when the serial has
                                            // no active receiving record.
                                            string recvNo = "";
                                            string recvDate = "";
                                            var recvDtl = job.a_item_serial.a_receiving_serial.FirstOrDefault(s => s.IsActive == true);
                                            if (recvDtl != null)
                                            {
                                                // ReceivingRefNo is read through a_receiving_detail
                                                // and a_receiving with no null checks, so an active
                                                // receiving serial needs both rows.
                                                recvNo = recvDtl.a_receiving_detail.a_receiving.ReceivingRefNo;
                                                // hh is the 12-hour clock with no AM/PM marker, so
                                                // 14:05 and 02:05 print alike.
                                                recvDate = recvDtl.CreatedDate.ToString("dd-MMM-yyyy hh:mm:ss");
                                            }

                                            // The check is on the numeric template id, not the
                                            // template code. Changing which row holds which id
                                            // changes the argument list a template gets.
                                            int printingTemplate = template.PrintingTemplateId;
                                            // Templates 2 and 3 share their first nine arguments.
                                            // Template 2 adds the EPC as {9}. Any other template
                                            // id leaves PrintCode unset, and the item is still
                                            // added.
                                            if (printingTemplate == 3)
                                            {
                                                // The arguments are {0}=serial, {1}=item code,
                                                // {2}=material-used value, {3}=car-model value,
                                                // {4}=receiving date, {5}=uom, {6}=qty, {7}=color
                                                // value and {8}=receiving ref no.
                                                Item.PrintCode = string.Format(
                                                template.Template,
                                                job.a_item_serial.Serial,
                                                job.a_item_serial.a_item_master.Code,
                                                mu,
                                                cm,
                                                recvDate,
                                                job.a_item_serial.a_item_uom.Code,
                                                job.a_item_serial.Qty,
                                                hex,
                                                recvNo
                                                );
                                            }
                                            else if (printingTemplate == 2)
                                            {
                                                // {9} is the EPC, read from Item.EPC, which was set
                                                // from EncodedEPC above.
                                                Item.PrintCode = string.Format(
                                                template.Template,
                                                job.a_item_serial.Serial,
                                                job.a_item_serial.a_item_master.Code,
                                                mu,
                                                cm,
                                                recvDate,
                                                job.a_item_serial.a_item_uom.Code,
                                                job.a_item_serial.Qty,
                                                hex,
                                                recvNo,
                                                Item.EPC
                                                );
                                            }

                                            // The item is added even when neither id matched, in
                                            // which case PrintCode stays unset.
                                            ItemList.Add(Item);
                                        }
                                        else
                                        {
                                            // Both start empty and are then overwritten, possibly
                                            // with null. string.Format prints a null argument as
                                            // empty text.
                                            string c_order = "";
                                            string o_number = "";
                                            // The customer order ref comes from the serial's "WO"
                                            // misc document, and the order number from that
                                            // document's linked order. Both stay null when no such
                                            // link exists.
                                            var a_misc = db.a_misc_serial.FirstOrDefault(x => x.ItemSerialId == job.ItemSerialId && x.a_misc_detail.a_misc.Type == "WO")?.a_misc_detail.a_misc;
                                            // a_misc is null when the serial has no misc link
                                            // whose document type is "WO", and c_order then
                                            // becomes null.
                                            c_order = a_misc?.RefNo;
                                            // o_number is null when there is no such document, or
                                            // when the document has no linked order.
                                            o_number = a_misc != null ? a_misc.a_order?.RefNo : null;

                                            // In this path, only template ids 4 and 1 produce a
                                            // body.
                                            int printingTemplate = template.PrintingTemplateId;
                                            if (printingTemplate == 4)
                                            {
                                                // {4} is the serial's ReceivedDate in the same
                                                // 12-hour pattern, or null (printed empty) when it
                                                // is unset. {8} is the customer order ref and {9}
                                                // the order number.
                                                Item.PrintCode = string.Format(
                                                template.Template,
                                                job.a_item_serial.Serial,
                                                job.a_item_serial.a_item_master.Code,
                                                mu,
                                                cm,
                                                job.a_item_serial.ReceivedDate == null ? null : job.a_item_serial.ReceivedDate.Value.ToString("dd-MMM-yyyy hh:mm:ss"),
                                                job.a_item_serial.a_item_uom.Code,
                                                job.a_item_serial.Qty,
                                                hex,
                                                c_order, 
                                                o_number);
                                            }
                                            else if (printingTemplate == 1)
                                            {
                                                // Template 1 takes the same ten arguments as
                                                // template 4 and adds the EPC as {10}.
                                                Item.PrintCode = string.Format(
                                                template.Template,
                                                job.a_item_serial.Serial,
                                                job.a_item_serial.a_item_master.Code,
                                                mu,
                                                cm,
                                                job.a_item_serial.ReceivedDate == null ? null : job.a_item_serial.ReceivedDate.Value.ToString("dd-MMM-yyyy hh:mm:ss"),
                                                job.a_item_serial.a_item_uom.Code,
                                                job.a_item_serial.Qty,
                                                hex,
                                                c_order,
                                                o_number,
                                                Item.EPC);                                                
                                            }
                                            // As above, an item whose template id is neither 4 nor
                                            // 1 is still added without a PrintCode.
                                            ItemList.Add(Item);
                                        }
                                    }

                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "jgctr")
                                {
                                    // Same template guard as the other serial layouts. This layout
                                    // also reads a_item_brand.Code with no null check, so the item
                                    // needs a brand.
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;


                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    // Only two description lines exist in this layout.
                                    string FirstHalf = "";
                                    string SecHalf = "";


                                    // The description is capped at 40 characters and split at word
                                    // breaks near 20, giving at most two label lines.
                                    string descText = job.a_item_serial.a_item_master.Description;
                                    // For example, a 55-character description keeps its first 40
                                    // characters before splitting.
                                    if (descText.Length > 40)
                                    {
                                        descText = descText.Substring(0, 40);
                                    }

                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 20);
                                    if (spl != null)
                                    {
                                        // A result of two or more pieces fills both lines from the
                                        // first two pieces and drops the rest.
                                        if (spl.Count >= 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }
                                    }

                                    // RefUom and RefQty give the quantity in the unit it was
                                    // received in, when a receiving record exists.
                                    string RefUom = "";
                                    decimal RefQty;
                                    RefQty = 0;
                                    // This takes the first receiving record, not only the active
                                    // one. Qty is shown in the receiving UOM: a serial qty of 24
                                    // received in a UOM with multiplier 12 prints as 2. Without a
                                    // receiving UOM the multiplier is 1.
                                    var recvDtl = job.a_item_serial.a_receiving_serial.FirstOrDefault();
                                    if (recvDtl != null)
                                    {
                                        // ItemUomId is tested before a_item_uom is read, so a
                                        // receiving line with no UOM gives an empty code.
                                        RefUom = recvDtl.a_receiving_detail.ItemUomId != null ? recvDtl.a_receiving_detail.a_item_uom.Code : string.Empty;
                                        decimal jobQtyMultiplier = recvDtl.a_receiving_detail.ItemUomId != null
                                                            ? recvDtl.a_receiving_detail.a_item_uom.Multiplier
                                                            : 1M;
                                        // The division needs a non-zero Multiplier; a zero
                                        // multiplier throws and ends the request through the
                                        // catch. Results that are not whole keep their fraction,
                                        // for example 10 / 4 = 2.5.
                                        RefQty = job.a_item_serial.Qty / jobQtyMultiplier;
                                    }
                                    else
                                    {
                                        // Without a receiving record, the serial's own UOM and
                                        // unconverted qty are used.
                                        RefUom = job.a_item_serial.ItemUomId != null ? job.a_item_serial.a_item_uom.Code : string.Empty;
                                        RefQty = job.a_item_serial.Qty;
                                    }

                                    // The arguments are {0}=item code, {1} and {2}=description
                                    // lines, {3}=brand code, {4}=reference uom, {5}=serial and
                                    // {6}=qty. The qty format allows up to four decimals with no
                                    // trailing zeros, so 2.5 prints as 2.5 and 2.0000 prints as 2.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    SecHalf,
                                    job.a_item_serial.a_item_master.a_item_brand.Code,
                                    RefUom,
                                    job.a_item_serial.Serial,
                                    RefQty.ToString("0.####")
                                    );

                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "welvelia")
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;


                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }
                                    // batch stays empty unless an active receiving record is found
                                    // below.
                                    string batch = "";

                                    var recvDtl = job.a_item_serial.a_receiving_serial.FirstOrDefault(s => s.IsActive == true);
                                    if (recvDtl != null)
                                    {
                                        // The batch comes from the receiving detail line, not from
                                        // the serial.
                                        batch = recvDtl.a_receiving_detail.Batch;
                                    }

                                    // The arguments are {0}=item code, {1}=batch, {2}=serial and
                                    // {3}=EPC. No description text reaches this layout.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    batch,
                                    job.a_item_serial.Serial,
                                    job.a_item_serial.EncodedEPC
                                    );

                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "ocean")
                                {
                                    // Same template guard as above. This layout also reads
                                    // a_item_color and a_item_size without null checks, so the
                                    // item must have both.
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;


                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string FirstHalf = "";
                                    string SecHalf = "";

                                    // The description is capped at 60 characters and split near 30
                                    // into two lines.
                                    string descText = job.a_item_serial.a_item_master.Description;
                                    // For example, a 75-character description is cut to 60 and
                                    // then split near 30.
                                    if (descText.Length > 60)
                                    {
                                        descText = descText.Substring(0, 60);
                                    }

                                    // The split width is 30, and pieces after the second are
                                    // dropped.
                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 30);
                                    if (spl != null)
                                    {
                                        if (spl.Count >= 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }
                                    }

                                    // The arguments are {0}=item code, {1} and {2}=description
                                    // lines, {3}=long description (uncut), {4}=color code,
                                    // {5}=size code, {6}=qty with default formatting, {7}=serial
                                    // and {8}=EPC.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    SecHalf,
                                    job.a_item_serial.a_item_master.LongDesription,
                                    job.a_item_serial.a_item_master.a_item_color.Code,
                                    job.a_item_serial.a_item_master.a_item_size.Code,
                                    job.a_item_serial.Qty,
                                    job.a_item_serial.Serial,
                                    job.a_item_serial.EncodedEPC
                                    );

                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "mrcsb")
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;


                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string batch = "";
                                    // Here the batch is the serial's own column, while an earlier
                                    // layout took it from the receiving detail.
                                    batch = job.a_item_serial.Batch;

                                    string FirstHalf = "";
                                    string SecHalf = "";
                                    string ThirdHalf = "";

                                    // The description is capped at 70 characters and split near
                                    // 20. Only the first two pieces reach the template.
                                    string descText = job.a_item_serial.a_item_master.Description;
                                    if (descText.Length > 70)
                                    {
                                        descText = descText.Substring(0, 70);
                                    }

                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 20);
                                    if (spl != null)
                                    {
                                        if (spl.Count >= 3)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                            ThirdHalf = spl[2];
                                        }
                                        else if (spl.Count == 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }
                                    }

                                    string recvNo = "";
                                    var recvDtl = job.a_item_serial.a_receiving_serial.FirstOrDefault(s => s.IsActive == true);
                                    if (recvDtl != null)
                                    {
                                        recvNo = recvDtl.a_receiving_detail.a_receiving.ReceivingRefNo;
                                    }

                                    // The arguments are {0}=item code, {1} and {2}=description
                                    // lines, {3}=uom, {4}=batch, {5}=integer qty,
                                    // {6}=ReservedDatetime2 as text in the server culture's
                                    // default format, {7}=serial and {8}=EPC.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    SecHalf,
                                    job.a_item_serial.a_item_uom.Code,
                                    batch,
                                    (int)job.a_item_serial.Qty,
                                    job.a_item_serial.ReservedDatetime2.ToString(),
                                    job.a_item_serial.Serial,
                                    job.a_item_serial.EncodedEPC
                                    );

                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "dsr")
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;


                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string FirstHalf = "";
                                    string SecHalf = "";
                                    string ThirdHalf = "";

                                    // The description is cut at 150 and split near 50, as in the
                                    // default layout.
                                    string descText = job.a_item_serial.a_item_master.Description;
                                    if (descText.Length > 150)
                                    {
                                        descText = descText.Substring(0, 150);
                                    }

                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 50);
                                    if (spl != null)
                                    {
                                        if (spl.Count >= 3)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                            ThirdHalf = spl[2];
                                        }
                                        else if (spl.Count == 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }
                                    }

                                    // The stock code is the item code and EPC joined with a pipe,
                                    // for example ABC123|<epc>.
                                    string encodedStock = string.Join("|", job.a_item_serial.a_item_master.Code, job.a_item_serial.EncodedEPC);

                                    // The arguments are {0}=item code, {1}=first description line,
                                    // {2}=EPC and {3}=the joined stock code.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    job.a_item_serial.EncodedEPC,
                                    encodedStock
                                    );

                                    // The item is added once per job; as elsewhere, a Format error
                                    // before this point ends the whole request.
                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "aps")
                                {
                                    // For "aps", the printer type picks the layout: "wrapup"
                                    // prints delivery wrap-up sheets for the pallet, "pallet"
                                    // prints the pallet serial label, and anything else prints the
                                    // standard serial label.
                                    if (job.a_printer.Type != null && job.a_printer.Type.ToLower() == "wrapup")
                                    {
                                        // The Dapper query runs on the context's own connection.
                                        // It is not opened here; Dapper opens a closed connection
                                        // for the call and closes it again afterwards.
                                        var dapperConnection = db.Database.Connection;

                                        // This lookup matches Code exactly, while the pallet and
                                        // serial template lookups below lower-case the code first.
                                        Cyrivel.Data.Model.a_printing_template a_printing_template = db.a_printing_template.FirstOrDefault(x => x.Code == "WrapUpSerial");
                                        // A carton serial prints the wrap-up sheet of its parent
                                        // pallet. A pallet serial prints its own. A carton with no
                                        // pallet stops the whole batch.
                                        long? objItemSerialId = 0;

                                        // Without this template no wrap-up sheet can be produced,
                                        // so the batch stops here.
                                        if(a_printing_template == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Wrap Up Serial Print Template Not Found";
                                            goto OUTER;
                                        }

                                        //wrap up serial
                                        if (job.a_item_serial.IsPallet == false)     
                                        {
                                            // A carton needs a parent pallet, because the query
                                            // below reads the children of the id it is given.
                                            if (job.a_item_serial.ParentSerialId == null)
                                            {
                                                resp.Success = false;
                                                resp.Message = "Carton serial has not been pair with any pallet yet.";
                                                goto OUTER;
                                            }

                                            // From here on, the pallet id drives the query. The
                                            // carton's own serial still goes into {0} of the
                                            // header.
                                            objItemSerialId = job.a_item_serial.ParentSerialId;

                                        }
                                        else //pallet serial
                                        {                                          
                                            // A pallet passes its own id, so the query reads the
                                            // pallet's children directly.
                                            objItemSerialId = job.a_item_serial.ItemSerialId;
                                        }



                                        // This gathers every delivered, picked and still open
                                        // picking serial whose item serial is a child of the
                                        // pallet @id, with order, delivery, customer and item
                                        // details. Transporter and delivery date come from the
                                        // order row (DestRemark, DeliveryDate).
                                        string sql = @"SELECT 
                                                            ord.OrderId AS OrderId,
															ord.RefNo AS Refno,
                                                            pck.PickingId AS PickingId,
                                                            ord.DestRemark AS TransporterName,
                                                            ord.DeliveryDate AS DeliveredDate,
                                                            dord.DeliveryRefNo,
                                                            user.Username AS DeliveredBy,
                                                            customer.Description AS Customer,
															customer.AddressLine1 AS Address,
															serial.PickingSerialId,
                                                            serial.Qty AS Qty, 
                                                            master.Code AS Sku,
                                                            master.Description AS Description,
                                                            uom.Code AS Uom 
                                                     FROM   
                                                            a_delivery_order_serial ordserial
                                                     INNER JOIN
                                                            a_delivery_order_detail orddetail ON orddetail.DeliveryOrderDetailId = ordserial.DeliveryOrderDetailId
                                                     INNER JOIN
                                                            a_delivery_order dord ON dord.DeliveryOrderId = orddetail.DeliveryOrderId
                                                     LEFT JOIN
                                                            a_user user ON user.UserId = dord.DeliveredBy
                                                     INNER JOIN
                                                            a_picking_serial serial ON serial.PickingSerialId = ordserial.PickingSerialId
                                                     INNER JOIN 
                                                            a_item_serial itemserial ON itemserial.ItemSerialId = serial.ItemSerialId
                                                    LEFT JOIN 
                                                            a_item_master master ON master.ItemMasterId = itemserial.ItemMasterId
                                                    LEFT JOIN 
                                                            a_item_uom uom ON uom.ItemUomId = itemserial.ItemUomId
                                                     INNER JOIN 
                                                            a_picking_detail pkdetail ON pkdetail.PickingDetailId = serial.PickingDetailId
                                                     INNER JOIN 
                                                            a_picking pck ON pck.PickingId  = pkdetail.pickingid
                                                     INNER JOIN 
                                                            a_order ord ON ord.orderid = pck.OrderId
                                                     LEFT JOIN 
                                                            a_customer customer ON customer.CustomerId = ord.CustomerId
                                                     WHERE 
                                                            serial.ItemSerialId IN (SELECT ItemSerialId FROM a_item_serial WHERE ParentSerialId = @id) AND 
                                                            serial.IsActive AND serial.IsPicked AND !serial.IsClosed AND !serial.IsIssued AND
                                                            dord.IsActive AND ord.IsPicked";

                                        // Rows are grouped per (OrderId, PickingId), giving one
                                        // sheet per picking. Header fields are taken from the
                                        // first row, and lines with the same Sku, Description and
                                        // Uom are merged with their Qty summed.
                                        List<ApsWrapDoc> apsWrapDocList = dapperConnection.Query<ApsWrapDoc>(sql, new { id = objItemSerialId }, null, true, null, null)
                                                         .GroupBy(s => new { s.OrderId, s.PickingId })                                                       
                                                         .Select(x => new ApsWrapDoc
                                                         {
                                                             Refno = x.FirstOrDefault().Refno,
                                                             Customer = x.FirstOrDefault().Customer,
                                                             DeliveryRefNo = x.FirstOrDefault().DeliveryRefNo,
                                                             DeliveredDate = x.FirstOrDefault().DeliveredDate,
                                                             TransporterName = x.FirstOrDefault().TransporterName,
                                                             Address = x.FirstOrDefault().Address,
                                                             serialInfoList = x.GroupBy(v => new { v.Sku, v.Description, v.Uom })
                                                                              .Select(v => new serialInfo
                                                                              {
                                                                                  Sku = v.Key.Sku,
                                                                                  Description = v.Key.Description,
                                                                                  Uom = v.Key.Uom,
                                                                                  Qty = v.Sum(total => total.Qty),
                                                                              }).ToList()
                                                         })
                                                         .ToList();

                                        // At most 10 item lines per printed label. Longer lists go
                                        // onto further labels, and each label repeats the same
                                        // header.
                                        int max = 10;
                                        // The ZPL end marker ^XZ is stripped from the template so
                                        // item fields can be appended, then added back at the end
                                        // of every label.
                                        string textReplace = "^XZ";

                                        // Each ApsWrapDoc produces one or more labels. With no
                                        // matching rows the list is empty and the job adds
                                        // nothing, but it still counts as fetched and is marked
                                        // printed at OUTER.
                                        foreach (var x in apsWrapDocList)
                                        {
                                            // Both lines stay empty unless the split returns one
                                            // or two pieces.
                                            string firstAddress = string.Empty;
                                            string secondAddress = string.Empty;

                                            // The address is split at word breaks near 40
                                            // characters. Only a 1- or 2-line result is used; a
                                            // split into three or more pieces leaves both lines
                                            // empty.
                                            List<string> splitAddrs = UtilitiesHelper.SplitTheSentenceAtWord(x.Address, 40);
                                            // A null split result leaves both address lines empty.
                                            if (splitAddrs != null)
                                            {
                                                if (splitAddrs.Count == 2)
                                                {
                                                    firstAddress = splitAddrs[0];
                                                    secondAddress = splitAddrs[1];
                                                }
                                                else if (splitAddrs.Count == 1)
                                                {
                                                    firstAddress = splitAddrs[0];
                                                }
                                            }

                                            // Replace removes every ^XZ in the template, not only
                                            // the last one.
                                            string file_content = a_printing_template.Template.Replace(textReplace, "");
                                            // The arguments are {0}=job serial, {1}=order ref,
                                            // {2}=customer, {3}=delivery ref, {4}=delivered date
                                            // with default formatting, {5}=transporter, and {6}
                                            // and {7}=address lines. Format runs once per
                                            // document, before the item rows are appended, so the
                                            // ZPL added later is never parsed for placeholders.
                                            file_content = string.Format(
                                            file_content,
                                            job.a_item_serial.Serial,
                                            x.Refno,
                                            x.Customer,
                                            x.DeliveryRefNo,
                                            x.DeliveredDate,
                                            x.TransporterName,
                                            firstAddress,
                                            secondAddress);

                                            // The number of labels is the line count divided by
                                            // max, rounded up. For example, 23 lines with max 10
                                            // give 3 labels of 10, 10 and 3 lines.
                                            for (int i = 0; i < Math.Ceiling(decimal.Divide(x.serialInfoList.Count(), max)); i++)
                                            {
                                                // Each page starts from the same formatted header
                                                // text, so the header fields repeat on every page of
                                                // a document.
                                                string output = file_content;
                                                // Rows start at y=460. In each row, columns are
                                                // placed at x=70 (SKU), x=200 (description), x=500
                                                // (UOM) and x=690 (qty).
                                                int rowStart = 70;
                                                int rowx = rowStart;
                                                int upperRow = 460;
                                                // rowy, rowz and rowa are column steps added to
                                                // rowx: 70+130=200, 200+300=500, 500+190=690.
                                                int rowy = 130;
                                                int rowz = 300;
                                                int rowa = 190;
                                                int rowb = 40;
                                                // Page i takes lines i*max up to i*max+max-1. With
                                                // 23 lines and max 10, page 2 runs Skip(20).Take(10)
                                                // and gets the last 3.
                                                var x_slice = x.serialInfoList.Skip(i * max).Take(max).ToList();
                                                foreach (var info in x_slice)
                                                {
                                                    // In ZPL, ^FO sets the field origin x,y, and
                                                    // ^FD...^FS holds the field text. This places the
                                                    // SKU in the left column of the current row.
                                                    output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + info.Sku + "^FS";
                                                    rowx = rowx + rowy;

                                                    string Desc = info.Description;
                                                    // Length is read directly, so every merged line must
                                                    // carry a non-null Description.
                                                    if (Desc.Length > 48)
                                                    {
                                                        Desc = Desc.Substring(0, 48);
                                                    }

                                                    // The description is cut to 48 characters and split
                                                    // near 23. Each extra line moves down 40 dots, and
                                                    // the row position goes back to where it was before
                                                    // the UOM and qty are written.
                                                    List<string> spl = UtilitiesHelper.SplitTheSentenceAtWord(Desc, 23);
                                                    // When the split returns null, no description is
                                                    // written and rowx does not move past the
                                                    // description column. The UOM then lands at x=200
                                                    // and the qty at x=390.
                                                    if (spl != null)
                                                    {
                                                        // Only counts 1 to 3 print. A split into more pieces
                                                        // prints no description, but rowx still moves to the
                                                        // UOM column.
                                                        if (spl.Count == 3)
                                                        {
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[0] + "^FS";
                                                            // Each extra description line is placed 40 dots
                                                            // lower at the same x.
                                                            upperRow = upperRow + rowb;
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[1] + "^FS";
                                                            upperRow = upperRow + rowb;
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[2] + "^FS";
                                                            // These two subtractions undo the two additions
                                                            // above, so the UOM and qty print on the row's first
                                                            // line.
                                                            upperRow = upperRow - rowb;
                                                            upperRow = upperRow - rowb;
                                                        }
                                                        else if (spl.Count == 2)
                                                        {
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[0] + "^FS";
                                                            upperRow = upperRow + rowb;
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[1] + "^FS";
                                                            upperRow = upperRow - rowb;
                                                        }
                                                        else if (spl.Count == 1)
                                                        {
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[0] + "^FS";
                                                        }
                                                        // rowx moves 300 dots to the UOM column only when a
                                                        // split result exists.
                                                        rowx = rowx + rowz;
                                                    }
                                                    // The UOM is placed at the current rowx and at the
                                                    // row's top y.
                                                    output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + info.Uom + "^FS";
                                                    rowx = rowx + rowa;
                                                    // Qty is rounded to one decimal, so 2.46 prints as
                                                    // 2.5.
                                                    decimal qty = Math.Round(info.Qty, 1);
                                                    // Math.Round on a decimal uses banker's rounding by
                                                    // default, so 2.45 becomes 2.4 while 2.46 becomes
                                                    // 2.5.
                                                    output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + string.Format(@"^FD{0}^FS", qty);
                                                    // After the qty, the row advances one 40-dot step;
                                                    // the loop below adds one more step per description
                                                    // piece.
                                                    upperRow = upperRow + rowb;

                                                    //reset
                                                    rowx = rowStart;

                                                    // The next row starts 40 dots lower, plus 40 for
                                                    // each description line, so a three-line description
                                                    // pushes the next item 160 dots down.
                                                    if (spl != null)
                                                    {
                                                        for (int b = 0; b < spl.Count(); b++)
                                                        {
                                                            upperRow = upperRow + rowb;
                                                        }
                                                    }

                                                }
                                                // The ^XZ taken out of the template is appended once
                                                // per page, which closes each label format.
                                                output += textReplace;


                                                // Only IsUSB, Address and Port are copied, and only
                                                // when the job has a printer id. Darkness stays at
                                                // its default.
                                                JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                                Item.IsPrinted = false;
                                                Item.PrintCode = output;
                                                // Wrap-up labels carry no ItemCode, so a client
                                                // cannot confirm them one by one through
                                                // UpdatePrintItem. They rely on the bulk printed
                                                // flag set below.
                                                if (job.PrinterId != null)
                                                {
                                                    Item.IsUSB = job.a_printer.IsUSB;
                                                    Item.Address = job.a_printer.Address;
                                                    Item.Port = job.a_printer.Port ?? 0;
                                                }
                                                Item.PrintCode = output;
                                                // The item is added once per page, so a document
                                                // with 23 lines adds three items for this one job.
                                                ItemList.Add(Item);
                                            }
                                        }                                      
                                    }
                                    else if (job.a_printer.Type != null && job.a_printer.Type.ToLower() == "pallet")
                                    {
                                        //pallet serial

                                        JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                        Item.ItemCode = job.QueueId.ToString();
                                        // Address is read from job.a_printer with no PrinterId
                                        // check. Every job that reaches this company's branches
                                        // has already read a_printer.Type, so a printer row is
                                        // required for all of them.
                                        Item.Address = job.a_printer.Address;
                                        // Pallet and standard "aps" labels read Port and Darkness
                                        // with .Value. A printer with either unset throws here,
                                        // and the catch ends the whole request.
                                        Item.Port = job.a_printer.Port.Value;
                                        Item.Darkness = job.a_printer.Darkness.Value;
                                        Item.SerialNo = job.a_item_serial.Serial;
                                        // Code carries the printer's own code. Serial layouts
                                        // outside this company code leave it unset.
                                        Item.Code = job.a_printer.Code;
                                        Item.IsPrinted = false;
                                        // IsPallet marks the item as a pallet label; no other
                                        // layout in this method sets it.
                                        Item.IsPallet = true;

                                        //printing template
                                        //serialpallet

                                        Cyrivel.Data.Model.a_printing_template PalletSerialPrintTemplate = db.a_printing_template.FirstOrDefault(x => x.Code.ToLower() == "palletserial");
                                        // Unlike the wrap-up lookup, this one lower-cases Code, so
                                        // the match ignores case.
                                        if (PalletSerialPrintTemplate == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "No Pallet Serial Print Template Found";
                                            goto OUTER;
                                        }

                                        // The arguments are {0}=serial and {1}=EPC.
                                        Item.PrintCode = string.Format(
                                        PalletSerialPrintTemplate.Template,
                                        job.a_item_serial.Serial,
                                        job.a_item_serial.EncodedEPC);

                                        ItemList.Add(Item);
                                    }
                                    else
                                    {
                                        // This is the standard label for this company code when
                                        // the printer type is neither wrap-up nor pallet,
                                        // including a printer with no type.
                                        JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                        Item.ItemCode = job.QueueId.ToString();
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port.Value;
                                        Item.Darkness = job.a_printer.Darkness.Value;
                                        Item.Description = job.a_item_serial.a_item_master.Description;
                                        Item.SerialNo = job.a_item_serial.Serial;
                                        Item.IsPrinted = false;
                                        Item.Code = job.a_printer.Code;

                                        // A printer whose description is "printonix" (case
                                        // ignored) uses the "serialprintonix" template; all others
                                        // use "serial".
                                        Cyrivel.Data.Model.a_printing_template printingTemplate = db.a_printing_template.FirstOrDefault(x => x.Code.ToLower() == (job.a_printer.Description.ToLower().Equals("printonix") ? "serialprintonix" : "serial"));

                                        if (printingTemplate == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "No Serial Print Template Found";
                                            goto OUTER;
                                        }

                                        string batch = "";
                                        // The batch is the serial's own column.
                                        batch = job.a_item_serial.Batch;


                                        string FirstHalf = "";
                                        string SecHalf = "";

                                        // The description is cut to 50 characters and split near
                                        // 25. A split into three or more pieces leaves both lines
                                        // empty, because only counts 1 and 2 are handled.
                                        string descText = job.a_item_serial.a_item_master.Description;
                                        // For example, a 62-character description keeps 50
                                        // characters before the split.
                                        if (descText.Length > 50)
                                        {
                                            descText = descText.Substring(0, 50);
                                        }

                                        List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 25);
                                        if (spl != null)
                                        {
                                            if (spl.Count == 2)
                                            {
                                                FirstHalf = spl[0];
                                                SecHalf = spl[1];
                                            }
                                            else if (spl.Count == 1)
                                            {
                                                FirstHalf = spl[0];
                                            }
                                        }                                       

                                        // The arguments are {0}=serial, {1} and {2}=description
                                        // lines, {3}=uom, {4}=batch and {5}=EPC.
                                        Item.PrintCode = string.Format(
                                        printingTemplate.Template,
                                        job.a_item_serial.Serial,
                                        FirstHalf,
                                        SecHalf,
                                        job.a_item_serial.a_item_uom.Code,
                                        batch,
                                        job.a_item_serial.EncodedEPC);

                                        ItemList.Add(Item);
                                    }
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "dhl")
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;

                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string FirstHalf = "";
                                    // Only the first 35 characters of the description are printed,
                                    // on a single line.
                                    if (job.a_item_serial.a_item_master.Description.Length > 35)
                                    {
                                        FirstHalf = job.a_item_serial.a_item_master.Description.Substring(0, 35);
                                    }
                                    else
                                    {
                                        FirstHalf = job.a_item_serial.a_item_master.Description;
                                    }

                                    // The arguments are {0}=serial, {1}=item group code,
                                    // {2}=supplier serial, {3}=item code, {4}=cut description and
                                    // {5}=EPC. a_item_group is read without a null check, so the
                                    // item needs a group.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.Serial,
                                    job.a_item_serial.a_item_master.a_item_group.Code,
                                    job.a_item_serial.SupplierSerial,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    job.a_item_serial.EncodedEPC
                                    );

                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "event")
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }
                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;

                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string FirstHalf = "";
                                    // This is the same 35-character cut as the layout above: a
                                    // 40-character description prints its first 35 characters.
                                    if (job.a_item_serial.a_item_master.Description.Length > 35)
                                    {
                                        FirstHalf = job.a_item_serial.a_item_master.Description.Substring(0, 35);
                                    }
                                    else
                                    {
                                        FirstHalf = job.a_item_serial.a_item_master.Description;
                                    }

                                    // With no unit price the label shows 0.00. With no SKU barcode
                                    // map it shows a fixed thirteen-zero barcode. Only the first
                                    // entry of each collection is used.
                                    decimal Bonus3Unit = job.a_item_serial.a_item_master.a_unit_price.FirstOrDefault() != null ? job.a_item_serial.a_item_master.a_unit_price.FirstOrDefault().UnitPrice : 0;
                                    // Only the first barcode map row is used. No ordering is
                                    // applied, so with several rows the chosen barcode is
                                    // whichever loads first.
                                    string ItemBonus3Unit = job.a_item_serial.a_item_master.a_sku_barcode_map.FirstOrDefault() != null ? job.a_item_serial.a_item_master.a_sku_barcode_map.FirstOrDefault().Barcode : "0000000000000";


                                    // The arguments are {0}=item code, {1}=cut description,
                                    // {2}=color code, {3}=size code, {4}=unit price with two
                                    // decimals (12.5 prints as 12.50), {5}=serial and {6}=barcode.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    job.a_item_serial.a_item_master.a_item_color.Code,
                                    job.a_item_serial.a_item_master.a_item_size.Code,
                                    Bonus3Unit.ToString("F2"),
                                    job.a_item_serial.Serial,
                                    ItemBonus3Unit
                                    );

                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "lannedor")
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }

                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    // These local copies feed the Format call below, where
                                    // serialno and epc can each appear twice.
                                    string serialno = job.a_item_serial.Serial;
                                    string epc = job.a_item_serial.EncodedEPC;
                                    string itemCode = job.a_item_serial.ItemMasterId != null ? job.a_item_serial.a_item_master.Code : string.Empty;
                                    string supplier_serial = job.a_item_serial.SupplierSerial;
                                    // The carton number and receiving ref come from the first
                                    // receiving record, whether or not it is active. Both stay
                                    // empty when the serial was never received.
                                    string ctn = job.a_item_serial.a_receiving_serial.Any() == true ? job.a_item_serial.a_receiving_serial.FirstOrDefault().a_receiving_detail.CtnNumber : string.Empty;
                                    // Qty is passed as a raw decimal with default formatting,
                                    // unlike layouts that cast it to int.
                                    decimal qty = job.a_item_serial.Qty;
                                    // This is also the first receiving record, active or not, so
                                    // ctn and refNo always come from the same record.
                                    string refNo = job.a_item_serial.a_receiving_serial.Any() ? job.a_item_serial.a_receiving_serial.FirstOrDefault().a_receiving_detail.a_receiving.ReceivingRefNo : string.Empty;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.IsPrinted = false;                                    
                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }


                                    //shorten item description
                                    string adjusteditemdesc = "";
                                    // The description is shortened to 10 characters plus "..." and
                                    // merged into the item code, for example CODE(Stainless ...).
                                    if (job.a_item_serial.a_item_master.Description.Length > 10)
                                    {
                                        adjusteditemdesc = job.a_item_serial.a_item_master.Description.Substring(0, 10) + "...";
                                    }
                                    else
                                    {
                                        // A description of ten characters or fewer goes in whole,
                                        // with no dots.
                                        adjusteditemdesc = job.a_item_serial.a_item_master.Description;
                                    }

                                    //merge with item code
                                    itemCode = itemCode + "(" + adjusteditemdesc + ")";
                                    // The "serial" template takes the EPC a second time as {8}.
                                    // Other templates end at the receiving ref no in {7}.
                                    if (job.a_item_serial.a_item_master.a_printing_template.Code.ToLower() == "serial")
                                    {
                                        // The arguments are {0} and {6}=serial, {1} and {8}=EPC,
                                        // {2}=code with short description, {3}=supplier serial,
                                        // {4}=carton number, {5}=qty and {7}=receiving ref no.
                                        Item.PrintCode = string.Format(
                                            job.a_item_serial.a_item_master.a_printing_template.Template,
                                            serialno,epc,itemCode,supplier_serial,ctn,qty,serialno,refNo,epc);
                                    }
                                    else
                                    {
                                        // These are the same first eight arguments without the
                                        // second EPC. A template here that uses {8} makes Format
                                        // throw.
                                        Item.PrintCode = string.Format(
                                           job.a_item_serial.a_item_master.a_printing_template.Template,
                                           serialno, epc, itemCode, supplier_serial, ctn, qty, serialno, refNo);

                                    }

                                    ItemList.Add(Item);
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "sunlight")
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }

                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    string serialno = job.a_item_serial.Serial;
                                    string epc = job.a_item_serial.EncodedEPC;
                                    // The ItemMasterId guards give empty text in place of a null
                                    // navigation for the code, description, color and size.
                                    string itemCode = job.a_item_serial.ItemMasterId != null ? job.a_item_serial.a_item_master.Code : string.Empty;
                                    string itemDesc = job.a_item_serial.ItemMasterId != null ? job.a_item_serial.a_item_master.Description : string.Empty;
                                    // Color and size each fall back to empty when either the item
                                    // master or the color or size link is missing.
                                    string color = job.a_item_serial.ItemMasterId == null ? string.Empty : (job.a_item_serial.a_item_master.ItemColorId != null ? job.a_item_serial.a_item_master.a_item_color.Code : string.Empty);
                                    string size = job.a_item_serial.ItemMasterId == null ? string.Empty : (job.a_item_serial.a_item_master.ItemSizeId != null ? job.a_item_serial.a_item_master.a_item_size.Code : string.Empty);
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.IsPrinted = false;
                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string FirstHalf = "";
                                    string SecHalf = "";

                                    // This length check uses the value from the null-safe read
                                    // above, but the next line reads the item master again. A
                                    // serial with no item master therefore fails at the Substring
                                    // or at the later Description read, even though color and size
                                    // are guarded.
                                    if (itemDesc.Length > 50)
                                    {
                                        itemDesc = job.a_item_serial.a_item_master.Description.Substring(0, 50);
                                    }
                                    else
                                    {
                                        itemDesc = job.a_item_serial.a_item_master.Description;
                                    }

                                    // The split width is near 25, and as in the standard
                                    // pallet-company layout only counts 1 and 2 fill the lines;
                                    // three or more pieces leave both lines empty.
                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(itemDesc, 25);
                                    if (spl != null)
                                    {
                                        if (spl.Count == 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }
                                    }

                                    // The arguments are {0}=item code, {1} and {2}=description
                                    // lines, {3}=color, {4}=size, {5}=serial and {6}=EPC.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    itemCode,
                                    FirstHalf,
                                    SecHalf,
                                    color,
                                    size,
                                    serialno,
                                    epc
                                    );

                                    ItemList.Add(Item);
                                }
                                else //default printing
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }

                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;


                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    string FirstHalf = "";
                                    string SecHalf = "";
                                    string ThirdHalf = "";

                                    // The default layout caps the description at 150 characters,
                                    // splits it near 50, and passes {0}=code, {1}-{3}=description
                                    // lines, {4}=uom, {5}=qty, {6}=serial, {7}=EPC.
                                    string descText = job.a_item_serial.a_item_master.Description;
                                    if (descText.Length > 150)
                                    {
                                        descText = descText.Substring(0, 150);
                                    }

                                    List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 50);
                                    if (spl != null)
                                    {
                                        if (spl.Count >= 3)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                            ThirdHalf = spl[2];
                                        }
                                        else if (spl.Count == 2)
                                        {
                                            FirstHalf = spl[0];
                                            SecHalf = spl[1];
                                        }
                                        else if (spl.Count == 1)
                                        {
                                            FirstHalf = spl[0];
                                        }
                                    }

                                    // Qty goes in as a raw decimal with default formatting, unlike
                                    // the layouts that cast it to int.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    SecHalf,
                                    ThirdHalf,
                                    job.a_item_serial.a_item_uom.Code,
                                    job.a_item_serial.Qty,
                                    job.a_item_serial.Serial,
                                    job.a_item_serial.EncodedEPC
                                    );

                                    ItemList.Add(Item);
                                }
                            }

                            else if (job.WarehouseId != null)
                            {
                                // Warehouse, zone and bin labels look up a shared template by a
                                // fixed code and pass the location code as the only argument {0}.
                                Cyrivel.Data.Model.a_printing_template template = db.a_printing_template.FirstOrDefault(s => s.Code == "Warehouse");
                                // The template is looked up by exact code once per warehouse job.
                                // A missing row stops the batch, as a missing serial template
                                // does.
                                if (template == null)
                                {
                                    resp.Success = false;
                                    resp.Message = "No warehouse printing template available.";
                                    goto OUTER;
                                }

                                JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                Item.ItemCode = job.QueueId.ToString();
                                Item.Description = job.a_warehouse.Description;
                                // SerialNo, Barcode and EPC all hold the warehouse code, so the
                                // three identifiers on the item are equal for a location label.
                                Item.SerialNo = job.a_warehouse.Code;
                                Item.Barcode = job.a_warehouse.Code;
                                Item.EPC = job.a_warehouse.Code;
                                Item.IsPrinted = false;

                                if (job.PrinterId != null)
                                {
                                    Item.IsUSB = job.a_printer.IsUSB;
                                    Item.Address = job.a_printer.Address;
                                    Item.Port = job.a_printer.Port ?? 0;
                                }

                                // The template gets the code as its only argument; a template with
                                // any placeholder above {0} throws FormatException.
                                Item.PrintCode = string.Format(template.Template, job.a_warehouse.Code);

                                ItemList.Add(Item);
                            }
                            else if (job.ZoneId != null)
                            {
                                // This has the same shape as the warehouse label, using the "Zone"
                                // template. Each zone job queries the template again.
                                Cyrivel.Data.Model.a_printing_template template = db.a_printing_template.FirstOrDefault(s => s.Code == "Zone");
                                if (template == null)
                                {
                                    resp.Success = false;
                                    resp.Message = "No zone printing template available.";
                                    goto OUTER;
                                }

                                JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                Item.ItemCode = job.QueueId.ToString();
                                Item.Description = job.a_zone.Description;
                                Item.SerialNo = job.a_zone.Code;
                                Item.Barcode = job.a_zone.Code;
                                Item.EPC = job.a_zone.Code;
                                Item.IsPrinted = false;

                                if (job.PrinterId != null)
                                {
                                    Item.IsUSB = job.a_printer.IsUSB;
                                    Item.Address = job.a_printer.Address;
                                    Item.Port = job.a_printer.Port ?? 0;
                                }

                                Item.PrintCode = string.Format(template.Template, job.a_zone.Code);

                                ItemList.Add(Item);
                            }
                            else if (job.BinId != null)
                            {
                                // Bin labels follow the same pattern with the "Bin" template,
                                // matched by exact code.
                                Cyrivel.Data.Model.a_printing_template template = db.a_printing_template.FirstOrDefault(s => s.Code == "Bin");
                                if (template == null)
                                {
                                    resp.Success = false;
                                    resp.Message = "No bin printing template available.";
                                    goto OUTER;
                                }

                                JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                Item.ItemCode = job.QueueId.ToString();
                                Item.Description = job.a_bin.Description;
                                Item.SerialNo = job.a_bin.Code;
                                Item.Barcode = job.a_bin.Code;
                                Item.EPC = job.a_bin.Code;
                                Item.IsPrinted = false;

                                if (job.PrinterId != null)
                                {
                                    Item.IsUSB = job.a_printer.IsUSB;
                                    Item.Address = job.a_printer.Address;
                                    Item.Port = job.a_printer.Port ?? 0;
                                }

                                Item.PrintCode = string.Format(template.Template, job.a_bin.Code);

                                ItemList.Add(Item);
                            }
                        }

                    // This is reached after the loop or through any goto. Built items are returned
                    // in either case. Any Message set along the way turns the response into a
                    // failure and skips the printed marking.
                    OUTER:
                        resp.ItemPrintList = ItemList;
                        // Message, not Success, decides the outcome here. Every failing branch
                        // above sets both, and every branch that sets a Message also leaves the
                        // rows unprinted.
                        if (!string.IsNullOrEmpty(resp.Message))
                        {
                            resp.Success = false;
                        }
                        else
                        {
                            // All fetched jobs, not only those that became labels, are marked
                            // printed with the current time, so they are not served again.
                            resp.Success = true;

                            //update print queue to printed
                            printingQueues.ForEach(x =>
                            {
                                x.IsPrinted = true;
                                // DateTime.Now is read on each iteration, so the printed times
                                // within one batch can differ slightly.
                                x.PrintedDate = DateTime.Now;
                                // The rows are already tracked from the query. Setting Modified
                                // marks every column for update, not only the two changed ones.
                                db.Entry(x).State = System.Data.Entity.EntityState.Modified;
                            });

                            // One SaveChangesAsync writes all the flags. If it throws, the catch
                            // reports the generic error while ItemPrintList already holds the
                            // built labels.
                            await db.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        // An empty queue counts as success with an informational message, so
                        // polling clients do not treat it as an error.
                        resp.Success = true;
                        resp.Message = "No print job available at the moment.";
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Unexpected error occured, please contact the administrator!";
                // The exception text goes only to the log; the caller sees the fixed message.
                Logger.Log(_userService.GetUserCompanyId(), "Retrieve", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(e));
            }

            // The outgoing payload is logged only when labels were produced. ItemPrintList must
            // not be null here; it is assigned only at OUTER, so after an early exception this
            // line relies on the response type's default value.
            if (resp.ItemPrintList.Count > 0)
            {
                // The whole response, including every PrintCode, is serialised into this log
                // entry.
                Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Print Job Retrieval Outgoing Response" + Newtonsoft.Json.JsonConvert.SerializeObject(resp));
            }

            // JsonResult has no status code set, so the caller gets HTTP 200 on every path and
            // must read Success for the outcome.
            return new Microsoft.AspNetCore.Mvc.JsonResult(resp);
        }


        /// <summary>
        /// Same as GetAllPrintQueue, but only for the printer addresses the caller sends, and only
        /// the "aps", "event" and "lannedor" layouts. For any other company code, serial jobs
        /// produce no label and are still marked printed.
        /// </summary>
        [ApiKeyAuthorize]

        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Retrieve all pending print jobs")]
        [Microsoft.AspNetCore.Mvc.Route("GetAllPrintQueueByIp")]
        [Microsoft.AspNetCore.Mvc.HttpPost]

        /// Get available print jobs
        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.JsonResult> GetAllPrintQueueByIp(dynamic body)
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDataClass.JsonItemPrintListResp resp = new JsonDataClass.JsonItemPrintListResp();
            resp.Success = true;
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper { Controller = "GetAllPrintQueue API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Retrieve" };
            try
            {

                // This is the same five-hour window, based on the server's local clock.
                DateTime extract_time = DateTime.Now.AddHours(-5);
                // The body must read as a list of strings; a body that cannot be read that way
                // throws inside the try and returns the generic error. The list becomes an SQL IN
                // over a_printer.Address, and an empty list matches no rows and gives the no-job
                // response.
                List<string> printers = System.Text.Json.JsonSerializer.Deserialize<List<string>>(body);

                // The address filter is applied in the database query. The 5-hour window and the
                // 10-job limit are the same as in GetAllPrintQueue.
                List<Cyrivel.Data.Model.a_printing_queue> printingQueues = await db.a_printing_queue.Where(s => s.IsPrinted == false && s.CreatedDate >= extract_time && printers.Contains(s.a_printer.Address))
                    .Take(10)
                    .ToListAsync();

                if (printingQueues != null)
                {
                    if (printingQueues.Count > 0)
                    {
                        var PrinterRes = db.a_printer.Where(s => s.IsActive == true).ToList();
                        List<JsonDataClass.JsonItemPrint> ItemList = new List<JsonDataClass.JsonItemPrint>();
                        foreach (Cyrivel.Data.Model.a_printing_queue job in printingQueues)
                        {
                            // Only serial jobs are handled here. A warehouse, zone or bin job
                            // yields no item, but it is still marked printed at OUTER.
                            if (job.ItemSerialId != null)
                            {
                                // This branch splits into wrap-up, pallet and standard labels as
                                // in GetAllPrintQueue, with a different wrap-up page layout.
                                if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "aps")
                                {
                                    if (job.a_printer.Type != null && job.a_printer.Type.ToLower() == "wrapup")
                                    {
                                        var dapperConnection = db.Database.Connection;

                                        // This is an exact-code lookup, as in GetAllPrintQueue; a
                                        // missing row stops the batch.
                                        Cyrivel.Data.Model.a_printing_template a_printing_template = db.a_printing_template.FirstOrDefault(x => x.Code == "WrapUpSerial");
                                        long? objItemSerialId = 0;

                                        if (a_printing_template == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Wrap Up Serial Print Template Not Found";
                                            goto OUTER;
                                        }

                                        //wrap up serial
                                        if (job.a_item_serial.IsPallet == false)
                                        {
                                            // A carton with no parent pallet stops the batch,
                                            // because the query reads children of the given id.
                                            if (job.a_item_serial.ParentSerialId == null)
                                            {
                                                resp.Success = false;
                                                resp.Message = "Carton serial has not been pair with any pallet yet.";
                                                goto OUTER;
                                            }

                                            objItemSerialId = job.a_item_serial.ParentSerialId;

                                        }
                                        else //pallet serial
                                        {
                                            // A pallet passes its own id, so its children are read
                                            // directly.
                                            objItemSerialId = job.a_item_serial.ItemSerialId;
                                        }


                                        // Same wrap-up query as in GetAllPrintQueue, except that
                                        // transporter and delivery date come from the picking row
                                        // (pck.Transporter, pck.DeliveryDate) and not from the
                                        // order. Rows are the active, picked, not closed, not
                                        // issued picking serials whose item serial's parent is
                                        // @id.
                                        string sql = @"SELECT 
                                                            ord.OrderId AS OrderId,
															ord.RefNo AS Refno,
                                                            pck.PickingId AS PickingId,
                                                            pck.Transporter AS TransporterName,
                                                            pck.DeliveryDate AS DeliveredDate,
                                                            dord.DeliveryRefNo,
                                                            user.Username AS DeliveredBy,
                                                            customer.Description AS Customer,
															customer.AddressLine1 AS Address,
															serial.PickingSerialId,
                                                            serial.Qty AS Qty, 
                                                            master.Code AS Sku,
                                                            master.Description AS Description,
                                                            uom.Code AS Uom 
                                                     FROM   
                                                            a_delivery_order_serial ordserial
                                                     INNER JOIN
                                                            a_delivery_order_detail orddetail ON orddetail.DeliveryOrderDetailId = ordserial.DeliveryOrderDetailId
                                                     INNER JOIN
                                                            a_delivery_order dord ON dord.DeliveryOrderId = orddetail.DeliveryOrderId
                                                     LEFT JOIN
                                                            a_user user ON user.UserId = dord.DeliveredBy
                                                     INNER JOIN
                                                            a_picking_serial serial ON serial.PickingSerialId = ordserial.PickingSerialId
                                                     INNER JOIN 
                                                            a_item_serial itemserial ON itemserial.ItemSerialId = serial.ItemSerialId
                                                     LEFT JOIN 
                                                            a_item_master master ON master.ItemMasterId = itemserial.ItemMasterId
                                                     LEFT JOIN 
                                                            a_item_uom uom ON uom.ItemUomId = itemserial.ItemUomId
                                                     INNER JOIN 
                                                            a_picking_detail pkdetail ON pkdetail.PickingDetailId = serial.PickingDetailId
                                                     INNER JOIN 
                                                            a_picking pck ON pck.PickingId  = pkdetail.pickingid
                                                     INNER JOIN 
                                                            a_order ord ON ord.orderid = pck.OrderId
                                                     LEFT JOIN 
                                                            a_customer customer ON customer.CustomerId = ord.CustomerId
                                                     WHERE 
                                                            serial.ItemSerialId IN (SELECT ItemSerialId FROM a_item_serial WHERE ParentSerialId = @id) AND 
                                                            serial.IsActive AND serial.IsPicked AND !serial.IsClosed AND !serial.IsIssued AND
                                                            dord.IsActive AND ord.IsPicked";

                                        // One document per (OrderId, PickingId). Header fields
                                        // come from the first row of the group. Lines are merged
                                        // by (Sku, Description, Uom) and their Qty is summed, so
                                        // two rows of the same SKU at 3 and 2 become one line of
                                        // 5.
                                        List<ApsWrapDoc> apsWrapDocList = dapperConnection.Query<ApsWrapDoc>(sql, new { id = objItemSerialId }, null, true, null, null)
                                                         .GroupBy(s => new { s.OrderId, s.PickingId })
                                                         .Select(x => new ApsWrapDoc
                                                         {
                                                             Refno = x.FirstOrDefault().Refno,
                                                             Customer = x.FirstOrDefault().Customer,
                                                             DeliveryRefNo = x.FirstOrDefault().DeliveryRefNo,
                                                             DeliveredDate = x.FirstOrDefault().DeliveredDate,
                                                             TransporterName = x.FirstOrDefault().TransporterName,
                                                             Address = x.FirstOrDefault().Address,
                                                             serialInfoList = x.GroupBy(v => new { v.Sku, v.Description, v.Uom })
                                                                              .Select(v => new serialInfo
                                                                              {
                                                                                  Sku = v.Key.Sku,
                                                                                  Description = v.Key.Description,
                                                                                  Uom = v.Key.Uom,
                                                                                  Qty = v.Sum(total => total.Qty),
                                                                              }).ToList()
                                                         })
                                                         .ToList();

                                        // This is the default number of item lines per label. It
                                        // is lowered below when the customer address needs more
                                        // lines: 5 address lines give 3 items per label, 4 give 4,
                                        // 3 give 5, 2 give 6, and 1 line keeps 7.
                                        int max = 7;
                                        string textReplace = "^XZ";

                                        // There is one document per order and picking, and each
                                        // document can produce several pages.
                                        foreach (var x in apsWrapDocList)
                                        {
                                            // The closing ^XZ is stripped from the template so the
                                            // header and rows can be appended. It is added back
                                            // once per label page before the item is queued.
                                            string file_content = a_printing_template.Template.Replace(textReplace, "");


                                            // There are five address slots; the Format below fills
                                            // only as many as the split produced.
                                            string firstAddress = string.Empty;
                                            string secondAddress = string.Empty;
                                            string thirdAddress = string.Empty;
                                            string fourthAddress = string.Empty;
                                            string fifthAddress = string.Empty;
                                            string customerName = string.Empty;
                                            // The address starts at y=320, and each extra address
                                            // line moves down 45 dots. Placeholders {7} onward are
                                            // appended for address lines 2 to 5, because the
                                            // template itself only carries {0} to {6}.
                                            int addresslines = 320;
                                            // sp_num starts at 6, the last placeholder the
                                            // template holds. It is incremented before use, so the
                                            // first appended field is {7}.
                                            int sp_num = 6;
                                            // Address lines are 45 dots apart: three lines end at
                                            // 320+45+45=410.
                                            int space = 45;

                                            // A customer name over 40 characters is cut to 40 and
                                            // given "..." so it fits on one line.
                                            if (x.Customer.Length > 40)
                                            {
                                                // Length is read directly, so Customer must be
                                                // non-null here. A 45-character name prints as its
                                                // first 40 characters plus "...", 43 in all.
                                                customerName = (x.Customer.Substring(0, 40)) + "...";
                                            }
                                            else
                                            {
                                                customerName = x.Customer;
                                            }


                                            // The split width is near 50, unlike the 40 used in
                                            // GetAllPrintQueue. A split into six or more pieces
                                            // matches none of the cases below, so no line is set
                                            // and max is not lowered.
                                            List<string> splitAddrs = UtilitiesHelper.SplitTheSentenceAtWord(x.Address, 50);

                                            if (splitAddrs != null)
                                            {
                                                if (splitAddrs.Count == 5)
                                                {
                                                    firstAddress = splitAddrs[0];
                                                    secondAddress = splitAddrs[1];
                                                    thirdAddress = splitAddrs[2];
                                                    fourthAddress = splitAddrs[3];
                                                    fifthAddress = splitAddrs[4];
                                                    max = 3;
                                                }
                                                else if (splitAddrs.Count == 4)
                                                {
                                                    firstAddress = splitAddrs[0];
                                                    secondAddress = splitAddrs[1];
                                                    thirdAddress = splitAddrs[2];
                                                    fourthAddress = splitAddrs[3];
                                                    max = 4;
                                                }
                                                else if (splitAddrs.Count == 3)
                                                {
                                                    firstAddress = splitAddrs[0];
                                                    secondAddress = splitAddrs[1];
                                                    thirdAddress = splitAddrs[2];
                                                    max = 5;
                                                }
                                                else if (splitAddrs.Count == 2)
                                                {
                                                    firstAddress = splitAddrs[0];
                                                    secondAddress = splitAddrs[1];
                                                    max = 6;
                                                }
                                                else if (splitAddrs.Count == 1)
                                                {
                                                    firstAddress = splitAddrs[0];
                                                }

                                                // Count-1 extra fields are added because the first
                                                // address line already has its slot in the template.
                                                // For example, 3 lines add {7} at y=365 and {8} at
                                                // y=410, which leaves addresslines at 410.
                                                for (int i = 0; i < splitAddrs.Count() - 1; i++)
                                                {
                                                    sp_num = sp_num + 1;
                                                    addresslines = addresslines + space;
                                                    // Each extra line gets a ^FO at x=50 with a {n}
                                                    // token, and the Format below fills that token.
                                                    file_content = file_content + @"^FO50," + addresslines.ToString() + @"^FD{" + sp_num.ToString() + @"}^FS";
                                                }

                                            }
                                            // The table header sits one line spacing below the
                                            // last address line. With 3 address lines the rule is
                                            // at 455, the captions at 465 and the second rule at
                                            // 490.
                                            int spaceWithFlag = addresslines + space;

                                            int header = spaceWithFlag;
                                            int header2 = header + 10;
                                            int header3 = header2 + 25;

                                            // ^CF0,25 sets the default font to font 0 at height 25
                                            // for the column captions.
                                            file_content += @"^CF0,25";
                                            // ^GB700,3,3 draws a box 700 dots wide and 3 high with
                                            // a 3-dot border, which prints as a rule line.
                                            file_content = file_content + @"^FO50," + header.ToString() + "^GB700,3,3^FS";
                                            file_content = file_content + @"^FO50," + header2.ToString() + @"^FDItem Code^FS";
                                            file_content = file_content + @"^FO240," + header2.ToString() + @"^FDDescription^FS";
                                            file_content = file_content + @"^FO520," + header2.ToString() + @"^FDUom^FS";
                                            file_content = file_content + @"^FO670," + header2.ToString() + @"^FDQuantity^FS";
                                            file_content = file_content + @"^FO50," + header3.ToString() + @"^GB700,3,3^FS";
                                            // This switches to the smaller height 20 for the item
                                            // rows appended on each page.
                                            file_content += @"^CF0,20";

                                            // The argument count must match the placeholders
                                            // appended above. If the template ended up with more
                                            // fields than arguments, string.Format would throw.
                                            // When splitAddrs is null or empty, no Format runs
                                            // here and the {n} tokens remain in the text.
                                            if (splitAddrs == null)
                                            {
                                                // No address lines, so no Format runs.
                                            }
                                            else if (splitAddrs.Count == 5)
                                            {
                                                // Five lines fill {6} to {10}. The captions contain
                                                // no braces, so only the template fields and the
                                                // appended tokens are filled; the item rows are
                                                // added later and never pass through Format.
                                                file_content = string.Format(
                                                file_content,
                                                job.a_item_serial.Serial,
                                                x.Refno,
                                                customerName,
                                                x.DeliveryRefNo,
                                                x.DeliveredDate,
                                                x.TransporterName,
                                                firstAddress,
                                                secondAddress,
                                                thirdAddress,
                                                fourthAddress,
                                                fifthAddress);
                                            }
                                            else if (splitAddrs.Count == 4)
                                            {
                                                // Four lines fill {6} to {9}.
                                                file_content = string.Format(
                                                file_content,
                                                job.a_item_serial.Serial,
                                                x.Refno,
                                                customerName,
                                                x.DeliveryRefNo,
                                                x.DeliveredDate,
                                                x.TransporterName,
                                                firstAddress,
                                                secondAddress,
                                                thirdAddress,
                                                fourthAddress);
                                            }
                                            else if (splitAddrs.Count == 3)
                                            {
                                                // Three lines fill {6} to {8}.
                                                file_content = string.Format(
                                                file_content,
                                                job.a_item_serial.Serial,
                                                x.Refno,
                                                customerName,
                                                x.DeliveryRefNo,
                                                x.DeliveredDate,
                                                x.TransporterName,
                                                firstAddress,
                                                secondAddress,
                                                thirdAddress);
                                            }
                                            else if (splitAddrs.Count == 2)
                                            {
                                                // Two lines fill {6} and {7}.
                                                file_content = string.Format(
                                                file_content,
                                                job.a_item_serial.Serial,
                                                x.Refno,
                                                customerName,
                                                x.DeliveryRefNo,
                                                x.DeliveredDate,
                                                x.TransporterName,
                                                firstAddress,
                                                secondAddress);
                                            }
                                            else if (splitAddrs.Count == 1)
                                            {
                                                // One line fills only {6}; no extra token was
                                                // appended for it.
                                                file_content = string.Format(
                                                file_content,
                                                job.a_item_serial.Serial,
                                                x.Refno,
                                                customerName,
                                                x.DeliveryRefNo,
                                                x.DeliveredDate,
                                                x.TransporterName,
                                                firstAddress);
                                            }

                                            // The number of pages is the line count divided by
                                            // max, rounded up. For example, 8 lines with max 5
                                            // give 2 labels, holding 5 lines and 3 lines.
                                            for (int i = 0; i < Math.Ceiling(decimal.Divide(x.serialInfoList.Count(), max)); i++)
                                            {
                                                // Each page copies the same formatted header and
                                                // then appends its own slice of item rows.
                                                string output = file_content;
                                                int rowx = 70;
                                                int rowy = 130;
                                                int rowz = 300;
                                                int rowa = 190;
                                                // The row step is 20 dots here, half of the 40 in
                                                // GetAllPrintQueue, to go with the smaller font set
                                                // above.
                                                int rowb = 20;
                                                // Item rows start 20 dots below the second header
                                                // rule.
                                                int upperRow = header3 + rowb;
                                                // With max 5 and 8 lines, page 0 takes items 0 to 4
                                                // and page 1 takes Skip(5).Take(5), the last 3.
                                                var x_slice = x.serialInfoList.Skip(i * max).Take(max).ToList();
                                                foreach (var info in x_slice)
                                                {
                                                    // The SKU is placed at x=70 on the current row; the
                                                    // description follows at x=200.
                                                    output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + info.Sku + "^FS";
                                                    rowx = rowx + rowy;

                                                    string Desc = info.Description;
                                                    // Length is read directly, so each merged line needs
                                                    // a non-null Description.
                                                    if (Desc.Length > 48)
                                                    {
                                                        Desc = Desc.Substring(0, 48);
                                                    }

                                                    // The description is cut to 48 characters and then
                                                    // split at word breaks near 24. Only two lines are
                                                    // printed. When the split gives more than two
                                                    // pieces, the second piece is printed with "..."
                                                    // after it.
                                                    List<string> spl = UtilitiesHelper.SplitTheSentenceAtWord(Desc, 24);
                                                    if (spl != null)
                                                    {
                                                        string Descr = string.Empty;
                                                        if (spl.Count > 2)
                                                        {
                                                            // For a 48-character text split into three pieces,
                                                            // the label shows piece one, then piece two followed
                                                            // by "...". Piece three and any later pieces are not
                                                            // printed.
                                                            Descr = spl[1] + "...";
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[0] + "^FS";
                                                            upperRow = upperRow + rowb;
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + Descr + "^FS";
                                                            // This restores the row's top y, so the UOM and qty
                                                            // print on the first description line.
                                                            upperRow = upperRow - rowb;
                                                        }
                                                        else if (spl.Count == 2)
                                                        {
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[0] + "^FS";
                                                            upperRow = upperRow + rowb;
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[1] + "^FS";
                                                            upperRow = upperRow - rowb;
                                                        }
                                                        else if (spl.Count == 1)
                                                        {
                                                            output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + spl[0] + "^FS";
                                                        }
                                                        // rowx moves 300 dots to the UOM column only when a
                                                        // split result exists; otherwise the UOM lands at
                                                        // x=200.
                                                        rowx = rowx + rowz;
                                                    }
                                                    output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + @"^FD" + info.Uom + "^FS";
                                                    rowx = rowx + rowa;
                                                    // Math.Round on a decimal uses banker's rounding by
                                                    // default, so 2.45 becomes 2.4 and 2.55 becomes 2.6.
                                                    decimal qty = Math.Round(info.Qty, 1);
                                                    output = output + @"^FO" + rowx.ToString() + @"," + upperRow.ToString() + string.Format(@"^FD{0}^FS", qty);
                                                    upperRow = upperRow + rowb;

                                                    //reset
                                                    rowx = 70;

                                                    // After each item, the row advances by 20 dots, plus
                                                    // 20 more for each description piece. This stops the
                                                    // next item from overprinting a two-line
                                                    // description.
                                                    if (spl != null)
                                                    {
                                                        // The advance rule is the same as in
                                                        // GetAllPrintQueue with 20-dot steps. A two-piece
                                                        // description moves the next item 20+40=60 dots
                                                        // down.
                                                        for (int b = 0; b < spl.Count(); b++)
                                                        {
                                                            upperRow = upperRow + rowb;
                                                        }
                                                    }

                                                }
                                                // The ^XZ stripped earlier closes each page here.
                                                output += textReplace;


                                                JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                                // This path reads .Value on Port and Darkness, so
                                                // those printer columns need to be set. The ?? 0
                                                // applied below never takes effect, because .Value
                                                // has already run.
                                                Item.ItemCode = job.QueueId.ToString();
                                                Item.Address = job.a_printer.Address;
                                                Item.Port = job.a_printer.Port.Value;
                                                Item.Darkness = job.a_printer.Darkness.Value;
                                                Item.SerialNo = job.a_item_serial.Serial;
                                                Item.Code = job.a_printer.Code;
                                                Item.IsPrinted = false;
                                                Item.PrintCode = output;
                                                if (job.PrinterId != null)
                                                {
                                                    Item.IsUSB = job.a_printer.IsUSB;
                                                    Item.Address = job.a_printer.Address;
                                                    Item.Port = job.a_printer.Port ?? 0;
                                                }
                                                Item.PrintCode = output;
                                                // Each page becomes its own item carrying the job's
                                                // queue id, so several items can share one ItemCode.
                                                ItemList.Add(Item);
                                            }                                            
                                        }                                        
                                    }
                                    else if (job.a_printer.Type != null && job.a_printer.Type.ToLower() == "pallet")
                                    {
                                        //pallet serial

                                        JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                        // The pallet branch needs Port and Darkness to be set on
                                        // the printer; otherwise .Value throws and the catch ends
                                        // the whole request.
                                        Item.ItemCode = job.QueueId.ToString();
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port.Value;
                                        Item.Darkness = job.a_printer.Darkness.Value;
                                        Item.SerialNo = job.a_item_serial.Serial;
                                        Item.Code = job.a_printer.Code;
                                        Item.IsPrinted = false;
                                        Item.IsPallet = true;

                                        //printing template
                                        //serialpallet

                                        Cyrivel.Data.Model.a_printing_template PalletSerialPrintTemplate = db.a_printing_template.FirstOrDefault(x => x.Code.ToLower() == "palletserial");
                                        // The lookup lower-cases Code, so "PalletSerial" and
                                        // "palletserial" both match.
                                        if (PalletSerialPrintTemplate == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "No Pallet Serial Print Template Found";
                                            goto OUTER;
                                        }

                                        // The arguments are {0}=serial and {1}=EPC, as in
                                        // GetAllPrintQueue.
                                        Item.PrintCode = string.Format(
                                        PalletSerialPrintTemplate.Template,
                                        job.a_item_serial.Serial,
                                        job.a_item_serial.EncodedEPC);

                                        ItemList.Add(Item);
                                    }
                                    else
                                    {
                                        // This is the standard label for this company code when
                                        // the printer type is neither wrap-up nor pallet,
                                        // including a null type.
                                        JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                        Item.ItemCode = job.QueueId.ToString();
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port.Value;
                                        Item.Darkness = job.a_printer.Darkness.Value;
                                        Item.Description = job.a_item_serial.a_item_master.Description;
                                        Item.SerialNo = job.a_item_serial.Serial;
                                        Item.IsPrinted = false;
                                        Item.Code = job.a_printer.Code;

                                        // A printer whose description is "printonix" (case
                                        // ignored) uses the "serialprintonix" template. Every
                                        // other printer uses "serial".
                                        Cyrivel.Data.Model.a_printing_template printingTemplate = db.a_printing_template.FirstOrDefault(x => x.Code.ToLower() == (job.a_printer.Description.ToLower().Equals("printonix") ? "serialprintonix" : "serial"));

                                        // A missing template stops the batch at OUTER, and no
                                        // fetched job is marked printed.
                                        if (printingTemplate == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "No Serial Print Template Found";
                                            goto OUTER;
                                        }

                                        string batch = "";
                                        // The batch is the serial's own column.
                                        batch = job.a_item_serial.Batch;


                                        string FirstHalf = "";
                                        string SecHalf = "";

                                        // The description is cut to 50 characters and split into
                                        // at most two 25-character lines. When the split yields
                                        // three or more pieces, both halves are left empty.
                                        string descText = job.a_item_serial.a_item_master.Description;
                                        if (descText.Length > 50)
                                        {
                                            descText = descText.Substring(0, 50);
                                        }

                                        // Only results of one or two pieces fill the lines.
                                        List<string> spl = Cyrivel.Core.Helpers.UtilitiesHelper.SplitTheSentenceAtWord(descText, 25);
                                        if (spl != null)
                                        {
                                            if (spl.Count == 2)
                                            {
                                                FirstHalf = spl[0];
                                                SecHalf = spl[1];
                                            }
                                            else if (spl.Count == 1)
                                            {
                                                FirstHalf = spl[0];
                                            }
                                        }
                                        // The arguments are {0}=serial, {1} and {2}=description
                                        // lines, {3}=uom, {4}=batch and {5}=EPC.
                                        Item.PrintCode = string.Format(
                                        printingTemplate.Template,
                                        job.a_item_serial.Serial,
                                        FirstHalf,
                                        SecHalf,
                                        job.a_item_serial.a_item_uom.Code,
                                        batch,
                                        job.a_item_serial.EncodedEPC);

                                        ItemList.Add(Item);
                                    }
                                }
                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "event")
                                {
                                    // The same template guard and argument list are used as in
                                    // GetAllPrintQueue for this company code.
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }

                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.EPC = job.a_item_serial.EncodedEPC;
                                    Item.IsPrinted = false;

                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }

                                    // A description longer than 35 characters prints only its
                                    // first 35.
                                    string FirstHalf = "";
                                    if (job.a_item_serial.a_item_master.Description.Length > 35)
                                    {
                                        FirstHalf = job.a_item_serial.a_item_master.Description.Substring(0, 35);
                                    }
                                    else
                                    {
                                        FirstHalf = job.a_item_serial.a_item_master.Description;
                                    }

                                    // With no unit price the label shows 0.00. With no SKU barcode
                                    // map it shows a fixed thirteen-zero barcode.
                                    decimal Bonus3Unit = job.a_item_serial.a_item_master.a_unit_price.FirstOrDefault() != null ? job.a_item_serial.a_item_master.a_unit_price.FirstOrDefault().UnitPrice : 0;
                                    // Only the first barcode map row is used, and no ordering is
                                    // applied to the collection.
                                    string ItemBonus3Unit = job.a_item_serial.a_item_master.a_sku_barcode_map.FirstOrDefault() != null ? job.a_item_serial.a_item_master.a_sku_barcode_map.FirstOrDefault().Barcode : "0000000000000";


                                    // The arguments are {0}=item code, {1}=cut description,
                                    // {2}=color code, {3}=size code, {4}=price with two decimals,
                                    // {5}=serial and {6}=barcode.
                                    Item.PrintCode = string.Format(
                                    job.a_item_serial.a_item_master.a_printing_template.Template,
                                    job.a_item_serial.a_item_master.Code,
                                    FirstHalf,
                                    job.a_item_serial.a_item_master.a_item_color.Code,
                                    job.a_item_serial.a_item_master.a_item_size.Code,
                                    Bonus3Unit.ToString("F2"),
                                    job.a_item_serial.Serial,
                                    ItemBonus3Unit
                                    );

                                    ItemList.Add(Item);
                                }

                                else if (Cyrivel.Core.Helpers.AclHelper.GetCompanyCode("fabrikam").ToLower() == "lannedor")
                                {
                                    if (job.a_item_serial.a_item_master.PrintingTemplateId == null || job.a_item_serial.a_item_master.a_printing_template == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No serial printing template found.";
                                        goto OUTER;
                                    }

                                    JsonDataClass.JsonItemPrint Item = new JsonDataClass.JsonItemPrint();
                                    Item.SerialNo = job.a_item_serial.Serial;
                                    Item.ItemCode = job.QueueId.ToString();
                                    Item.Description = job.a_item_serial.a_item_master.Description;
                                    string serialno = job.a_item_serial.Serial;
                                    string epc = job.a_item_serial.EncodedEPC;
                                    string itemCode = job.a_item_serial.ItemMasterId != null ? job.a_item_serial.a_item_master.Code : string.Empty;
                                    string supplier_serial = job.a_item_serial.SupplierSerial;
                                    // The carton number comes from the first receiving record,
                                    // active or not, and stays empty if there is none.
                                    string ctn = job.a_item_serial.a_receiving_serial.Any() == true ? job.a_item_serial.a_receiving_serial.FirstOrDefault().a_receiving_detail.CtnNumber : string.Empty;
                                    // Qty is passed as a raw decimal with default formatting.
                                    decimal qty = job.a_item_serial.Qty;
                                    Item.Barcode = job.a_item_serial.Serial;
                                    Item.IsPrinted = false;
                                    if (job.PrinterId != null)
                                    {
                                        Item.IsUSB = job.a_printer.IsUSB;
                                        Item.Address = job.a_printer.Address;
                                        Item.Port = job.a_printer.Port ?? 0;
                                    }


                                    //shorten item description
                                    string adjusteditemdesc = "";
                                    // The description is shortened to 10 characters plus "..." and
                                    // then appended to the item code in brackets, for example
                                    // CODE(Stainless ...).
                                    if (job.a_item_serial.a_item_master.Description.Length > 10)
                                    {
                                        // For example, a description starting "Stainless steel"
                                        // becomes "Stainless ..." before it is merged into the
                                        // code.
                                        adjusteditemdesc = job.a_item_serial.a_item_master.Description.Substring(0, 10) + "...";
                                    }
                                    else
                                    {
                                        adjusteditemdesc = job.a_item_serial.a_item_master.Description;
                                    }

                                    //merge with item code
                                    itemCode = itemCode + "(" + adjusteditemdesc + ")";

                                    // This single format feeds the receiving ref no into the eighth
                                    // slot ({7}) and the epc into the ninth ({8}), as the non-IP
                                    // endpoint does.
                                    string refNo = job.a_item_serial.a_receiving_serial.Any() ? job.a_item_serial.a_receiving_serial.FirstOrDefault().a_receiving_detail.a_receiving.ReceivingRefNo : string.Empty;
                                    Item.PrintCode = string.Format(
                                        job.a_item_serial.a_item_master.a_printing_template.Template,
                                        serialno, epc, itemCode, supplier_serial, ctn, qty, serialno, refNo, epc);


                                    // One item per job. Any template here gets all nine arguments,
                                    // whatever its code.
                                    ItemList.Add(Item);
                                }
                            }
                        }
                    // The goto lands here on the first missing template. Items built before that
                    // point are still returned, but the fetched jobs are then not marked printed.
                    OUTER:
                        resp.ItemPrintList = ItemList;
                        // Any Message set along the way turns the response into a failure and
                        // skips the printed marking.
                        if (!string.IsNullOrEmpty(resp.Message))
                        {
                            resp.Success = false;
                        }
                        else
                        {
                            // The rows are marked printed only when no Message was set.
                            resp.Success = true;

                            //update print queue to printed
                            printingQueues.ForEach(x =>
                            {
                                x.IsPrinted = true;
                                x.PrintedDate = DateTime.Now;
                                // Setting Modified on a tracked row marks all its columns for
                                // update.
                                db.Entry(x).State = System.Data.Entity.EntityState.Modified;
                            });

                            // All the flags are written in one save; a failure goes to the catch
                            // with the built items already in the response.
                            await db.SaveChangesAsync();
                        }
                    }
                    else
                    {
                        // Unlike GetAllPrintQueue, an empty queue here reports Success = false.
                        resp.Success = false;
                        resp.Message = "No print job available at the moment.";
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Unexpected error occured, please contact the administrator!";
                // The exception text is logged, and the caller gets the fixed message.
                Logger.Log(_userService.GetUserCompanyId(), "Retrieve", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(e));
            }

            // If deserialising the body or the query throws, ItemPrintList keeps whatever the
            // response type gives it by default, and this line relies on that default not being
            // null.
            if (resp.ItemPrintList.Count > 0)
            {
                // The full response, including every PrintCode, is written to the log.
                Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Print Job Retrieval Outgoing Response" + Newtonsoft.Json.JsonConvert.SerializeObject(resp));
            }

            // JsonResult returns HTTP 200 on every path; Success carries the outcome.
            return new Microsoft.AspNetCore.Mvc.JsonResult(resp);
        }

        /// <summary>
        /// Marks one queue job as printed, flags its active receiving serial as printed, and spends
        /// one tag from the company counter when tag control is on.
        /// </summary>
        [ApiKeyAuthorize]

        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update printing job's status")]
        [Microsoft.AspNetCore.Mvc.Route("UpdatePrintItem")]
        [Microsoft.AspNetCore.Mvc.HttpPost]

        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.JsonResult> UpdatePrintItem(string JobId)
        {
            // This context tracks the queue row, the receiving serial and the company row, so one
            // save covers all three.
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDataClass.JsonItemsResponse resp = new JsonDataClass.JsonItemsResponse();
            resp.Success = true;
            // The logging context is built before the try and is used for both the success entry
            // and the exception entry.
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper { Controller = "UpdatePrintItem API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };
            try
            {
                //get company setting
                var company = db.a_company.FirstOrDefault();
                // compid comes from the first a_company row, with no ordering, and feeds only the
                // success log. With no company row this throws, and the request returns the
                // generic error.
                int compid = company.CompanyId;

                long queueId;
                // TryParse returns false without throwing for a null, empty or non-numeric JobId,
                // or a value beyond the long range. "123" parses and "12a" does not.
                bool validId = long.TryParse(JobId, out queueId);
                if (validId)
                {
                    // Only an unprinted job matches, so a second confirmation of the same id
                    // reports "not found" and does not count down the tag counter twice.
                    Cyrivel.Data.Model.a_printing_queue module = await db.a_printing_queue.FirstOrDefaultAsync(x => x.QueueId == queueId && x.IsPrinted == false);
                    // module is null both for an unknown id and for a job already marked printed,
                    // and the two cases give the same message.
                    if (module != null)
                    {
                        string msgLog = "";
                        // The queue flag and time are set before the target checks, so a job of
                        // any kind is marked printed.
                        module.IsPrinted = true;
                        module.PrintedDate = DateTime.Now;
                        db.Entry(module).State = System.Data.Entity.EntityState.Modified;

                        // A job targets one kind of entity, checked in the order serial,
                        // warehouse, zone, bin. The first non-null id decides the log message.
                        if (module.ItemSerialId != null)
                        {
                            // Only the first active receiving serial is flagged. A serial with no
                            // receiving record is still marked printed on the queue, but msgLog
                            // stays empty.
                            var recv_serials = module.a_item_serial.a_receiving_serial.FirstOrDefault(s => s.IsActive == true);
                            // Without an active receiving serial, nothing besides the queue row is
                            // flagged for a serial job.
                            if (recv_serials != null)
                            {
                                recv_serials.IsPrinted = true;
                                // PrintedBy is taken from the queue job's creator, not from the
                                // API caller.
                                recv_serials.PrintedBy = module.CreatedBy;
                                recv_serials.PrintedDate = DateTime.Now;
                                db.Entry(recv_serials).State = System.Data.Entity.EntityState.Modified;
                                // string.Join with spaces gives, for example, "Serial No ABC123
                                // has been printed successfully".
                                msgLog = string.Join(" ", "Serial No", module.a_item_serial.Serial, "has been printed successfully");
                            }
                        }
                        else if (module.WarehouseId != null)
                        {
                            msgLog = string.Join(" ", "Warehouse Code", module.a_warehouse.Code, "has been printed successfully");
                        }
                        else if (module.ZoneId != null)
                        {
                            msgLog = string.Join(" ", "Zone Code", module.a_zone.Code, "has been printed successfully");
                        }
                        else if (module.BinId != null)
                        {
                            msgLog = string.Join(" ", "Bin Code", module.a_bin.Code, "has been printed successfully");
                        }

                        // Only an explicit true turns the counter on; false, and null if the
                        // column allows it, skip it.
                        if (company.EnableTagControl == true)
                        {
                            // The counter is decremented once per confirmed job with no lower
                            // bound, so it can go below zero.
                            company.TagCounter -= 1;
                            // Setting Modified on the company marks all its columns for update in
                            // the same save.
                            db.Entry(company).State = System.Data.Entity.EntityState.Modified;
                        }

                        // The queue, receiving-serial and company changes are saved in a single
                        // SaveChanges call, so they either all persist or none do.
                        await db.SaveChangesAsync();
                        // The success log is written only after the save succeeds. A failed save
                        // logs the exception instead.
                        Logger.Log(compid, "Printed", msgLog);
                    }
                    else
                    {
                        resp.Success = false;
                        // For example, id 42 gives "Active printing job with id 42 not found!".
                        resp.Message = string.Format("Active printing job with id {0} not found!", queueId);
                    }
                }
                else
                {
                    resp.Success = false;
                    // A non-numeric JobId never reaches the database.
                    resp.Message = "Queue ID received is not in valid format";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Unexpected error occured, please contact the administrator!";
                // The exception detail is logged, and the caller sees the fixed message.
                Logger.Log(_userService.GetUserCompanyId(), "Update", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(e));
            }

            return new Microsoft.AspNetCore.Mvc.JsonResult(resp);
        }

        /// <summary>
        /// Lists the active printers a client can choose from. Success is false both when none
        /// exist and when the query fails; in the failure case Message carries the raw exception
        /// text.
        /// </summary>
        [ApiKeyAuthorize]

        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Get available printers")]
        [Microsoft.AspNetCore.Mvc.Route("GetPrinterList")]
        [Microsoft.AspNetCore.Mvc.HttpGet]

        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.JsonResult> GetPrinterList()
        {
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            JsonDataClass.JsonPrinterResponse resp = new JsonDataClass.JsonPrinterResponse();
            resp.Success = true;
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper { Controller = "Printing API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetPrinterList" };
            try
            {
                // Only active printers are listed, projected to id, code and description.
                List<JsonDataClass.JsonPrinter> printers = await db.a_printer.Where(x => x.IsActive == true).Select(x => new JsonDataClass.JsonPrinter { PrinterId = x.PrinterId, Code = x.Code, Description = x.Description }).ToListAsync();

                // ToListAsync does not give null, so an empty list is the only way to reach the
                // else branch without an exception.
                if (printers != null && printers.Count > 0)
                {
                    resp.Success = true;
                    // For example, three rows give "3 printer(s) available.".
                    resp.Message = string.Format("{0} printer(s) available.", printers.Count);
                    resp.Printers = printers;
                }
                else
                {
                    // An empty printer table is reported as a failure, unlike the empty-queue case
                    // in GetAllPrintQueue.
                    resp.Success = false;
                    resp.Message = "No printer available!";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // Here the raw exception message goes back to the caller, and nothing is logged.
                resp.Message = e.Message;
            }

            // Printers stays at the response type's default whenever Success is false.
            return new Microsoft.AspNetCore.Mvc.JsonResult(resp);
        }

        /// <summary>
        /// Copies existing queue jobs into new unprinted jobs aimed at the requested printer and
        /// user.
        /// </summary>
        [ApiKeyAuthorize]

        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Write reprint jobs into printing queue")]
        [Microsoft.AspNetCore.Mvc.Route("WriteReprintJobs")]
        [Microsoft.AspNetCore.Mvc.HttpPost]

        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.JsonResult> WriteReprintJobs(JsonDataClass.JsonReprintJobs jobs)
        {
            // The context supplies both the company row through EF and the raw connection used by
            // Dapper and the bulk merge.
            Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities();
            // This is the context's own connection. It stays closed during the lookups below and
            // is opened only for the transaction.
            var connection = db.Database.Connection;

            // The copies are collected here and written together later, so nothing reaches the
            // database during the loop.
            List<Cyrivel.Data.Model.a_printing_queue> ReprintJobDapper = new List<Cyrivel.Data.Model.a_printing_queue>();

            JsonDataClass.JsonItemsResponse resp = new JsonDataClass.JsonItemsResponse();
            resp.Success = true;
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper { Controller = "Printing API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "WriteReprintJobs" };
            try
            {
                // Both log calls read CompanyId from this row, so it must exist for the logging to
                // work.
                Cyrivel.Data.Model.a_company GetCompanyList = db.a_company.FirstOrDefault();

                // An id with no matching row is skipped without reporting it. Duplicate ids in the
                // list produce duplicate reprint jobs.
                foreach (int QueueId in jobs.QueueIdList)
                {
                    // The SQL is parameterised: Dapper binds @QueueId from the anonymous object's
                    // QueueId property.
                    string a_printing_queue_SQL = "SELECT * FROM a_printing_queue WHERE QueueId = @QueueId;";

                    // Each id costs one round trip. Dapper opens the closed connection for the
                    // call and closes it again, so the connection is closed when Open is called
                    // below.
                    var data = await connection.QueryFirstOrDefaultAsync<Cyrivel.Data.Model.a_printing_queue>(a_printing_queue_SQL, new { QueueId });
                    // An id with no row is passed over, so the response can report success while
                    // creating fewer jobs than ids were sent.
                    if (data != null)
                    {
                        // The copy takes only the target ids. The creation time and printer are
                        // new, so the copy falls inside the 5-hour window that the retrieval
                        // endpoints read.
                        Cyrivel.Data.Model.a_printing_queue module = new Cyrivel.Data.Model.a_printing_queue
                        {
                            ItemSerialId = data.ItemSerialId,
                            WarehouseId = data.WarehouseId,
                            ZoneId = data.ZoneId,
                            BinId = data.BinId,
                            CreatedDate = DateTime.Now,
                            CreatedBy = jobs.UserId,
                            PrinterId = jobs.PrinterId,
                            IsPrinted = false
                        };

                        // A null PrinterId or UserId in the request is copied as given onto each
                        // new row.
                        ReprintJobDapper.Add(module);
                    }

                }

                // The connection must be open before BeginTransaction. Opening it again later on
                // the same context would throw.
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {

                    // The inner try covers only the merge and the commit, so a rollback follows a
                    // failure in either.
                    try
                    {
                        // BulkMerge inserts the new rows as one batch inside the transaction. If
                        // the list is empty, nothing is written and success is still reported.
                        transaction.BulkMerge(ReprintJobDapper);

                        transaction.Commit();  // Commit transaction if everything succeeds.                       

                        // The success entry is logged only after the commit returns.
                        Logger.Log(GetCompanyList.CompanyId, "WriteReprintJobs", "Reprint Jobs Created Successfully!");

                        resp.Success = true;
                        resp.Message = "Reprint Jobs Created Successfully!";
                        // Returning inside the using disposes the transaction first, then the
                        // outer finally closes the connection and disposes the context.
                        return new Microsoft.AspNetCore.Mvc.JsonResult(resp);
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback(); // Rollback changes if not successful.
                        // This path logs the full exception through ExceptionLog and sends the raw
                        // message back to the caller.
                        Logger.ExceptionLog(GetCompanyList.CompanyId, "WriteReprintJobs", e);
                        resp.Success = false;
                        resp.Message = e.Message;
                        return new Microsoft.AspNetCore.Mvc.JsonResult(resp);
                    }
                }
            }
            catch (Exception e)
            {
                // This catch is reached for failures before the transaction, such as a null
                // request list, a failed lookup or a failed Open. It reports the raw exception
                // message.
                resp.Success = false;
                resp.Message = e.Message;
            }
            finally
            {
                // This runs on every path. Calling Close on an already closed connection does
                // nothing.
                connection.Close();
                // The context is disposed here explicitly, because this method does not create it
                // in a using block.
                db.Dispose();
            }

            // This is reached only after the outer catch, since both transaction paths return
            // earlier.
            return new Microsoft.AspNetCore.Mvc.JsonResult(resp);
        }

        /// <summary>
        /// Anonymous on purpose, as this is the reprint login. It returns the user id that
        /// WriteReprintJobs then takes as CreatedBy.
        /// </summary>
        [Cyrivel.Api.Middleware.AllowAnonymous]
        [Microsoft.AspNetCore.Mvc.Route("ReprintAuthentication")]
        [Microsoft.AspNetCore.Mvc.ProducesResponseType(201)]
        [Microsoft.AspNetCore.Mvc.ProducesResponseType(400)]
        [Microsoft.AspNetCore.Mvc.HttpPost]

        public async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.JsonResult> ReprintAuthentication(string username, string password)
        {
            // Success and UserId start at the response type's defaults and are set only in the
            // branches below.
            JsonDataClass.JsonReprintLoginResponse resp = new JsonDataClass.JsonReprintLoginResponse();
            // The logger is built without caller details; only the failed-login path sets Username
            // on it.
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper();
            try
            {
                // The using block disposes this context when the method leaves it, on success or
                // on exception.
                using (var db = new Cyrivel.Data.Model.CyrivelDataEntities())
                {
                    // The first company row supplies the id for the success log only; both failure
                    // paths log under 0.
                    var company = db.a_company.FirstOrDefault();
                    // A null result and a failed login give different messages. The failed case
                    // passes on the service's own login message.
                    UserLoginModel mdlUser = _userService.GetUser(username, password);
                    if (mdlUser != null)
                    {
                        // A non-null result that is not a successful login passes on the service's
                        // own LoginMessage.
                        if (mdlUser.SuccessLogin)
                        {
                            // UserId is filled only on success, so a failed response carries the
                            // type's default id.
                            resp.UserId = mdlUser.User.UserId;
                            resp.Success = true;
                            resp.Message = "Successfully login";
                            Logger.Log(company.CompanyId, "API Login", "User Login Successful [Username :" + username + "]");
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = mdlUser.LoginMessage;
                            // Username is set on the logger here so the failed-login entry carries
                            // it.
                            Logger.Username = username;
                            // Failed attempts are logged under company id 0, because no user
                            // context exists before login.
                            Logger.Log(0, "HHT Login", "User Login Failed [Username :" + username + "; Message : " + mdlUser.LoginMessage + " ]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to login";
                        // A null result from the user service gets a fixed message, and the
                        // username is logged in the text.
                        Logger.Log(0, "API Login", "User login failed [Username :" + username + "]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // Exceptions return their raw message to the caller and are not logged here.
                resp.Message = e.Message;
            }

            return new Microsoft.AspNetCore.Mvc.JsonResult(resp);
        }
    }
}
