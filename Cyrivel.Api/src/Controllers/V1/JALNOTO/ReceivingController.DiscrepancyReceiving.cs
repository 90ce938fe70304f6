/*
 * Two PUT endpoints for discrepancy orders. The first lists the serials still open on discrepancy
 * orders: serials waiting to be received, or serials received but not yet put away, as chosen by
 * IsReceiving. The second takes scanned serials and matches each one to a discrepancy detail that
 * still has quantity outstanding. It marks that discrepancy serial received, moves the item serial
 * into the warehouse's receiving staging bin, and passes the quantity to the inventory summary and
 * bin transaction helpers. Both endpoints check API access through AclHelper first, then load
 * whole tables into memory and filter them with LINQ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Services;
using System.Data;
using System.Data.Entity;
using MySql.Data.MySqlClient;
using Dapper;
using Z.Dapper.Plus;
using Microsoft.AspNetCore.Mvc.Formatters;
using JsonDataClass;
using Microsoft.AspNetCore.Builder;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Returns the open serials for every requested discrepancy reference, flattened into one
        /// list in request order. The first reference that cannot be found, or is already received
        /// in receiving mode, ends the request with a failure and no serials, so one bad reference
        /// fails the whole batch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiDiscrepancyOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDiscrepancyOrderSerials([FromBody] JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            LogHelper logger = new LogHelper();
            logger.Controller = "Receiving";
            logger.ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString();
            logger.Username = _userService.GetUsername();
            logger.Action = "GetMultiDiscrepancyOrderSerials";

            // Needs the Retrieve action on JALNOTO_Receiving for this user, company and client IP;
            // otherwise the response is "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Retrieve.ToString(), ControllerType.JALNOTO_Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // All discrepancy records are loaded once, so each reference below is looked
                    // up in memory; details and serials are then read through the navigation
                    // properties of these entities.
                    var discrepancyOrders = await db.a_discrepancy.ToListAsync();

                    List<JsonItemSerial> itemSerials = new List<JsonItemSerial>();

                    foreach (string orderNo in orderQuery.OrderList)
                    {
                        var order = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsCancelled);

                        // Receiving mode skips orders that are put away or closed, while putaway
                        // mode skips only put-away orders, so a closed order can still be listed
                        // for putaway. If several records share a reference, the first match is
                        // used.
                        if(orderQuery.IsReceiving)
                        {
                            order = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsClosed && !x.IsCancelled);
                        }
                        else
                        {
                            order = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
                        }

                        // A null order means no active, uncancelled record passed the mode filter
                        // for this reference, which ends the request with "Order not found".
                        if (order != null)
                        {
                            if (orderQuery.IsReceiving)
                            {
                                // An order that is already flagged received cannot be listed for
                                // receiving, even if the other requested orders are valid.
                                if (order.IsReceived)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed receiving";
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                if (order.IsPutaway)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed putaway";
                                    return new JsonResult(resp);
                                }
                            }

                            List<a_discrepancy_detail> details = null;

                            if (orderQuery.IsReceiving)
                            {
                                // Receiving keeps details with quantity still to receive, e.g.
                                // DiscrepancyQty 10 and ReceivedQty 6 leaves 4, so the detail is
                                // kept. Putaway keeps received-but-not-put-away quantity, e.g.
                                // ReceivedQty 4 and PutawayQty 4 leaves 0, so the detail is
                                // dropped.
                                details = order.a_discrepancy_detail.Where(x => x.IsActive && (x.DiscrepancyQty - x.ReceivedQty) > 0).ToList();
                            }
                            else
                            {
                                details = order.a_discrepancy_detail.Where(x => x.IsActive && (x.ReceivedQty - x.PutawayQty) > 0).ToList();
                            }

                            if (details != null)
                            {
                                foreach (var detail in details)
                                {
                                    List<a_discrepancy_serial> serials = null;

                                    if (orderQuery.IsReceiving)
                                    {
                                        // Receiving lists serials not yet received or put away;
                                        // putaway lists serials that are received but not yet put
                                        // away.
                                        serials = detail.a_discrepancy_serial.Where(x => x.IsActive == true && x.IsPutaway == false && x.IsReceived == false).ToList();
                                    }
                                    else
                                    {
                                        serials = detail.a_discrepancy_serial.Where(x => x.IsActive == true && x.IsPutaway == false && x.IsReceived == true).ToList();
                                    }

                                    if (serials != null)
                                    {
                                        foreach (var serial in serials)
                                        {
                                            // A delivery order serial reaches its item serial in
                                            // one of two ways: through a direct picking serial
                                            // when PickingSerialId is set, or through a packing
                                            // serial and that packing's picking serial. Each item
                                            // field reads from whichever path applies. IsPackage
                                            // and PackageSerial are decided separately, from
                                            // PackingSerialId.
                                            JsonItemSerial itemSerial = new JsonItemSerial
                                            {
                                                OrderNo = order.DiscrepancyRefNo,
                                                SerialNo = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                EpcNo = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                Qty = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.Qty : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                ItemMasterCode = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Code : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                Description = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Description : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_uom.Code : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                IsPackage = serial.a_delivery_order_serial.PackingSerialId != null ? true : false,
                                                PackageSerial = serial.a_delivery_order_serial.PackingSerialId != null ? serial.a_delivery_order_serial.a_packing_serial.a_packing.PackingSerial : null,
                                            };

                                            itemSerials.Add(itemSerial);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            if(_userService.GetUserCompany().EnableDebugMode)
                            {

                            }

                            return new JsonResult(resp);
                        }
                        
                    }

                    // Success is reported even when no serials are outstanding; in that case the
                    // list is empty.
                    resp.SerialNos = itemSerials;
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if(_userService.GetUserCompany().EnableDebugMode)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Receives a batch of scanned serials against discrepancy orders, one entry at a time in
        /// request order. Each entry carries its own OrderNo, so one batch may cover several
        /// orders. The first entry that fails stops the loop after saving the changes made so far,
        /// so serials handled earlier stay received.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderReceiving([FromBody] JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            LogHelper Logger = new LogHelper();
            Logger.Controller = "Receiving";
            Logger.ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "UpdateDiscrepancyOrderReceiving";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.JALNOTO_Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // With automatic detection off, property changes on tracked entities such as
                    // sn and order are not noticed until DetectChanges runs. That is why every
                    // save path calls it first; discrepancySerial is instead marked Modified
                    // explicitly.
                    db.Configuration.AutoDetectChangesEnabled = false;

                    List<JsonItemSerial> serialList = receivingList.ItemSerialList;

                    // Item serials are loaded once and matched in memory for each scanned entry;
                    // the entities changed below are tracked by this context.
                    var serials = await db.a_item_serial.ToListAsync();

                    var discrepancyOrders = await db.a_discrepancy.ToListAsync();

                    var packings = await db.a_packing.ToListAsync();

                    var pickingSerials = await db.a_picking_serial.ToListAsync();

                    // The warehouse named in the request sets the receiving bin, and its entity
                    // group's CompanyId is used for logging. A missing warehouse fails before
                    // anything is changed.
                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);

                    if(wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {

                        }

                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        // Timestamp from year down to milliseconds, shared by every bin
                        // transaction written in this request so they can be grouped together.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        
                        foreach (JsonItemSerial serial in serialList)
                        {
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(compId, "Discrepancy Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                            }

                            // The order lookup only requires the record to be active and
                            // uncancelled; the remaining quantity is checked per detail below.
                            var order = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);

                            if (order != null)
                            {
                                // Looks up the warehouse's receiving staging bin, the target bin
                                // for every received serial. No bin ends the request with
                                // "Receiving bin not found".
                                var receivingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false);

                                if(receivingBinId != null)
                                {
                                    // Matches the serial number or, when an EPC is supplied, the
                                    // encoded EPC. The item serial must be active, not yet
                                    // received, and sitting in a bin of the same warehouse as the
                                    // order behind the discrepancy's delivery order. The first
                                    // match is taken.
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (!string.IsNullOrEmpty(serial.EpcNo) && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == false && x.IsActive == true 
                                                                        && x.a_bin.a_zone.WarehouseId == order.a_delivery_order.a_order.WarehouseId);

                                    if(sn != null)
                                    {
                                        // Picks the first active detail for the same item master
                                        // that still has quantity to receive. For example, if two
                                        // details share the item and the first has 0 left, the
                                        // second is used.
                                        var detail = order.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive == true && (x.DiscrepancyQty - x.ReceivedQty) > 0);

                                        if (detail != null)
                                        {
                                            a_discrepancy_serial discrepancySerial = null;

                                            // For a loose serial, the match goes through the
                                            // delivery order serial's direct picking serial; the
                                            // ?. makes packed lines, which have no direct picking
                                            // serial, fail to match here. A package serial is
                                            // matched through its packing serial's picking serial
                                            // instead.
                                            if (!serial.IsPackage)
                                            {
                                                discrepancySerial = detail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                // serial is package

                                                discrepancySerial = detail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial != null && x.a_delivery_order_serial.a_packing_serial.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }

                                            if (discrepancySerial != null)
                                            {
                                                // Receiving adds the item serial's quantity to the
                                                // detail. For example, DiscrepancyQty 10,
                                                // ReceivedQty 6 and a serial Qty of 4 gives
                                                // ReceivedQty 10, leaving nothing outstanding on
                                                // that detail.
                                                discrepancySerial.IsReceived = true;
                                                discrepancySerial.ReceivedDate = DateTime.Now;
                                                discrepancySerial.ReceivedBy = _userService.GetUserId();
                                                discrepancySerial.a_discrepancy_detail.ReceivedQty += sn.Qty;

                                                db.Entry(discrepancySerial).State = EntityState.Modified;
                                                // Saved immediately for each serial, so this entry's
                                                // discrepancy receipt is committed before the
                                                // inventory changes below.
                                                await db.SaveChangesAsync();

                                                // The serial is reset to a plain received state,
                                                // clearing the picked, issued and
                                                // transfer-in-transit flags.
                                                sn.IsReceived = true;
                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;

                                                // The source bin is captured before BinId is
                                                // changed, so the bin transaction can record where
                                                // the serial moved from.
                                                int fromBinId = sn.BinId;
                                                int fromZoneId = sn.a_bin.ZoneId;
                                                int fromWarehouseId = sn.a_bin.a_zone.WarehouseId;

                                                sn.BinId = receivingBinId.Value;
                                                // Registers the bin move with the context so it is
                                                // written at the next SaveChangesAsync.
                                                db.ChangeTracker.DetectChanges();

                                                // The serial's quantity is passed for its item
                                                // master and UOM at warehouse, bin, zone and company
                                                // item master level, each keyed to the new location.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                                // Records the move from fromBinId into the receiving
                                                // bin under this request's transaction id, linked to
                                                // the discrepancy serial. The package count is
                                                // passed only for pallets and is 0 otherwise.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, fromBinId, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Receiving, discrepancySerial.DiscrepancySerialId);
                                                Logger.Log(compId, "Discrepancy Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + order.DiscrepancyRefNo + "]");
                                                
                                                // For a pallet serial, pallet-level receiving and
                                                // bin updates run with the serial id and its new
                                                // bin.
                                                if(sn.IsPallet)
                                                {
                                                    UpdatePalletReceiving(sn.ItemSerialId);
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                            else
                                            {
                                                // The item and an open detail exist, but no
                                                // discrepancy serial on that detail refers to this
                                                // item serial. Pending changes are saved before
                                                // returning the failure.
                                                db.ChangeTracker.DetectChanges();
                                                await db.SaveChangesAsync();
                                                resp.Success = false;
                                                resp.Message = "Serial: " + serial.SerialNo + " not found in order " + order.DiscrepancyRefNo;
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            // No active detail for this item still has quantity to
                                            // receive, so the scanned serial is rejected as not
                                            // part of the order.
                                            db.ChangeTracker.DetectChanges();
                                            await db.SaveChangesAsync();
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found in order " + order.DiscrepancyRefNo;
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        // No active, unreceived item serial matched the number or
                                        // EPC in the order's warehouse.
                                        db.ChangeTracker.DetectChanges();
                                        await db.SaveChangesAsync();
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {

                                        }

                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    db.ChangeTracker.DetectChanges();
                                    await db.SaveChangesAsync();
                                    resp.Success = false;
                                    resp.Message = "Receiving bin not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {

                                    }

                                    return new JsonResult(resp);
                                }

                                // Every detail of the order is checked after each serial. Once
                                // none has quantity outstanding, the order is flagged received;
                                // the flag reaches the database at the next DetectChanges and
                                // save.
                                bool pending = order.a_discrepancy_detail.Any(x => (x.DiscrepancyQty - x.ReceivedQty) > 0);

                                if(!pending)
                                {
                                    order.IsReceived = true;
                                    order.ReceivedBy = _userService.GetUserId();
                                    order.ReceivedDate = DateTime.Now;
                                    
                                    Logger.Log(compId, "Discrepancy Receiving", "Discrepancy Order Received [Order No: " + order.DiscrepancyRefNo + "]");
                                }
                            }
                            else
                            {
                                // No active, uncancelled discrepancy record has the entry's
                                // OrderNo; changes from earlier entries are saved before the
                                // failure is returned.
                                db.ChangeTracker.DetectChanges();
                                await db.SaveChangesAsync();
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {

                                }

                                return new JsonResult(resp);
                            }
                        }

                        // The final save commits the last serial's inventory changes and any order
                        // flags set during the loop.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        // Only a null list reaches this branch; an empty list goes through the
                        // loop without changes and reports success.
                        resp.Success = false;
                        resp.Message = "No items found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {

                        }
                    }

                
                }
            }
            else
            {
                // Needs the Update action on JALNOTO_Receiving; without it no data is loaded or
                // changed.
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {

                }
            }

            return new JsonResult(resp);
        }
    }
}
