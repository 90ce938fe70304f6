/*
 * Handles receiving-side inventory moves and one discrepancy lookup, as three HTTP PUT actions on
 * the partial ReceivingController. Two actions do putaway: they move scanned serials into a target
 * bin inside one warehouse, rebalance the warehouse, zone and bin summaries through
 * InventoryHelper, record a transaction and mark the source lines put away. The first action works
 * from receiving serials and the second from transfer delivery orders. The third lists discrepancy
 * orders for a warehouse that are still open for receiving or putaway. Each action checks API
 * access first, opens its own CyrivelDataEntities context and answers with a JsonResult carrying
 * Success and Message.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Putaway for normally received serials: each serial in the request is moved to BinCode
        /// within Warehouse, its pending receiving serial is flagged as put away, and the receiving
        /// order is closed for putaway once no active detail has quantity left.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateSerialBin(JsonItemSerialList putawayList)
        {
            var resp = new JsonBatchResponse();
            // These context fields go out with every Logger.Log call in this action, so log
            // entries carry the caller's IP and username.
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSerialBin"
            };
            // Needs AppAccess on the Receiving controller for this user, company and client IP; on
            // refusal the database is never opened and the reply is "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.AppAccess.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = putawayList.ItemSerialList;
                    // Every item serial row is read into memory so the per-serial lookup below can
                    // use a multi-statement delegate instead of a translated query.
                    var serials = await db.a_item_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    // A missing warehouse ends the request at once and is not logged, unlike the
                    // missing-bin case below.
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // The bin is looked up only inside the resolved warehouse, so a bin code from
                    // another warehouse counts as not found.
                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";

                        // This failure is written to the log only when the user's company has
                        // EnableDebugMode on.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }

                    // The company id used for logging comes from the warehouse's entity group, not
                    // from the caller's company.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        // A 17-digit millisecond timestamp shared by every serial in this request,
                        // so all their bin transactions group under one id.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in serialList)
                        {
                            // Matches on serial number, or on encoded EPC when the request
                            // supplies one, and accepts only a received, active serial whose
                            // current bin lies in the target warehouse. A match in another
                            // warehouse returns false, so the search goes on, and the first
                            // qualifying serial wins.
                            var sn = serials.FirstOrDefault(x => { if (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) { if (x.IsReceived && x.IsActive) return x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId; } return false; });

                            if (sn != null)
                            {
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(compId, "Normal Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                }

                                // The source bin is kept before BinId is overwritten so the
                                // transaction record can show where the serial came from.
                                var originBin = sn.BinId;
                                var originZone = sn.a_bin.ZoneId;

                                // The quantity is taken off the old warehouse, bin and zone
                                // summaries before BinId changes, because these calls reach the
                                // old location through the serial's current bin.
                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                // The move is saved before the summaries are credited, so the
                                // following calls see the new BinId.
                                sn.BinId = bin.BinId;
                                db.Entry(sn).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // The same quantity is added back against the serial's new
                                // location; with the decrements above, the net effect moves Qty
                                // from the old location to the new one.
                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                // Pallet serials also move their contents through UpdatePalletBin
                                // to the same target bin.
                                if (sn.IsPallet)
                                {
                                    UpdatePalletBin(sn.ItemSerialId, bin.BinId);
                                }

                                // Takes the first receiving serial that is received, active and
                                // not yet put away; when none exists, the serial still moves but
                                // no receiving record changes.
                                var putawaySerial = sn.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                                if (putawaySerial != null)
                                {
                                    putawaySerial.IsPutaway = true;
                                    putawaySerial.PutawayBy = _userService.GetUserId();
                                    putawaySerial.PutawayDate = DateTime.Now;
                                    // The detail is re-read from the database before its
                                    // PutawayQty is incremented, so the addition starts from the
                                    // stored value rather than from one loaded earlier.
                                    await db.Entry(putawaySerial.a_receiving_detail).ReloadAsync();
                                    putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;
                                    db.Entry(putawaySerial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    var order = putawaySerial.a_receiving_detail.a_receiving;
                                    // The order is checked only while it is not yet put away and
                                    // already received or closed.
                                    if (!order.IsPutaway)
                                    {
                                        if (order.IsReceived || order.IsClosed)
                                        {
                                            // An active detail with ReceivedQty 10 and PutawayQty
                                            // 7 leaves 3 outstanding and keeps the order open;
                                            // once a serial of Qty 3 lifts PutawayQty to 10, no
                                            // remainder exists and the order is flagged.
                                            var isRemainingQty = order.a_receiving_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0 && x.IsActive);
                                            if (!isRemainingQty)
                                            {
                                                order.IsPutaway = true;
                                                order.PutawayBy = _userService.GetUserId();
                                                order.PutawayDate = DateTime.Now;
                                                order.UpdatedBy = _userService.GetUserId();
                                                order.UpdatedDate = DateTime.Now;
                                                db.Entry(order).State = EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                // Order completion is logged every time, whatever
                                                // the debug setting.
                                                Logger.Log(compId, "Normal Putaway", "Order Putaway [Order No: " + order.ReceivingRefNo + "]");
                                            }
                                        }
                                    }

                                    // When a receiving serial was updated, the transaction refers
                                    // to its ReceivingSerialId. Pallets pass their Packages count
                                    // and other serials pass 0.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId
                                        , _userService.GetUserId(), string.Empty, TransactionType.Putaway, putawaySerial.ReceivingSerialId);
                                }
                                else
                                {
                                    // Without a pending receiving serial, the item serial's own id
                                    // is used as the transaction reference.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId
                                        , _userService.GetUserId(), string.Empty, TransactionType.Putaway, sn.ItemSerialId);
                                }

                                Logger.Log(compId, "Normal Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Location: " + sn.a_bin.Code + "; Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                            }
                            else
                            {
                                // The first unmatched serial ends the request with failure; moves
                                // already saved for earlier serials in the list stay saved.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";

                                return new JsonResult(resp);
                            }
                        }

                        // Success is reported only after every serial in the list was processed.
                        resp.Success = true;
                        resp.Message = "Serials have done putaway";
                    }
                    else
                    {
                        // A null serial list is a failure, while an empty list skips the loop and
                        // reports success.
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

        /// <summary>
        /// Putaway for serials arriving on transfer delivery orders: each serial must belong to a
        /// named, active, uncancelled delivery order whose underlying order is a transfer. It is
        /// then matched to a picked or packed delivery order serial, moved to BinCode and counted
        /// against the delivery order detail.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderSerialBin(JsonItemSerialList putawayList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderSerialBin"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.AppAccess.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = putawayList.ItemSerialList;
                    var serials = await db.a_item_serial.ToListAsync();
                    // Delivery orders are loaded in full so each serial's OrderNo can be resolved
                    // in memory.
                    var deliveryOrders = await db.a_delivery_order.ToListAsync();
                    var packings = await db.a_packing.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }

                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in serialList)
                        {
                            // Each serial carries its own OrderNo, so one request may span several
                            // delivery orders; only transfer orders qualify.
                            var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);

                            if (deliveryOrder != null)
                            {
                                // Same serial match as in UpdateSerialBin: serial number or EPC,
                                // received, active and currently in the target warehouse.
                                var sn = serials.FirstOrDefault(x => { if (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) { if (x.IsReceived && x.IsActive) return x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId; } return false; });

                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Transfer Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }

                                    // Takes the first detail for the serial's item that still has
                                    // Qty above PutawayQty; a detail with Qty 5 and PutawayQty 5
                                    // is skipped.
                                    var deliveryOrderDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && (x.Qty - x.PutawayQty) > 0);

                                    if (deliveryOrderDetail != null)
                                    {
                                        // For loose serials the delivery order serial is traced
                                        // through its picking serial. When the request marks the
                                        // serial as a package, it is traced through the packing
                                        // serial to that packing's picking serial. In both cases
                                        // the serial must be received and not yet put away.
                                        var pickedSerial = deliveryOrderDetail.a_delivery_order_serial.FirstOrDefault(y => !serial.IsPackage ? y.IsReceived && !y.IsPutaway && y.a_picking_serial != null && y.a_picking_serial.ItemSerialId == sn.ItemSerialId : y.IsReceived && !y.IsPutaway && y.a_packing_serial != null && y.a_packing_serial.a_picking_serial.ItemSerialId == sn.ItemSerialId);

                                        if (pickedSerial != null)
                                        {
                                            // The detail's PutawayQty grows by the item serial's
                                            // Qty, and this is saved before the bin move.
                                            pickedSerial.a_delivery_order_detail.PutawayQty += sn.Qty;
                                            pickedSerial.IsPutaway = true;
                                            pickedSerial.PutawayDate = DateTime.Now;
                                            pickedSerial.PutawayBy = _userService.GetUserId();
                                            db.Entry(pickedSerial).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            // The source bin is captured before the move for the
                                            // transaction record.
                                            var originBin = sn.BinId;
                                            var originZone = sn.a_bin.ZoneId;

                                            // Summaries are debited at the old location, the move
                                            // is saved, then the new location is credited, in the
                                            // same order as in UpdateSerialBin and for the same
                                            // reason.
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                            sn.BinId = bin.BinId;
                                            db.Entry(sn).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                            // The transaction refers to the delivery order serial
                                            // that was put away.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId
                                                , _userService.GetUserId(), string.Empty, TransactionType.Putaway, pickedSerial.DeliveryOrderSerialId);

                                            Logger.Log(compId, "Transfer Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + "; Location: " + sn.a_bin.Code
                                                                                + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");

                                            // Unlike the receiving path, the pallet contents move
                                            // after the transaction and log entry, using the
                                            // serial's new BinId.
                                            if (sn.IsPallet)
                                            {
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }
                                        }
                                        else
                                        {
                                            // Three cases end with the same "not found" message:
                                            // no picked serial matches, no detail has open
                                            // quantity for the item, or no qualifying item serial
                                            // exists.
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found";

                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";

                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";

                                    return new JsonResult(resp);
                                }

                                // Completion is re-evaluated after each serial rather than once
                                // per order. A received or closed delivery order is flagged once
                                // no detail has ReceivedQty above PutawayQty; this check has no
                                // IsActive filter on details.
                                if (!deliveryOrder.IsPutaway)
                                {
                                    if (deliveryOrder.IsReceived || deliveryOrder.IsClosed)
                                    {
                                        var isRemainingQty = deliveryOrder.a_delivery_order_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0);
                                        if (!isRemainingQty)
                                        {
                                            deliveryOrder.IsPutaway = true;
                                            deliveryOrder.PutawayDate = DateTime.Now;
                                            db.Entry(deliveryOrder).State = EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // An unknown or non-transfer order number stops the whole request;
                                // earlier serials keep their saved changes.
                                resp.Success = false;
                                resp.Message = "Delivery Order: " + serial.OrderNo + " not found";

                                return new JsonResult(resp);
                            }
                        }

                        // Reached only when every serial resolved; a null list is reported as no
                        // items.
                        resp.Success = true;
                        resp.Message = "Serials have done putaway";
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

        /// <summary>
        /// Lists discrepancy orders in the requested warehouse, either those still waiting to be
        /// received or those with received serials still waiting for putaway, as order number,
        /// creation date and remark.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDiscrepancyOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDiscrepancyOrdersByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllDiscrepancyOrdersByLoc"
            };
            // Access here is checked as Retrieve on the Order controller, not as receiving access.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Retrieve.ToString(), ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    List<a_discrepancy> orders = null;
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // The receiving view takes active discrepancies that are not received, put
                    // away, closed or cancelled.
                    if (query.IsReceiving)
                    {
                        orders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    }
                    else
                    {
                        // The putaway view keeps received and closed orders, dropping only
                        // put-away and cancelled ones; the serial check below then narrows it
                        // further.
                        orders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                    }

                    if (orders != null)
                    {
                        var jOrders = new List<JsonItemOrder>();

                        if (query.IsReceiving)
                        {
                            foreach (var order in orders)
                            {
                                var jOrder = new JsonItemOrder
                                {
                                    OrderNo = order.DiscrepancyRefNo,
                                    CreatedDate = order.CreatedDate,
                                    Remark = order.Remark
                                };
                                jOrders.Add(jOrder);
                            }
                        }
                        else
                        {
                            foreach (var order in orders)
                            {
                                var orderDetails = order.a_discrepancy_detail.ToList();
                                foreach (var orderDetail in orderDetails)
                                {
                                    // An order qualifies once any of its details has a serial that
                                    // is received but not put away.
                                    if (orderDetail.a_discrepancy_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                    {
                                        var jOrder = new JsonItemOrder
                                        {
                                            OrderNo = order.DiscrepancyRefNo,
                                            CreatedDate = order.CreatedDate,
                                            Remark = order.Remark
                                        };
                                        jOrders.Add(jOrder);
                                        // Stops at the first qualifying detail so each order
                                        // appears at most once.
                                        break;
                                    }
                                }
                            }
                        }

                        // A warehouse with no matching orders still returns success, with an empty
                        // Orders list.
                        resp.Orders = jOrders;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";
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
