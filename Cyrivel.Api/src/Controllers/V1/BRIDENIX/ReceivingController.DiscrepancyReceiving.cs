/*
 * Serves two PUT endpoints for discrepancy orders. The first lists the serials on a set of
 * discrepancy references that still need receiving or putaway. The second marks scanned serials as
 * received into the warehouse staging bin. Both first check API access for the calling user, then
 * load whole tables into memory and match rows with LINQ, following navigation properties from
 * discrepancy to detail to discrepancy serial to delivery-order serial, and on through its picking
 * or packing serial to the item serial. Receiving a serial updates its discrepancy row, the item
 * serial, inventory summaries and a bin transaction, and closes the order once no detail has
 * quantity left.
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
        /// Returns the outstanding serials for every reference in orderQuery.OrderList as one flat
        /// list. IsReceiving true selects serials not yet received, and false selects received
        /// serials not yet put away. The first reference that is missing or already completed ends
        /// the whole request with a failure and no serials.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiDiscrepancyOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDiscrepancyOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiDiscrepancyOrderSerials"
            };

            // Access is checked as a Retrieve on OrderManagement for the user's company and client
            // IP. If it is refused, the response carries only the failure message.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Retrieve.ToString(), ControllerType.OrderManagement.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The full discrepancy table is read once so that each reference is matched in
                    // memory. The navigation collections read below come through this same
                    // context, so all the work stays inside the using block.
                    List<a_discrepancy> queriedOrder = await db.a_discrepancy.ToListAsync();
                    List<JsonItemSerial> serials = new List<JsonItemSerial>();

                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        a_discrepancy discrepancyOrder = queriedOrder.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsCancelled);
                        if (orderQuery.IsReceiving)
                        {
                            // Receiving mode also excludes closed orders. With several rows
                            // sharing a reference, the first one that passes the filter is used.
                            discrepancyOrder = queriedOrder.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsClosed && !x.IsCancelled);
                        }
                        else
                        {
                            // Putaway mode still accepts closed orders, but not ones already put
                            // away.
                            discrepancyOrder = queriedOrder.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
                        }

                        // A reference with no usable row aborts the request, even when earlier
                        // references matched, so a partial list is never returned.
                        if (discrepancyOrder != null)
                        {
                            // An order flagged as received at order level cannot be received
                            // again, and in putaway mode an order flagged as put away is rejected
                            // the same way.
                            if (orderQuery.IsReceiving)
                            {
                                if (discrepancyOrder.IsReceived)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed receiving";
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                if (discrepancyOrder.IsPutaway)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed putaway";
                                    return new JsonResult(resp);
                                }
                            }

                            List<a_discrepancy_detail> queryDetails = null;
                            if (orderQuery.IsReceiving)
                            {
                                // A detail is kept only while it has quantity left to receive. For
                                // example, DiscrepancyQty 5 and ReceivedQty 3 leave 2 and the
                                // detail is kept; 5 and 5 leave 0 and it is skipped.
                                queryDetails = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive && x.DiscrepancyQty - x.ReceivedQty > 0).ToList();
                            }
                            else
                            {
                                // For putaway, the remaining quantity is ReceivedQty minus
                                // PutawayQty. For example, 3 received and 1 put away leaves 2, so
                                // the detail is kept.
                                queryDetails = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive && x.ReceivedQty - x.PutawayQty > 0).ToList();
                            }

                            if (queryDetails != null)
                            {
                                foreach (a_discrepancy_detail detail in queryDetails)
                                {
                                    List<a_discrepancy_serial> serialList = null;

                                    if (orderQuery.IsReceiving)
                                    {
                                        // Receiving wants serials that are neither received nor
                                        // put away.
                                        serialList = detail.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && !x.IsReceived).ToList();
                                    }
                                    else
                                    {
                                        // Putaway wants serials that are received but not yet put
                                        // away.
                                        serialList = detail.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && x.IsReceived).ToList();
                                    }

                                    if (serialList != null)
                                    {
                                        foreach (a_discrepancy_serial serial in serialList)
                                        {
                                            // A delivery-order serial either holds a picking
                                            // serial directly (PickingSerialId set) or reaches one
                                            // through a packing serial, and every item field is
                                            // read from the item serial at the end of that chain.
                                            // For example, with PickingSerialId null and
                                            // PackingSerialId set, Serial, EPC, Qty, item code and
                                            // UOM come via the packing serial's picking serial,
                                            // IsPackage is true, and PackageSerial comes from the
                                            // packing.
                                            JsonItemSerial serialObj = new JsonItemSerial
                                            {
                                                OrderNo = discrepancyOrder.DiscrepancyRefNo,
                                                SerialNo = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                EpcNo = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                Qty = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.Qty : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                ItemMasterCode = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Code : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                Description = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Description : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_uom.Code : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                IsPackage = serial.a_delivery_order_serial.PackingSerialId != null,
                                                PackageSerial = serial.a_delivery_order_serial.PackingSerialId != null ? serial.a_delivery_order_serial.a_packing_serial.a_packing.PackingSerial : null,
                                            };

                                            serials.Add(serialObj);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            var company = this._userService.GetUserCompany();

                            return new JsonResult(resp);
                        }
                    }

                    // Success is true even when the list is empty, for example when the matched
                    // orders have no outstanding detail or serial.
                    resp.SerialNos = serials;
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                var company = this._userService.GetUserCompany();
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Receives each serial in receivingList into the staging bin of the requested warehouse,
        /// one at a time and in list order. Each serial is saved before the next is handled, so
        /// when a later serial fails, the serials before it stay received while the response
        /// reports only the failure.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDiscrepancyOrderReceiving"
            };

            // The same Retrieve-level access check as the listing endpoint guards this update.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Retrieve.ToString(), ControllerType.OrderManagement.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = receivingList.ItemSerialList;
                    // Item serials and discrepancy orders are loaded in full so that the
                    // per-serial lookups inside the loop run in memory against this context's
                    // tracked entities.
                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                    List<a_discrepancy> discrepancyOrders = await db.a_discrepancy.ToListAsync();
                    List<a_packing> packings = await db.a_packing.ToListAsync();
                    List<a_picking_serial> pickingSerials = await db.a_picking_serial.ToListAsync();
                    // The target warehouse comes from the request. If it is not found, the request
                    // fails with a message naming the requested code.
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                        var company = this._userService.GetUserCompany();

                        return new JsonResult(resp);
                    }
                    // The company id, reached through the warehouse's entity and entity group,
                    // tags every log entry written by this request.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // A null list fails with "No items found". An empty list skips the loop and
                    // still reports success.
                    if (serialList != null)
                    {
                        // A timestamp down to the millisecond (17 digits) serves as one
                        // transaction id shared by every bin transaction written in this request.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        foreach (JsonItemSerial serial in serialList)
                        {
                            var company = this._userService.GetUserCompany();
                            // The company is re-read for each serial, and a per-serial trace is
                            // logged only while its debug mode is on.
                            if (company.EnableDebugMode)
                            {
                                Logger.Log(compId, "Discrepancy Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]", null);
                            }

                            // The order is matched by reference among active, uncancelled orders.
                            // Its received flag is not tested here, so a detail with remaining
                            // quantity is what lets a serial in.
                            a_discrepancy discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            if (discrepancyOrder != null)
                            {
                                // Each serial needs a staging bin in the request's warehouse;
                                // without one, the request stops with "Receiving bin not found".
                                int? stagingBinLocation = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true);
                                if (stagingBinLocation != null)
                                {
                                    // The item serial matches on its serial text or, when an EPC
                                    // is sent, on its encoded EPC. It must be active and not yet
                                    // received, and must sit in a bin whose zone belongs to the
                                    // warehouse of the order behind the discrepancy's delivery
                                    // order.
                                    a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == discrepancyOrder.a_delivery_order.a_order.WarehouseId);
                                    if (sn != null)
                                    {
                                        // The first active detail for the same item master that
                                        // still has quantity left is used. Once every such detail
                                        // is full, the serial fails as not found in the order.
                                        a_discrepancy_detail detail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive && x.DiscrepancyQty - x.ReceivedQty > 0);
                                        if (detail != null)
                                        {
                                            a_discrepancy_serial discrepancySerial;
                                            // The package flag from the client chooses whether the
                                            // item serial is matched through a direct picking
                                            // serial or through a packing serial's picking serial.
                                            if (!serial.IsPackage)
                                            {
                                                discrepancySerial = detail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial != null && x.a_delivery_order_serial.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                discrepancySerial = detail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial != null && x.a_delivery_order_serial.a_packing_serial.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }
                                            
                                            if (discrepancySerial != null)
                                            {
                                                // The detail's ReceivedQty grows by the item
                                                // serial's Qty. For example, a detail with 5
                                                // expected and 3 received takes a serial of Qty 2,
                                                // reaches 5, and is no longer outstanding.
                                                discrepancySerial.IsReceived = true;
                                                discrepancySerial.ReceivedDate = DateTime.Now;
                                                discrepancySerial.ReceivedBy = _userService.GetUserId();
                                                discrepancySerial.a_discrepancy_detail.ReceivedQty += sn.Qty;
                                                db.Entry(discrepancySerial).State = EntityState.Modified;

                                                // The item serial returns to stock: it is flagged
                                                // received and its picked, issued and in-transit
                                                // flags are cleared.
                                                sn.IsReceived = true;
                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;
                                                // The current bin is captured before BinId is
                                                // overwritten, because the bin transaction below
                                                // needs it as the origin.
                                                int originBin = sn.BinId;
                                                int zoneId = sn.a_bin.ZoneId;
                                                int warehouseId = sn.a_bin.a_zone.WarehouseId;
                                                // The staging bin is looked up again and cast to
                                                // int, which relies on the non-null check made for
                                                // this serial above.
                                                sn.BinId = (int)StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true);

                                                db.Entry(sn).State = EntityState.Modified;
                                                // Saving per serial commits this serial's changes
                                                // before the inventory helpers run and before any
                                                // later serial can fail.
                                                await db.SaveChangesAsync();

                                                // Warehouse, bin, zone and company item totals each
                                                // receive the serial's Qty for its item master and
                                                // UOM, using the bin the serial was just moved to.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                // The movement is logged from the original bin to
                                                // the staging bin, under the shared transaction id
                                                // and linked to the discrepancy serial. It records
                                                // the package count for pallets and 0 otherwise.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving",
                                                    sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0,
                                                    originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), "", TransactionType.Received, discrepancySerial.DiscrepancySerialId);
                                                Logger.Log(compId, "Discrepancy Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]", null);

                                                // Pallet serials are also passed to
                                                // UpdatePalletReceiving and then to UpdatePalletBin
                                                // with the staging bin id.
                                                if (sn.IsPallet)
                                                {
                                                    UpdatePalletReceiving(sn.ItemSerialId);
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                            else
                                            {
                                                // A serial with no discrepancy serial on the matched
                                                // detail ends the request here, after earlier
                                                // serials were already saved.
                                                resp.Success = false;
                                                resp.Message = "Serial: " + serial.SerialNo + " not found in order " + serial.OrderNo;
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            // This branch is reached when no detail for the item
                                            // has quantity left. It uses the same message as a
                                            // missing discrepancy serial, so callers cannot tell
                                            // the two cases apart.
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found in order " + serial.OrderNo;
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        // No active, unreceived item serial matched the serial or
                                        // EPC in the order's warehouse.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";

                                        company = this._userService.GetUserCompany();

                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving bin not found";

                                    company = this._userService.GetUserCompany();

                                    return new JsonResult(resp);
                                }

                                // The check runs after every serial and covers all details,
                                // including inactive ones. The order is closed only when none has
                                // DiscrepancyQty above ReceivedQty, and it is then saved at once.
                                bool anyNotCompletedDetail = discrepancyOrder.a_discrepancy_detail.Any(x => x.DiscrepancyQty - x.ReceivedQty > 0);
                                if (!anyNotCompletedDetail)
                                {
                                    discrepancyOrder.IsReceived = true;
                                    discrepancyOrder.ReceivedBy = _userService.GetUserId();
                                    discrepancyOrder.ReceivedDate = DateTime.Now;
                                    db.Entry(discrepancyOrder).State = EntityState.Modified;

                                    await db.SaveChangesAsync();
                                    Logger.Log(compId, "Discrepancy Receiving", "Discrepancy Order Received [Order No: " + discrepancyOrder.DiscrepancyRefNo + "]", null);
                                }
                            }
                            else
                            {
                                // The order reference did not match any active, uncancelled
                                // discrepancy, so processing stops at this serial.
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";

                                company = this._userService.GetUserCompany();

                                return new JsonResult(resp);
                            }
                        }

                        // Success is reported only when every serial in the list was received
                        // without an early return.
                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

                        var company = this._userService.GetUserCompany();
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                var company = this._userService.GetUserCompany();
            }

            return new JsonResult(resp);
        }
    }
}
