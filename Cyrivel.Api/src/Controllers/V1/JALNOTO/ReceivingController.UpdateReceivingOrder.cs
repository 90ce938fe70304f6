/*
 * Records the physical receipt of goods against receiving orders in one of two modes, chosen by
 * receivingList.IsPairing. Normal mode matches scanned serials to ones already issued. Pairing
 * mode creates new serials on the warehouse's staging bin and attaches them to an order line. In
 * both modes each received serial raises the warehouse, bin, zone and company item summaries and
 * writes a serial-bin transaction through InventoryHelper, under one timestamp transaction id per
 * call. An order is flagged received once none of its active lines has outstanding quantity.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;
 
namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Handles one batch of received serials for the caller's company. Saves happen serial by
        /// serial, so a failure partway leaves earlier serials received. In normal mode an unknown
        /// serial returns a failure only after the serials before it are saved. In pairing mode
        /// each serial is committed in several steps as it is processed.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Microsoft.AspNetCore.Mvc.Route("UpdateReceivingOrder_Old")]
        [Microsoft.AspNetCore.Mvc.HttpPut]
        public async Task<JsonResult> UpdateReceivingOrder(JsonItemSerialList receivingList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };

            // Access is checked for the ADD action on the RECEIVING controller.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ADD.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Automatic change detection is off, so property changes on loaded entities
                    // are saved only for entries set to Modified or after an explicit
                    // DetectChanges. For example, sn.IsReceived below reaches the database only
                    // through the DetectChanges calls.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var serialList = receivingList.ItemSerialList;
                    // Every item serial is loaded into memory, so the scans are matched as LINQ to
                    // Objects over navigation properties rather than by one query each.
                    var serials = await db.a_item_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    // A warehouse that belongs to another company gets the same "not found" reply
                    // as a missing one.
                    if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode) { }
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // A null ItemSerialList leads to the "No items found" failure.
                    if (serialList != null && wareHouse != null)
                    {
                        if (!receivingList.IsPairing)
                        {
                            // A year-to-millisecond timestamp serves as the one transaction id
                            // shared by every serial in this call.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                // A serial matches by serial number, or by EPC when the scan
                                // carries one; an empty EpcNo never matches on EPC. It must also
                                // be active, not yet received and in a bin of this warehouse, and
                                // the first match is used.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (!string.IsNullOrEmpty(serial.EpcNo) && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(compId, "Normal Receiving", "Serial Processing [Serial: " + sn.Serial + "]");
                                    // The pending receiving serial is the first one that is
                                    // active, not received and not a discrepancy. An item serial
                                    // without one is still received into inventory below, only
                                    // without any order bookkeeping.
                                    var receivingSerial = sn.a_receiving_serial.FirstOrDefault(x => x.IsReceived == false && x.IsDiscrepancy == false && x.IsActive == true);
                                    if (receivingSerial != null)
                                    {
                                        receivingSerial.IsReceived = true;
                                        receivingSerial.ReceivedBy = _userService.GetUserId();
                                        receivingSerial.ReceivedDate = DateTime.Now;
                                        // The serial's quantity is added to its order line, so
                                        // ReceivedQty 6 plus Qty 4 gives 10.
                                        receivingSerial.a_receiving_detail.ReceivedQty += receivingSerial.Qty;
                                        db.Entry(receivingSerial).State = EntityState.Modified;
                                        // Saved at once, so each receipt is persisted before the
                                        // next scan is handled.
                                        await db.SaveChangesAsync();
                                        var order = receivingSerial.a_receiving_detail.a_receiving;
                                        if (!order.IsReceived)
                                        {
                                            // The order is flagged received when no active line
                                            // still has Qty above ReceivedQty; lines at 10/10 and
                                            // 5/5 leave nothing pending. These header changes are
                                            // not marked Modified here and reach the database
                                            // through a later DetectChanges and save.
                                            var hasPendingQty = order.a_receiving_detail.Any(x => x.Qty - x.ReceivedQty > 0 && x.IsActive);
                                            if (!hasPendingQty)
                                            {
                                                order.IsReceived = true;
                                                order.ReceivedBy = _userService.GetUserId();
                                                order.ReceivedDate = receivingSerial.ReceivedDate;
                                                order.UpdatedBy = null;
                                                order.UpdatedDate = DateTime.Now;
                                                Logger.Log(compId, "Normal Receiving", "Order Received [Order No: " + order.ReceivingRefNo + "]");
                                            }
                                        }
                                        Logger.Log(compId, "Normal Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Receiving Order: " + order.ReceivingRefNo + "]");
                                    }
                                    // Inventory summaries are raised by the serial's Qty whether
                                    // or not a receiving serial was found. ItemMasterId and
                                    // ItemUomId are nullable, and .Value requires both to be set.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    // Pallet serials pass their Packages count and other serials
                                    // pass 0. The receiving serial id is null when no pending
                                    // receiving serial was found.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, (sn.IsPallet) ? sn.Packages.Value : 0, null, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.NORMAL_RECEIVING, receivingSerial?.ReceivingSerialId);
                                    // Flagging the item serial received stops it from matching
                                    // again in this call. A serial scanned twice in one list
                                    // therefore fails on its second occurrence.
                                    sn.IsReceived = true;
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode) { }
                                    // Changes for the serials processed before this one are
                                    // detected and saved before the failure is returned.
                                    db.ChangeTracker.DetectChanges();
                                    await db.SaveChangesAsync();
                                    return new JsonResult(resp);
                                }
                            }
                        }
                        else
                        {
                            //Pairing
                            //get staging
                            var stagingId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true);                           
                            // Pairing needs a staging bin in this warehouse; without one nothing
                            // is created.
                            if(stagingId != null)
                            {
                                // The order must belong to the warehouse's company and be active,
                                // not received, not cancelled and not closed.
                                var order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == receivingList.OrderNo && x.CompanyId == compId && x.IsActive && x.IsReceived == false && x.IsCancelled == false && x.IsClosed == false);
                                if(order != null)
                                {
                                    // The SKU must have at least one UOM that belongs to the
                                    // company, which limits the code lookup to SKUs set up for it.
                                    var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == receivingList.ReceivingDetail.ItemMasterCode && x.IsActive == true && x.a_item_uom.Any(u => u.CompanyId == compId));
                                    if(itemMaster != null)
                                    {
                                        var uomMaster = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == receivingList.ReceivingDetail.ItemUomCode && x.IsActive == true && x.ItemMasterId == itemMaster.ItemMasterId);
                                        if(uomMaster != null)
                                        {
                                            // One line is chosen before the loop: the first line
                                            // for this SKU and UOM that has outstanding quantity.
                                            // Every serial in the call is booked to that line.
                                            var detail = order.a_receiving_detail.FirstOrDefault(x => (x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId) && x.Qty - x.ReceivedQty > 0);
                                            if (detail != null)
                                            {
                                                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                                foreach (var serial in serialList)
                                                {
                                                    if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(compId, "Pairing Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                                                    //create new item serial
                                                    var sn = new a_item_serial
                                                    {
                                                        Serial = serial.SerialNo,
                                                        EncodedEPC = serial.SerialNo,
                                                        Qty = serial.Qty,
                                                        IsReceived = true,
                                                        BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true).Value,
                                                        ItemMasterId = itemMaster.ItemMasterId,
                                                        ItemUomId = uomMaster.ItemUomId,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        PrintedCount = 0,
                                                        IsActive = true
                                                    };
                                                    // The new serial takes the scanned number as both
                                                    // Serial and EncodedEPC, and is created already
                                                    // received on the staging bin. It is saved
                                                    // immediately so it gets the ItemSerialId that the
                                                    // receiving serial and the transaction need.
                                                    db.a_item_serial.Add(sn);
                                                    await db.SaveChangesAsync();
                                                    // Summaries are raised by the new serial's Qty. The
                                                    // warehouse, zone and company are derived from the
                                                    // staging bin.
                                                    InventoryHelper.UpdateWarehouseSummary(StandardHelper.GetWarehouseIdByBin(sn.BinId), sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                    InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(sn.BinId), sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                    InventoryHelper.UpdateItemMasterSummary(StandardHelper.GetCompanyIdByBin(sn.BinId), sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                    var receivingSerial = new a_receiving_serial
                                                    {
                                                        ReceivingDetailId = detail.ReceivingDetailId,
                                                        ItemSerialId = sn.ItemSerialId,
                                                        Qty = serial.Qty,
                                                        IsActive = true,
                                                        IsPrinted = true,
                                                        IsReceived = true,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        ReceivedDate = DateTime.Now,
                                                        ReceivedBy = _userService.GetUserId()
                                                    };
                                                    db.a_receiving_serial.Add(receivingSerial);
                                                    // Saved before the transaction is written, so that
                                                    // ReceivingSerialId is available to pass to it.
                                                    await db.SaveChangesAsync();
                                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, (sn.IsPallet) ? sn.Packages.Value : 0, null,
                                                        sn.BinId, sn.Qty, StandardHelper.GetWarehouseIdByBin(sn.BinId), _userService.GetUserId(), String.Empty, TransactionType.NORMAL_RECEIVING, receivingSerial.ReceivingSerialId);
                                                    Logger.Log(compId, "Pairing Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Receiving Order: " + order.ReceivingRefNo + "]");
                                                    //update qty details
                                                    detail.ReceivedQty += serial.Qty;
                                                    // GeneratedQty grows together with ReceivedQty
                                                    // because a paired serial is generated and received
                                                    // in one step. A line at 4/4 that takes a serial of
                                                    // Qty 2 moves to 6/6.
                                                    detail.GeneratedQty += serial.Qty;
                                                    db.Entry(detail).State = EntityState.Modified;
                                                    await db.SaveChangesAsync();
                                                    if (!order.IsReceived)
                                                    {
                                                        // A line is pending only when both ReceivedQty and
                                                        // GeneratedQty are below Qty. With Qty 10,
                                                        // ReceivedQty 10 and GeneratedQty 10 nothing is
                                                        // pending, so the order is flagged received and
                                                        // generated.
                                                        var hasPendingQty = order.a_receiving_detail.Any(x => x.Qty - x.ReceivedQty > 0 && x.Qty - x.GeneratedQty > 0 && x.IsActive);
                                                        if (!hasPendingQty)
                                                        {
                                                            order.IsReceived = true;
                                                            order.IsGenerated = true;
                                                            order.ReceivedBy = _userService.GetUserId();
                                                            order.ReceivedDate = receivingSerial.ReceivedDate;
                                                            order.UpdatedBy = null;
                                                            order.UpdatedDate = DateTime.Now;
                                                            Logger.Log(compId, "Pairing Receiving", "Order Received [Order No: " + order.ReceivingRefNo + "]");
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                resp.Success = false;
                                                resp.Message = "Item code: " + receivingList.ReceivingDetail.ItemMasterCode + " not found on receiving order";
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Item UOM: " + receivingList.ReceivingDetail.ItemUomCode + " not found";
                                            if (_userService.GetUserCompany().EnableDebugMode) { }
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Item code: " + receivingList.ReceivingDetail.ItemMasterCode + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode) { }
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving order: " + receivingList.OrderNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode) { }
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Receiving bin not found";
                                if (_userService.GetUserCompany().EnableDebugMode) { }
                                return new JsonResult(resp);
                            }
                        }
                        // This final detection saves the changes made without setting a Modified
                        // state, such as sn.IsReceived and the order header flags from normal
                        // mode.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode) { }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode) { }
            }
            return new JsonResult(resp);
        }
    }
}
