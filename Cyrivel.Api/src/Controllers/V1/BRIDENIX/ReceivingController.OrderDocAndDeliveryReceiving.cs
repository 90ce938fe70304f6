/*
 * Exposes two authorized receiving endpoints. One edits, closes or cancels an open ASN or
 * transfer-order receiving document; the other records arriving serials against transfer delivery
 * orders. Both build a LogHelper for the caller, check API access through AclHelper, resolve the
 * warehouse from the request with StandardHelper, and take the company id for logging from that
 * warehouse's entity group. Each request opens its own CyrivelDataEntities context, loads lookup
 * rows, changes tracked entities and saves through that context. Failure paths set Success to
 * false with a message in a JsonBatchResponse, so callers must read Success.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Applies an Edit, Close or Cancel update, chosen by order.UpdateType, to one receiving
        /// document matched by reference number, document type and warehouse. Access is checked
        /// with the Add action on the Receiving controller. Validation failures return early, and
        /// the reply carries Success true only after the chosen update has run SaveChangesAsync.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrderDoc(JsonIntegrationOrder order)
        {

            // resp starts with default values and is filled in on each path before it is returned.
            JsonBatchResponse resp = new JsonBatchResponse();

            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrderDoc"
            };

            // Access depends on user, company and client IP. When it is denied, no database
            // context is opened and the reply says "Not authenticated!".
            bool allowUpdate = AclHelper.hasApiAccess(_userService.GetUsername(),_userService.GetUserCompanyId(), nameof(ActionType.Add), nameof(ControllerType.Receiving), HttpContext.Connection.RemoteIpAddress.ToString());

            if (allowUpdate)
            {      
                // The context lives only for this request, so anything tracked but not saved
                // before an early return is dropped when it is disposed.
                using (var db = new CyrivelDataEntities())
                {
                    if (order != null)
                    {
                        // A null warehouse ends the request here, before compId is read through
                        // the warehouse's entity and entity group.
                        var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {order.Warehouse.Code} not found";
                            var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                            return new JsonResult(resp);
                        }

                        // Success logs are filed under the warehouse's company, while the debug
                        // not-found log below uses the caller's company id.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        // Only ASN and TransferOrder documents are handled here; any other DocType
                        // is rejected with its name in the message.
                        if (order.DocType != ReceivingDocType.ASN && order.DocType != ReceivingDocType.TransferOrder)
                        {
                            resp.Success = false;
                            resp.Message = $"Document type: {order.DocType} not found";
                            var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                            return new JsonResult(resp);
                        }

                        // DocType is compared as its enum name string. The document must be
                        // active, not cancelled, not closed, not yet generated and in the resolved
                        // warehouse, so a document closed or cancelled by an earlier call is
                        // reported as not found.
                        var receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.DocType == order.DocType.ToString() 
                                                    && x.IsCancelled == false && x.IsActive == true && x.IsGenerated == false && x.WarehouseId == wareHouse.WarehouseId && x.IsClosed == false);

                        if (receivingOrder == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Receiving order: {order.OrderNo} not found";

                            // The not-found case is logged only when the caller's company has
                            // debug mode on.
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), nameof(ControllerType.Receiving), "Error: [" + resp.Message + "]", null);
                            }

                            return new JsonResult(resp);
                        }

                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            // Edit overwrites the remark (a null Remark in the request clears it)
                            // and stamps the update user and time before any line work, so header
                            // and line changes go into the same save.
                            if (order.UpdateType == UpdateType.Edit)
                            {
                                receivingOrder.Remark = order.Remark;
                                receivingOrder.UpdatedDate = DateTime.Now;
                                receivingOrder.UpdatedBy = _userService.GetUserId();
                                db.Entry(receivingOrder).State = EntityState.Modified;

                                if (order.OrderDetails != null)
                                {
                                    // The item master and UOM tables are each read once into
                                    // memory, so every request line is matched with in-memory LINQ
                                    // instead of a query per line.
                                    var itemMasterList = await db.a_item_master.ToListAsync();
                                    var uomList = await db.a_item_uom.ToListAsync();

                                    foreach (JsonIntegationOrderDetails orderDetail in order.OrderDetails)
                                    {
                                        // Items match by code among active item masters only. The
                                        // first missing SKU returns before SaveChangesAsync, so
                                        // neither header nor line changes from this call are
                                        // stored.
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);

                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = $"SKU: {orderDetail.ItemMasterCode} not found";

                                            return new JsonResult(resp);
                                        }

                                        // A UOM must match the code and belong to the matched item
                                        // master, so the same UOM code on another item does not
                                        // count.
                                        var uomMaster = uomList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);

                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = $"UOM: {orderDetail.ItemUomCode} not found";

                                            return new JsonResult(resp);
                                        }

                                        // Existing lines are matched on the item and UOM pair
                                        // whether or not the line is still active.
                                        var receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                        if (receivingDetail == null)
                                        {
                                            // A new line's LineNo is the count of active lines
                                            // plus one. For example, three active lines give
                                            // LineNo 4; inactive lines are not counted.
                                            receivingDetail = new a_receiving_detail
                                            {
                                                ReceivingId = receivingOrder.ReceivingId,
                                                ItemMasterId = itemMaster.ItemMasterId,
                                                ItemUomId = uomMaster.ItemUomId,
                                                Qty = orderDetail.OrderQty,
                                                LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = _userService.GetUserId()
                                            };
                                            db.a_receiving_detail.Add(receivingDetail);
                                        }
                                        else
                                        {
                                            // Quantities accumulate rather than replace: an
                                            // existing Qty of 5 with an incoming OrderQty of 3
                                            // becomes 8. The quantity is added even when the
                                            // request flags the line cancelled, and the line is
                                            // then deactivated.
                                            receivingDetail.Qty += orderDetail.OrderQty;

                                            if (orderDetail.IsCancelled)
                                            {
                                                receivingDetail.IsActive = false;
                                                receivingDetail.DeactivatedBy = _userService.GetUserId();
                                                receivingDetail.DeactivatedDate = DateTime.Now;
                                            }
                                        }
                                    }
                                }

                                // One save commits the header and every line change from the loop
                                // together.
                                await db.SaveChangesAsync();

                                Logger.Log(compId, nameof(ControllerType.Receiving), 
                                    $"Order Updated [Order No: {receivingOrder.ReceivingRefNo}]",
                                    null);
                            }

                            else if(order.UpdateType == UpdateType.Close)
                            {
                                // Close marks the header closed, then walks each line to retire
                                // lines and serials that never arrived.
                                receivingOrder.IsClosed = true;
                                receivingOrder.ClosedBy = _userService.GetUserId();
                                receivingOrder.ClosedDate = DateTime.Now;
                                db.Entry(receivingOrder).State = EntityState.Modified;

                                foreach (var detail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    // This holds when ReceivedQty is zero. With GeneratedQty 10
                                    // and ReceivedQty 0, 10 - 0 == 10, so the line is deactivated;
                                    // with ReceivedQty 4 the left side is 6 and the line stays
                                    // active.
                                    if (detail.GeneratedQty - detail.ReceivedQty == detail.GeneratedQty)
                                    {
                                        detail.IsActive = false;
                                        detail.DeactivatedBy = _userService.GetUserId();
                                        detail.DeactivatedDate = DateTime.Now;
                                        db.Entry(detail).State = EntityState.Modified;
                                    }

                                    if (detail.a_receiving_serial != null)
                                    {
                                        // Only serials not yet received are deactivated, along
                                        // with their linked item serial, so received serials stay
                                        // active.
                                        foreach (var serial in detail.a_receiving_serial.Where(x => !x.IsReceived).ToList())
                                        {
                                            serial.IsActive = false;
                                            serial.DeactivatedBy = _userService.GetUserId();
                                            serial.DeactivatedDate = DateTime.Now;
                                            serial.a_item_serial.IsActive = false;
                                            db.Entry(serial).State = EntityState.Modified;
                                        }
                                    }

                                    // Saving and logging run inside the per-line loop, so an order
                                    // with three lines is saved three times and logs "Order
                                    // Closed" three times.
                                    await db.SaveChangesAsync();

                                    Logger.Log(compId, nameof(ControllerType.Receiving), $"Order Closed [Order No: {receivingOrder.ReceivingRefNo}]", null);
                                }
                            }

                            else if(order.UpdateType == UpdateType.Cancel)
                            {
                                // Cancel deactivates every line and every receiving serial,
                                // received or not, plus each linked item serial, then commits them
                                // in one save.
                                receivingOrder.IsCancelled = true;
                                receivingOrder.CancelledBy = _userService.GetUserId();
                                receivingOrder.CancelledDate = DateTime.Now;
                                db.Entry(receivingOrder).State = EntityState.Modified;

                                foreach (var detail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    detail.IsActive = false;
                                    detail.DeactivatedBy = _userService.GetUserId();
                                    detail.DeactivatedDate = DateTime.Now;
                                    db.Entry(detail).State = EntityState.Modified;

                                    if (detail.a_receiving_serial != null)
                                    {
                                        foreach (var serial in detail.a_receiving_serial.ToList())
                                        {
                                            serial.IsActive = false;
                                            serial.DeactivatedBy = _userService.GetUserId();
                                            serial.DeactivatedDate = DateTime.Now;
                                            serial.a_item_serial.IsActive = false;
                                            db.Entry(serial).State = EntityState.Modified;
                                        }
                                    }
                                }

                                await db.SaveChangesAsync();

                                Logger.Log(compId, nameof(ControllerType.Receiving), $"Order Cancelled [Order No: {receivingOrder.ReceivingRefNo}]", null);
                            }
                            else
                            {
                                // Any update type other than Edit, Close or Cancel returns here
                                // with nothing saved.
                                resp.Success = false;
                                resp.Message = $"Update type: {order.UpdateType} not found";
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            // An empty OrderNo ends the request here with nothing saved.
                            resp.Success = false;
                            resp.Message = $"Order number not found";

                            var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                            return new JsonResult(resp);
                        }

                        // All three update types share this success reply and its message text.
                        resp.Success = true;
                        resp.Message = $" Order created";

                        var enableDebug1 = _userService.GetUserCompany().EnableDebugMode;
                    }
                    else
                    {
                        // A null request body gets this reply without any query being run.
                        resp.Success = false;
                        resp.Message = "Order information not found";

                        var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                var enableDebug = _userService.GetUserCompany().EnableDebugMode;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Receives transfer-order serials at the destination warehouse. Each listed serial is
        /// matched to an active, uncancelled transfer delivery order and one of its outstanding
        /// lines, marked received, moved into the warehouse's staging bin and added to inventory
        /// summaries. Serials are processed one at a time with saves along the way, so a failing
        /// serial returns an error while every serial before it stays received.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving(JsonItemSerialList receivingList)
        {

            JsonBatchResponse resp = new JsonBatchResponse();

            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderReceiving"
            };

            // Access is checked against the TransferReceiving action and controller rather than
            // Receiving, so rights for the receiving-document endpoint do not cover this one.
            bool allowUpdate = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), nameof(ActionType.TransferReceiving), nameof(ControllerType.TransferReceiving), HttpContext.Connection.RemoteIpAddress.ToString());

            if (allowUpdate)
            {
                using (var db = new CyrivelDataEntities())
                {
                    // A null ItemSerialList leads to "No items found" once the warehouse check has
                    // passed.
                    var serialList = receivingList.ItemSerialList;

                    // Item serials and delivery orders are read in full and searched in memory for
                    // each incoming serial.
                    var serials = await db.a_item_serial.ToListAsync();
                    var deliveryOrders = await db.a_delivery_order.ToListAsync();
                    var packings = await db.a_packing.ToListAsync();
                    var pickedSerials = await db.a_picking_serial.ToListAsync();
                    // This is the receiving warehouse, and its staging bin is the destination. The
                    // serial lookup below uses the delivery order's own warehouse as the source.
                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {receivingList.Warehouse.Code} not found";
                        var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }

                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        // One id per request, formatted to the millisecond as 17 digits, is shared
                        // by every bin transaction written below, so the serials received together
                        // can be grouped.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        foreach (var serial in serialList)
                        {
                            // Only transfer orders qualify: the delivery order must be active and
                            // not cancelled, and its parent order must have IsTransfer set. The
                            // first match by reference number is used.
                            var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);

                            if (deliveryOrder != null)
                            {
                                // The receiving warehouse must have a staging bin; without one the
                                // request stops. The same lookup is repeated below to get the bin
                                // id.
                                if(StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false).HasValue)
                                {
                                    // A serial matches on its serial number, or on the encoded EPC
                                    // when the request supplies one. It must also be active, not
                                    // yet received, and in a bin of the delivery order's source
                                    // warehouse, so a serial already received earlier is not found
                                    // again.
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == deliveryOrder.a_order.WarehouseId);
                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Transfer Receiving", $"Serial Processing [Serial: { sn.Serial }]", null);
                                        }

                                        // The serial is charged to the first line for its item
                                        // that still has quantity outstanding. A line with Qty 10
                                        // and ReceivedQty 10 is skipped; one with Qty 10 and
                                        // ReceivedQty 6 is used.
                                        var orderDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && (x.Qty - x.ReceivedQty) > 0);

                                        if (orderDetail != null)
                                        {
                                            a_delivery_order_serial pickedSerial;

                                            // A loose serial is traced through its picking serial,
                                            // and a packaged one through its packing serial to
                                            // that packing's picking serial. In both cases the
                                            // delivery order serial must be neither received nor
                                            // put away.
                                            if (!serial.IsPackage)
                                            {
                                                pickedSerial = orderDetail.a_delivery_order_serial.FirstOrDefault(y => !y.IsReceived && !y.IsPutaway && y.a_picking_serial != null && y.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                pickedSerial = orderDetail.a_delivery_order_serial.FirstOrDefault(y => !y.IsReceived && !y.IsPutaway && y.a_packing_serial != null && y.a_packing_serial.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }

                                            if (pickedSerial != null)
                                            {
                                                // The line's ReceivedQty grows by the serial's
                                                // quantity. For example, 6 plus a serial of 4 gives
                                                // 10, which excludes the line from later matches in
                                                // this request.
                                                pickedSerial.a_delivery_order_detail.ReceivedQty += sn.Qty;
                                                pickedSerial.IsReceived = true;
                                                pickedSerial.ReceivedBy = _userService.GetUserId();
                                                pickedSerial.ReceivedDate = DateTime.Now;

                                                db.Entry(pickedSerial).State = EntityState.Modified;
                                                // The delivery order serial is committed before the
                                                // item serial is changed, so these are two separate
                                                // saves.
                                                await db.SaveChangesAsync();

                                                // Clearing the picked, issued and transit flags and
                                                // setting IsReceived returns the serial to stock;
                                                // IsReceived also stops it from matching again.
                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;
                                                sn.IsReceived = true;

                                                // The original bin is captured before BinId is
                                                // reassigned, because the bin transaction below
                                                // records it as the source location.
                                                var originBin = sn.BinId;
                                                var zoneId = sn.a_bin.ZoneId;
                                                var warehouseId = sn.a_bin.a_zone.WarehouseId;

                                                sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false).Value;

                                                db.Entry(sn).State = EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                // The serial's quantity is added for its item and
                                                // UOM at warehouse, bin, zone and company
                                                // item-master level, after the serial has been saved
                                                // into the staging bin.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                                                InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                                                // Pallet serials record their package count and
                                                // other serials record 0. The transaction uses the
                                                // shared transaction id and the transfer transit
                                                // putaway type, and links to the delivery order
                                                // serial.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, nameof(ControllerType.Receiving), sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.TransferTransitPutaway, pickedSerial.DeliveryOrderSerialId, null, null);

                                                Logger.Log(compId, "Transfer Receiving", $"Serial Received [Serial: { sn.Serial }; Qty: {sn.Qty}; SKU: {sn.a_item_master.Code}; UOM: { sn.a_item_uom.Code }; Delivery Order: {deliveryOrder.DeliveryRefNo}]", null);

                                                // For pallets, the pallet's receiving state and bin
                                                // are updated through the controller's helpers,
                                                // using the serial id and the new staging bin.
                                                if (sn.IsPallet)
                                                {
                                                    UpdatePalletReceiving(sn.ItemSerialId);
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                            else
                                            {
                                                // The same "not found" message is returned whether
                                                // the delivery order serial, the order line or the
                                                // item serial was missing.
                                                resp.Success = false;
                                                resp.Message = $"Serial: {serial.SerialNo} not found";
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = $"Serial: {serial.SerialNo} not found";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = $"Serial: {serial.SerialNo} not found";
                                        var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    // Serials processed earlier in the list keep their saved
                                    // changes when a later one stops here.
                                    resp.Success = false;
                                    resp.Message = $"Receiving bin not found";
                                    var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                                    return new JsonResult(resp);
                                }

                                // Once no line has quantity outstanding (every line has Qty equal
                                // to ReceivedQty), the delivery order is marked received and
                                // saved. Because this check runs after every serial, it can happen
                                // partway through the list.
                                var hasPendingOrder = deliveryOrder.a_delivery_order_detail.Any(x => (x.Qty - x.ReceivedQty) > 0);

                                if (!hasPendingOrder)
                                {
                                    deliveryOrder.IsReceived = true;
                                    deliveryOrder.ReceivedBy = _userService.GetUserId();
                                    deliveryOrder.ReceivedDate = DateTime.Now;
                                    db.Entry(deliveryOrder).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    Logger.Log(compId, "Transfer Receiving", $"Delivery Order Received [Order No: {deliveryOrder.DeliveryRefNo}]", null);
                                }
                            }
                            else
                            {
                                // A serial whose order number matches no qualifying transfer
                                // delivery order ends the request, and serials earlier in the list
                                // stay saved.
                                resp.Success = false;
                                resp.Message = $"Delivery order {serial.OrderNo} not found";
                                var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                                return new JsonResult(resp);
                            }
                        }

                        // Success is reported only after every listed serial was received; an
                        // empty list also reaches this point.
                        resp.Success = true;
                        resp.Message = $"Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

                        var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                // Denied access returns this reply without opening a context or reading the
                // request's serials.
                resp.Success = false;
                resp.Message = "Not authenticated!";

                var enableDebug = _userService.GetUserCompany().EnableDebugMode;
            }

            return new JsonResult(resp);
        }
    }
}
