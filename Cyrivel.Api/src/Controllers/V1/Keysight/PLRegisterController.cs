/*
 * Receives a packing-list payload and turns it into receiving records, item master data and
 * received serials in one request. The nested packing-slip and EPC entries are first flattened
 * into an in-memory list of integration orders, each with detail lines. Each order then goes
 * through the database in a fixed chain: warehouse, vendor, receiving header, item brand and
 * group, item master, unit of measure, receiving detail, item serial and receiving-serial link,
 * and finally the inventory summaries and serial transaction. One entity context field is shared
 * by all of these steps. It is saved many times along the way, so rows written before an early
 * return or an exception stay in the database. Fatal problems return at once; order-level problems
 * are collected and reported with a success flag.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;
using JsonDataClass.Keysight;

namespace Cyrivel.Api.Controllers.V1.Keysight
{
    /// <summary>
    /// Routed under api/v1/keysight/PLRegister. IgnoreApi keeps the endpoint out of the API
    /// explorer, so Swagger does not list it.
    /// </summary>
    [Route("api/v1/keysight/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class PLRegisterController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, user id, company id and company settings. The access
        /// check, the audit fields and the debug-mode switch for logging all read from it.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// The one context that every query and SaveChangesAsync call in the action goes through.
        /// It is created with the controller instance rather than injected, so it lasts as long as
        /// that instance does.
        /// </summary>
        CyrivelDataEntities db = new CyrivelDataEntities();
        /// <summary>
        /// Only the user service is injected; the data context and helpers are created directly or
        /// called statically.
        /// </summary>
        public PLRegisterController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Uses the project's own Authorize attribute from the Middleware namespace, not the
        /// ASP.NET Core one. The ACL check inside the action is a separate, second gate.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Create New Packing List")]
        [Route("CreateNewPL")]
        [HttpPost]
        public async Task<JsonResult> CreateNewPL(JsonJitterbitOrder data)
        {
            // One response object is filled in by every branch and returned either early or at the
            // end of the action.
            var response = new JsonBatchResponse();
            // These context fields are set once. Every later lh.Log call reuses them, and only the
            // company id, category and message change from call to call.
            var lh = new Cyrivel.Core.Helpers.LogHelper();
            lh.Controller = "Receiving";
            lh.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            lh.Username = _userService.GetUsername();
            lh.Action = "CreateNewPL";
            try
            {
                // Everything after this point runs only if the ACL helper grants Create on the
                // Receiving controller for this user, company and client IP. Otherwise the caller
                // gets "Not authenticated!".
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.Create.ToString(), JsonDataClass.ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body is reported as "Order information not found". A null DODetails
                    // or EPC_DETAILS list is not checked here: it throws inside the loops and
                    // comes back through the catch block's message.
                    if (data != null)
                    {
                        // Built entirely in memory from the payload. Nothing touches the database
                        // until the second loop.
                        var orders = new List<JsonIntegrationOrder>();

                        // Flattening pass: every EPC entry under every packing slip yields at most
                        // one detail line. It lands on an entry in the orders list whose OrderNo
                        // is taken from the trimmed PACKING_SLIP.
                        foreach (var order in data.DODetails)
                        {
                            foreach (var o in order.EPC_DETAILS)
                            {
                                //validation
                                var newOrder = orders.Where(x => x.OrderNo == o.PO_NUMBER).FirstOrDefault();

                                // When no entry matches, a new order is started as a Generate
                                // document for the "Keysight" warehouse, not cancelled and not
                                // posted. The trimmed PO number goes into Remark and the vendor
                                // name into Vendor.
                                if (newOrder == null)
                                {
                                    // add order
                                    newOrder = new JsonIntegrationOrder { OrderNo = order.PACKING_SLIP.Trim(), WarehouseCode = "Keysight", DocType = ReceivingDocType.Generate, Remark = o.PO_NUMBER.Trim(), Vendor = o.VENDOR_NAME, UpdateType = UpdateType.Create, IsPosted = false, Cancelled = false };
                                }
                                else
                                {
                                    // remove order
                                    if (orders.Contains(newOrder))
                                    {
                                        // A matched entry is taken out here and added back at the
                                        // end of this iteration. The list therefore holds each
                                        // entry once, and the most recently touched entry sits
                                        // last.
                                        orders.Remove(newOrder);
                                    }
                                }

                                // process unrequired EPC_DETAILS info
                                int po_line_number = 0;
                                // The line, release and ship numbers are optional. Any missing or
                                // unparsable value becomes 0.
                                int releaseNum = 0;
                                int shipNum = 0;
                                // TryParse returns false for null and leaves 0 in the out
                                // variable. For example, " 12 " parses to 12, while "A1" or a null
                                // field gives 0.
                                int.TryParse(o.PO_LINE_NUM?.Trim(), out po_line_number);
                                int.TryParse(o.RELEASE_NUM?.Trim(), out releaseNum);
                                int.TryParse(o.PO_SHIP_NUM?.Trim(), out shipNum);

                                // process item master
                                string item_master = string.IsNullOrEmpty(o.ITEM_NUMBER) || o.ITEM_NUMBER.ToLower() == "null" ? db.a_item_master.Any(x => x.IsActive && x.Code.ToLower().Contains("expand")) ? db.a_item_master.FirstOrDefault(x => x.IsActive && x.Code.ToLower().Contains("expand")).Code : "expand" : o.ITEM_NUMBER;

                                // update order 
                                var newOrderDetail = newOrder.OrderDetails.Where(x => x.EpcCode == o.EPC_CODE && x.ItemMasterCode == item_master && x.LineNo == po_line_number).FirstOrDefault();
                                // A detail line is keyed on EPC code, resolved item code and
                                // parsed line number. A repeat of the same triple in the payload
                                // is skipped, and its quantity is not added.
                                if (newOrderDetail == null)
                                {
                                    // add order detail
                                    newOrderDetail = new JsonIntegationOrderDetails { ItemMasterCode = item_master, LineNo = po_line_number, ItemUomCode = "PC", IsCancelled = false, OrderQty = o.QUANTITY, Remarks = $"{o.ITEM_NUMBER};{releaseNum};{shipNum}", EpcCode = o.EPC_CODE };
                                    // The remark packs the raw ITEM_NUMBER, release and ship
                                    // numbers separated by semicolons. For example, item "X1",
                                    // release 2 and ship 1 give "X1;2;1". An empty item number
                                    // gives ";2;1" even though the item code fell back to the
                                    // expand item.
                                    newOrder.OrderDetails.Add(newOrderDetail);
                                }

                                // Also re-adds an entry removed above, which keeps it in the list
                                // after the update.
                                orders.Add(newOrder);
                            }
                        }

                        // Problems that do not stop processing are collected here. Processing
                        // continues with the next order, and the response still reports success
                        // with this text attached.
                        var hasError = false;
                        var message = "";

                        // Database pass: orders are handled one at a time and in list order. Each
                        // one is saved before the next starts.
                        foreach (var order in orders)
                        {
                            // process only the required has Order Num
                            if (!string.IsNullOrEmpty(order.OrderNo))
                            {
                                // process Warehouse
                                var w = StandardHelper.GetWarehouse(order.WarehouseCode);
                                // An unknown warehouse ends the whole request. Orders already
                                // handled in earlier iterations remain saved.
                                if (w == null)
                                {
                                    response.Success = false;
                                    response.Message = $"Warehouse: {order.WarehouseCode} not found";
                                    var res = new JsonResult(response);
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        lh.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{response.Message}]", null);
                                    }
                                    return res;
                                }
                                // The company is taken from the warehouse's entity group, not from
                                // the caller. The vendor and the receiving header use this id,
                                // while brand, group and UOM records created below use the
                                // caller's company id.
                                var compId = w.a_entity.a_entity_group.CompanyId;

                                // process vendor
                                var vendor = db.a_vendor.FirstOrDefault(x => x.CompanyId == compId && x.IsActive && x.Code == order.Vendor);
                                // Vendors are matched on exact code within the warehouse's
                                // company. An unknown vendor name is created on the spot, with the
                                // name as both code and description.
                                if (vendor == null)
                                {
                                    // create new vendor
                                    vendor = new a_vendor();
                                    vendor.CompanyId = compId;
                                    vendor.Code = order.Vendor;
                                    vendor.Description = order.Vendor;
                                    vendor.IsActive = true;
                                    vendor.CreatedBy = _userService.GetUserId();
                                    vendor.CreatedDate = DateTime.Now;

                                    db.a_vendor.Add(vendor);
                                    // Saved right away so the generated VendorId can be used as
                                    // the receiving header's foreign key.
                                    await db.SaveChangesAsync();
                                    lh.Log(compId, "Receiving", $"Vendor Created [Order No: {order.OrderNo}; Vendor: {vendor.Code}]", null);
                                }

                                // document type
                                if ((order.DocType == ReceivingDocType.Generate || order.DocType == ReceivingDocType.Cross_Docking))
                                {
                                    // process details
                                    if (order.OrderDetails != null)
                                    {
                                        // Replaced by the database lookup a few lines down, before
                                        // it is used.
                                        var receivingOrder = new a_receiving();
                                        // All item masters and UOMs are loaded once per order and
                                        // searched in memory for each detail line. Records created
                                        // later in this loop are not added to these lists.
                                        var itemMasters = await db.a_item_master.ToListAsync();
                                        var uomMasters = await db.a_item_uom.ToListAsync();

                                        // process header
                                        receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.CompanyId == compId && x.IsActive);
                                        // A header is reused when an active receiving with this
                                        // reference number already exists for the company. For a
                                        // reused header only UpdatedDate changes; remark, vendor
                                        // and warehouse stay as stored.
                                        if (receivingOrder == null)
                                        {
                                            // add new record
                                            receivingOrder = new a_receiving
                                            {
                                                ReceivingRefNo = order.OrderNo,
                                                CompanyId = w.a_entity.a_entity_group.CompanyId,
                                                WarehouseId = w.WarehouseId,
                                                DocType = "Generate",
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = _userService.GetUserId(),
                                                Remark = order.Remark,
                                                IsAutoGenerated = true,
                                                IsSynced = true,
                                                SyncCount = 1,
                                                SyncedDate = DateTime.Now,
                                                SyncUpdatedDate = DateTime.Now,
                                                IsCancelled = order.Cancelled,
                                                VendorId = vendor.VendorId,
                                                UpdatedDate = DateTime.Now
                                            };

                                            // The cancel audit fields follow the IsCancelled flag
                                            // copied from the order, which the flattening pass
                                            // sets to false.
                                            if (receivingOrder.IsCancelled)
                                            {
                                                receivingOrder.CancelledBy = _userService.GetUserId();
                                                receivingOrder.CancelledDate = DateTime.Now;
                                            }
                                            else
                                            {
                                                receivingOrder.CancelledBy = null;
                                                receivingOrder.CancelledDate = null;
                                            }

                                            db.a_receiving.Add(receivingOrder);
                                            // Saved so the entity gets its generated ReceivingId,
                                            // which new receiving detail rows refer to.
                                            await db.SaveChangesAsync();
                                            lh.Log(compId, "Receiving", $"Order Header Created [Order No: {receivingOrder.ReceivingRefNo}]", null);
                                        }
                                        else
                                        {
                                            // An existing header is marked modified and saved only
                                            // to bump UpdatedDate.
                                            receivingOrder.UpdatedDate = DateTime.Now;
                                            db.Entry(receivingOrder).State = EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }

                                        // process each lines
                                        foreach (var orderDetail in order.OrderDetails)
                                        {
                                            // process master
                                            var itemMaster = itemMasters.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                            // Brand and group are matched on the code "keysight",
                                            // ignoring case and not filtered by company. They are
                                            // queried again for every detail line.
                                            var itemBrand = db.a_item_brand.FirstOrDefault(x => x.Code.ToLower() == "keysight" && x.IsActive);
                                            var itemGroup = db.a_item_group.FirstOrDefault(x => x.Code.ToLower() == "keysight" && x.IsActive);

                                            // A missing brand is created and saved at once, so its
                                            // ItemBrandId is available to a new item master.
                                            if (itemBrand == null)
                                            {
                                                itemBrand = new a_item_brand();
                                                itemBrand.CompanyId = _userService.GetUserCompanyId();
                                                itemBrand.Code = "keysight";
                                                itemBrand.Description = "keysight";
                                                itemBrand.IsActive = true;
                                                itemBrand.CreatedBy = _userService.GetUserId();
                                                itemBrand.CreatedDate = DateTime.Now;
                                                db.a_item_brand.Add(itemBrand);
                                                await db.SaveChangesAsync();   
                                            }

                                            // A missing group is created and saved at once for the
                                            // same reason, since a new item master needs
                                            // ItemGroupId.
                                            if (itemGroup == null)
                                            {
                                                itemGroup = new a_item_group();
                                                itemGroup.CompanyId = _userService.GetUserCompanyId();
                                                itemGroup.Code = "keysight";
                                                itemGroup.Description = "keysight";
                                                itemGroup.IsActive = true;
                                                itemGroup.CreatedBy = _userService.GetUserId();
                                                itemGroup.CreatedDate = DateTime.Now;
                                                db.a_item_group.Add(itemGroup);
                                                await db.SaveChangesAsync();
                                            }

                                            // A missing item code, including the "expand"
                                            // fallback, becomes a new active master. The code
                                            // doubles as its description, under the keysight brand
                                            // and group.
                                            if (itemMaster == null)
                                            {
                                                // create master
                                                itemMaster = new a_item_master
                                                {
                                                    Code = orderDetail.ItemMasterCode,
                                                    Description = orderDetail.ItemMasterCode,
                                                    ItemGroupId = itemGroup.ItemGroupId,
                                                    ItemBrandId = itemBrand.ItemBrandId,
                                                    IsActive = true,
                                                    CreatedDate = DateTime.Now,
                                                    CreatedBy = _userService.GetUserId()
                                                };
                                                db.a_item_master.Add(itemMaster);
                                                // This save gives the master its ItemMasterId, which
                                                // the UOM lookup and new UOM need.
                                                await db.SaveChangesAsync();
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    lh.Log(compId, "Receiving", $"Master Created [Order No: {receivingOrder.ReceivingRefNo}; Item Master: {itemMaster.Code}]", null);
                                                }
                                            }

                                            // process uom
                                            var uomMaster = uomMasters.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                            // When the master has no active UOM matching the
                                            // detail's code, a base "PC" unit with multiplier 1 is
                                            // created for it. The flattening pass always sets "PC"
                                            // as the detail's code.
                                            if (uomMaster == null)
                                            {
                                                // create uom
                                                uomMaster = new a_item_uom
                                                {
                                                    Code = "PC",
                                                    IsActive = true,
                                                    CompanyId = _userService.GetUserCompanyId(),
                                                    CreatedDate = DateTime.Now,
                                                    CreatedBy = _userService.GetUserId(),
                                                    Description = "PC",
                                                    IsBase = true,
                                                    ItemMasterId = itemMaster.ItemMasterId,
                                                    Multiplier = 1
                                                };
                                                db.a_item_uom.Add(uomMaster);
                                                // Saved now so ItemUomId is available for the detail
                                                // and the serial.
                                                await db.SaveChangesAsync();
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    lh.Log(compId, "Receiving", $"UOM Created [Order No: {receivingOrder.ReceivingRefNo}; Item UOM: {uomMaster.Code}]", null);
                                                }
                                            }

                                            // process detail
                                            var receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                            // A new receiving detail is added when the header has
                                            // none for this master and UOM. Its LineNo is the
                                            // count of active details plus one, so with three
                                            // active lines the new one gets 4.
                                            if (receivingDetail == null)
                                            {
                                                // add new detail
                                                receivingDetail = new a_receiving_detail
                                                {
                                                    ReceivingId = receivingOrder.ReceivingId,
                                                    ItemMasterId = itemMaster.ItemMasterId,
                                                    ItemUomId = uomMaster.ItemUomId,
                                                    Qty = orderDetail.OrderQty,
                                                    LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                                    IsActive = true,
                                                    CreatedDate = DateTime.Now,
                                                    CreatedBy = _userService.GetUserId(),
                                                    Remark = orderDetail.Remarks,
                                                    UpdatedDate = DateTime.Now
                                                };

                                                // It is added to the context here but only saved at
                                                // the shared SaveChangesAsync after this if-else.
                                                db.a_receiving_detail.Add(receivingDetail);
                                                
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    lh.Log(compId, "Receiving", $"Detail Created [Order No: {receivingOrder.ReceivingRefNo}; Item Master: {itemMaster.Code}]", null);
                                                }
                                            }
                                            else
                                            {
                                                // update qty
                                                var epc = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == orderDetail.EpcCode);
                                                // For an existing detail, the quantity grows only
                                                // when the EPC is not yet a known serial. An EPC
                                                // sent again leaves the quantity alone. For example,
                                                // a detail with 5 and a new EPC of 2 becomes 7, and
                                                // the remark becomes "old|new".
                                                if (epc == null)
                                                {
                                                    receivingDetail.Remark = $"{receivingDetail.Remark}|{orderDetail.Remarks}";
                                                    receivingDetail.Qty += orderDetail.OrderQty;
                                                    db.Entry(receivingDetail).State = EntityState.Modified;

                                                    if (_userService.GetUserCompany().EnableDebugMode)
                                                    {
                                                        lh.Log(compId, "Receiving", $"Detail Qty Added [Order No: {receivingOrder.ReceivingRefNo}; Qty: {orderDetail.OrderQty}]", null);
                                                    }
                                                }
                                            }
                                            // Persists the new or changed detail before pairing,
                                            // so ReceivingDetailId is set for the receiving-serial
                                            // rows below.
                                            await db.SaveChangesAsync();

                                            // process serial pairing
                                            var stagingBinId = StandardHelper.GetStagingBinLocationId(w.WarehouseId, true);
                                            // The warehouse's staging bin is where every paired
                                            // serial is placed. If it is missing, the request ends
                                            // with "Receiving bin not found", and lines and orders
                                            // already saved stay saved.
                                            if (stagingBinId != null)
                                            {
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    lh.Log(compId, "Pairing Receiving", $"Serial Processing [Serial: {orderDetail.EpcCode}]", null);
                                                }
                                                // A millisecond timestamp string (yyyyMMddHHmmssfff,
                                                // 17 digits) used as the pairing reference for the
                                                // serial transaction.
                                                var pairingId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                                // process serial
                                                var newSerial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == orderDetail.EpcCode);
                                                // An unknown EPC becomes a new serial that is
                                                // already received into the staging bin. The EPC is
                                                // stored as both Serial and EncodedEPC, and the
                                                // detail's quantity is used as Qty.
                                                if (newSerial == null)
                                                {
                                                    // create new serial
                                                    newSerial = new a_item_serial
                                                    {
                                                        Serial = orderDetail.EpcCode,
                                                        EncodedEPC = orderDetail.EpcCode,
                                                        Qty = orderDetail.OrderQty,
                                                        IsReceived = true,
                                                        ReceivedBy = _userService.GetUserId(),
                                                        ReceivedDate = DateTime.Now,
                                                        BinId = (int)StandardHelper.GetStagingBinLocationId(w.WarehouseId, true),
                                                        ItemMasterId = itemMaster.ItemMasterId,
                                                        ItemUomId = uomMaster.ItemUomId,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        PrintedCount = 0,
                                                        IsActive = true,
                                                        UpdatedDate = DateTime.Now
                                                    };

                                                    // The serial and its receiving link are added
                                                    // together and written by the single save that
                                                    // follows.
                                                    db.a_item_serial.Add(newSerial);

                                                    // process receiving 
                                                    var newReceivingSerial = new a_receiving_serial { ReceivingDetailId = receivingDetail.ReceivingDetailId, ItemSerialId = newSerial.ItemSerialId, Qty = newSerial.Qty, IsActive = true, IsPrinted = true, IsReceived = true, CreatedBy = _userService.GetUserId(), CreatedDate = DateTime.Now, ReceivedDate = newSerial.ReceivedDate, ReceivedBy = _userService.GetUserId(), Remarks = $"{orderDetail.Remarks};{orderDetail.LineNo}", PrintedDate = DateTime.Now };
                                                    db.a_receiving_serial.Add(newReceivingSerial);
                                                    await db.SaveChangesAsync();
                                                    if (_userService.GetUserCompany().EnableDebugMode)
                                                    {
                                                        lh.Log(compId, "Receiving", $"Serial Created [Order No: {receivingOrder.ReceivingRefNo}; EPC: {orderDetail.EpcCode}]", null);
                                                    }
                                                }
                                                else
                                                {
                                                    // update receiving
                                                    var receivingSerial = await db.a_receiving_serial.Where(x => x.ItemSerialId == newSerial.ItemSerialId && x.IsPutaway == false && x.a_receiving_detail.ReceivingId != receivingOrder.ReceivingId).ToListAsync();
                                                    // For an EPC already on file, its open (not put
                                                    // away) links on other receivings are closed. This
                                                    // makes the current receiving the only open one for
                                                    // the serial.
                                                    if (receivingSerial != null && receivingSerial.Count > 0)
                                                    {
                                                        foreach (var grp in receivingSerial)
                                                        {
                                                            // remove from other receiving
                                                            grp.IsPutaway = true;
                                                            // The closed links get putaway set with a date 100
                                                            // years in the past, plus the current user and a
                                                            // fresh PrintedDate.
                                                            grp.PutawayDate = DateTime.Now.AddYears(-100);
                                                            grp.PutawayBy = _userService.GetUserId();

                                                            grp.PrintedDate = DateTime.Now;
                                                            db.Entry(grp).State = EntityState.Modified;
                                                            // Each closed link is saved one at a time inside the
                                                            // loop.
                                                            await db.SaveChangesAsync();
                                                        }
                                                    }

                                                    // replace serial
                                                    newSerial.Qty = orderDetail.OrderQty;
                                                    // The existing serial is overwritten as if newly
                                                    // received: new quantity, staging bin, master and
                                                    // UOM. QC is cleared, the print count is reset, and
                                                    // the created-by and created-date fields are
                                                    // replaced.
                                                    newSerial.IsQC = false;
                                                    newSerial.IsReceived = true;
                                                    newSerial.ReceivedBy = _userService.GetUserId();
                                                    newSerial.ReceivedDate = DateTime.Now;
                                                    newSerial.BinId = (int)StandardHelper.GetStagingBinLocationId(w.WarehouseId, true);
                                                    newSerial.ItemMasterId = itemMaster.ItemMasterId;
                                                    newSerial.ItemUomId = uomMaster.ItemUomId;
                                                    newSerial.CreatedBy = _userService.GetUserId();
                                                    newSerial.CreatedDate = DateTime.Now;
                                                    newSerial.UpdatedDate = DateTime.Now;
                                                    newSerial.PrintedCount = 0;
                                                    newSerial.IsActive = true;
                                                    // Saved together with the link change by the
                                                    // SaveChangesAsync at the end of this branch.
                                                    db.Entry(newSerial).State = EntityState.Modified;
                                                    if (_userService.GetUserCompany().EnableDebugMode)
                                                    {
                                                        lh.Log(compId, "Receiving", $"Serial Replaced [Order No: {receivingOrder.ReceivingRefNo}; EPC: {orderDetail.EpcCode}]", null);
                                                    }

                                                    // Looks for an open link between this serial and the
                                                    // current receiving. If there is none, one is added
                                                    // against the current detail.
                                                    var newReceivingSerial = await db.a_receiving_serial.FirstOrDefaultAsync(x => x.ItemSerialId == newSerial.ItemSerialId && x.IsPutaway == false && x.a_receiving_detail.ReceivingId == receivingOrder.ReceivingId);
                                                    if (newReceivingSerial == null)
                                                    {
                                                        newReceivingSerial = new a_receiving_serial { ReceivingDetailId = receivingDetail.ReceivingDetailId, ItemSerialId = newSerial.ItemSerialId, Qty = newSerial.Qty, IsActive = true, IsPrinted = true, IsReceived = true, CreatedBy = _userService.GetUserId(), CreatedDate = DateTime.Now, ReceivedDate = newSerial.ReceivedDate, ReceivedBy = _userService.GetUserId(), Remarks = $"{orderDetail.Remarks};{orderDetail.LineNo}", PrintedDate = DateTime.Now };
                                                        db.a_receiving_serial.Add(newReceivingSerial);
                                                    }
                                                    else
                                                    {
                                                        // update serial
                                                        var remark = $"{orderDetail.Remarks};{orderDetail.LineNo}";
                                                        // A re-sent EPC that is already linked here keeps
                                                        // one link row and gets the new remark appended
                                                        // after a "|".
                                                        newReceivingSerial.Remarks = $"{newReceivingSerial.Remarks}|{remark}";
                                                        newReceivingSerial.PrintedDate = DateTime.Now;
                                                        db.Entry(newReceivingSerial).State = EntityState.Modified;
                                                    }
                                                    // Writes the serial replacement and the link change
                                                    // together.
                                                    await db.SaveChangesAsync();
                                                }

                                                // update inventory
                                                await db.SaveChangesAsync();
                                                // The serial's full quantity is handed to each
                                                // summary helper. The warehouse, zone and company
                                                // are each resolved from the serial's bin, so all
                                                // four summaries refer to the staging bin's
                                                // location.
                                                InventoryHelper.UpdateWarehouseSummary(StandardHelper.GetWarehouseIdByBin(newSerial.BinId), (int)newSerial.ItemMasterId, (int)newSerial.ItemUomId, newSerial.Qty);
                                                InventoryHelper.UpdateBinSummary(newSerial.BinId, (int)newSerial.ItemMasterId, (int)newSerial.ItemUomId, newSerial.Qty);
                                                InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(newSerial.BinId), (int)newSerial.ItemMasterId, (int)newSerial.ItemUomId, newSerial.Qty);
                                                InventoryHelper.UpdateItemMasterSummary(StandardHelper.GetCompanyIdByBin(newSerial.BinId), (int)newSerial.ItemMasterId, (int)newSerial.ItemUomId, newSerial.Qty);
                                                // track serial
                                                InventoryHelper.UpdateSerialTransaction(pairingId, $"Ad-Hoc Pairing", newSerial.ItemSerialId, newSerial.IsPallet ? (int)newSerial.Packages : 0, newSerial.Qty, w.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Receive, newSerial.ItemSerialId);

                                                // Debug-mode-only trace marking the end of pairing
                                                // for this EPC.
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    lh.Log(compId, "Receiving", $"Receiving Serial Created... [Order No: {receivingOrder.ReceivingRefNo}; EPC: {orderDetail.EpcCode}]", null);
                                                }
                                                newSerial = null;
                                                pairingId = null;
                                            }
                                            else
                                            {
                                                // Returns at once, skipping the remaining lines of
                                                // this order and every later order.
                                                response.Success = false;
                                                response.Message = "Receiving bin not found";
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    lh.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{response.Message}]", null);
                                                }
                                                return new JsonResult(response);
                                            }
                                            itemMaster = null;
                                            itemBrand = null;
                                            itemGroup = null;
                                            receivingDetail = null;
                                        }
                                        // Final save for the order after all of its lines,
                                        // followed by an "Order Created" log entry that is written
                                        // whether or not debug mode is on.
                                        await db.SaveChangesAsync();
                                        lh.Log(compId, "Receiving", $"Order Created [Order No: {receivingOrder.ReceivingRefNo}]", null);
                                        receivingOrder = null;
                                        itemMasters = null;
                                        uomMasters = null;
                                    }
                                    else
                                    {
                                        // An order without a detail collection does not stop the
                                        // request. It is recorded in the accumulated message, and
                                        // the loop moves on to the next order.
                                        hasError = true;
                                        message += "Order details not found\n ";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            // Logs response.Message, which this branch has not
                                            // set.
                                            lh.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{response.Message}]", null);
                                        }
                                    }
                                    w = null;
                                    vendor = null;
                                }
                                else
                                {
                                    // Any document type other than Generate or Cross_Docking ends
                                    // the request with an error naming the type.
                                    response.Success = false;
                                    response.Message = $"Document type: {order.DocType} not found";
                                    return new JsonResult(response);
                                }
                            }
                            else
                            {
                                // An order with an empty number is skipped and noted in the
                                // accumulated message. The Success and Message values set here are
                                // overwritten after the loop, so the caller only sees the
                                // accumulated text.
                                response.Success = false;
                                response.Message = "Order number not found";
                                hasError = true;
                                message += "Order number not found\n ";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    lh.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{response.Message}]", null);
                                }
                            }
                        }
                        // Success is reported whenever the loop finishes, even when some orders
                        // were skipped. The collected problems are then only visible in the
                        // message.
                        response.Success = true;
                        if (hasError)
                        {
                            // The message starts with a space and lists each collected problem
                            // followed by a newline.
                            response.Message = $" Order created with errors: {message}";
                        }
                        else
                        {
                            response.Message = " Order created";
                        }

                        // In debug mode the final outcome is logged, including a plain success,
                        // with an "Error:" prefix.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            lh.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{response.Message}]", null);
                        }
                        message = null;
                    }
                    else
                    {
                        // Reached only when the request body is null.
                        response.Success = false;
                        response.Message = "Order information not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            lh.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{response.Message}]", null);
                        }
                    }
                }
                else
                {
                    // Reached when the ACL helper refuses access for this user, company and IP.
                    response.Success = false;
                    response.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        lh.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{response.Message}]", null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown from a helper or a save, becomes a
                // Success=false response. Its message is joined to the inner exception's message,
                // when there is one, by a line break. Work saved before the failure is not undone.
                response.Success = false;
                response.Message = ex.Message;
                if (ex.InnerException != null)
                {
                    response.Message += $" \n {ex.InnerException.Message}";
                }
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    lh.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{response.Message}]", null);
                }
            }
            // Every path that does not return early ends here. The outcome is carried in the
            // Success flag and Message, since JsonResult's status code is left at its default of
            // 200.
            return new JsonResult(response);
        }
    }
}
