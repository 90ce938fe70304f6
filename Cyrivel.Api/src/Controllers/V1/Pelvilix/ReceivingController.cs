/*
 * Creates or updates a purchase order or advance shipping notice (a receiving document with its
 * lines) for the caller's company from a JSON request, and answers with a list of per-item success
 * or error entries. The single action checks API access, validates the header, and resolves the
 * warehouse, vendor and existing receiving through Entity Framework. It then loads the item master
 * rows with Dapper, validates and merges each line into the receiving, and writes header and lines
 * together with Dapper Plus bulk merge. Errors accumulate in the response and stop later stages,
 * and a notification email is started only after a successful write.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.Pelvilix
{
    /// <summary>
    /// Hidden from the API explorer and routed under api/v1/pelvilix/Receiving; company, user id
    /// and username for every query and audit field come from the injected user service.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    [Route("api/v1/pelvilix/[controller]")]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Supplies the current user's name, id, company id and company settings; every lookup and
        /// insert below is scoped by the company id it returns.
        /// </summary>
        private readonly IUserService _userService;

        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }
        
        /// <summary>
        /// Handles POST api/v1/pelvilix/Receiving/ReceivingOrder. Stages run in order: debug log,
        /// access check, header validation, warehouse and date checks, vendor and receiving lookup,
        /// line validation, bulk write, email. Each stage after header validation runs only while
        /// the response still holds no entries and new_response has no message. The result is
        /// always a JsonResult wrapping the accumulated entries, including when an exception is
        /// caught.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "PO or ASN Creation")]
        [HttpPost]
        [Route("ReceivingOrder")]
        public async Task<JsonResult> ReceivingOrder_Dapper(PelvilixJsonPOASN record)
        {
            // Entity Framework context used for the warehouse, vendor, receiving and notification
            // lookups and for the vendor insert; the receiving header and lines are not saved
            // through it but through the Dapper connection opened further down.
            CyrivelDataEntities db = new CyrivelDataEntities();
            // Accumulates DetailedResponseFormat entries; any entry present before the write means
            // validation failed, and that condition gates every later stage.
            var resp = new JsonDetailedResponse();
            // Shared across stages: its Message stays null until some check fails, so the repeated
            // "Message == null" tests also catch an error that was set on it before being added.
            // On success this same object carries the success message.
            DetailedResponseFormat new_response = new DetailedResponseFormat();
            // Audit logger stamped with the client IP, username and Create action; each Log call
            // below adds the company id, a category and a message.
            LogHelper Logger = new LogHelper() { Controller = "VReceivingOrder API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                // When the company has debug mode on, the whole incoming payload is serialized
                // into the log before any check runs.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", "Pelvilix Incoming PO or ASN " + JsonConvert.SerializeObject(record));
                }

                // Access is granted per username, company, Create action on the POASNReceipt
                // controller type and client IP; a false result skips all processing and returns a
                // single "Unauthenticated access!" entry.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), JsonDataClass.ControllerType.POASNReceipt.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) == true)
                {
                    if (record != null)
                    {
                        CultureInfo provider = CultureInfo.InvariantCulture;
                        // Both dates default to midnight today and are overwritten only when
                        // parsing succeeds; if parsing fails the default stays, but the added
                        // error stops the write anyway.
                        DateTime doc_date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                        DateTime order_date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);

                        #region Validation
                        // Header checks form an else-if chain, so only the first empty field among
                        // WarehouseId, DocType, ReceivingRefNo, DocDate, OrderDate and VendorId is
                        // reported.
                        if (string.IsNullOrEmpty(record.WarehouseId))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! WarehouseId cannot be empty!";
                            resp.responseDetail.Add(new_response);
                        }
                        else if (string.IsNullOrEmpty(record.DocType))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! DocType cannot be empty!";
                            resp.responseDetail.Add(new_response);
                        } 
                        else if (string.IsNullOrEmpty(record.ReceivingRefNo))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! ReceivingRefNo cannot be empty!";
                            resp.responseDetail.Add(new_response);
                        }
                        else if (string.IsNullOrEmpty(record.DocDate))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! DocDate cannot be empty!";
                            resp.responseDetail.Add(new_response);
                        }
                        else if (string.IsNullOrEmpty(record.OrderDate))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! OrderDate cannot be empty!";
                            resp.responseDetail.Add(new_response);
                        }
                        else if (string.IsNullOrEmpty(record.VendorId))
                        {
                            new_response.Success = false;
                            new_response.Message = "Error! VendorId cannot be empty!";
                            resp.responseDetail.Add(new_response);
                        }
                        else
                        {
                            int warehouseCompanyId = _userService.GetUserCompanyId();
                            // The warehouse is matched by its code and must belong, through its
                            // entity and entity group, to the caller's company, so a code from
                            // another company is reported as invalid.
                            a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == record.WarehouseId && s.a_entity.a_entity_group.CompanyId == warehouseCompanyId);

                            // A missing warehouse does not stop the date checks below, so one
                            // response can report the warehouse and both dates together; warehouse
                            // is dereferenced only inside the later gated block.
                            if (warehouse == null)
                            {
                                new_response = new DetailedResponseFormat();
                                new_response.Success = false;
                                new_response.Message = "Error! Invalid WarehouseId!";
                                resp.responseDetail.Add(new_response);
                            }

                            try
                            {
                                // The date must be exactly eight digits in year, month, day order
                                // with the invariant culture; separators, a time part or an
                                // impossible day throw and are reported as an invalid DocDate.
                                doc_date =
                                    DateTime.ParseExact(record.DocDate, "yyyyMMdd", provider, DateTimeStyles.None);
                            }
                            catch (Exception)
                            {
                                new_response = new DetailedResponseFormat();
                                new_response.Success = false;
                                new_response.Message = "Error! Invalid DocDate!";
                                resp.responseDetail.Add(new_response);
                            }

                            try
                            {
                                // Parsed the same way as DocDate; the result is stored later as
                                // the receiving's SyncedDate.
                                order_date =
                                    DateTime.ParseExact(record.OrderDate, "yyyyMMdd", provider, DateTimeStyles.None);
                            }
                            catch (Exception)
                            {
                                new_response = new DetailedResponseFormat();
                                new_response.Success = false;
                                new_response.Message = "Error! Invalid OrderDate!";
                                resp.responseDetail.Add(new_response);
                            }

                            // Proceeds only when no warehouse or date error was recorded.
                            if (resp.responseDetail.Count <= 0 && new_response.Message == null)
                            {
                                // A second context is created only to borrow its database
                                // connection for Dapper, and the using block disposes that
                                // connection when the write and email stages end.
                                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                                {
                                    // Maps a_receiving to its table with ReceivingId as a
                                    // database-generated identity and leaves the detail collection
                                    // out of the header columns. After the header is inserted or
                                    // merged, the callback copies the new ReceivingId into every
                                    // detail line, so the chained AlsoBulkMerge writes lines with
                                    // the correct foreign key.
                                    DapperPlusManager.Entity<a_receiving>().Table("a_receiving").Identity(x => x.ReceivingId).Ignore(x => x.a_receiving_detail).AfterAction((x, y) =>
                                    {
                                        if (x == DapperPlusActionKind.Insert || x == DapperPlusActionKind.Merge)
                                        {
                                            y.a_receiving_detail.ToList().ForEach(s => { s.ReceivingId = y.ReceivingId; });
                                        }
                                    });

                                    int CompanyId = _userService.GetUserCompanyId();
                                    int UserId = _userService.GetUserId();
                                    // Item codes from all lines, passed as @Listing; Dapper
                                    // expands the list into an IN parameter list so every
                                    // referenced item is fetched in one query.
                                    var item_list = record.Details.Select(s => s.ItemCode).ToList();

                                    //SKU List
                                    var sku_list = connection
                                        .Query<a_item_master, a_item_uom, a_item_master>("select * from a_item_master a inner join a_item_uom b on a.ItemMasterId = b.ItemMasterId where a.IsActive && b.IsActive && b.CompanyId = @CompanyId && a.Code in @Listing",
                                        (sku, uom) =>
                                        {
                                            // Each joined row yields its own item object whose UOM
                                            // list holds only that row's UOM, so an item with
                                            // several matching UOMs appears more than once in
                                            // sku_list and later lookups take the first row's UOM.
                                            sku.a_item_uom = new List<a_item_uom>();
                                            sku.a_item_uom.Add(uom);

                                            return sku;
                                        },
                                        new { Listing = item_list, CompanyId = CompanyId },
                                        splitOn: "ItemUomId"
                                        );

                                    // Vendors are matched by code among the company's active
                                    // vendors.
                                    a_vendor vendor = await db.a_vendor.FirstOrDefaultAsync(s => s.Code == record.VendorId && s.CompanyId == CompanyId && s.IsActive == true);

                                    // An unknown vendor code is created on the spot with the code
                                    // also used as description. SaveChanges runs immediately so
                                    // the generated VendorId is available for the receiving, and
                                    // the vendor stays created even if a line is rejected later.
                                    if(vendor == null)
                                    {
                                        vendor = new a_vendor();
                                        vendor.CompanyId = CompanyId;
                                        vendor.Code = record.VendorId;
                                        vendor.Description = record.VendorId;
                                        vendor.IsActive = true;
                                        vendor.CreatedBy = UserId;
                                        vendor.CreatedDate = DateTime.Now;

                                        db.a_vendor.Add(vendor);
                                        db.SaveChanges();
                                    }

                                    // An active receiving with the same reference number,
                                    // warehouse and company is reused, so resending a document
                                    // updates it instead of adding a duplicate.
                                    a_receiving receiving = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == record.ReceivingRefNo && s.WarehouseId == warehouse.WarehouseId && s.CompanyId == CompanyId && s.IsActive == true);

                                    if (receiving == null)
                                    {
                                        // New receivings start in the RECEIVING zone as source
                                        // bin, with the order date stored as SyncedDate and the
                                        // vendor's id taken from the lookup or the insert above.
                                        receiving = new a_receiving();
                                        receiving.CompanyId = CompanyId;
                                        receiving.WarehouseId = warehouse.WarehouseId;
                                        receiving.DocType = record.DocType;
                                        receiving.ReceivingRefNo = record.ReceivingRefNo;
                                        receiving.DocDate = doc_date;
                                        receiving.SyncedDate = order_date;
                                        receiving.VendorId = vendor.VendorId;
                                        receiving.Remark = record.Remark;
                                        receiving.SourceBin = Core.V2.Models.WarehouseZoneTypeEnum.RECEIVING.ToString();
                                        receiving.IsActive = true;
                                        receiving.CreatedBy = UserId;
                                        receiving.CreatedDate = DateTime.Now;
                                    }
                                    // A document already marked fully received cannot be changed;
                                    // it gets an error entry and the line stage and write are
                                    // skipped.
                                    if (receiving.IsReceived == true)
                                    {
                                        new_response = new DetailedResponseFormat();
                                        new_response.Success = false;
                                        new_response.Message = "Error! PO or ASN {" + record.ReceivingRefNo + "} has been completely received!";
                                        resp.responseDetail.Add(new_response);
                                    }


                                    if (resp.responseDetail.Count <= 0 && new_response.Message == null)
                                    {
                                        // Each line runs every field check and can add several
                                        // entries, all tagged with the line's LineNo as
                                        // Identifier, before the loop stops.
                                        foreach (POASNDetailFormat line in record.Details)
                                        {
                                            if (string.IsNullOrEmpty(line.SupplierRefNo))
                                            {
                                                new_response = new DetailedResponseFormat();
                                                new_response.Identifier = line.LineNo;
                                                new_response.Success = false;
                                                new_response.Message = "Error! SupplierRefNo cannot be empty!";
                                                resp.responseDetail.Add(new_response);
                                            }
                                            if (string.IsNullOrEmpty(line.CtnNumber))
                                            {
                                                new_response = new DetailedResponseFormat();
                                                new_response.Identifier = line.LineNo;
                                                new_response.Success = false;
                                                new_response.Message = "Error! CtnNumber cannot be empty!";
                                                resp.responseDetail.Add(new_response);
                                            }
                                            if (string.IsNullOrEmpty(line.LineNo))
                                            {
                                                new_response = new DetailedResponseFormat();
                                                new_response.Identifier = line.LineNo;
                                                new_response.Success = false;
                                                new_response.Message = "Error! LineNo cannot be empty!";
                                                resp.responseDetail.Add(new_response);
                                            }
                                            a_item_master sku = null;
                                            if (string.IsNullOrEmpty(line.ItemCode))
                                            {
                                                new_response = new DetailedResponseFormat();
                                                new_response.Identifier = line.LineNo;
                                                new_response.Success = false;
                                                new_response.Message = "Error! ItemCode cannot be empty!";
                                                resp.responseDetail.Add(new_response);
                                            }
                                            else
                                            {
                                                // Lookup is by exact code among the active items and
                                                // UOMs loaded above; a code with no active item or
                                                // no active UOM for the company counts as invalid.
                                                sku = sku_list.FirstOrDefault(s => s.Code == line.ItemCode);

                                                if (sku == null)
                                                {
                                                    new_response = new DetailedResponseFormat();
                                                    new_response.Identifier = line.LineNo;
                                                    new_response.Success = false;
                                                    new_response.Message = "Error! Invalid ItemCode!";
                                                    resp.responseDetail.Add(new_response);
                                                }
                                            }

                                            if (line.Qty <= 0)
                                            {
                                                new_response = new DetailedResponseFormat();
                                                new_response.Identifier = line.LineNo;
                                                new_response.Success = false;
                                                new_response.Message = "Error! Qty must be larger than 0!";
                                                resp.responseDetail.Add(new_response);
                                            }

                                            // LineNo must parse as an integer greater than zero:
                                            // "3" and "003" both give 3, "A1" gives "Invalid
                                            // LineNo!", and "0" or "-2" give "LineNo must be
                                            // larger than 0!".
                                            int lineNoVal = 9999;
                                            bool parseResult = int.TryParse(line.LineNo, out lineNoVal);
                                            if (!parseResult)
                                            {
                                                new_response = new DetailedResponseFormat();
                                                new_response.Identifier = line.LineNo;
                                                new_response.Success = false;
                                                new_response.Message = "Error! Invalid LineNo!";
                                                resp.responseDetail.Add(new_response);
                                            }
                                            else if (lineNoVal <= 0)
                                            {
                                                new_response = new DetailedResponseFormat();
                                                new_response.Identifier = line.LineNo;
                                                new_response.Success = false;
                                                new_response.Message = "Error! LineNo must be larger than 0!";
                                                resp.responseDetail.Add(new_response);
                                            }

                                            //Check if there is any error for validation then break the loop
                                            if (resp.responseDetail.Count > 0 || new_response.Message != null)
                                            {
                                                break;
                                            }

                                            int line_no = 9999;
                                            // Parsing already succeeded above, so line_no holds
                                            // the positive line number.
                                            int.TryParse(line.LineNo, out line_no);

                                            a_receiving_detail lineItem = receiving.a_receiving_detail.FirstOrDefault(s =>
                                                 s.LineNo == line_no &&
                                                s.ItemMasterId == sku.ItemMasterId &&
                                                s.CtnNumber == line.CtnNumber);

                                            if (lineItem == null)
                                            {
                                                lineItem = new a_receiving_detail
                                                { 
                                                    LineNo = line_no,
                                                    SupplierRefNo = line.SupplierRefNo,
                                                    ItemMasterId = sku.ItemMasterId,
                                                    ItemUomId = sku.a_item_uom.Any(s => s.IsActive) == false ? null : sku.a_item_uom.First(s => s.IsActive).ItemUomId,
                                                    Qty = line.Qty,
                                                    CtnNumber = line.CtnNumber,
                                                    Remark = line.LineRemark,
                                                    IsActive = true,
                                                    CreatedBy = UserId,
                                                    CreatedDate = DateTime.Now
                                                };
                                                receiving.a_receiving_detail.Add(lineItem);
                                            }
                                            else
                                            {
                                                // An existing line is updated in place; its
                                                // ItemUomId and LineNo are left as they were, and
                                                // the new values reach the database only through the
                                                // bulk merge below.
                                                lineItem.SupplierRefNo = line.SupplierRefNo;
                                                lineItem.ItemMasterId = sku.ItemMasterId;
                                                lineItem.Qty = line.Qty;
                                                lineItem.CtnNumber = line.CtnNumber;
                                                lineItem.Remark = line.LineRemark;
                                                lineItem.UpdatedBy = UserId;
                                                lineItem.UpdatedDate = DateTime.Now;
                                            }
                                        }
                                    }

                                    // The write happens only when no header or line entry was
                                    // added, so a request with one bad line changes no receiving
                                    // data.
                                    if (resp.responseDetail.Count <= 0 && new_response.Message == null)
                                    {
                                        // Merges the header first, inserting a new receiving or
                                        // updating the existing one by ReceivingId, then merges
                                        // all its lines, including lines already stored that this
                                        // request did not mention.
                                        connection.BulkMerge(receiving)
                                        .AlsoBulkMerge(s => s.a_receiving_detail);
                                        Logger.Log(_userService.GetUserCompanyId(), "Create", "Pelvilix PO or ASN Created or Updated Successfully [" + record.ReceivingRefNo + "]");
                                        // The reused new_response, still with a null message at
                                        // this point, becomes the single success entry naming the
                                        // reference number.
                                        new_response.Success = true;
                                        new_response.Message = "PO or ASN {" + record.ReceivingRefNo + "} created or updated successfully!";
                                        resp.responseDetail.Add(new_response);

                                        //Email
                                        string type = "PO/ASN (New)";
                                        // The email template is looked up by the fixed name
                                        // "PO/ASN (New)" for the company and must be active.
                                        a_notification notif = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive == true);

                                        //Skip sending email if type is not found
                                        if (notif != null)
                                        {
                                            // The company's culture code parameter, when set,
                                            // becomes the current thread's UI culture before the
                                            // email is built.
                                            string default_culture = StandardHelper.GetSystemParameter<string>(CompanyId, JsonDataClass.SystemParameter.CultureCode);
                                            if (default_culture != null && !string.IsNullOrEmpty(default_culture))
                                            {
                                                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(default_culture);
                                                Thread.CurrentThread.CurrentUICulture = new CultureInfo(default_culture);
                                            }

                                            // The returned task is not awaited, so the response is
                                            // sent without waiting for the email, and an exception
                                            // raised inside the task does not reach the catch
                                            // block below.
                                            Task<bool> success = EmailHelper.SendPOASNReceivingEmail(CompanyId, receiving.ReceivingId, type);
                                        }
                                    }
                                }
                            }
                            #endregion
                        }

                        // Logs the final response for every request that had a body and passed the
                        // access check, whether it succeeded or failed validation.
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Pelvilix Outgoing PO or ASN Response" + JsonConvert.SerializeObject(resp));
                    }
                    else
                    {
                        // A null body produces a single "No data!" entry and no validation.
                        new_response = new DetailedResponseFormat();
                        new_response.Success = false;
                        new_response.Message = "No data!";
                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", new_response.Message);
                    }
                }
                else
                {
                    new_response = new DetailedResponseFormat();
                    new_response.Success = false;
                    new_response.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(new_response);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", new_response.Message);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including database or parse errors not caught earlier, is turned
                // into one failure entry holding the message that LogHelper extracts, and is
                // logged.
                new_response = new DetailedResponseFormat();
                new_response.Success = false;
                new_response.Message = LogHelper.GetExceptionMessage(ex); ;
                resp.responseDetail.Add(new_response);
                Logger.Log(_userService.GetUserCompanyId(), "Create", new_response.Message);
            }

            // JsonResult sets no status code, so the HTTP status is 200 whether the request
            // succeeded or failed; callers must read the Success flag of each entry.
            return new JsonResult(resp);
        }
    }
}
