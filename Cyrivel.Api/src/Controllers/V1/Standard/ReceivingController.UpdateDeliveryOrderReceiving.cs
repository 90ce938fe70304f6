/*
 * Receives serials of transfer delivery orders into the staging bin of the requested warehouse.
 * After an access check, whole item serial, delivery order, packing and picking serial tables are
 * loaded into one context with automatic change detection turned off, and the delivery order lines
 * named by the request are saved as JSON. A first pass checks every entry and writes nothing. A
 * second pass marks the matching delivery order serial as received, adds its quantity to the order
 * line, clears the stock's transit flags, moves the stock to the staging bin, records a bin
 * transaction, and closes each delivery order once no line has quantity left. A background task
 * then records the after-images and updates summaries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using InventoryHelper = Cyrivel.Core.Helpers.InventoryHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Replies with Success false and a message at the first entry that fails a check; an
        /// access failure returns "Not authenticated!".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving([FromBody] JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = ControllerType.Receiving.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = ActionType.UpdateDeliveryOrderReceiving.ToString()

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.UpdateDeliveryOrderReceiving.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // With automatic detection off, property changes on loaded entities are
                    // written only after their State is set to Modified or DetectChanges is
                    // called. That is why those calls come before the saves below; without them
                    // the changes would be silently left out.
                    db.Configuration.AutoDetectChangesEnabled = false;


                    List<JsonItemSerial> serialList = receivingList.ItemSerialList;

                    // These tables are loaded in full once, and each entry is then matched in
                    // memory.
                    var serials = await db.a_item_serial.ToListAsync();

                    var deliveryOrders = await db.a_delivery_order.ToListAsync();

                    var packings = await db.a_packing.ToListAsync();

                    var pickingSerials = await db.a_picking_serial.ToListAsync();

                    var warehouse = Cyrivel.Core.Helpers.StandardHelper.GetWarehouse(receivingList.Warehouse);

                    var orderTran = new List<OrderTransactionModel>();

                    var userId = _userService.GetUserId();
                    var userName = _userService.GetUsername();
                    var compId = _userService.GetUserCompanyId();
                    var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

                    // In debug mode the whole incoming request is logged as JSON.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Incoming Receiving: " + JsonConvert.SerializeObject(receivingList), null);
                    }

                    // The warehouse is used only to find the staging bin; an unknown warehouse is
                    // refused before anything is read or written for the entries.
                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    if (serialList != null)
                    {
                        try
                        {
                            // The snapshot uses a separate connection through Dapper, so its rows
                            // are not tracked by db.
                            using (var conn = new CyrivelDataEntities().Database.Connection)
                            {
                                // Each entry's OrderId is used as a delivery order id. The columns
                                // from DeliveryOrderDetailId onward map to the line, and every row
                                // yields a new header object holding one line.
                                var dOrders = conn.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order>(@"select * from a_delivery_order a inner join a_delivery_order_detail b on a.deliveryorderid = b.deliveryorderid where a.deliveryorderid in @Orders",
                               (header, detail) =>
                               {
                                   header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                   header.a_delivery_order_detail.Add(detail);
                                   return header;
                               }, new { Orders = receivingList.ItemSerialList.Select(x => x.OrderId) }, splitOn: "DeliveryOrderDetailId").ToList();
                                if (dOrders != null)
                                {
                                    // Rows are grouped by delivery order. The first header keeps
                                    // all of its group's lines, with duplicates by
                                    // DeliveryOrderDetailId removed.
                                    var orderToTransact = dOrders.GroupBy(x => x.DeliveryOrderId).Select(g =>
                                    {
                                        var orders = g.First();
                                        orders.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList().GroupBy(a => a.DeliveryOrderDetailId)
                                           .Select(v => { return v.First(); }).ToList();
                                        return orders;
                                    }).ToList();

                                    if (orderToTransact.Count > 0)
                                    {
                                        // Each line of each delivery order is serialized as its
                                        // old value, for the history written after receiving.
                                        orderTran = orderToTransact.Select(x => new OrderTransactionModel()
                                        {
                                            TransactionId = x.DeliveryOrderId,
                                            OrderType = OrderType.DeliveryOrder,
                                            TransactionDetail = x.a_delivery_order_detail.Select(d => new OrderTransactionDetailModel()
                                            {
                                                DetailId = d.DeliveryOrderDetailId,
                                                JsonOldValue = JsonConvert.SerializeObject(d)
                                            }).ToList()
                                        }).ToList();
                                    }


                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            // A failed snapshot is only logged; receiving goes ahead with an empty
                            // orderTran.
                            Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(exp), null);
                        }

                        // Every received serial is moved into this staging bin. If none is found,
                        // the request is refused before either pass runs.
                        a_bin receivingBin = Cyrivel.Core.V2.Helpers.StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, true, false, false);

                        // All bin transactions of this request share one id, built from local time
                        // down to the millisecond.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        if (receivingBin != null)
                        {
                            // The validation pass writes nothing, so any entry that fails here
                            // stops the request with the database unchanged.
                            foreach (var serial in serialList)
                            {
                                // A delivery order is matched by DeliveryRefNo equal to the
                                // entry's OrderNo, and it must be active, not cancelled and tied
                                // to a transfer order.
                                var checkOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive == true && x.IsCancelled == false && x.a_order.IsTransfer == true);
                                if (checkOrder == null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Delivery order " + serial.OrderNo + " not found";
                                    return new JsonResult(resp);
                                }

                                // A serial listed twice is refused here: once its first pass has received it, its second pass would not find it.
                                if (serialList.Count(x => x.SerialNo == serial.SerialNo && x.EpcNo == serial.EpcNo) > 1 || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && (x.IsReceived == false && x.IsActive == true && x.a_bin.a_zone.WarehouseId == checkOrder.a_order.WarehouseId)))
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }

                            // The writing pass handles the entries in request order.
                            foreach (var serial in serialList)
                            {

                                var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive == true && x.IsCancelled == false && x.a_order.IsTransfer == true);
                                if (deliveryOrder != null)
                                {
                                    // The stock must not yet be received, must be active and must
                                    // sit in a bin of the warehouse on the delivery order's order.
                                    // A serial number or an EPC match is enough, and the first
                                    // match is used.
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && (x.IsReceived == false && x.IsActive == true && x.a_bin.a_zone.WarehouseId == deliveryOrder.a_order.WarehouseId));
                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Transfer Receiving", "Serial Processing [Serial: " + sn.Serial + "]", null);
                                        }

                                        // The first line for this item with quantity still open is
                                        // used. A line with Qty 5 and ReceivedQty 5 is skipped,
                                        // while one with Qty 5 and ReceivedQty 3 is chosen. If no
                                        // line is open, the entry is passed over with no error.
                                        var deliveryOrderDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && ((x.Qty - x.ReceivedQty) > 0));
                                        if (deliveryOrderDetail != null)
                                        {
                                            a_delivery_order_serial pickedSerial;
                                            // Package entries are matched through the packing
                                            // serial to its picking serial, and other entries
                                            // directly through the picking serial. The first
                                            // record not yet received or put away for this stock
                                            // is used.
                                            if (!serial.IsPackage)
                                            {
                                                pickedSerial = deliveryOrderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived == false && y.IsPutaway == false && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                pickedSerial = deliveryOrderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived == false && y.IsPutaway == false && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }

                                            // When no delivery order serial matches, the stock is
                                            // not moved and no error is returned.
                                            if (pickedSerial != null)
                                            {

                                                // The line grows by the serial's whole Qty; for
                                                // example, 3 received plus a serial of 2 gives 5,
                                                // which closes a line of Qty 5. Receipt times use
                                                // local server time.
                                                pickedSerial.a_delivery_order_detail.ReceivedQty += sn.Qty;
                                                pickedSerial.IsReceived = true;
                                                pickedSerial.ReceivedBy = _userService.GetUserId();
                                                pickedSerial.ReceivedDate = DateTime.Now;
                                                // Only the delivery order serial is marked modified,
                                                // so this save writes it. The line's new ReceivedQty
                                                // is found by the DetectChanges call further down
                                                // and written at a later save.
                                                db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;
                                                sn.IsReceived = true;

                                                // The previous bin is kept for the bin transaction;
                                                // the stock is then moved to staging.
                                                var prevBinId = sn.BinId;

                                                var prevZoneId = sn.a_bin.ZoneId;
                                                var prevWarehouseId = sn.a_bin.a_zone.WarehouseId;
                                                sn.BinId = receivingBin.BinId;
                                                // This picks up the flag, bin and ReceivedQty
                                                // changes, which are written by the next save in the
                                                // loop or by the final save.
                                                db.ChangeTracker.DetectChanges();
                                                // The bin reference is reloaded so that sn.a_bin is
                                                // the staging bin, and the transaction below records
                                                // the receiving warehouse.
                                                db.Entry(sn).Reference(x => x.a_bin).Load();
                                                // Pallet records report their package count and all
                                                // others pass 0. The delivery order serial id is
                                                // passed as the reference.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, prevBinId, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Receiving, pickedSerial.DeliveryOrderSerialId);

                                                Logger.Log(compId, "Transfer Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]", null);

                                                if (sn.IsPallet)
                                                {
                                                    // Pallet records also pass through the pallet
                                                    // receiving and pallet bin helpers with the staging
                                                    // bin.
                                                    UpdatePalletReceiving(sn.ItemSerialId);
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // Saves made for earlier entries stay in place when the
                                        // request stops here, because each SaveChangesAsync
                                        // commits on its own.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        return new JsonResult(resp);
                                    }

                                    // Checked after every entry. The order is closed once every
                                    // line has ReceivedQty at least Qty; for example, lines at 2
                                    // of 2 and 3 of 3.
                                    var deliveryOrderHasSerialLeft = deliveryOrder.a_delivery_order_detail.Any(x => (x.Qty - x.ReceivedQty) > 0);

                                    if (!deliveryOrderHasSerialLeft)
                                    {
                                        deliveryOrder.IsReceived = true;
                                        deliveryOrder.ReceivedBy = _userService.GetUserId();
                                        deliveryOrder.ReceivedDate = DateTime.Now;
                                        // The state must be set by hand here because automatic
                                        // change detection is off.
                                        db.Entry(deliveryOrder).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                        Logger.Log(compId, "Transfer Receiving", "Delivery Order Received [Order No: " + deliveryOrder.DeliveryRefNo + "]", null);
                                    }



                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Delivery order " + serial.OrderNo + " not found";
                                    return new JsonResult(resp);
                                }

                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Receiving bin not found";
                            return new JsonResult(resp);
                        }

                        // A final detect and save writes the changes left from the last entries,
                        // such as the stock flags and bin of the last serial.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        // The history and summary update runs in the background using values read
                        // earlier, and the response does not wait for it to finish.
                        _ = Task.Run(async () => await UpdateDeliveryTransactionAndSummaryAsync(receivingList, Logger, orderTran, userId, userName, ipAddress, compId, receivingBin));

                        resp.Success = true;
                        resp.Message = "Serials have done receiving";

                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                    }



                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

    }
}
