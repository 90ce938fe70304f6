/*
 * Validates an inbound transfer document (header fields plus detail lines) and then stores it in
 * one of two ways. If every line's remark names the same existing delivery order for the caller's
 * company, and the lines cover each detail row of that order, the endpoint rewrites that delivery
 * order, its order and its pickings with the incoming reference and marks them synced. Otherwise
 * it creates or updates a receiving record and its lines, creating the vendor if it does not exist
 * yet. Every outcome, success or failure, is added as an entry to one response list. All reads and
 * writes go through a single data context created per call. Notification emails are sent only when
 * a matching active notification is configured for the company.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.Ocean.Inbound
{
    /// <summary>
    /// Exposes one POST action under this route and is hidden from the API explorer. Results are
    /// reported inside the JSON body rather than through HTTP status codes.
    /// </summary>
    [Route("api/v1/Ocean/Inbound/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class OrderController : ControllerBase
    {
        /// <summary>
        /// Supplies the current caller's username, user id, company id and company settings. Every
        /// lookup and write below is scoped by these values.
        /// </summary>
        private readonly IUserService _userService;

        public OrderController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Returns a list of detail entries, each with Success, Message and, for line errors, the
        /// line number as Identifier. A request can produce many error entries at once, or one
        /// success entry.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "DO or DN (TXR) Creation")]
        [Route("TransferOrderTXR")]
        [HttpPost]
        public async Task<JsonResult> TransferOrderTXR(PelvilixJsonDODN record)
        {
            // Entities loaded while validating, such as the delivery order, stay tracked by this
            // context. Later SaveChangesAsync calls therefore persist edits made to those same
            // objects.
            var db = new CyrivelDataEntities();
            // Every message, error or success, goes into resp.responseDetail. The total count
            // decides whether anything is written.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            // This first object is shared by the header checks. Later branches usually replace it
            // with a fresh instance before adding a new entry.
            DetailedResponseFormat new_response = new DetailedResponseFormat();
            // The client IP and username are captured once, so every log line from this request
            // carries the same context.
            var Logger = new LogHelper { Controller = "VTransferOrderTXR API", ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };
            
            try
            {
                // In debug mode the raw payload is logged before any access check, so rejected
                // requests are recorded too.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", "Pelvilix Incoming TransferOrder(TXR) " + JsonConvert.SerializeObject(record));
                }
                // Access is checked for the Create action on this controller type for the caller's
                // user, company and IP. When it is denied, nothing else runs and a single
                // "Unauthenticated access!" entry is returned.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.VTransferOrderTXR.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (record != null)
                    {
                        CultureInfo provider = CultureInfo.InvariantCulture;
                        // These defaults of today at midnight are always overwritten by parsing
                        // below. If parsing fails, an error entry is added, and that entry blocks
                        // every save, so the defaults are never stored.
                        DateTime doc_date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                        DateTime order_date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                        
                        // The header checks form an else-if chain, so only the first empty field
                        // is reported. For example, if both WarehouseId and DocType are empty,
                        // only the WarehouseId message is returned, and none of the line checks
                        // run.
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
                            // The warehouse must match by code and belong to the caller's company
                            // through its entity group. An unknown code adds an error, but
                            // validation goes on so that date and line errors are collected in the
                            // same response.
                            int warehouseCompanyId = _userService.GetUserCompanyId();
                            a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == record.WarehouseId && s.a_entity.a_entity_group.CompanyId == warehouseCompanyId);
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
                                // with no separators. A value with dashes or a missing digit
                                // throws, and the exception becomes an "Invalid DocDate" entry.
                                doc_date = DateTime.ParseExact(record.DocDate, "yyyyMMdd", provider, DateTimeStyles.None);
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
                                // Parsed with the same exact format as DocDate. On success the
                                // value is later stored in the receiving's SyncedDate field.
                                order_date = DateTime.ParseExact(record.OrderDate, "yyyyMMdd", provider, DateTimeStyles.None);
                            }
                            catch (Exception)
                            {
                                new_response = new DetailedResponseFormat();
                                new_response.Success = false;
                                new_response.Message = "Error! Invalid OrderDate!";
                                resp.responseDetail.Add(new_response);
                            }

                            // Stays true only while every line so far points to one existing
                            // delivery order through its LineRemark and matches one of that
                            // order's items. Once it turns false, no later line can turn it back.
                            // When it is false, the data is handled as a receiving instead of a
                            // mapping.
                            bool valid_transaction = true;
                            
                            a_delivery_order do_header = null;
                            List<a_delivery_order_detail> do_details = new List<a_delivery_order_detail>();
                            // Company id used inside the query lambdas below, so each lookup is
                            // limited to the caller's company.
                            int lineCompanyId = _userService.GetUserCompanyId();
                            // Unlike the header checks, each line check is independent, so one
                            // line can add several errors. Each error is tagged with that line's
                            // LineNo.
                            foreach (JsonDataClass.Pelvilix.DODNDetailFormat line in record.Details)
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
                                else if (line.CtnNumber != "0")
                                {
                                    // A carton counts as a duplicate when an active receiving line
                                    // already uses it and that line does not belong to the active
                                    // receiving with this same ReceivingRefNo for this company.
                                    // Resending the same reference can therefore reuse its own
                                    // carton numbers. A carton already stored under any other
                                    // receiving is rejected.
                                    if (db.a_receiving_detail.Any(s => s.IsActive && s.CtnNumber == line.CtnNumber && !db.a_receiving.Any(r => r.ReceivingId == s.ReceivingId && r.ReceivingRefNo == record.ReceivingRefNo && r.CompanyId == lineCompanyId && r.IsActive)))
                                    {
                                        new_response = new DetailedResponseFormat();
                                        new_response.Identifier = line.LineNo;
                                        new_response.Success = false;
                                        new_response.Message = "Error! Duplicated CtnNumber found in existing order!";
                                        resp.responseDetail.Add(new_response);
                                    }
                                }
                                if (string.IsNullOrEmpty(line.LineNo))
                                {
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! LineNo cannot be empty!";
                                    resp.responseDetail.Add(new_response);
                                }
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
                                    // An item code is valid only if the item has at least one unit
                                    // of measure belonging to the caller's company. The same query
                                    // is repeated when lines are saved, and this check is what
                                    // makes that later lookup find a match.
                                    a_item_master sku = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == line.ItemCode && s.a_item_uom.Any(u => u.CompanyId == lineCompanyId));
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
                                // TryParse overwrites the initial value in every case and sets 0
                                // when parsing fails. For example, "10" passes as 10, "A1" gives
                                // "Invalid LineNo", and "0" or "-3" gives "must be larger than 0".
                                int line_no = 9999;
                                bool res_lineNo = int.TryParse(line.LineNo, out line_no);
                                if (!res_lineNo)
                                {
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! Invalid LineNo!";
                                    resp.responseDetail.Add(new_response);
                                }
                                else if (line_no <= 0)
                                {
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! LineNo must be larger than 0!";
                                    resp.responseDetail.Add(new_response);
                                }

                                // A line without a remark forces the receiving path. While still
                                // valid, the first remarked line loads the company's delivery
                                // order whose DeliveryRefNo equals that remark. Every later line
                                // must carry the same remark and an item code found among that
                                // order's details.
                                if (!string.IsNullOrEmpty(line.LineRemark))
                                {
                                    if (do_header == null & valid_transaction)
                                    {
                                        do_header = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == line.LineRemark && s.a_order.CompanyId == lineCompanyId);
                                    }
                                    if (do_header != null & valid_transaction && line.LineRemark == do_header.DeliveryRefNo)
                                    {
                                        // The matched detail takes the line's SupplierRefNo as its
                                        // Remarks right away on the tracked entity. That edit is
                                        // saved only if the mapping path is taken.
                                        a_delivery_order_detail do_detail = do_header.a_delivery_order_detail.FirstOrDefault(s => s.a_item_master.Code == line.ItemCode);
                                        if (do_detail != null)
                                        {
                                            do_detail.Remarks = line.SupplierRefNo;
                                            do_details.Add(do_detail);
                                        }
                                        else
                                        {
                                            valid_transaction = false;
                                        }
                                    }
                                    else
                                    {
                                        valid_transaction = false;
                                    }
                                }
                                else
                                {
                                    valid_transaction = false;
                                }
                            }
                            // The mapping needs one matched line per detail of the order. For
                            // example, an order with details for items X and Y, matched by
                            // incoming lines for X and Y, gives 2 against 2 and stays valid. An
                            // incoming line for X alone gives 1 against 2 and falls back to the
                            // receiving path.
                            if (valid_transaction && do_header != null && do_header.a_delivery_order_detail.Count() != do_details.Count())
                            {
                                valid_transaction = false;
                            }

                            // Nothing is written unless validation added no entries at all. Every
                            // error, whether from the header, the dates, the warehouse or any
                            // line, blocks both paths.
                            if (resp.responseDetail.Count <= 0 && new_response.Message == null)
                            {
                                int CompanyId = _userService.GetUserCompanyId();
                                int UserId = _userService.GetUserId();

                                if (valid_transaction)
                                {
                                    // The first line's SupplierRefNo serves as the PO reference.
                                    // If there are no lines, or that field is empty, the incoming
                                    // ReceivingRefNo is used instead.
                                    string po_ref = record.Details.Count > 0 ? record.Details.FirstOrDefault().SupplierRefNo : string.Empty;
                                    if (string.IsNullOrEmpty(po_ref))
                                    {
                                        po_ref = record.ReceivingRefNo;
                                    }
                                    // SealNo must take the old DeliveryRefNo before that field is
                                    // overwritten; otherwise the original delivery order number is
                                    // lost. The log and response below read all three fields
                                    // afterwards, reporting the incoming reference, the PO
                                    // reference and the original number.
                                    do_header.SealNo = do_header.DeliveryRefNo;
                                    do_header.DeliveryRefNo = record.ReceivingRefNo;
                                    do_header.ContainerNo = po_ref;
                                    do_header.IsSynced = true;
                                    do_header.SyncedDate = DateTime.Now;
                                    do_header.SyncCount = do_header.SyncCount + 1;
                                    do_header.SyncedBy = UserId;

                                    // The parent order keeps its previous RefNo in Remark before
                                    // taking the incoming reference, mirroring the delivery order
                                    // above.
                                    do_header.a_order.Remark = do_header.a_order.RefNo;
                                    do_header.a_order.RefNo = record.ReceivingRefNo;
                                    do_header.a_order.PORefNo = po_ref;
                                    do_header.a_order.IsSynced = true;
                                    do_header.a_order.SyncedDate = DateTime.Now;
                                    do_header.a_order.SyncCount = do_header.a_order.SyncCount + 1;
                                    do_header.a_order.SyncedBy = UserId;
                                    // Each picking of the order gets the same treatment: its old
                                    // RefNo moves to Remark and the incoming reference replaces
                                    // it. Only these sync fields are touched; SyncCount is not
                                    // changed on pickings.
                                    foreach (var item in do_header.a_order.a_picking.ToList())
                                    {
                                        item.Remark = item.RefNo;
                                        item.RefNo = record.ReceivingRefNo;
                                        item.IsSynced = true;
                                        item.SyncedDate = DateTime.Now;
                                        item.SyncedBy = UserId;
                                    }
                                    db.Entry(do_header).State = EntityState.Modified;

                                    // Only the details matched during validation are marked
                                    // synced; their Remarks were already set in the loop above.
                                    foreach (var item in do_details.ToList())
                                    {
                                        item.IsSynced = true;
                                        item.SyncedDate = DateTime.Now;
                                        item.SyncedBy = UserId;
                                        db.Entry(item).State = EntityState.Modified;
                                    }

                                    // A single save persists the delivery order, the order, the
                                    // pickings and the matched details together.
                                    await db.SaveChangesAsync();

                                    Logger.Log(_userService.GetUserCompanyId(), "Create", "Pelvilix Transfer Order(TXR) Mapped Successfully [M3 Ref#: " + do_header.DeliveryRefNo + " M3 DN#: " + do_header.ContainerNo + " CYRIVEL DO#: " + do_header.SealNo + "]");

                                    new_response.Success = true;
                                    new_response.Message = "Transfer Order(TXR) {M3 Ref#: " + do_header.DeliveryRefNo + " M3 DN#: " + do_header.ContainerNo + "} mapped to CYRIVEL DO# {" + do_header.SealNo + "} successfully!";
                                    resp.responseDetail.Add(new_response);

                                    // Two notifications may follow a mapping: "Transfer Out" sends
                                    // the mapped email with the flag set to true, and "Transfer In
                                    // (New)" sends it with false. Each is sent only if an active
                                    // notification of that exact name exists for the company.
                                    string type = "Transfer Out";
                                    var notification = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive);
                                    if (notification != null)
                                    {
                                        // When a system language is configured, the current
                                        // thread's UI culture is set to it before the email helper
                                        // is called.
                                        string lang = StandardHelper.GetSystemParameter<string>(CompanyId, SystemParameter.SystemLanguage);
                                        if (lang != null && !string.IsNullOrEmpty(lang))
                                        {
                                            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(lang);
                                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
                                        }
                                        var result = EmailHelper.SendDODNMappedEmail(CompanyId, do_header.DeliveryOrderId, true, type);
                                    }

                                    type = "Transfer In (New)";
                                    notification = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive);
                                    if (notification != null)
                                    {
                                        string lang = StandardHelper.GetSystemParameter<string>(CompanyId, SystemParameter.SystemLanguage);
                                        if (lang != null && !string.IsNullOrEmpty(lang))
                                        {
                                            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(lang);
                                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
                                        }
                                        var result = EmailHelper.SendDODNMappedEmail(CompanyId, do_header.DeliveryOrderId, false, type);
                                    }
                                }
                                else
                                {
                                    // The vendor is looked up by code among the company's active
                                    // vendors. If none is found, one is created using the code as
                                    // its description and saved at once, before the receiving that
                                    // copies its VendorId is built. This save stays in place even
                                    // if the receiving is later rejected as fully received.
                                    a_vendor vendor = await db.a_vendor.FirstOrDefaultAsync(s => s.Code == record.VendorId && s.CompanyId == CompanyId && s.IsActive);
                                    if (vendor == null)
                                    {
                                        vendor = new a_vendor { 
                                            CompanyId = CompanyId,
                                            Code = record.VendorId,
                                            Description = record.VendorId,
                                            IsActive = true,
                                            CreatedBy = UserId,
                                            CreatedDate = DateTime.Now
                                        };
                                        db.a_vendor.Add(vendor);
                                        db.SaveChanges();
                                    }
                                    // Receivings are keyed by ReceivingRefNo among the company's
                                    // active records. No match creates a new one; a match is
                                    // updated unless it is already fully received.
                                    a_receiving receiving = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == record.ReceivingRefNo && s.CompanyId == CompanyId && s.IsActive);
                                    if (receiving == null)
                                    {
                                        // OrderDate from the request is stored in SyncedDate, and
                                        // DocDate is stored as parsed.
                                        receiving = new a_receiving
                                        {
                                            CompanyId = CompanyId,
                                            WarehouseId = warehouse.WarehouseId,
                                            DocType = record.DocType,
                                            ReceivingRefNo = record.ReceivingRefNo,
                                            DocDate = doc_date,
                                            SyncedDate = order_date,
                                            VendorId = vendor.VendorId,
                                            Remark = record.Remark,
                                            IsActive = true,
                                            CreatedBy = UserId,
                                            CreatedDate = DateTime.Now
                                        };
                                        db.a_receiving.Add(receiving);
                                        // The header is saved before its lines are built, because
                                        // each line copies receiving.ReceivingId.
                                        await db.SaveChangesAsync();

                                        foreach (JsonDataClass.Pelvilix.DODNDetailFormat line in record.Details)
                                        {
                                            // Validation has already guaranteed that LineNo parses
                                            // to a positive number, so this yields the validated
                                            // value.
                                            int line_no = 9999;
                                            bool res_lineNo = int.TryParse(line.LineNo, out line_no);

                                            a_item_master sku = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == line.ItemCode && s.a_item_uom.Any(u => u.CompanyId == CompanyId));
                                            a_receiving_detail receiving_detail = new a_receiving_detail
                                            {
                                                ReceivingId = receiving.ReceivingId,
                                                LineNo = line_no,
                                                SupplierRefNo = line.SupplierRefNo,
                                                ItemMasterId = sku.ItemMasterId,
                                                ItemUomId = sku.a_item_uom.Any(s => s.IsActive) ? sku.a_item_uom.FirstOrDefault(s => s.IsActive).ItemUomId : null,
                                                Qty = line.Qty,
                                                CtnNumber = line.CtnNumber,
                                                Remark = line.LineRemark,
                                                IsActive = true,
                                                CreatedBy = UserId,
                                                CreatedDate = DateTime.Now
                                            };
                                            db.a_receiving_detail.Add(receiving_detail);
                                        }
                                        // All new lines are stored in one save after the loop.
                                        await db.SaveChangesAsync();

                                        Logger.Log(_userService.GetUserCompanyId(), "Create", "Pelvilix Transfer Order(TXR) Created Successfully [" + record.ReceivingRefNo + "]");

                                        new_response.Success = true;
                                        new_response.Message = "Transfer Order(TXR) {" + record.ReceivingRefNo + "} created successfully!";
                                        resp.responseDetail.Add(new_response);

                                        // A new receiving sends only the "Transfer In (New)"
                                        // receiving email, and only if that notification is active
                                        // for the company.
                                        string type = "Transfer In (New)";
                                        var notification = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive);
                                        if (notification != null)
                                        {
                                            string lang = StandardHelper.GetSystemParameter<string>(CompanyId, SystemParameter.SystemLanguage);
                                            if (lang != null && !string.IsNullOrEmpty(lang))
                                            {
                                                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(lang);
                                                Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
                                            }
                                            var result = EmailHelper.SendDODNReceivingEmail(CompanyId, receiving.ReceivingId, type);
                                        }
                                    }
                                    else
                                    {
                                        // A fully received transfer cannot be changed. This adds
                                        // an error entry, but a vendor created just above has
                                        // already been saved.
                                        if (receiving.IsReceived)
                                        {
                                            new_response = new DetailedResponseFormat();
                                            new_response.Success = false;
                                            new_response.Message = "Error! Transfer Order(TXR) {" + record.ReceivingRefNo + "} has been completely received!";
                                            resp.responseDetail.Add(new_response);
                                        }
                                        else
                                        {
                                            // The header's fields are replaced with the incoming
                                            // values, while CreatedBy and CreatedDate stay as they
                                            // were.
                                            receiving.CompanyId = CompanyId;
                                            receiving.WarehouseId = warehouse.WarehouseId;
                                            receiving.DocType = record.DocType;
                                            receiving.DocDate = doc_date;
                                            receiving.SyncedDate = order_date;
                                            receiving.VendorId = vendor.VendorId;
                                            receiving.Remark = record.Remark;
                                            receiving.UpdatedBy = UserId;
                                            receiving.UpdatedDate = DateTime.Now;
                                            db.Entry(receiving).State = EntityState.Modified;

                                            await db.SaveChangesAsync();

                                            foreach (JsonDataClass.Pelvilix.DODNDetailFormat line in record.Details)
                                            {
                                                int line_no = 9999;
                                                bool res_lineNo = int.TryParse(line.LineNo, out line_no);

                                                a_item_master sku = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == line.ItemCode && s.a_item_uom.Any(u => u.CompanyId == CompanyId));
                                                // Existing lines are matched by receiving and line
                                                // number. A matched line is updated in place,
                                                // keeping its stored ItemUomId; an unmatched number
                                                // adds a new line. Stored lines whose numbers are
                                                // absent from the request are left unchanged.
                                                a_receiving_detail receiving_detail = await db.a_receiving_detail.FirstOrDefaultAsync(s => s.ReceivingId == receiving.ReceivingId && s.LineNo == line_no);
                                                if (receiving_detail == null)
                                                {
                                                    receiving_detail = new a_receiving_detail
                                                    {
                                                        ReceivingId = receiving.ReceivingId,
                                                        LineNo = line_no,
                                                        SupplierRefNo = line.SupplierRefNo,
                                                        ItemMasterId = sku.ItemMasterId,
                                                        ItemUomId = sku.a_item_uom.Any(s => s.IsActive) ? sku.a_item_uom.FirstOrDefault(s => s.IsActive).ItemUomId : null,
                                                        Qty = line.Qty,
                                                        CtnNumber = line.CtnNumber,
                                                        Remark = line.LineRemark,
                                                        IsActive = true,
                                                        CreatedBy = UserId,
                                                        CreatedDate = DateTime.Now

                                                    };
                                                    db.a_receiving_detail.Add(receiving_detail);
                                                }
                                                else
                                                {
                                                    receiving_detail.SupplierRefNo = line.SupplierRefNo;
                                                    receiving_detail.ItemMasterId = sku.ItemMasterId;
                                                    receiving_detail.Qty = line.Qty;
                                                    receiving_detail.CtnNumber = line.CtnNumber;
                                                    receiving_detail.Remark = line.LineRemark;
                                                    receiving_detail.UpdatedBy = UserId;
                                                    receiving_detail.UpdatedDate = DateTime.Now;
                                                    db.Entry(receiving_detail).State = EntityState.Modified;
                                                }
                                            }
                                            // The added and modified lines are saved together in
                                            // one call after the loop.
                                            await db.SaveChangesAsync();

                                            Logger.Log(_userService.GetUserCompanyId(), "Create", "Pelvilix Transfer Order(TXR) Updated Successfully [" + record.ReceivingRefNo + "]");

                                            new_response.Success = true;
                                            new_response.Message = "Transfer Order(TXR) {" + record.ReceivingRefNo + "} updated successfully!";
                                            resp.responseDetail.Add(new_response);

                                            // An update sends the same "Transfer In (New)"
                                            // receiving email as a new receiving.
                                            string type = "Transfer In (New)";
                                            var notification = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive);
                                            if (notification != null)
                                            {
                                                string lang = StandardHelper.GetSystemParameter<string>(CompanyId, SystemParameter.SystemLanguage);
                                                if (lang != null && !string.IsNullOrEmpty(lang))
                                                {
                                                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(lang);
                                                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
                                                }
                                                var result = EmailHelper.SendDODNReceivingEmail(CompanyId, receiving.ReceivingId, type);
                                            }
                                        }
                                    }
                                }
                                
                            }
                        }
                        // The final response is logged for every request that had a body, whether
                        // it failed validation, mapped or saved a receiving.
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Pelvilix Outgoing TransferOrder(TXR)" + JsonConvert.SerializeObject(resp));
                    }
                    else
                    {
                        // A body that binds to null gets a single "No data!" entry and skips all
                        // checks.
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
                // Any exception becomes one failure entry carrying the exception's message.
                // Entries added before the exception stay in the list, and saves already made stay
                // saved. For example, if an email helper throws after a successful save, the
                // response holds both the success entry and this error.
                new_response = new DetailedResponseFormat();
                new_response.Success = false;
                new_response.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(new_response);

                Logger.Log(_userService.GetUserCompanyId(), "Create", new_response.Message);
            }

            // The response is returned as JSON for every outcome. Callers must inspect each
            // entry's Success field to tell failure from success.
            return new JsonResult(resp);
        }
    }
}
