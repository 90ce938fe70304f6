/*
 * Receives a transfer order (TXR) record, checks it, and then takes one of two routes. In the
 * first route, it maps the record onto an existing delivery order. In the second, it creates or
 * updates a receiving with its lines. Access is checked first through the ACL helper. Header
 * fields are checked next, and only the first missing one is reported. Line checks then add up,
 * while the same pass decides whether every line points at one delivery order whose details all
 * match. If no error entry was recorded, the mapping route renames the delivery order, its order
 * and pickings and marks them synced. Otherwise the receiving route upserts the vendor, the
 * receiving header and its lines by LineNo. Both routes then queue notification emails. Every
 * outcome, including caught exceptions, comes back as a list of entries in one JSON result.
 */
using System;
using System.Data.Entity;
using Cyrivel.Api.Services;
using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Api.Controllers.V1.Ocean.Inbound
{
    /// <summary>
    /// Served as POST api/v1/Ocean/Inbound/POSUpdate/TransferOrderTXR, because the [controller]
    /// token drops the Controller suffix. IgnoreApi keeps the endpoint out of the generated API
    /// description.
    /// </summary>
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/v1/Ocean/Inbound/[controller]")]
    public class POSUpdateController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's username, user id and company id. Every company filter, audit
        /// field and log call in the action reads from it.
        /// </summary>
        private readonly IUserService _userService;

        public POSUpdateController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Besides this attribute, the action runs its own ACL check before touching the payload.
        /// </summary>
        [Middleware.Authorize]
        [HttpPost, Route("TransferOrderTXR")]
        [SwaggerOperation(Summary = "DO or DN (TXR) Creation")]
        public async Task<JsonResult> TransferOrderTXR(PelvilixJsonDODN record)
        {
            // One context serves every lookup, change and save in the call. So the warehouse and
            // the delivery order with its details, loaded during checking, are the same tracked
            // instances that the write steps later change.
            CyrivelDataEntities db = new CyrivelDataEntities();
            // Collects every error or success entry. The action always returns this object and
            // never lets an exception reach the caller.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            // First entry instance. Each error replaces it with a fresh one, so when the write
            // branch runs it is still this object, and the success message is written into it.
            DetailedResponseFormat new_response = new DetailedResponseFormat();
            // These logger fields stay fixed for every Log call below; only the company id,
            // category and text vary per call.
            LogHelper Logger = new LogHelper
            {
                Controller = "VTransferOrderTXR API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };

            try
            {
                // With the company's debug mode on, the whole incoming payload is serialized into
                // the log before any check runs.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", "Pelvilix Incoming TransferOrder(TXR) " + JsonConvert.SerializeObject(record), null);
                }
                
                // The ACL check takes username, company, the Create action, the
                // V_Transfer_Order_TXR controller type and the client IP. A false result skips all
                // processing and returns only an unauthenticated entry.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(),
                ControllerType.V_Transfer_Order_TXR.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body gives a single "No data!" entry, and the outgoing payload log is
                    // skipped.
                    if (record != null)
                    {
                        CultureInfo provider = CultureInfo.InvariantCulture;
                        // Both dates start as today at midnight and are replaced only by a
                        // successful parse. A failed parse leaves today's date but records an
                        // error, which keeps the write branch from running.
                        DateTime doc_date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                        DateTime order_date = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);

                        // The header checks form one else-if chain, so only the first missing
                        // field is reported, in the order WarehouseId, DocType, ReceivingRefNo,
                        // DocDate, OrderDate, VendorId. None of the lookup or line checks run in
                        // that case.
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
                            // The warehouse is matched by code and by the caller's company through
                            // its entity group. The later write steps use warehouse.WarehouseId
                            // without a null check. They are reached only when no error entry
                            // exists, and this lookup adds one when it finds nothing.
                            int warehouseCompanyId = _userService.GetUserCompanyId();
                            var warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == record.WarehouseId && s.a_entity.a_entity_group.CompanyId == warehouseCompanyId);
                            if (warehouse == null)
                            {
                                new_response = new DetailedResponseFormat();
                                new_response.Success = false;
                                new_response.Message = "Error! Invalid WarehouseId!";
                                resp.responseDetail.Add(new_response);
                            }
                            try
                            {
                                // ParseExact with "yyyyMMdd" and the invariant culture needs
                                // exactly four year, two month and two day digits with no
                                // separators. Any other shape throws, and the throw is turned into
                                // an error entry.
                                doc_date = DateTime.ParseExact(record.DocDate, "yyyyMMdd", provider);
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
                                order_date = DateTime.ParseExact(record.OrderDate, "yyyyMMdd", provider);
                            }
                            catch (Exception)
                            {
                                new_response = new DetailedResponseFormat();
                                new_response.Success = false;
                                new_response.Message = "Error! Invalid OrderDate!";
                                resp.responseDetail.Add(new_response);
                            }

                            //Validate details, if pass then proceed with transaction processing
                            bool valid_transaction = true;
                            // valid_transaction, set just above, is a routing flag, not an error.
                            // It is true only while the TXR can still map onto one existing
                            // delivery order, and it never adds a response entry. do_header holds
                            // that order once found, and do_details collects its matched detail
                            // rows.
                            a_delivery_order do_header = null;
                            var do_details = new List<a_delivery_order_detail>();
                            int doCompanyId = _userService.GetUserCompanyId();

                            // Each line is checked on its own, and every failed rule adds its own
                            // entry tagged with that line's LineNo, so one line can yield several
                            // errors. The same pass also runs the mapping scan further down,
                            // whatever the errors.
                            foreach (DODNDetailFormat line in record.Details)
                            {
                                if (string.IsNullOrEmpty(line.SupplierRefNo))
                                {
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! SupplierRefNo cannot be empty!";
                                    resp.responseDetail.Add(new_response);
                                }
                                // An empty CtnNumber is an error. A CtnNumber other than "0" is
                                // flagged as duplicated if any active receiving line carries it,
                                // unless that line belongs to the active receiving of this company
                                // with the same ReceivingRefNo. So resending the same TXR does not
                                // trip the check, and "0" is never checked.
                                if (string.IsNullOrEmpty(line.CtnNumber))
                                {
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! CtnNumber cannot be empty!";
                                    resp.responseDetail.Add(new_response);
                                }
                                else if (line.CtnNumber != "0" && db.a_receiving_detail.Any(s => s.IsActive && s.CtnNumber == line.CtnNumber && !db.a_receiving.Any(r => r.ReceivingId == s.ReceivingId && r.ReceivingRefNo == record.ReceivingRefNo && r.CompanyId == doCompanyId && r.IsActive)))
                                {
                                    //If CtnNumber is provided and not '0' then need to check duplicated CtnNumber
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! Duplicated CtnNumber found in existing order!";
                                    resp.responseDetail.Add(new_response);
                                }
                                // An empty LineNo also fails the TryParse below, so that line gets
                                // both "LineNo cannot be empty" and "Invalid LineNo".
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

                                    // The item must exist and have at least one UOM row for the
                                    // caller's company. Both write loops repeat this query and
                                    // read SKU.ItemMasterId with no null check, relying on this
                                    // check having passed for every line.
                                    var SKU = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == line.ItemCode && s.a_item_uom.Any(u => u.CompanyId == doCompanyId));
                                    if (SKU == null)
                                    {
                                        new_response = new DetailedResponseFormat();
                                        new_response.Identifier = line.LineNo;
                                        new_response.Success = false;
                                        new_response.Message = "Error! Invalid ItemCode!";
                                        resp.responseDetail.Add(new_response);
                                    }
                                }
                                // Zero counts as invalid, as do negative quantities.
                                if (line.Qty <= 0)
                                {
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! Qty must be larger than 0!";
                                    resp.responseDetail.Add(new_response);
                                }
                                // TryParse always overwrites the 9999 start value, with 0 when
                                // parsing fails. For example, "abc" gives only "Invalid LineNo",
                                // while "0" or "-3" parse and give "LineNo must be larger than 0".
                                int lineNo = 9999;
                                bool isNumeric = int.TryParse(line.LineNo, out lineNo);

                                if (!isNumeric)
                                {
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! Invalid LineNo!";
                                    resp.responseDetail.Add(new_response);
                                }
                                else if (lineNo <= 0)
                                {
                                    new_response = new DetailedResponseFormat();
                                    new_response.Identifier = line.LineNo;
                                    new_response.Success = false;
                                    new_response.Message = "Error! LineNo must be larger than 0!";
                                    resp.responseDetail.Add(new_response);
                                }
                                // For the mapping route, every line must carry a LineRemark. A
                                // single line without one sets valid_transaction to false, and the
                                // record goes to the receiving route.
                                if (!string.IsNullOrEmpty(line.LineRemark))
                                {
                                    // The delivery order is looked up only once: by the first
                                    // line's LineRemark, taken as a DeliveryRefNo among the
                                    // company's orders, and only while the route is still open.
                                    // Once the flag is false, no more lookups happen.
                                    if (do_header == null && valid_transaction)
                                    {
                                        //If do_header is empty, find and load do_header based on LineRemark = DeliveryRefNo
                                        do_header = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == line.LineRemark && s.a_order.CompanyId == doCompanyId);
                                    }
                                    // Later lines must name the same DeliveryRefNo as the loaded
                                    // order. For example, remarks "DO1", "DO1", "DO2" turn the
                                    // flag off at the third line. An unknown first remark leaves
                                    // do_header null and turns it off at once.
                                    if (do_header != null && valid_transaction && line.LineRemark == do_header.DeliveryRefNo)
                                    {
                                        //If used the same do_header consecutively, then only to find detail to update
                                        a_delivery_order_detail detail = do_header.a_delivery_order_detail.FirstOrDefault(s => s.a_item_master.Code == line.ItemCode);
                                        // The line is matched to the first detail of the order
                                        // whose item code equals the line's ItemCode. The line's
                                        // SupplierRefNo is written into that detail's Remarks on
                                        // the tracked entity. If the item is not on the order, the
                                        // route switches to receiving.
                                        if (detail != null)
                                        {
                                            detail.Remarks = line.SupplierRefNo;
                                            do_details.Add(detail);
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
                            // After the scan, the number of matched entries must equal the order's
                            // detail count. For example, an order with 3 details and a TXR
                            // matching 2 of them gives 3 ≠ 2, so the receiving route runs. Two
                            // lines with the same item both add the same detail, and both count.
                            if (valid_transaction)
                            {
                                if (do_header != null && do_header.a_delivery_order_detail.Count() != do_details.Count())
                                {
                                    valid_transaction = false;
                                }
                            }

                            // Writes happen only when no entry of any kind was recorded. Otherwise
                            // the response holds just the error entries, and nothing is saved.
                            if (resp.responseDetail.Count() <= 0 && new_response.Message == null)
                            {
                                int CompanyId = _userService.GetUserCompanyId();
                                int UserId = _userService.GetUserId();

                                // True means every line named one delivery order and covered all
                                // its details. False covers all other cases, including missing
                                // remarks or an unknown order.
                                if (valid_transaction)
                                {
                                    //If transaction is valid then only proceed to update for this Transfer Order(TXR)
                                    //1.Update DO with new refNo, TXR refNo to container and mark as sync
                                    //2.Update Picking new refNo and mark as sync 
                                    string SupplierRefNo = record.Details.Count > 0 ? record.Details.FirstOrDefault().SupplierRefNo : string.Empty;
                                    // ContainerNo and PORefNo take the first line's SupplierRefNo,
                                    // falling back to ReceivingRefNo when that is empty.
                                    if (string.IsNullOrEmpty(SupplierRefNo)) SupplierRefNo = record.ReceivingRefNo;

                                    // The order of these steps matters: the old DeliveryRefNo is
                                    // kept in SealNo before being overwritten. For example, DO
                                    // "DO-1" with ReceivingRefNo "R-7" ends as SealNo "DO-1" and
                                    // DeliveryRefNo "R-7". The log and message below read these
                                    // fields back to show both numbers.
                                    do_header.SealNo = do_header.DeliveryRefNo;
                                    do_header.DeliveryRefNo = record.ReceivingRefNo;
                                    do_header.ContainerNo = SupplierRefNo;
                                    do_header.IsSynced = true;
                                    do_header.SyncedDate = DateTime.Now;
                                    // A null SyncCount stays null, and a set one grows by one, for
                                    // example 2 becomes 3.
                                    do_header.SyncCount = do_header.SyncCount == null ? null : do_header.SyncCount + 1;
                                    do_header.SyncedBy = UserId;

                                    // The order gets the same swap: Remark keeps its old RefNo
                                    // before RefNo takes the ReceivingRefNo.
                                    do_header.a_order.Remark = do_header.a_order.RefNo;
                                    do_header.a_order.RefNo = record.ReceivingRefNo;
                                    do_header.a_order.PORefNo = SupplierRefNo;
                                    do_header.a_order.IsSynced = true;
                                    do_header.a_order.SyncedDate = DateTime.Now;
                                    do_header.a_order.SyncCount = do_header.a_order.SyncCount == null ? null : do_header.a_order.SyncCount + 1;
                                    do_header.a_order.SyncedBy = UserId;

                                    // Every picking of the order gets the same Remark/RefNo swap
                                    // and sync stamp. Its SyncCount is not touched here.
                                    foreach (a_picking picking in do_header.a_order.a_picking.ToList())
                                    {
                                        picking.Remark = picking.RefNo;
                                        picking.RefNo = record.ReceivingRefNo;
                                        picking.IsSynced = true;
                                        picking.SyncedDate = DateTime.Now;
                                        picking.SyncedBy = UserId;
                                    }
                                    // The header is marked modified explicitly, along with each
                                    // matched detail below.
                                    db.Entry(do_header).State = EntityState.Modified;
                                    // Only the details matched during the scan are stamped as
                                    // synced.
                                    foreach (a_delivery_order_detail o in do_details.ToList())
                                    {
                                        o.IsSynced = true;
                                        o.SyncedDate = DateTime.Now;
                                        o.SyncedBy = UserId;
                                        db.Entry(o).State = EntityState.Modified;
                                    }
                                    // One save writes the delivery order, its order, pickings and
                                    // details together.
                                    await db.SaveChangesAsync();
                                    Logger.Log(_userService.GetUserCompanyId(), "Create", "Pelvilix Transfer Order(TXR) Mapped Successfully [M3 Ref#: " + do_header.DeliveryRefNo + " M3 DN#: " + do_header.ContainerNo + " CYRIVEL DO#: " + do_header.SealNo + "]", null);
                                    // This is still the entry instance from the start of the
                                    // action, now set as a success.
                                    new_response.Success = true;
                                    new_response.Message = "Transfer Order(TXR) {M3 Ref#: " + do_header.DeliveryRefNo + " M3 DN#: " + do_header.ContainerNo + "} mapped to CYRIVEL DO# {" + do_header.SealNo + "} successfully!";
                                    resp.responseDetail.Add(new_response);

                                    // Each notification is sent only if an active notification
                                    // with exactly this name exists for the company. The mapping
                                    // route checks "Transfer Out" and then "Transfer In (New)",
                                    // passing true and false respectively.
                                    string type = "Transfer Out";
                                    //send notification email
                                    var noti_email = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive);
                                    if (noti_email != null)
                                    {
                                        // When the company's Language parameter is set, the
                                        // current thread's UI culture is switched to it before the
                                        // email call. When the parameter is null or empty, the
                                        // existing culture stays.
                                        string _language = StandardHelper.GetSystemParameter<string>(CompanyId, SystemParameter.Language);
                                        if (_language != null && !string.IsNullOrEmpty(_language))
                                        {
                                            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(_language);
                                            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(_language);
                                        }
                                        // The helper's return value is discarded, so the action
                                        // does not wait on it or see its outcome.
                                        _ = EmailHelper.SendDODNMappedEmail(CompanyId, do_header.DeliveryOrderId, true, type);
                                    }
                                    // The second notification reuses the type and noti_email
                                    // variables with the new name.
                                    type = "Transfer In (New)";
                                    noti_email = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive);
                                    if (noti_email != null)
                                    {
                                        string _language = StandardHelper.GetSystemParameter<string>(CompanyId, SystemParameter.Language);
                                        if (_language != null && !string.IsNullOrEmpty(_language))
                                        {
                                            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(_language);
                                            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(_language);
                                        }
                                        _ = EmailHelper.SendDODNMappedEmail(CompanyId, do_header.DeliveryOrderId, false, type);
                                    }
                                }
                                else //Invalid Transaction if do_headers is empty or mismatched LineRemark
                                {
                                    // The receiving route starts here. The vendor is matched by
                                    // code among the company's active vendors, or created with its
                                    // code as its description. It is saved at once so that its
                                    // VendorId key exists before the receiving references it.
                                    var vendor = await db.a_vendor.FirstOrDefaultAsync(s => s.Code == record.VendorId && s.CompanyId == CompanyId && s.IsActive);
                                    if (vendor == null)
                                    {
                                        vendor = new a_vendor()
                                        {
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

                                    // An active receiving with the same ReceivingRefNo in the
                                    // company decides between creating and updating.
                                    var receiving = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == record.ReceivingRefNo && s.CompanyId == CompanyId && s.IsActive);
                                    //If no existing receiving record, then perform data inserts
                                    if (receiving == null)
                                    {
                                        // The parsed OrderDate is stored in SyncedDate. warehouse
                                        // is non-null here because an invalid WarehouseId would
                                        // have recorded an error and blocked this branch.
                                        receiving = new a_receiving()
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
                                        // The header is saved before its lines so that ReceivingId
                                        // is assigned and can be put on each detail.
                                        await db.SaveChangesAsync();

                                        // Every line becomes a new receiving detail. LineNo
                                        // parsing succeeds here because the checks already
                                        // rejected non-numeric and non-positive values.
                                        foreach (DODNDetailFormat line in record.Details)
                                        {
                                            int lineNo = 9999;
                                            int.TryParse(line.LineNo, out lineNo);

                                            var SKU = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == line.ItemCode && s.a_item_uom.Any(u => u.CompanyId == CompanyId));

                                            // ItemUomId is the item's first active UOM, or null
                                            // when it has none. This choice is made among all the
                                            // item's UOMs, not only those of the caller's company.
                                            var receiving_detail = new a_receiving_detail()
                                            {
                                                ReceivingId = receiving.ReceivingId,
                                                LineNo = lineNo,
                                                SupplierRefNo = line.SupplierRefNo,
                                                ItemMasterId = SKU.ItemMasterId,
                                                ItemUomId = !SKU.a_item_uom.Any(s => s.IsActive) ? null : SKU.a_item_uom.FirstOrDefault(s => s.IsActive).ItemUomId,
                                                Qty = line.Qty,
                                                CtnNumber = line.CtnNumber,
                                                Remark = line.LineRemark,
                                                IsActive = true,
                                                CreatedBy = UserId,
                                                CreatedDate = DateTime.Now
                                            };
                                            db.a_receiving_detail.Add(receiving_detail);
                                        }
                                        // One save writes all the new detail rows.
                                        await db.SaveChangesAsync();
                                        Logger.Log(_userService.GetUserCompanyId(), "Create", "Pelvilix Transfer Order(TXR) Created Successfully [" + record.ReceivingRefNo + "]", null);
                                        new_response.Success = true;
                                        new_response.Message = "Transfer Order(TXR) {" + record.ReceivingRefNo + "} created successfully!";
                                        resp.responseDetail.Add(new_response);

                                        // The create path sends only the "Transfer In (New)"
                                        // notification, through the receiving email helper with
                                        // the new ReceivingId.
                                        string type = "Transfer In (New)";
                                        //send notification email
                                        var noti_email = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive);
                                        if (noti_email != null)
                                        {
                                            string _language = StandardHelper.GetSystemParameter<string>(CompanyId, SystemParameter.Language);
                                            if (_language != null && !string.IsNullOrEmpty(_language))
                                            {
                                                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(_language);
                                                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(_language);
                                            }
                                            _ = EmailHelper.SendDODNReceivingEmail(CompanyId, receiving.ReceivingId, type);
                                        }
                                    }
                                    else
                                    {
                                        // A receiving already marked fully received is left
                                        // unchanged. A fresh failed entry is added, so the
                                        // starting instance is not used.
                                        if (receiving.IsReceived)
                                        {
                                            new_response = new DetailedResponseFormat();
                                            new_response.Success = false;
                                            new_response.Message = "Error! Transfer Order(TXR) {" + record.ReceivingRefNo + "} has been completely received!";
                                            resp.responseDetail.Add(new_response);
                                        }
                                        else
                                        {
                                            // Header fields are overwritten from the record.
                                            // ReceivingRefNo, CreatedBy and CreatedDate keep their
                                            // stored values.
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

                                            // Lines are upserted by the pair ReceivingId and
                                            // LineNo. Stored lines whose LineNo is absent from the
                                            // record are left as they are, and a matching LineNo
                                            // replaces that line's values.
                                            foreach (DODNDetailFormat line in record.Details)
                                            {
                                                int lineNo = 9999;
                                                int.TryParse(line.LineNo, out lineNo);

                                                var SKU = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == line.ItemCode && s.a_item_uom.Any(u => u.CompanyId == CompanyId));
                                                var receiving_line = await db.a_receiving_detail
                                                    .FirstOrDefaultAsync(s => s.ReceivingId == receiving.ReceivingId && s.LineNo == lineNo);
                                                //If no such line, means new line to append, and no need to check duplicated CtnNumber
                                                //As for TXR from Pelvilix, where they only have CtnNumber possibly containing empty string or '0' for every line
                                                if (receiving_line == null)
                                                {
                                                    var receiving_detail = new a_receiving_detail()
                                                    {
                                                        ReceivingId = receiving.ReceivingId,
                                                        LineNo = lineNo,
                                                        SupplierRefNo = line.SupplierRefNo,
                                                        ItemMasterId = SKU.ItemMasterId,
                                                        ItemUomId = !SKU.a_item_uom.Any(s => s.IsActive) ? null : SKU.a_item_uom.FirstOrDefault(s => s.IsActive).ItemUomId,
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
                                                    // An updated line keeps its ItemUomId and IsActive
                                                    // even when the ItemCode changes. Only the listed
                                                    // fields and the update stamp change.
                                                    receiving_line.SupplierRefNo = line.SupplierRefNo;
                                                    receiving_line.ItemMasterId = SKU.ItemMasterId;
                                                    receiving_line.Qty = line.Qty;
                                                    receiving_line.CtnNumber = line.CtnNumber;
                                                    receiving_line.Remark = line.LineRemark;
                                                    receiving_line.UpdatedBy =  UserId;
                                                    receiving_line.UpdatedDate = DateTime.Now;
                                                    db.Entry(receiving_line).State = EntityState.Modified;
                                                }
                                            }
                                            // One save writes all appended and updated lines after
                                            // the header save above.
                                            await db.SaveChangesAsync();
                                            Logger.Log(_userService.GetUserCompanyId(), "Create", "Pelvilix Transfer Order(TXR) Updated Successfully [" + record.ReceivingRefNo + "]", null);
                                            new_response.Success = true;
                                            new_response.Message = "Transfer Order(TXR) {" + record.ReceivingRefNo + "} updated successfully!";
                                            resp.responseDetail.Add(new_response);

                                            // The update path sends the same "Transfer In (New)"
                                            // receiving notification as the create path.
                                            string type = "Transfer In (New)";
                                            //send notification email
                                            var noti_email = db.a_notification.FirstOrDefault(s => s.Name == type && s.CompanyId == CompanyId && s.IsActive);
                                            if (noti_email != null)
                                            {
                                                string _language = StandardHelper.GetSystemParameter<string>(CompanyId, SystemParameter.Language);
                                                if (_language != null && !string.IsNullOrEmpty(_language))
                                                {
                                                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(_language);
                                                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(_language);
                                                }
                                                _ = EmailHelper.SendDODNReceivingEmail(CompanyId, receiving.ReceivingId, type);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The outgoing payload is logged for every non-null body, including
                        // responses that carry only validation errors. It is skipped when an
                        // exception jumps to the catch.
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Pelvilix Outgoing TransferOrder(TXR)" + JsonConvert.SerializeObject(resp), null);
                    }
                    else
                    {
                        new_response = new DetailedResponseFormat();
                        new_response.Success = false;
                        new_response.Message = "No data!";
                        resp.responseDetail.Add(new_response);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", new_response.Message, null);
                    }
                }
                else
                {
                    // A failed ACL check adds this entry and logs its message under the Create
                    // category.
                    new_response = new DetailedResponseFormat();
                    new_response.Success = false;
                    new_response.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(new_response);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", new_response.Message, null);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed save, becomes one failed entry built from the
                // exception message. Entries added earlier stay in the response, and rows already
                // saved by earlier calls stay saved.
                new_response = new DetailedResponseFormat();
                new_response.Success = false;
                new_response.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(new_response);
                Logger.Log(_userService.GetUserCompanyId(), "Create", new_response.Message, null);
            }
            // The result is always a JsonResult with the default status. Success or failure is
            // carried only by the Success flags of the entries.
            return new JsonResult(resp);
        }
    }
}
