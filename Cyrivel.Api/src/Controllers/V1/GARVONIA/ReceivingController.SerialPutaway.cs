/*
 * Two PUT endpoints move scanned serials into one destination bin inside a single warehouse and
 * record the putaway against the document that brought the stock in. UpdateSerialBin ties each
 * serial to an open receiving serial, while UpdateDeliveryOrderSerialBin requires a transfer
 * delivery order and a matching picked serial on one of its lines. Both follow the same path:
 * access check, load whole tables into memory, resolve warehouse and bin, then for each serial
 * take its quantity off the old location's summaries, change BinId and save, add the quantity to
 * the new location's summaries, and write a serial bin transaction. All transactions in one
 * request share a single timestamp-based id. Saves happen step by step, so when a later serial
 * fails, the request reports failure but serials handled before it stay moved.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Normal putaway: each listed serial is moved to the requested bin and its first open
        /// receiving serial is marked as put away. Processing stops at the first serial that cannot
        /// be matched.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateSerialBin(JsonItemSerialList putawayList)
        {
            // The single response object filled in on every path and returned either early or at
            // the end.
            JsonBatchResponse resp = new JsonBatchResponse();
            // Logger carries controller, client IP and username into every log entry; some Log
            // calls below run only in debug mode, others on every successful move.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSerialBin"
            };
            try
            {
                // Permission is checked as an Update on the Putaway controller type; a denied
                // check skips all database work and returns the "Not authenticated!" response.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // A null list gives "No items found", but an empty list skips the loop and
                        // reports success with nothing moved.
                        List<JsonItemSerial> serialList = putawayList.ItemSerialList;

                        // Every item serial row is read once; matching below is done in memory
                        // against this list rather than by a database query per scan.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();

                        // In debug mode the whole incoming payload is logged as JSON before any
                        // validation.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Putaway", "Incoming Putaway: " + JsonConvert.SerializeObject(putawayList));
                        }

                        // The warehouse is resolved from the request's Warehouse object; when it
                        // is not found the request ends before any serial is touched.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        // The bin code is looked up only within the resolved warehouse, so a bin
                        // with the same code in another warehouse is not accepted.
                        a_bin bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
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

                        // compId comes from the warehouse's entity group and is used for the
                        // per-serial logs, whereas error logs use the current user's company id.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // A 17-digit local timestamp down to milliseconds, shared by every
                            // serial in this request so their bin transactions can be grouped.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            foreach (var serial in serialList)
                            {
                                // A serial matches by serial number, or by encoded EPC when the
                                // scan supplies one, and must be received, active and currently in
                                // a bin of the target warehouse; a serial sitting in another
                                // warehouse counts as not found, and the first match wins.
                                a_item_serial sn = serials.Where(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId).FirstOrDefault();
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Normal Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }

                                    // originBin is captured before BinId is overwritten so the
                                    // transaction can record the source bin.
                                    int originBin = sn.BinId, originZone = sn.a_bin.ZoneId;

                                    // The serial's full Qty is taken off the warehouse, bin and
                                    // zone summaries of its current location. For example, Qty 5
                                    // moving from bin A to bin B makes bin A −5 here and bin B +5
                                    // after the save, leaving the warehouse total unchanged.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -(sn.Qty));
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -(sn.Qty));
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -(sn.Qty));

                                    // The new BinId is saved between the subtract and add calls,
                                    // so the add calls below work with the destination bin.
                                    sn.BinId = bin.BinId;

                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    
                                    // For a pallet serial, UpdatePalletBin is also called with the
                                    // serial's id and the destination bin.
                                    if (sn.IsPallet)
                                    {
                                        UpdatePalletBin(sn.ItemSerialId, bin.BinId);
                                    }

                                    // The first received, not yet put away, active receiving
                                    // serial of this item serial is used. When none exists, the
                                    // serial is still moved, and the transaction falls back to the
                                    // serial's own id.
                                    a_receiving_serial putawaySerial = sn.a_receiving_serial.Where(x => x.IsReceived && !x.IsPutaway && x.IsActive).FirstOrDefault();
                                    if (putawaySerial != null)
                                    {
                                        putawaySerial.IsPutaway = true;
                                        putawaySerial.PutawayBy = _userService.GetUserId();
                                        putawaySerial.PutawayDate = DateTime.Now;
                                        // The receiving detail is reloaded from the database
                                        // before adding, so the new PutawayQty builds on the
                                        // stored value rather than on whatever the context cached;
                                        // for example stored 3 plus a receiving serial Qty of 2
                                        // becomes 5.
                                        await db.Entry(putawaySerial.a_receiving_detail).ReloadAsync();
                                        putawaySerial.a_receiving_detail.PutawayQty = putawaySerial.a_receiving_detail.PutawayQty + putawaySerial.Qty;
                                        db.Entry(putawaySerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        // Order completion is considered only for orders not yet
                                        // put away that are already received or closed.
                                        a_receiving order = putawaySerial.a_receiving_detail.a_receiving;
                                        if (!order.IsPutaway)
                                        {
                                            if (order.IsReceived || order.IsClosed)
                                            {
                                                // A line is still open when it is active and
                                                // ReceivedQty − PutawayQty > 0; received 10 with 8
                                                // put away keeps the order open, 10 with 10 does
                                                // not, and inactive lines are ignored.
                                                bool existOrderLineNotCompleted = order.a_receiving_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0 && x.IsActive);
                                                if (!existOrderLineNotCompleted)
                                                {
                                                    order.IsPutaway = true;
                                                    order.PutawayBy = _userService.GetUserId();
                                                    order.PutawayDate = DateTime.Now;
                                                    order.UpdatedBy = _userService.GetUserId();
                                                    order.UpdatedDate = DateTime.Now;
                                                    db.Entry(order).State = EntityState.Modified;
                                                    await db.SaveChangesAsync();
                                                    // This log entry is written whether or not debug
                                                    // mode is on.
                                                    Logger.Log(compId, "Normal Putaway", "Order Putaway [Order No: " + order.ReceivingRefNo + "]");
                                                }
                                            }
                                        }

                                        // The receiving serial id is passed as the reference id;
                                        // pallets pass their package count and other serials pass
                                        // 0.
                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Putaway, putawaySerial.ReceivingSerialId);
                                    }
                                    else
                                    {
                                        // With no open receiving serial, the item serial's own id
                                        // is passed as the reference id.
                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Putaway, sn.ItemSerialId);
                                    }
                                    
                                    // One log entry per moved serial, written in every mode,
                                    // showing the destination bin code.
                                    Logger.Log(compId, "Normal Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Location: " + sn.a_bin.Code + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                }
                                else
                                {
                                    // The first unmatched scan ends the request with failure;
                                    // serials earlier in the list have already been saved in their
                                    // new bins.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Normal Putaway", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            // Success is reported only after every entry in the list has been
                            // matched and moved.
                            resp.Success = true;
                            resp.Message = "Serials have done putaway";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Normal Putaway", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    // Reached when the access check fails; no data is read or changed.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Normal Putaway", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a generic message, with details logged only in debug mode;
                // changes saved before the exception are kept.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Putaway", "Error: [" + LogHelper.GetExceptionMessage(ex) + "]");
                }
            }
            // Shared exit for success, the null list, denied access and caught exceptions.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Transfer putaway: each entry names a delivery order by OrderNo, and the serial must
        /// match a received, not yet put away picked serial on an open line of that order before it
        /// is moved.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderSerialBin(JsonItemSerialList putawayList)
        {
            // Same response and logging setup as the normal putaway, with its own action name.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderSerialBin"
            };
            try
            {
                // Uses the same permission as the normal putaway: Update on the Putaway controller
                // type.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // As in the normal putaway, null gives "No items found" and an empty list
                        // reports success with nothing moved.
                        List<JsonItemSerial> serialList = putawayList.ItemSerialList;

                        // Item serials and delivery orders are read in full once so each scan is
                        // matched in memory.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        List<a_delivery_order> deliveryOrders = await db.a_delivery_order.ToListAsync();
                        List<a_packing> packings = await db.a_packing.ToListAsync();

                        // In debug mode the raw payload is logged under the transfer putaway
                        // category.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Transfer Putaway: " + JsonConvert.SerializeObject(putawayList));
                        }

                        // Warehouse and bin are resolved exactly as in the normal putaway, and
                        // each failure returns before any serial is touched.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        a_bin bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                        if (bin == null)
                        {
                            resp.Success = false;
                            resp.Message = "Bin: " + putawayList.BinCode + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        // Company id for the per-serial logs comes from the warehouse's entity
                        // group.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // One timestamp-based transaction id is shared by all serials in the
                            // request.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            foreach (var serial in serialList)
                            {
                                // Only active, uncancelled delivery orders belonging to a transfer
                                // order are accepted. A scanned entry whose order number matches
                                // none fails the request.
                                a_delivery_order deliveryOrder = deliveryOrders.Where(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer).FirstOrDefault();
                                if (deliveryOrder != null)
                                {
                                    // Same serial match rule as the normal putaway: serial number
                                    // or EPC, received, active and in the target warehouse.
                                    a_item_serial sn = serials.Where(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId).FirstOrDefault();
                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Transfer Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                        }

                                        // The first line for the serial's item that still has Qty
                                        // above PutawayQty is used. A serial whose item has no
                                        // open line fails the request.
                                        a_delivery_order_detail orderLine = deliveryOrder.a_delivery_order_detail.Where(x => x.ItemMasterId == sn.ItemMasterId && x.Qty - x.PutawayQty > 0).FirstOrDefault();
                                        if (orderLine != null)
                                        {

                                            a_delivery_order_serial pickedSerial;
                                            // IsPackage picks how a delivery order serial links
                                            // back to the item serial: directly through its
                                            // picking serial, or through its packing serial's
                                            // picking serial. The null-conditional operator makes
                                            // rows without that link fail the match.
                                            if (!serial.IsPackage)
                                            {
                                                pickedSerial = orderLine.a_delivery_order_serial.Where(y => y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId).FirstOrDefault();
                                            }
                                            else
                                            {
                                                pickedSerial = orderLine.a_delivery_order_serial.Where(y => y.IsReceived && !y.IsPutaway && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId).FirstOrDefault();
                                            }

                                            // If no received, not yet stored picked serial
                                            // matches, the serial stays in its current bin and the
                                            // request fails.
                                            if (pickedSerial != null)
                                            {
                                                // The line's PutawayQty grows by the item serial's
                                                // Qty, without a reload, before the bin move; for
                                                // example line Qty 10 with PutawayQty 4 and a serial
                                                // Qty of 3 becomes 7, so the line stays open.
                                                pickedSerial.a_delivery_order_detail.PutawayQty = pickedSerial.a_delivery_order_detail.PutawayQty + sn.Qty;
                                                pickedSerial.IsPutaway = true;
                                                pickedSerial.PutawayDate = DateTime.Now;
                                                pickedSerial.PutawayBy = _userService.GetUserId();
                                                db.Entry(pickedSerial).State = EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                // The source bin is captured before BinId changes,
                                                // for the transaction record.
                                                int originBin = sn.BinId, originZone = sn.a_bin.ZoneId;

                                                // Same subtract, save, add sequence on warehouse,
                                                // bin and zone summaries as the normal putaway.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -(sn.Qty));
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -(sn.Qty));
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -(sn.Qty));

                                                // The destination bin replaces the serial's bin and
                                                // is saved before the add calls below.
                                                sn.BinId = bin.BinId;

                                                db.Entry(sn).State = EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                                // The delivery order serial id is the reference id
                                                // for this transaction.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Putaway, pickedSerial.DeliveryOrderSerialId);
                                                Logger.Log(compId, "Transfer Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; Location: " + sn.a_bin.Code + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");

                                                // Here the pallet update runs after the transaction
                                                // is written, using the saved BinId.
                                                if (sn.IsPallet)
                                                {
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                            else
                                            {
                                                // Delivery order and open line found, but no picked
                                                // serial matches this item serial, so the request
                                                // fails.
                                                resp.Success = false;
                                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            // No line of this delivery order for the serial's item
                                            // has quantity left to put away.
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        // The scanned serial does not match a received, active
                                        // serial in the target warehouse.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        return new JsonResult(resp);
                                    }
                                    // The completion check runs after every scanned entry for the
                                    // order.
                                    if (!deliveryOrder.IsPutaway)
                                    {
                                        // The completion check runs with no IsActive filter on
                                        // lines: the order is marked put away when no line has
                                        // ReceivedQty − PutawayQty > 0, and only IsPutaway and
                                        // PutawayDate are set. Once set, later entries for the
                                        // same order skip this block.
                                        if (deliveryOrder.IsReceived || deliveryOrder.IsClosed)
                                        {
                                            bool existOrderLineNotCompleted = deliveryOrder.a_delivery_order_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0);
                                            if (!existOrderLineNotCompleted)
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
                                    // No active, uncancelled transfer delivery order has this
                                    // reference number.
                                    resp.Success = false;
                                    resp.Message = "Delivery Order: " + serial.OrderNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }
                            // Reached only when every entry matched its delivery order, line and
                            // picked serial.
                            resp.Success = true;
                            resp.Message = "Serials have done putaway";
                        }
                        else
                        {
                            // Returned when the request carries no serial list at all.
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    // Reached when the access check fails; nothing is read or changed.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions produce a generic message, and changes saved before them remain in
                // place.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + LogHelper.GetExceptionMessage(ex) + "]");
                }
            }
            // Shared exit for success, the null list, denied access and caught exceptions.
            return new JsonResult(resp);
        }
    }
}
