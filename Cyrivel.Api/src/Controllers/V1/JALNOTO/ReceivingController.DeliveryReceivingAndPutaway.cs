/*
 * Handles two warehouse HTTP endpoints: one receives serials arriving on transfer delivery orders,
 * and the other moves serials to a putaway bin. Receiving loads serials and delivery orders into
 * memory and processes the request's serials in order, stopping at the first one that cannot be
 * matched. Each matched serial marks its delivery-order serial received, adds to the line's
 * received quantity, moves the item serial into the warehouse's receiving staging bin and updates
 * the stock summaries. Putaway checks access and passes the whole list to a shared receiving logic
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Middleware;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Services;
using JsonDataClass;
using Cyrivel.Data.Model;
using System.Data.Entity;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Receives serials for transfer delivery orders into the target warehouse's receiving
        /// staging bin, returning a batch response that reports success or the first serial or
        /// order that failed.
        /// </summary>
        [Authorize]
        [SwaggerOperation(
            Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderReceiving_Old")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving([FromBody] JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateDeliveryOrderReceiving"
            };

            // The caller needs receiving access for their company and IP before any data is read.
            // Denied callers get the "Not authenticated!" response at the end.
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.RECEIVING_RCV.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // With automatic change detection off, edits to tracked entities are saved
                    // only after an explicit DetectChanges call or an explicit entity state
                    // change. This is why the method calls DetectChanges before each save.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    List<JsonItemSerial> serialList = receivingList.ItemSerialList;
                    // Serial and delivery-order lookups below run as in-memory LINQ over these
                    // lists rather than as database queries.
                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                    List<a_delivery_order> deliveryOrders = await db.a_delivery_order.ToListAsync();
                    List<a_packing> packings = await db.a_packing.ToListAsync();
                    List<a_picking_serial> pickingSerials = await db.a_picking_serial.ToListAsync();

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);

                    // A warehouse that exists but belongs to another company gets the same "not
                    // found" reply as a missing one.
                    if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != this._userService.GetUserCompanyId())
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                        if (this._userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (serialList != null)
                    {
                        // One millisecond timestamp, 17 digits long, is shared by every serial in
                        // this request, so all bin movements made by one call share a single
                        // transaction id.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (JsonItemSerial serial in serialList)
                        {
                            // Only an active, uncancelled delivery order on a transfer order with
                            // a matching reference number qualifies. The first such order wins.
                            a_delivery_order deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive == true && x.IsCancelled == false && x.a_order.IsTransfer == true);
                            if (deliveryOrder != null)
                            {
                                int? receivingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false);
                                if (receivingBinId.HasValue == true)
                                {
                                    // A serial matches on its serial number, or on its encoded EPC
                                    // when the request sends one. It must not be received yet,
                                    // must be active, and must sit in a bin in the order's
                                    // warehouse within the caller's company.
                                    a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (!string.IsNullOrEmpty(serial.EpcNo) && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == false && x.IsActive == true && x.a_bin.a_zone.WarehouseId == deliveryOrder.a_order.WarehouseId && x.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId == compId);
                                    if (sn != null)
                                    {
                                        if (this._userService.GetUserCompany().EnableDebugMode == true)
                                        {
                                            Logger.Log(compId, "Transfer Receiving", "Serial Processing [Serial: " + sn.Serial + "]");
                                        }

                                        // Picks the first line for the same item that still has
                                        // quantity outstanding. For example, a line with Qty 10
                                        // and ReceivedQty 10 is skipped, while one with Qty 10 and
                                        // ReceivedQty 4 is chosen.
                                        a_delivery_order_detail deliveryOrderDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && x.Qty - x.ReceivedQty > 0);
                                        if (deliveryOrderDetail != null)
                                        {
                                            a_delivery_order_serial pickedSerial;
                                            // Loose serials are matched through their picking
                                            // serial directly. Packaged serials are matched
                                            // through the packing serial's picking serial.
                                            // Delivery-order serials with no picking or packing
                                            // link fail to match in the matching branch.
                                            if (serial.IsPackage == false)
                                            {
                                                pickedSerial = deliveryOrderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived == false && y.IsPutaway == false && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                pickedSerial = deliveryOrderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived == false && y.IsPutaway == false && y.a_packing_serial != null && y.a_packing_serial.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }

                                            if (pickedSerial != null)
                                            {
                                                // Adds the serial's own quantity to the line. For
                                                // example, a line at ReceivedQty 4 of Qty 10
                                                // receiving a serial of Qty 6 reaches 10 and is no
                                                // longer outstanding.
                                                pickedSerial.a_delivery_order_detail.ReceivedQty += sn.Qty;
                                                pickedSerial.IsReceived = true;
                                                pickedSerial.ReceivedBy = this._userService.GetUserId();
                                                pickedSerial.ReceivedDate = DateTime.Now;
                                                // Marking the entry Modified is required because
                                                // auto-detection is off. This save also writes any
                                                // changes detected for earlier serials in the loop.
                                                db.Entry(pickedSerial).State = EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                // Clears the picked, issued and in-transit flags and
                                                // moves the serial to the staging bin. The previous
                                                // bin is kept so the movement record can show where
                                                // it came from.
                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;
                                                sn.IsReceived = true;
                                                int currentBinId = sn.BinId;
                                                sn.BinId = receivingBinId.Value;
                                                // Makes the change tracker see the serial and line
                                                // edits above. These are written by the next save,
                                                // in a later iteration or at the end.
                                                db.ChangeTracker.DetectChanges();

                                                // Stock summaries grow by the serial's quantity at
                                                // warehouse, bin, zone and company level. The Value
                                                // reads throw if the serial has no item master or
                                                // unit of measure.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                // Records the move from the old bin to the staging
                                                // bin under the shared transaction id. The package
                                                // count is sent only for pallets, and 0 otherwise.
                                                InventoryHelper.UpdateSerialBinTransaction(
                                                transactionId,
                                                "Receiving",
                                                sn.ItemSerialId,
                                                sn.IsPallet == true ? sn.Packages.Value : 0,
                                                currentBinId,
                                                sn.BinId,
                                                sn.Qty,
                                                sn.a_bin.a_zone.WarehouseId,
                                                this._userService.GetUserId(),
                                                string.Empty,
                                                TransactionType.Received, pickedSerial.DeliveryOrderSerialId);

                                                Logger.Log(compId, "Transfer Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");
                                                // For pallets, the pallet receiving and pallet bin
                                                // helpers run after the pallet serial itself is
                                                // moved, passing the new bin.
                                                if (sn.IsPallet == true)
                                                {
                                                    UpdatePalletReceiving(sn.ItemSerialId);
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                            else
                                            {
                                                // The failure paths here and below save changes
                                                // detected so far before returning. Serials
                                                // processed earlier in the same request therefore
                                                // stay received, and the remaining serials are not
                                                // processed.
                                                db.ChangeTracker.DetectChanges();
                                                await db.SaveChangesAsync();
                                                resp.Success = false;
                                                resp.Message = "Serial: " + serial.SerialNo + " not found in order " + deliveryOrder.DeliveryRefNo;
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            db.ChangeTracker.DetectChanges();
                                            await db.SaveChangesAsync();
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found in order " + deliveryOrder.DeliveryRefNo;
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        db.ChangeTracker.DetectChanges();
                                        await db.SaveChangesAsync();

                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (this._userService.GetUserCompany().EnableDebugMode == true)
                                        {

                                        }
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving bin not found";
                                    if (this._userService.GetUserCompany().EnableDebugMode == true)
                                    {

                                    }
                                    return new JsonResult(resp);
                                }

                                // Runs after each received serial. The order is marked received
                                // once every line has ReceivedQty equal to or above Qty. The
                                // header edit is saved by a later DetectChanges and save.
                                bool hasPendingQty = deliveryOrder.a_delivery_order_detail.Any(x => x.Qty - x.ReceivedQty > 0);
                                if (hasPendingQty == false)
                                {
                                    deliveryOrder.IsReceived = true;
                                    deliveryOrder.ReceivedBy = this._userService.GetUserId();
                                    deliveryOrder.ReceivedDate = DateTime.Now;
                                    Logger.Log(compId, "Transfer Receiving", "Delivery Order Received [Order No: " + deliveryOrder.DeliveryRefNo + "]");
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";
                                if (this._userService.GetUserCompany().EnableDebugMode == true)
                                {

                                }
                                return new JsonResult(resp);
                            }
                        }

                        // Writes the edits left from the last serial, along with any order header
                        // marked received.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (this._userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Puts a list of serials into a bin for the caller's company, after checking putaway
        /// access.
        /// </summary>
        [Authorize]
        [SwaggerOperation(
            Summary = "API to login and retrieve token")]
        [Route("UpdateSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateSerialBin([FromBody] JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateSerialBin"
            };

            // Access here is checked against the putaway action and controller, not the receiving
            // ones.
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.PUTAWAY_PTW.ToString(), ControllerType.PUTAWAY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                if (this._userService.GetUserCompany().EnableDebugMode == true)
                {

                }

                // BinCode must parse as an integer bin id. A non-numeric value makes Int32.Parse
                // throw a FormatException, and a null value throws an ArgumentNullException. The
                // response reports success whenever this call returns without throwing.
                Receiving.UpdateSerialBin(this._userService.GetUserCompanyId(), this._userService.GetUserId(), this._userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), Int32.Parse(putawayList.BinCode), putawayList);

                resp.Success = true;
                resp.Message = "Serials have done putaway";
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }
    }
}
