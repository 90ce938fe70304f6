/*
 * Marks serials as received against a receiving order and then recomputes inventory summaries in
 * the background. The endpoint checks API access and resolves the warehouse, then branches on
 * IsPairing. In pairing mode it creates new serials and links them to one order detail; otherwise
 * it receives serials that already exist through their pending receiving serial. Each validation
 * failure returns a failed JsonBatchResponse before any row is written. Every processed serial
 * adds a SummaryModel holding its item id, and after the final save these go to SaveSummaries,
 * which runs on its own task with its own connection.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using JsonDataClass;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Data.Model;
using System.Data.Entity;
using Dapper;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    public partial class ReceivingController : ControllerBase
    {
        [Middleware.Authorize]
        [Route("UpdateReceivingOrder")]
        [HttpPut]
        public async Task<JsonResult> UpdateReceivingOrderV1([FromBody] JsonItemSerialList receivingList)
        {
            // One response object and one log context serve the whole request; later log entries
            // add the company id taken from the warehouse.
            var json = new JsonBatchResponse();
            var log = new LogHelper();
            log.Controller = "Receiving";
            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            log.Username = _userService.GetUsername();
            log.Action = "UpdateReceivingOrder";

            // Access is granted per user, company, Update action on the Receiving controller and
            // client IP; on refusal no database context is opened and the response reads "Not
            // authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = receivingList.ItemSerialList;
                    // Loads every a_item_serial row into this context. The non-pairing branch
                    // looks serials up in this list, so its changes go to tracked entities and are
                    // written by a later SaveChangesAsync; the pairing branch does not read it.
                    var lstSerial = await db.a_item_serial.ToListAsync();

                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    var summaries = new List<SummaryModel>();
                    if (wareHouse is null)
                    {
                        json.Success = false;
                        json.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {

                        }
                        return new JsonResult(json);
                    }

                    // The company id comes from the warehouse's entity group and is passed to each
                    // log entry of this request.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    var receivingBin = StandardHelper.GetStagingBinLocation(wareHouse.WarehouseId);

                    // A null list fails with "No items found", but an empty list takes the normal
                    // path: no serial is processed and the call reports success.
                    if (serialList is not null)
                    {
                        // In pairing mode the request names one order, one item code and one UOM
                        // code, and every serial in the list is created new under that single
                        // order detail.
                        if (receivingList.IsPairing)
                        {
                            // The staging bin of the warehouse is where paired serials are placed;
                            // without one nothing is created.
                            var receivingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId);
                            if (receivingBinId.HasValue)
                            {
                                // Only an order that is active and not yet received, cancelled or
                                // closed matches, so an order that is already finished is reported
                                // as not found.
                                var receiving = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == receivingList.OrderNo && x.IsActive == true && x.IsReceived == false && x.IsCancelled == false && x.IsClosed == false);
                                if (receiving is not null)
                                {
                                    var item = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == receivingList.ReceivingDetail.ItemMasterCode && x.IsActive == true);
                                    if (item is not null)
                                    {
                                        // The UOM must belong to the item just found; a UOM code
                                        // of another item does not match.
                                        var uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == receivingList.ReceivingDetail.ItemUomCode && x.IsActive == true && x.ItemMasterId == item.ItemMasterId);
                                        if (uom is not null)
                                        {
                                            // The detail is matched by item and UOM within the
                                            // order, and all serials of the request are counted
                                            // against it.
                                            var receivingDetail = receiving.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == item.ItemMasterId && x.ItemUomId == uom.ItemUomId && x.IsActive == true);
                                            if (receivingDetail is not null)
                                            {
                                                // A 17-digit timestamp down to milliseconds, shared
                                                // by every bin transaction this request records.
                                                var transId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                                foreach (var serial in serialList)
                                                {
                                                    if (_userService.GetUserCompany().EnableDebugMode)
                                                    {
                                                        log.Log(compId, "Pairing Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                                                    }

                                                    // The new serial uses the sent serial number as both
                                                    // Serial and EncodedEPC, is marked received at once
                                                    // and sits in the staging bin.
                                                    var sn = new a_item_serial
                                                    {
                                                        Serial = serial.SerialNo,
                                                        EncodedEPC = serial.SerialNo,
                                                        Qty = serial.Qty,
                                                        IsReceived = true,
                                                        ReceivedBy = _userService.GetUserId(),
                                                        ReceivedDate = DateTime.Now,
                                                        BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId).Value,
                                                        ItemMasterId = item.ItemMasterId,
                                                        ItemUomId = uom.ItemUomId,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        PrintedCount = 0,
                                                        IsActive = true
                                                    };
                                                    summaries.Add(new SummaryModel() { ItemMasterId = item.ItemMasterId });
                                                    db.a_item_serial.Add(sn);
                                                    // Saved here so the database assigns ItemSerialId
                                                    // before the receiving serial below refers to it.
                                                    await db.SaveChangesAsync();

                                                    var receivingSerial = new a_receiving_serial
                                                    {
                                                        ReceivingDetailId = receivingDetail.ReceivingDetailId,
                                                        ItemSerialId = sn.ItemSerialId,
                                                        Qty = serial.Qty,
                                                        IsActive = true,
                                                        IsPrinted = true,
                                                        IsReceived = true,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        ReceivedDate = sn.ReceivedDate,
                                                        ReceivedBy = _userService.GetUserId(),
                                                    };
                                                    db.a_receiving_serial.Add(receivingSerial);
                                                    // Saved so ReceivingSerialId exists for the bin
                                                    // transaction that follows.
                                                    await db.SaveChangesAsync();

                                                    // Records the move into the staging bin with no
                                                    // source bin. A package count is passed only for
                                                    // pallets, which relies on Packages having a value
                                                    // whenever IsPallet is true.
                                                    InventoryHelper.UpdateSerialBinTransaction(transId, "Receiving", sn.ItemSerialId,
                                                        sn.IsPallet ? sn.Packages!.Value : 0, null,
                                                        sn.BinId, sn.Qty, StandardHelper.GetWarehouseIdByBin(sn.BinId), _userService.GetUserId(), string.Empty, TransactionType.Receiving, receivingSerial.ReceivingSerialId);

                                                    log.Log(compId, "Pairing Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Receiving Order: " + receiving.ReceivingRefNo + "]");

                                                    // GeneratedQty is not saved here; it and any order
                                                    // flags set below are written by the final
                                                    // SaveChangesAsync.
                                                    receivingDetail.GeneratedQty += serial.Qty;

                                                    // Once the order is marked received, later serials
                                                    // in the loop skip this check.
                                                    if (!receiving.IsReceived)
                                                    {
                                                        // An order is complete when no active detail has Qty
                                                        // above GeneratedQty. For example, a detail with Qty
                                                        // 10 and GeneratedQty 6 that gets a serial of Qty 4
                                                        // reaches 10 − 10 = 0; if the other active details
                                                        // are also covered, the order is marked received.
                                                        var hasNotReceived = receiving.a_receiving_detail.Any(x => x.Qty - x.GeneratedQty > 0 && x.IsActive == true);
                                                        if (hasNotReceived == false)
                                                        {
                                                            receiving.IsReceived = true;
                                                            receiving.IsGenerated = true;
                                                            receiving.ReceivedBy = _userService.GetUserId();
                                                            receiving.ReceivedDate = receivingSerial.ReceivedDate;
                                                            receiving.UpdatedBy = null;
                                                            receiving.UpdatedDate = DateTime.Now;
                                                            log.Log(compId, "Pairing Receiving", "Order Received [Order No: " + receiving.ReceivingRefNo + "]");
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                json.Success = false;
                                                json.Message = "Item code: " + receivingList.ReceivingDetail.ItemMasterCode + " not found in receiving order: " + receivingList.OrderNo;
                                                return new JsonResult(json);
                                            }
                                        }
                                        else
                                        {
                                            json.Success = false;
                                            json.Message = "Item UOM: " + receivingList.ReceivingDetail.ItemUomCode + " not found";

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {

                                            }
                                            return new JsonResult(json);
                                        }
                                    }
                                    else
                                    {
                                        json.Success = false;
                                        json.Message = "Item code: " + receivingList.ReceivingDetail.ItemMasterCode + " not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {

                                        }
                                        return new JsonResult(json);
                                    }
                                }
                                else
                                {
                                    json.Success = false;
                                    json.Message = "Receiving order: " + receivingList.OrderNo + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {

                                    }
                                    return new JsonResult(json);
                                }
                            }
                            else
                            {
                                json.Success = false;
                                json.Message = "Receiving bin not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {

                                }
                                return new JsonResult(json);
                            }
                        }
                        else
                        {
                            // In the normal branch each serial must already exist and is received
                            // through the first pending receiving serial linked to it.
                            var transId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            // Every sent serial is checked against the loaded list before any
                            // change, so one unknown serial fails the whole request without
                            // partial receiving.
                            var missingSerial = serialList.FirstOrDefault(s => !lstSerial.Any(i => i.Serial == s.SerialNo));
                            if (missingSerial is not null)
                            {
                                json.Success = false;
                                json.Message = "Serial: " + missingSerial.SerialNo + " not found";
                                return new JsonResult(json);
                            }

                            foreach (var serial in serialList)
                            {
                                var itemSerial = lstSerial.FirstOrDefault(x => x.Serial == serial.SerialNo);
                                if (itemSerial is not null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        log.Log(compId, "Normal Receiving", "Serial Processing [Serial: " + itemSerial.Serial + "]");
                                    }

                                    itemSerial.IsReceived = true;
                                    itemSerial.ReceivedBy = _userService.GetUserId();
                                    itemSerial.ReceivedDate = DateTime.Now;
                                    summaries.Add(new SummaryModel() { ItemMasterId = itemSerial.ItemMasterId });

                                    // Only a receiving serial that is active, not received and not
                                    // a discrepancy qualifies. If none is found, the item serial
                                    // is still marked received and saved by the final save, but no
                                    // detail quantity changes and no bin transaction is recorded.
                                    var receivingSerial = itemSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived == false && x.IsDiscrepancy == false && x.IsActive == true);
                                    if (receivingSerial is not null)
                                    {
                                        receivingSerial.IsReceived = true;
                                        receivingSerial.ReceivedBy = _userService.GetUserId();
                                        receivingSerial.ReceivedDate = DateTime.Now;
                                        // ReceivedQty of the linked detail grows by the receiving
                                        // serial's quantity, not by the quantity sent in the
                                        // request.
                                        receivingSerial.a_receiving_detail.ReceivedQty += receivingSerial.Qty;

                                        // Marking the entry Modified and saving right away writes
                                        // this serial, the detail quantity and the item serial
                                        // changes before the completion check.
                                        db.Entry(receivingSerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        var receiving = receivingSerial.a_receiving_detail.a_receiving;
                                        if (!receiving.IsReceived)
                                        {
                                            // The same completion rule as in pairing, applied to
                                            // ReceivedQty. For example, details of Qty 5 and 3
                                            // with ReceivedQty 5 and 3 leave nothing outstanding,
                                            // so the order is marked received.
                                            var hasNotReceived = receiving.a_receiving_detail.Any(x => x.Qty - x.ReceivedQty > 0 && x.IsActive == true);
                                            if (hasNotReceived == false)
                                            {
                                                receiving.IsReceived = true;
                                                receiving.ReceivedBy = _userService.GetUserId();
                                                receiving.ReceivedDate = receivingSerial.ReceivedDate;
                                                receiving.UpdatedBy = null;
                                                // The order's UpdatedDate reuses the item serial's
                                                // receive time instead of reading the clock again.
                                                receiving.UpdatedDate = itemSerial.ReceivedDate;
                                                log.Log(compId, "Normal Receiving", "Order Received [Order No: " + receiving.ReceivingRefNo + "]");
                                            }
                                        }
                                        log.Log(compId, "Normal Receiving", "Serial Received [Serial: " + itemSerial.Serial + "; Qty: " + itemSerial.Qty + "; SKU: " + itemSerial.a_item_master.Code + "; UOM: " + itemSerial.a_item_uom.Code + "; Receiving Order: " + receiving.ReceivingRefNo + "]");
                                    }

                                    if (receivingSerial is not null)
                                    {
                                        // The warehouse is reached through the serial's bin and
                                        // its zone. The serial stays in its current bin, which is
                                        // passed as the destination with no source bin.
                                        InventoryHelper.UpdateSerialBinTransaction(transId, "Receiving", itemSerial.ItemSerialId,
                                            itemSerial.IsPallet ? itemSerial.Packages!.Value : 0, null,
                                            itemSerial.BinId, itemSerial.Qty, itemSerial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Receiving, receivingSerial.ReceivingSerialId);
                                    }
                                }
                                else
                                {
                                    json.Success = false;
                                    json.Message = "Serial: " + serial.SerialNo + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {

                                    }
                                    return new JsonResult(json);
                                }
                            }
                        }
                        // DetectChanges makes sure edits to tracked entities since the last save
                        // are picked up, such as pairing's GeneratedQty and order flags or an item
                        // serial with no pending receiving serial.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        // The summaries run on a separate task that is not awaited, so the
                        // response does not wait for them; the list is not changed after this
                        // point.
                        _ = Task.Run(() => SaveSummaries(summaries));

                        json.Success = true;
                        json.Message = "Serials have done receiving";
                    }
                    else
                    {
                        json.Success = false;
                        json.Message = "No items found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {

                        }
                    }
                }
            }
            else
            {
                json.Success = false;
                json.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {

                }
            }

            // Success and the failures that do not return early leave through this single return.
            return new JsonResult(json);
        }

        /// <summary>
        /// The receiving notes only which items it received; the summaries of those items are
        /// worked out again for every bin that holds a received serial of them, under the company
        /// of the bin's warehouse.
        /// </summary>
        private void SaveSummaries(List<SummaryModel> summaries)
        {
            // Each item id counts once however many serials of it were received, and entries
            // without an item id are dropped; with no ids the method does nothing.
            var itemMasterIds = summaries.Where(x => x.ItemMasterId.HasValue).Select(x => x.ItemMasterId.Value).Distinct().ToList();
            if (itemMasterIds.Count == 0)
                return;

            // Uses the connection of a new context instead of the request's context, which may
            // already be disposed when this task runs.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // Dapper splits each row at BinId, ZoneId and EntityGroupId into serial, bin, zone
                // and entity group, and expands the id list into the IN clause. Each received,
                // active serial of the items gives one row holding its item id, its bin with the
                // zone attached, and the company of the bin's warehouse.
                var rows = conn.Query<a_item_serial, a_bin, a_zone, a_entity_group, Tuple<int, a_bin, int>>(
                    "select distinct s.ItemSerialId, s.ItemMasterId, b.*, z.*, g.* from a_item_serial s inner join a_bin b on b.BinId = s.BinId inner join a_zone z on z.ZoneId = b.ZoneId " +
                    "inner join a_warehouse w on w.WarehouseId = z.WarehouseId inner join a_entity e on e.EntityId = w.EntityId inner join a_entity_group g on g.EntityGroupId = e.EntityGroupId " +
                    "where s.ItemMasterId in @ItemMasterIds and s.IsActive and s.IsReceived",
                    (serial, bin, zone, group) => { bin.a_zone = zone; return Tuple.Create(serial.ItemMasterId.Value, bin, group.CompanyId); },
                    new { ItemMasterIds = itemMasterIds }, splitOn: "BinId, ZoneId, EntityGroupId").ToList();

                // Rows are grouped by company, so each company gets its own summary update.
                foreach (var company in rows.GroupBy(x => x.Item3))
                {
                    // Within a company, one SummaryModel is made per item and bin pair. For
                    // example, serials of item 5 in bins 7, 7 and 9 give two entries, item 5 with
                    // bin 7 and item 5 with bin 9.
                    var list = company.GroupBy(x => new { x.Item1, x.Item2.BinId }).Select(x => new SummaryModel { ItemMasterId = x.Key.Item1, Bin = x.First().Item2 }).ToList();
                    // Receives the company id together with that company's item and bin pairs.
                    Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(list, company.Key);
                }
            }
        }
    }
}
