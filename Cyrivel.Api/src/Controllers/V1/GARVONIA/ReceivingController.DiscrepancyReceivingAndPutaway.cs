/*
 * Moves serials returned on a discrepancy order through two steps: UpdateDiscrepancyOrderReceiving
 * marks each scanned serial received and moves it to the warehouse's staging bin, and
 * UpdateDiscrepancyOrderSerialBin later moves received serials to a requested bin. Both endpoints
 * check API access, load whole tables into one context, resolve the request warehouse, and then
 * walk the serial list. Each entry is matched to an active, uncancelled discrepancy order by
 * reference number, to a serial by number or EPC, and to an open discrepancy detail and serial
 * line. Each matched serial is saved on its own, the inventory summaries and serial-bin
 * transaction are updated, and the order is flagged received or put away once its details have no
 * quantity left. Putaway only finds serials whose IsReceived flag has already been set, and
 * UpdatePalletReceiving carries the received state down to the children of a pallet serial.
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
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Receives a batch of serials against discrepancy orders. It answers Success=false with a
        /// message on the first unknown order, unknown serial or missing staging bin, and
        /// Success=true once the list is walked. Entries whose detail or serial line cannot be
        /// matched are skipped without an error. Because each serial is saved as it is processed,
        /// an early error return leaves the serials handled before it already committed.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // The logger's controller, client address, user and action are fixed once here and tag
            // every log entry written below.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDiscrepancyOrderReceiving"
            };

            try
            {
                // Access is checked for the Update action on the DiscrepancyReceive controller
                // type; a refused check skips all database work and answers "Not authenticated!".
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.DiscrepancyReceive.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // One context serves the whole request, so the entities loaded below are
                    // tracked by it, and setting their state to Modified before SaveChangesAsync
                    // writes them back.
                    using (var db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = receivingList.ItemSerialList;
                        // Whole tables are read into memory, and every later lookup is LINQ to
                        // Objects over these lists, so matching sees the rows as they were loaded
                        // plus the changes made during this request.
                        var serials = await db.a_item_serial.ToListAsync();
                        var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                        var packings = await db.a_packing.ToListAsync();
                        var pickingSerials = await db.a_picking_serial.ToListAsync();

                        // Debug mode is re-read from the user's company at each check; when it is
                        // on, the raw request is logged as JSON before any validation.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Incoming Discrepancy Receiving: " + JsonConvert.SerializeObject(receivingList));
                        }

                        // When the warehouse cannot be resolved, the request ends here without
                        // touching any serial.
                        var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        // Company id of the resolved warehouse, used to tag the per-serial log
                        // entries; error entries use the caller's company id instead.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // One id per request, built from the local clock down to milliseconds
                            // (a call at 14:05:09.123 gives an id ending in 140509123), so every
                            // serial-bin transaction written in this batch shares it.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(compId, "Discrepancy Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                                }

                                // The order is matched by DiscrepancyRefNo against the entry's
                                // OrderNo and must be active and not cancelled; if several orders
                                // share the number, the first one in the list is used.
                                var discrepancyOrder = discrepancyOrders.Where(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive == true && x.IsCancelled == false).FirstOrDefault();
                                if (discrepancyOrder != null)
                                {
                                    // The staging bin is looked up for the request warehouse with
                                    // the flags true, false, false; a null result stops the whole
                                    // batch with "Receiving bin not found".
                                    var stgBin = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false);
                                    if (stgBin != null)
                                    {
                                        // A serial matches on its serial number, or on its encoded
                                        // EPC when the entry carries an EpcNo, and it must be
                                        // active and not yet received. Its current bin must be in
                                        // the warehouse of the order behind the discrepancy's
                                        // delivery order, which may differ from the request
                                        // warehouse. A serial that was already received no longer
                                        // matches, so a repeated scan ends the batch with "not
                                        // found".
                                        var sn = serials.Where(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == false && x.IsActive == true && x.a_bin.a_zone.WarehouseId == discrepancyOrder.a_delivery_order.a_order.WarehouseId).FirstOrDefault();
                                        if (sn != null)
                                        {
                                            // Picks the first active detail for the serial's item
                                            // master that still has quantity outstanding. Example:
                                            // DiscrepancyQty 10 and ReceivedQty 7 leave 3, so the
                                            // detail qualifies; at 10 and 10 it no longer does,
                                            // and a serial with no other qualifying detail is
                                            // skipped.
                                            var discrepancyDetail = discrepancyOrder.a_discrepancy_detail.Where(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive == true && (x.DiscrepancyQty - x.ReceivedQty) > 0).FirstOrDefault();
                                            if (discrepancyDetail != null)
                                            {
                                                a_discrepancy_serial discrepancySerial;
                                                // Loose serials are traced through the delivery
                                                // order serial's picking serial, and packed ones
                                                // through its packing serial's picking serial. When
                                                // the link is missing, the null-conditional yields
                                                // null, the comparison is false and that line is not
                                                // chosen.
                                                if (serial.IsPackage == false)
                                                    discrepancySerial = discrepancyDetail.a_discrepancy_serial.Where(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId).FirstOrDefault();
                                                else
                                                    discrepancySerial = discrepancyDetail.a_discrepancy_serial.Where(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId).FirstOrDefault();

                                                if (discrepancySerial != null)
                                                {
                                                    // Marks the discrepancy serial received and adds the
                                                    // serial's whole Qty to the detail's ReceivedQty
                                                    // without capping it at DiscrepancyQty; for example,
                                                    // 7 received plus a serial of Qty 5 gives 12 against
                                                    // 10.
                                                    discrepancySerial.IsReceived = true;
                                                    discrepancySerial.ReceivedDate = DateTime.Now;
                                                    discrepancySerial.ReceivedBy = _userService.GetUserId();
                                                    discrepancySerial.a_discrepancy_detail.ReceivedQty += sn.Qty;
                                                    db.Entry(discrepancySerial).State = System.Data.Entity.EntityState.Modified;

                                                    // The serial is flagged received and cleared of its
                                                    // picked, issued and in-transit flags before it is
                                                    // moved.
                                                    sn.IsReceived = true;
                                                    sn.IsPicked = false;
                                                    sn.IsIssued = false;
                                                    sn.IsTransferTransit = false;
                                                    // The origin bin is captured before BinId is
                                                    // overwritten, because the transaction record below
                                                    // needs both ends of the move.
                                                    int originBin = sn.BinId;
                                                    int originZone = sn.a_bin.ZoneId;
                                                    int originWarehouse = sn.a_bin.a_zone.WarehouseId;
                                                    sn.BinId = stgBin.Value;
                                                    db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                                    // Saves the discrepancy serial, its detail and the
                                                    // serial together, with one save per serial.
                                                    await db.SaveChangesAsync();

                                                    // Adds the serial's Qty at its new staging location
                                                    // to the warehouse, bin and zone summaries and to
                                                    // the company's item master summary; nothing is
                                                    // subtracted at the origin bin here.
                                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);


                                                    // Records the move from the origin bin to the
                                                    // staging bin under this batch's transaction id,
                                                    // tied to the discrepancy serial; pallets pass their
                                                    // Packages count and other serials pass 0.
                                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet == true ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.DiscrepencyReceived, discrepancySerial.DiscrepancySerialId);

                                                    // Written whether or not debug mode is on, which
                                                    // gives a receipt trail for each serial.
                                                    Logger.Log(compId, "Discrepancy Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");

                                                    // For a pallet, its child serials are marked
                                                    // received through UpdatePalletReceiving, and
                                                    // UpdatePalletBin is then given the pallet and its
                                                    // new staging bin.
                                                    if (sn.IsPallet == true)
                                                    {
                                                        UpdatePalletReceiving(sn.ItemSerialId);
                                                        UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found";

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                                            }

                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Receiving bin not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                                        }

                                        return new JsonResult(resp);
                                    }

                                    // Checked after every entry, over all details of the order
                                    // including inactive ones. Once none has DiscrepancyQty above
                                    // ReceivedQty, the order is marked received and saved, and a
                                    // later entry for the same order sets the received date and
                                    // user again.
                                    var hasMoreItem = discrepancyOrder.a_discrepancy_detail.Any(x => (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                    if (hasMoreItem == false)
                                    {
                                        discrepancyOrder.IsReceived = true;
                                        discrepancyOrder.ReceivedBy = _userService.GetUserId();
                                        discrepancyOrder.ReceivedDate = DateTime.Now;
                                        db.Entry(discrepancyOrder).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        Logger.Log(compId, "Discrepancy Receiving", "Discrepancy Order Received [Order No: " + discrepancyOrder.DiscrepancyRefNo + "]");
                                    }
                                }
                                else
                                {
                                    // An unmatched order number ends the batch here; entries
                                    // processed before it stay saved.
                                    resp.Success = false;
                                    resp.Message = "Delivery order " + serial.OrderNo + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                                    }

                                    return new JsonResult(resp);
                                }
                            }

                            // Reached only when every entry passed the order, bin and serial
                            // checks; entries that were skipped still count toward success.
                            resp.Success = true;
                            resp.Message = "Serials have done receiving";
                        }
                        else
                        {
                            // A request with no ItemSerialList is a failure, while an empty list
                            // walks no entries and reports success.
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the helpers, answers with a generic message;
                // the exception text is logged only in debug mode, and changes saved before the
                // exception remain.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + LogHelper.GetExceptionMessage(ex) + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Puts away serials already received on a discrepancy order into the bin named by BinCode
        /// in the request warehouse. Validation and error returns follow the receiving endpoint,
        /// with an extra check that the bin exists, and entries without an open detail or
        /// discrepancy serial line are skipped without an error.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDiscrepancyOrderSerialBin"
            };

            try
            {
                // Access is checked for the Create action on the DiscrepancyPutaway controller
                // type.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.DiscrepancyPutaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = putawayList.ItemSerialList;
                        var serials = await db.a_item_serial.ToListAsync();
                        var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                        var packings = await db.a_packing.ToListAsync();
                        var pickingSerials = await db.a_picking_serial.ToListAsync();

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Incoming Discrepancy Putaway: " + JsonConvert.SerializeObject(putawayList));
                        }

                        // As in receiving, an unknown warehouse ends the request before anything
                        // is changed.
                        var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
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

                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // The target bin is resolved by code within the request warehouse, so a
                        // code from another warehouse is rejected before any serial is read.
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

                        if (serialList != null)
                        {
                            // Same per-request transaction id as in receiving, shared by every
                            // putaway record in this batch.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                var discrepancyOrder = discrepancyOrders.Where(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive == true && x.IsCancelled == false).FirstOrDefault();
                                if (discrepancyOrder != null)
                                {
                                    // Unlike receiving, the serial must already be received and
                                    // must currently sit in a bin of the request warehouse; a
                                    // serial that has not gone through receiving is reported as
                                    // not found.
                                    var sn = serials.Where(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == true && x.IsActive == true && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId).FirstOrDefault();
                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Discrepancy Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                        }

                                        // The detail must have received quantity not yet put away;
                                        // for example, ReceivedQty 8 and PutawayQty 5 leave 3, so
                                        // the detail qualifies.
                                        var discrepancyDetail = discrepancyOrder.a_discrepancy_detail.Where(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive == true && (x.ReceivedQty - x.PutawayQty) > 0).FirstOrDefault();
                                        if (discrepancyDetail != null)
                                        {
                                            a_discrepancy_serial discrepancySerial;
                                            // Same loose and packed tracing as in receiving,
                                            // narrowed to lines that are received but not yet put
                                            // away, so one line cannot be put away twice.
                                            if (serial.IsPackage == false)
                                                discrepancySerial = discrepancyDetail.a_discrepancy_serial.Where(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId && x.IsReceived == true && x.IsPutaway == false).FirstOrDefault();
                                            else
                                                discrepancySerial = discrepancyDetail.a_discrepancy_serial.Where(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId && x.IsReceived == true && x.IsPutaway == false).FirstOrDefault();

                                            if (discrepancySerial != null)
                                            {
                                                discrepancySerial.IsPutaway = true;
                                                discrepancySerial.PutawayDate = DateTime.Now;
                                                discrepancySerial.PutawayBy = _userService.GetUserId();
                                                // PutawayQty grows by the full serial Qty, uncapped,
                                                // in the same way ReceivedQty was raised during
                                                // receiving.
                                                discrepancySerial.a_discrepancy_detail.PutawayQty += sn.Qty;
                                                db.Entry(discrepancySerial).State = System.Data.Entity.EntityState.Modified;

                                                // Captured before the move, for the transaction
                                                // record below.
                                                int originBin = sn.BinId;
                                                int originZone = sn.a_bin.ZoneId;

                                                // The Qty is first taken off the warehouse, bin and
                                                // zone summaries of the current location; this has
                                                // to run before BinId changes, because these calls
                                                // read the serial's present bin and zone.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                                // The serial moves to the target bin and is saved
                                                // together with the discrepancy serial and its
                                                // detail.
                                                sn.BinId = bin.BinId;
                                                db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                // The same Qty is then added at the new location;
                                                // the company item master summary is not called on
                                                // putaway, so its total is left unchanged.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);


                                                // Logs the move under the "Putaway" label with the
                                                // same transaction type used in receiving, linked to
                                                // the discrepancy serial.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet == true ? sn.Packages.Value : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.DiscrepencyReceived, discrepancySerial.DiscrepancySerialId);

                                                Logger.Log(compId, "Discrepancy Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Location: " + sn.a_bin.Code + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");

                                                // Only the pallet's bin is passed on here; the
                                                // children's received flags are not touched on
                                                // putaway.
                                                if (sn.IsPallet == true)
                                                {
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                        }

                                        return new JsonResult(resp);
                                    }

                                    // Completion is tested only when the order is not yet put away
                                    // and is either received or closed. Then, if no detail at all
                                    // has ReceivedQty above PutawayQty, the order is flagged put
                                    // away and saved.
                                    if (discrepancyOrder.IsPutaway == false && (discrepancyOrder.IsReceived == true || discrepancyOrder.IsClosed == true))
                                    {
                                        var hasMoreItem = discrepancyOrder.a_discrepancy_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);
                                        if (hasMoreItem == false)
                                        {
                                            discrepancyOrder.IsPutaway = true;
                                            discrepancyOrder.PutawayDate = DateTime.Now;
                                            db.Entry(discrepancyOrder).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }
                                }
                                else
                                {
                                    // An unknown order ends the batch; serials put away before it
                                    // remain saved.
                                    resp.Success = false;
                                    resp.Message = "Delivery order " + serial.OrderNo + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                    }

                                    return new JsonResult(resp);
                                }
                            }

                            resp.Success = true;
                            resp.Message = "Serials have done receiving";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Same generic failure as in receiving; work saved before the exception is kept.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + LogHelper.GetExceptionMessage(ex) + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Marks every serial whose ParentSerialId is the given id as received and clears its
        /// picked, issued and in-transit flags, then recurses into children that are pallets
        /// themselves so that nested levels are reached. It opens its own context, separate from
        /// the caller's, and each level reloads the whole serial table. Example: for a pallet
        /// holding two cartons, both cartons are updated, and the method recurses into a carton
        /// only if that carton's IsPallet is true.
        /// </summary>
        private void UpdatePalletReceiving(long serialId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var serials = db.a_item_serial.ToList();
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    childSerial.IsReceived = true;
                    childSerial.IsPicked = false;
                    childSerial.IsIssued = false;
                    childSerial.IsTransferTransit = false;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Each child is saved on its own before recursion, so a failure partway leaves
                    // the earlier children already marked received.
                    db.SaveChanges();

                    if (childSerial.IsPallet == true)
                    {
                        UpdatePalletReceiving(childSerial.ItemSerialId);
                    }
                }
            }
        }
    }
}
