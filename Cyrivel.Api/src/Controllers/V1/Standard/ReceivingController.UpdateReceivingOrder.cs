/*
 * Receives serials against receiving orders and returns a JsonBatchResponse whose Success and
 * Message report the outcome. After an access check, normal mode marks existing serials as
 * received and credits their receiving lines. Pairing mode creates new serials for one order line
 * in the warehouse staging bin. Both modes update line quantities, close orders with nothing left
 * pending and record a bin transaction per serial. Before any change, a Dapper query snapshots the
 * affected orders as JSON. After the final save, a background task combines that snapshot with
 * per-serial summaries and passes the result to the transaction history service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Data.Model;
using JsonDataClass;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using JsonDataClass.Request;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Core.V2.Services;
using System.Data.Entity;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Dapper;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// POST endpoint for receiving. Validation failures return early with Success false, and a
        /// serial that fails validation in normal mode stops the request before any row is changed.
        /// Once processing starts, each serial is saved as it goes, so a later failure leaves
        /// earlier serials already written. Success is reported before the background history work
        /// finishes.
        /// </summary>
        [HttpPost]
        [Route("UpdateReceivingOrder")]
        [SwaggerOperation("UpdateReceivingOrder", OperationId = "UpdateReceivingOrder")]
        [SwaggerResponse(200, "Return data", typeof(JsonBatchResponse))]
        public async Task<JsonResult> UpdateReceivingOrder([FromBody] JsonItemSerialList receivingList)
        {
            // Shared response object, filled in by whichever branch ends the request.
            var batchResponse = new JsonBatchResponse();

            // Logger tagged with controller, action, caller IP and username; every log call below
            // goes through it, and the background task keeps using it after the response is sent.
            var logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };
            // Write permission on the Receiving controller for this user, company and client IP;
            // without it nothing is read or changed and the response says "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.W.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // One EF context serves every lookup and save in the request. The Dapper queries
                // open their own connections from fresh contexts.
                using (var db = new CyrivelDataEntities())
                {
                    // With automatic detection off, property edits on tracked entities are not
                    // found on their own. That is why rows are marked Modified explicitly before
                    // the intermediate saves, and why DetectChanges runs before the last save.
                    db.Configuration.AutoDetectChangesEnabled = false;

                    // Null here skips all processing and produces "No items found".
                    var serialList = receivingList.ItemSerialList;
                    // Loads every a_item_serial row into memory, so the serial existence checks
                    // and lookups in normal mode are in-memory scans on the Serial field.
                    List<a_item_serial> allSerialList = await db.a_item_serial.ToListAsync();

                    // Stays empty unless the history V2 query in the background task fills it.
                    var summaries = new List<SummaryModel>();
                    // Collects history entries: first the JSON snapshots of the orders' current
                    // detail rows, then the new entries the background task adds.
                    var orderTran = new List<OrderTransactionModel>();


                    // User, company and IP are read once here, and the history entries built in
                    // the background use these locals.
                    var userId = _userService.GetUserId();
                    var userName = _userService.GetUsername();
                    var compId = _userService.GetUserCompanyId();
                    var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

                    // Debug mode logs the full incoming payload, labelled by mode.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        // The label depends on IsPairing, so normal and pairing requests can be
                        // told apart in the log.
                        logger.Log(_userService.GetUserCompanyId(), !receivingList.IsPairing ? "Normal Receiving" : "Pairing Receiving", "Incoming Receiving: " + JsonConvert.SerializeObject(receivingList), null);
                    }
                    // The warehouse must resolve before anything else happens; the error message
                    // echoes the requested warehouse code.
                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if (wareHouse == null)
                    {
                        batchResponse.Success = false;
                        batchResponse.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                        return new JsonResult(batchResponse);
                    }

                    // Staging bin of the resolved warehouse. Only pairing mode uses it, as the bin
                    // for newly created serials, and there it must not be null.
                    var receivingBin = StandardHelper.GetStagingBinLocation(wareHouse.WarehouseId, true);
                    if (serialList != null)
                    {
                        try
                        {
                            // The snapshot query runs on the connection of a separate context, so
                            // it reads current database state without going through the tracked
                            // context above.
                            using (var connection = new CyrivelDataEntities().Database.Connection)
                            {
                                // Multi-mapping joins each header with its detail rows and splits
                                // the columns at ReceivingDetailId. Each result row yields a
                                // header carrying exactly one detail. The OrderId values of the
                                // request serials fill the IN list.
                                var receivings = connection.Query<a_receiving, a_receiving_detail, a_receiving>("select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid where a.receivingid in @Orders", (header, detail) =>
                                {
                                    // Each row's header starts with a null detail list, so a list
                                    // is created before adding the row's detail.
                                    header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                    header.a_receiving_detail.Add(detail);
                                    return header;
                                }, new { Orders = receivingList.ItemSerialList.Select(x => x.OrderId) }, splitOn: "ReceivingDetailId").ToList();
                                if (receivings != null)
                                {
                                    // Dapper gives one header instance per joined row, so rows are
                                    // regrouped by ReceivingId. For example, order 5 with details
                                    // 11 and 12 comes back as two headers; grouping keeps the
                                    // first header and gives it details [11, 12].
                                    var groupedReceivings = receivings.GroupBy(x => x.ReceivingId).Select(g =>
                                    {
                                        var order = g.First();
                                        // Each row header holds exactly one detail, taken with
                                        // Single. Duplicate detail ids are then collapsed to one,
                                        // which matters when several request serials name the same
                                        // order.
                                        order.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList().GroupBy(a => a.ReceivingDetailId).Select(v => v.First()).ToList();
                                        return order;
                                    }).ToList();
                                    if (groupedReceivings.Count > 0)
                                    {
                                        // The snapshot replaces orderTran. Each detail is
                                        // serialized as JsonOldValue before any receiving change,
                                        // giving history a before picture per detail id.
                                        orderTran = groupedReceivings.Select(x => new OrderTransactionModel
                                        {
                                            TransactionId = x.ReceivingId,
                                            TransactionDetail = x.a_receiving_detail.Select(d => new OrderTransactionDetailModel
                                            {
                                                DetailId = d.ReceivingDetailId,
                                                JsonOldValue = JsonConvert.SerializeObject(d)
                                            }).ToList()
                                        }).ToList();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed snapshot is only logged, under the "Discrepancy Putaway"
                            // label. Receiving continues with whatever orderTran holds, possibly
                            // empty.
                            logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
                        }

                        if (!receivingList.IsPairing)
                        {
                            // One timestamp to the millisecond, for example "20240131154502123",
                            // serves as the shared transaction number for every bin transaction in
                            // this request.
                            var transactionNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            // Validates all serials first, so one unknown serial rejects the whole
                            // request before any row is changed.
                            foreach (var serial in serialList)
                            {
                                if (!allSerialList.Any(x => x.Serial == serial.SerialNo))
                                {
                                    batchResponse.Success = false;
                                    batchResponse.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(batchResponse);
                                }
                            }
                            // Second pass: each serial is now known to exist, and is marked
                            // received and credited to a pending receiving line.
                            foreach (var serial in serialList)
                            {
                                var item = allSerialList.FirstOrDefault(x => x.Serial == serial.SerialNo);
                                if (item != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        logger.Log(compId, "Normal Receiving", "Serial Processing [Serial: " + item.Serial + "]", null);
                                    }
                                    // The serial row itself is not marked Modified here. These
                                    // edits are saved once DetectChanges runs before the final
                                    // save.
                                    item.IsReceived = true;
                                    item.ReceivedBy = _userService.GetUserId();
                                    item.ReceivedDate = DateTime.Now;

                                    // Only the first active receiving link that is neither
                                    // received nor flagged as a discrepancy is used. A serial with
                                    // no such link is still marked received and still gets a bin
                                    // transaction, with no receiving serial id.
                                    var receivingSerial = item.a_receiving_serial.FirstOrDefault(x => !x.IsReceived && !x.IsDiscrepancy && x.IsActive);
                                    if (receivingSerial != null)
                                    {
                                        receivingSerial.IsReceived = true;
                                        receivingSerial.ReceivedBy = _userService.GetUserId();
                                        receivingSerial.ReceivedDate = DateTime.Now;
                                        // The line quantity grows by the link's own Qty, not the
                                        // serial's. For example, a line with Qty 10 and
                                        // ReceivedQty 6 becomes 10 after a link of 4.
                                        receivingSerial.a_receiving_detail.ReceivedQty += receivingSerial.Qty;
                                        receivingSerial.a_receiving_detail.UpdatedDate = item.ReceivedDate;
                                        receivingSerial.a_receiving_detail.UpdatedBy = _userService.GetUserId();
                                        // Marking the link Modified lets this save write it while
                                        // automatic detection is off.
                                        db.Entry(receivingSerial).State = EntityState.Modified;

                                        // Saving inside the loop means serials already processed
                                        // stay written if a later serial fails.
                                        await db.SaveChangesAsync();

                                        var receiving = receivingSerial.a_receiving_detail.a_receiving;
                                        // An order already marked received is left alone.
                                        if (!receiving.IsReceived)
                                        {
                                            // The order counts as pending while any active line
                                            // still has Qty above ReceivedQty. In the example
                                            // above, 10 minus 10 leaves nothing pending, so the
                                            // order is closed.
                                            var pendingReceiving = receiving.a_receiving_detail.Any(x => x.Qty - x.ReceivedQty > 0 && x.IsActive);
                                            if (!pendingReceiving)
                                            {
                                                receiving.IsReceived = true;
                                                receiving.ReceivedBy = _userService.GetUserId();
                                                receiving.ReceivedDate = receivingSerial.ReceivedDate;
                                                // On completion UpdatedBy is cleared while
                                                // UpdatedDate takes the serial's received time; the
                                                // completing user goes into ReceivedBy.
                                                receiving.UpdatedBy = null;
                                                receiving.UpdatedDate = item.ReceivedDate;
                                                logger.Log(compId, "Normal Receiving", "Order Received [Order No: " + receiving.ReceivingRefNo + "]", null);                                    
                                            }
                                        }

                                        // Logged for every serial that found a receiving link,
                                        // with SKU and UOM read through the serial's navigation
                                        // properties.
                                        logger.Log(compId, "Normal Receiving", "Serial Received [Serial: " + item.Serial + "; Qty: " + item.Qty + "; SKU: " + item.a_item_master.Code + "; UOM: " + item.a_item_uom.Code + "; Receiving Order: " + receiving.ReceivingRefNo + "]", null);
                                    }

                                    // Records the move into the serial's current bin under the
                                    // shared transaction number. Packages are sent as 0 unless
                                    // IsPallet is anything other than false, in which case
                                    // Packages.Value is sent. The warehouse comes from the bin's
                                    // zone.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionNo, "Receiving", item.ItemSerialId, item.IsPallet == false ? 0 : item.Packages.Value, null, item.BinId, item.Qty, item.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.None, receivingSerial?.ReceivingSerialId);
                                    receivingSerial = null;
                                }
                                else
                                {
                                    batchResponse.Success = false;
                                    batchResponse.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(batchResponse);
                                }
                            }
                        }
                        else
                        {
                            // Pairing mode needs the staging bin, because every new serial is
                            // placed there.
                            if (receivingBin != null)
                            {
                                // Only an open order qualifies: matching reference number, active,
                                // and not received, cancelled or closed.
                                var receiving = await db.a_receiving.Where(x => x.ReceivingRefNo == receivingList.OrderNo && x.IsActive && !x.IsReceived && !x.IsCancelled && !x.IsClosed).FirstOrDefaultAsync();
                                if (receiving != null)
                                {
                                    // The SKU is resolved by code among active item masters.
                                    var item = await db.a_item_master.Where(x => x.Code == receivingList.ReceivingDetail.ItemMasterCode && x.IsActive).FirstOrDefaultAsync();
                                    if (item != null)
                                    {
                                        // The UOM must be active and belong to the resolved item,
                                        // so a UOM code used by another item does not match.
                                        var uom = await db.a_item_uom.Where(x => x.Code == receivingList.ReceivingDetail.ItemUomCode && x.IsActive && x.ItemMasterId == item.ItemMasterId).FirstOrDefaultAsync();
                                        if (uom != null)
                                        {
                                            // The first active line for this item and UOM takes
                                            // all quantities. If none exists, no serial is created
                                            // and the request still goes on to the final save and
                                            // a success response.
                                            var receivingDetail = receiving.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == item.ItemMasterId && x.ItemUomId == uom.ItemUomId && x.IsActive);
                                            if (receivingDetail != null)
                                            {
                                                // One shared transaction number for every serial
                                                // created in this request.
                                                var transactionNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                                foreach (var serial in serialList)
                                                {
                                                    if (_userService.GetUserCompany().EnableDebugMode)
                                                    {
                                                        logger.Log(compId, "Pairing Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]", null);
                                                    }
                                                    // A new serial record, received at once into the
                                                    // staging bin. The request serial number fills both
                                                    // Serial and EncodedEPC, and Batch is taken from the
                                                    // order line.
                                                    var itemSerial = new a_item_serial()
                                                    {
                                                        Serial = serial.SerialNo,
                                                        EncodedEPC = serial.SerialNo,
                                                        Qty = serial.Qty,
                                                        IsReceived = true,
                                                        ReceivedBy = _userService.GetUserId(),
                                                        ReceivedDate = DateTime.Now,
                                                        BinId = receivingBin.BinId,
                                                        ItemMasterId = item.ItemMasterId,
                                                        ItemUomId = uom.ItemUomId,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        PrintedCount = 0,
                                                        IsActive = true,
                                                        Batch = receivingDetail.Batch,
                                                        Remark = receivingList.Remark
                                                    };
                                                    // Every entry in the request list gets
                                                    // ParentSerialNo set to the current serial, so after
                                                    // the loop all entries hold the last serial number
                                                    // processed.
                                                    receivingList.ItemSerialList.ForEach(Action => Action.ParentSerialNo = serial.SerialNo);
                                                    db.a_item_serial.Add(itemSerial);
                                                    // Saving here is needed so that ItemSerialId exists
                                                    // before the receiving link below refers to it.
                                                    await db.SaveChangesAsync();

                                                    // The link is created already printed and received,
                                                    // with the serial's own received time.
                                                    var receivingSerial = new a_receiving_serial()
                                                    {
                                                        ReceivingDetailId = receivingDetail.ReceivingDetailId,
                                                        ItemSerialId = itemSerial.ItemSerialId,
                                                        Qty = serial.Qty,
                                                        IsActive = true,
                                                        IsPrinted = true,
                                                        IsReceived = true,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        ReceivedDate = itemSerial.ReceivedDate,
                                                        ReceivedBy = _userService.GetUserId()
                                                    };
                                                    db.a_receiving_serial.Add(receivingSerial);
                                                    // This save assigns ReceivingSerialId, which the bin
                                                    // transaction below records.
                                                    await db.SaveChangesAsync();

                                                    // The warehouse is looked up from the staging bin
                                                    // id, not taken from the bin's zone as in normal
                                                    // mode.
                                                    InventoryHelper.UpdateSerialBinTransaction(transactionNo, "Receiving", itemSerial.ItemSerialId, itemSerial.IsPallet == false ? 0 : itemSerial.Packages.Value, null, itemSerial.BinId, itemSerial.Qty, StandardHelper.GetWarehouseIdByBin(itemSerial.BinId), _userService.GetUserId(), string.Empty, TransactionType.None, receivingSerial.ReceivingSerialId);
                                                    // SKU and UOM codes are read through the new
                                                    // serial's navigation properties after it was saved.
                                                    logger.Log(compId, "Pairing Receiving", "Serial Received [Serial: " + itemSerial.Serial + "; Qty: " + itemSerial.Qty + "; SKU: " + itemSerial.a_item_master.Code + "; UOM: " + itemSerial.a_item_uom.Code + "; Receiving Order: " + receiving.ReceivingRefNo + "]", null);

                                                    // Pairing counts each serial as both received and
                                                    // generated on the line. For example, Qty 10 with 7
                                                    // received and 7 generated becomes 10 and 10 after a
                                                    // serial of 3.
                                                    receivingDetail.ReceivedQty += serial.Qty;
                                                    receivingDetail.GeneratedQty += serial.Qty;
                                                    receivingDetail.UpdatedDate = receivingSerial.ReceivedDate;
                                                    receivingDetail.UpdatedBy = _userService.GetUserId();
                                                    // Explicit Modified state lets this save write the
                                                    // line while automatic detection is off.
                                                    db.Entry(receivingDetail).State = EntityState.Modified;

                                                    await db.SaveChangesAsync();

                                                    if (!receiving.IsReceived)
                                                    {
                                                        // A line counts as pending only while both its
                                                        // received and generated counts are below Qty. When
                                                        // no active line is pending, the order is marked
                                                        // both received and generated.
                                                        var pendingReceiving = receiving.a_receiving_detail.Any(x => x.Qty - x.ReceivedQty > 0 && x.Qty - x.GeneratedQty > 0 && x.IsActive);
                                                        if (!pendingReceiving)
                                                        {
                                                            receiving.IsReceived = true;
                                                            receiving.IsGenerated = true;
                                                            receiving.ReceivedBy = _userService.GetUserId();
                                                            receiving.ReceivedDate = receivingSerial.ReceivedDate;
                                                            // As in normal mode, completion clears UpdatedBy and
                                                            // stamps UpdatedDate.
                                                            receiving.UpdatedBy = null;
                                                            receiving.UpdatedDate = DateTime.Now;
                                                            logger.Log(compId, "Pairing Receiving", "Order Received [Order No: " + receiving.ReceivingRefNo + "]", null);
                                                        }
                                                    }

                                                    itemSerial = null;
                                                    receivingSerial = null;
                                                }
                                                receivingDetail = null;
                                            }
                                        }
                                        else
                                        {
                                            // Unknown UOM ends the request; debug mode also logs
                                            // the outgoing response.
                                            batchResponse.Success = false;
                                            batchResponse.Message = "Item UOM: " + receivingList.ReceivingDetail.ItemUomCode + " not found";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                logger.Log(_userService.GetUserCompanyId(), !receivingList.IsPairing ? "Normal Receiving" : "Pairing Receiving", "Outgoing Receiving: " + JsonConvert.SerializeObject(batchResponse), null);
                                            }
                                            return new JsonResult(batchResponse);
                                        }
                                    }
                                    else
                                    {
                                        // Unknown item code ends the request, logged the same way
                                        // in debug mode.
                                        batchResponse.Success = false;
                                        batchResponse.Message = "Item code: " + receivingList.ReceivingDetail.ItemMasterCode + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            logger.Log(_userService.GetUserCompanyId(), !receivingList.IsPairing ? "Normal Receiving" : "Pairing Receiving", "Outgoing Receiving: " + JsonConvert.SerializeObject(batchResponse), null);
                                        }
                                        return new JsonResult(batchResponse);
                                    }
                                }
                                else
                                {
                                    // No open order with that reference number ends the request.
                                    batchResponse.Success = false;
                                    batchResponse.Message = "Receiving order: " + receivingList.OrderNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        logger.Log(_userService.GetUserCompanyId(), !receivingList.IsPairing ? "Normal Receiving" : "Pairing Receiving", "Outgoing Receiving: " + JsonConvert.SerializeObject(batchResponse), null);
                                    }
                                    return new JsonResult(batchResponse);
                                }
                            }
                            else
                            {
                                // A warehouse without a staging bin cannot take pairing serials.
                                batchResponse.Success = false;
                                batchResponse.Message = "Receiving bin not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    logger.Log(_userService.GetUserCompanyId(), !receivingList.IsPairing ? "Normal Receiving" : "Pairing Receiving", "Outgoing Receiving: " + JsonConvert.SerializeObject(batchResponse), null);
                                }
                                return new JsonResult(batchResponse);
                            }
                        }
                        // Picks up edits that were not marked Modified explicitly, such as the
                        // received flags on existing serials and the order headers, before the
                        // last save writes them.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        // Read before the background task starts, so the task uses a plain flag
                        // instead of calling the user service.
                        var enableHistoryV2 = _userService.GetUserCompany().EnableHistoryV2;
                        // The task is not awaited, so the response goes out while history is still
                        // being built. Its failures are only logged, and the success response is
                        // unaffected.
                        Task.Run(async () =>
                        {
                            try
                            {
                                if (enableHistoryV2)
                                {
                                    // With history V2 on, summaries are built from current
                                    // database state for the request's serial numbers.
                                    var serialNos = serialList.Select(x => x.SerialNo).ToList();

                                    // Two statements in one round trip. The first reads a summary
                                    // per serial from v_serial_ase; the second reads each serial's
                                    // container id and reference number under the names PalletId
                                    // and PalletNo.
                                    using (Dapper.SqlMapper.GridReader multi = new CyrivelDataEntities().Database.Connection.QueryMultiple("select a.ItemSerialId, a.BinId, a.ItemMasterId, a.ItemUomId, a.Qty, a.Packages, a.Weight, a.ZoneId, a.IsPallet from v_serial_ase a where a.ItemSerialId in ( select s.ItemSerialId from a_item_serial s where s.Serial in @SerialNos ); " +
                                        " select b.ItemSerialId, b.ContainerId as PalletId, b.ContainerRefNo as PalletNo from a_item_serial b where b.Serial in @SerialNos;", new { SerialNos = serialNos }))
                                    {
                                        // Each summary row is paired with one zone projection, so
                                        // Summary_Zone starts with a single zone.
                                        var summaryList = multi.Read<SummaryModel, ZoneProjection, SummaryModel>((summary, zone) =>
                                        {
                                            summary.Summary_Zone = new List<ZoneProjection> { zone };
                                            return summary;
                                        }, "ItemSerialId").ToList();

                                        // Pallet numbers per serial, used below to fill PalletNo
                                        // on pallet groups by matching ItemSerialId.
                                        var palletSummaryList = multi.Read<SummaryModel>().AsList();

                                        foreach (var summary in summaryList)
                                        {
                                            var summaryDetails = summary.Summary_Zone;
                                            foreach (var zone in summaryDetails)
                                            {
                                                // For each zone, the next result set is read as
                                                // bins, each carrying one serial projection.
                                                var zoneBinDetails = multi.Read<ZoneBinProjection, SerialProjection, ZoneBinProjection>((zoneBin, zoneSerial) =>
                                                {
                                                    zoneBin.Zone_Bin_Serial = new List<SerialProjection> { zoneSerial };
                                                    return zoneBin;
                                                }, "BinId").AsList();

                                                foreach (var bin in zoneBinDetails)
                                                {
                                                    // Bin lists keep only serials whose IsPallet is
                                                    // false. Pallet serials are reported through the
                                                    // pallet groups instead.
                                                    bin.Zone_Bin_Serial = bin.Zone_Bin_Serial.Where(x => x.IsPallet == false).ToList();
                                                }
                                                zone.Zone_Bin = zoneBinDetails;

                                                // The following result set is read as pallets, each
                                                // carrying one serial projection.
                                                var zonePalletDetails = multi.Read<ZonePalletProjection, SerialProjection, ZonePalletProjection>((zonePallet, palletSerial) =>
                                                {
                                                    zonePallet.Zone_Pallet_Serial = new List<SerialProjection> { palletSerial };
                                                    return zonePallet;
                                                }, "PalletId").AsList();

                                                foreach (var pallet in zonePalletDetails)
                                                {
                                                    // PalletNo comes from the container reference of the
                                                    // matching serial and stays unchanged when no match
                                                    // exists.
                                                    var palletDetails = palletSummaryList.Where(x => x.ItemSerialId == pallet.ItemSerialId).FirstOrDefault();
                                                    if (palletDetails != null)
                                                    {
                                                        pallet.PalletNo = palletDetails.PalletNo;
                                                    }
                                                }
                                                zone.Zone_Pallet = zonePalletDetails;
                                            }
                                            summary.Summary_Zone = summaryDetails;
                                        }
                                        // Summaries are replaced only in this branch. With history
                                        // V2 off, the list stays empty and only the earlier
                                        // snapshots reach the history service.
                                        summaries = summaryList;
                                    }
                                }

                                // One timestamp is shared by every history entry built in this
                                // run.
                                var currentDate = DateTime.Now;
                                foreach (var summary in summaries)
                                {
                                    var summaryDetails = summary.Summary_Zone;
                                    // Each zone can produce bin entries and pallet entries; both
                                    // are added to orderTran.
                                    foreach (var zone in summaryDetails)
                                    {
                                        var zoneBinDetails = zone.Zone_Bin;
                                        // Reset per zone. After the serial loop it holds the type
                                        // of the last serial processed, or "" if there were none.
                                        var actionType = "";
                                        if (zoneBinDetails != null)
                                        {
                                            foreach (var bin in zoneBinDetails)
                                            {
                                                var serials = bin.Zone_Bin_Serial;
                                                foreach (var serial in serials)
                                                {
                                                    // Each loose serial gets its own entry, typed
                                                    // "Single" or "Mix" from its IsMix flag.
                                                    actionType = !serial.IsMix ? "Single" : "Mix";
                                                    orderTran.Add(new OrderTransactionModel
                                                    {
                                                        DocumentNo = summary.ReceivingNo,
                                                        TransactionId = summary.ReceivingId,
                                                        TransactionDetail = new List<OrderTransactionDetailModel>
                                                        {
                                                            new OrderTransactionDetailModel{
                                                                DetailId = summary.ReceivingDetailId,
                                                                NewValue = JsonConvert.SerializeObject(new {
                                                                    SerialNo = serial.SerialNo,
                                                                    Qty = serial.Qty.ToString("#"),
                                                                    SKU = serial.ItemCode,
                                                                    ZoneCode = zone.ZoneCode,
                                                                    WarehouseCode = zone.WarehouseCode,
                                                                    BinCode = serial.BinCode,
                                                                    Remark = "Receiving"
                                                                }),
                                                                CreatedDate = currentDate,
                                                                CreatedBy = userId,
                                                                CreatedName = userName,
                                                                CompanyId = compId,
                                                                IPAddress = ipAddress,
                                                                TransactionTypeId = 1,
                                                                TransactionActionId = 3,
                                                                ActionType = actionType
                                                            }
                                                        }
                                                    });
                                                }

                                                // A bin summary entry is added when the last type
                                                // compares below "mix" in a case-insensitive ordinal
                                                // comparison.
                                                if (String.Compare(actionType, "mix", StringComparison.OrdinalIgnoreCase) == -1)
                                                {
                                                    // The summary joins serial numbers with ">" and
                                                    // totals quantities; for example serials A and B
                                                    // with 2 and 3 give "A>B" and "5". Aggregate throws
                                                    // on an empty list, and the catch below logs the
                                                    // exception.
                                                    var serialNo = serials.Select(x => x.SerialNo).Aggregate((c, n) => c + ">" + n);
                                                    var qty = serials.Select(x => x.Qty).Sum();
                                                    orderTran.Add(new OrderTransactionModel
                                                    {
                                                        DocumentNo = summary.ReceivingNo,
                                                        TransactionId = summary.ReceivingId,
                                                        TransactionDetail = new List<OrderTransactionDetailModel>
                                                        {
                                                            new OrderTransactionDetailModel{
                                                                DetailId = summary.ReceivingDetailId,
                                                                NewValue = JsonConvert.SerializeObject(new {
                                                                    SerialNo = serialNo,
                                                                    Qty = qty.ToString("#"),
                                                                    SKU = serials.FirstOrDefault().ItemCode,
                                                                    ZoneCode = serials.FirstOrDefault().ZoneCode,
                                                                    WarehouseCode = zone.WarehouseCode,
                                                                    BinCode = serials.FirstOrDefault().BinCode,
                                                                    Remark = "Receiving"
                                                                }),
                                                                CreatedDate = currentDate,
                                                                CreatedBy = userId,
                                                                CreatedName = userName,
                                                                CompanyId = compId,
                                                                IPAddress = ipAddress,
                                                                TransactionTypeId = 1,
                                                                TransactionActionId = 3,
                                                                ActionType = "Sum"
                                                            }
                                                        }
                                                    });
                                                }
                                            }
                                        }

                                        var zonePalletDetails = zone.Zone_Pallet;
                                        if (zonePalletDetails != null)
                                        {
                                            foreach (var pallet in zonePalletDetails)
                                            {
                                                var serials = pallet.Zone_Pallet_Serial;
                                                // A pallet is "Pallet-Single" when every serial
                                                // gives the same per-package quantity: Qty divided
                                                // by Packages, or by 1 when the pallet number ends
                                                // in "-P". For example, 20/4 and 15/3 both give 5,
                                                // so the pallet is single.
                                                actionType = !(serials.Select(x => x.Qty / (pallet.PalletNo.EndsWith("-P") ? 1 : x.Packages)).Distinct().Count() > 1) ? "Pallet-Single" : "Pallet-Mix";
                                                foreach (var serial in serials)
                                                {
                                                    orderTran.Add(new OrderTransactionModel
                                                    {
                                                        DocumentNo = summary.ReceivingNo,
                                                        TransactionId = summary.ReceivingId,
                                                        TransactionDetail = new List<OrderTransactionDetailModel>
                                                        {
                                                            new OrderTransactionDetailModel{
                                                                DetailId = summary.ReceivingDetailId,
                                                                NewValue = JsonConvert.SerializeObject(new {
                                                                    SerialNo = serial.SerialNo,
                                                                    Qty = (serial.Qty / ((pallet.PalletNo.EndsWith("-P") && actionType == "Pallet-Mix") ? 1 : serial.Packages)).ToString("#"),
                                                                    PalletNo = serial.ContainerRefNo,
                                                                    Package = serial.Qty / ((pallet.PalletNo.EndsWith("-P") && actionType == "Pallet-Mix") ? 1 : serial.Packages),
                                                                    SKU = serial.ItemCode,
                                                                    ZoneCode = pallet.ZoneCode,
                                                                    WarehouseCode = zone.WarehouseCode,
                                                                    BinCode = serial.BinCode,
                                                                    Remark = "Receiving"
                                                                }),
                                                                CreatedDate = currentDate,
                                                                CreatedBy = userId,
                                                                CreatedName = userName,
                                                                CompanyId = compId,
                                                                IPAddress = ipAddress,
                                                                TransactionTypeId = 1,
                                                                TransactionActionId = 3,
                                                                ActionType = actionType
                                                            }
                                                        }
                                                    });
                                                }

                                                // After the serials, one container-level entry with
                                                // TransactionTypeId 10 joins the pallet's serial
                                                // numbers with ">" and sums their quantities.
                                                orderTran.Add(new OrderTransactionModel
                                                {
                                                    DocumentNo = summary.ReceivingNo,
                                                    TransactionId = summary.ReceivingId,
                                                    TransactionDetail = new List<OrderTransactionDetailModel>
                                                    {
                                                        new OrderTransactionDetailModel{
                                                            DetailId = summary.ReceivingDetailId,
                                                            NewValue = JsonConvert.SerializeObject(new {
                                                                    SerialNo = serials.Select(x => x.SerialNo).Aggregate((c, n) => c + ">" + n),
                                                                    Qty = (serials.Select(x => x.Qty / (pallet.PalletNo.EndsWith("-P") ? 1 : x.Packages)).Sum()).ToString("#"),
                                                                    PalletNo = serials.FirstOrDefault().PalletNo,
                                                                    Package = serials.Sum(x => x.Qty / ((pallet.PalletNo.EndsWith("-P") && actionType == "Pallet-Mix") ? 1 : x.Packages)),
                                                                    SKU = serials.FirstOrDefault().ItemCode,
                                                                    ZoneCode = pallet.ZoneCode,
                                                                    WarehouseCode = zone.WarehouseCode,
                                                                    Remark = "Receiving"
                                                            }),
                                                            CreatedDate = currentDate,
                                                            CreatedBy = userId,
                                                            CreatedName = userName,
                                                            CompanyId = compId,
                                                            IPAddress = ipAddress,
                                                            TransactionTypeId = 10,
                                                            TransactionActionId = 3,
                                                            ActionType = String.Compare(actionType, "Pallet-Mix", StringComparison.OrdinalIgnoreCase) == -1 ? "Container-Single" : actionType
                                                        }
                                                    }
                                                });
                                            }
                                        }
                                    }
                                }

                                // Snapshots and new entries go to the history service together,
                                // and only when at least one entry exists.
                                if (orderTran.Count > 0)
                                {
                                    var transactionService = new TransactionServices();
                                    transactionService.AddHistoryTransaction(orderTran);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Background failures are only logged, labelled with the Receiving
                                // operation type's description.
                                logger.Log(compId, Cyrivel.Core.V2.Helpers.EnumHelper.GetEnumDescription(JsonDataClass.OperationType.Receiving), LogHelper.GetExceptionMessage(ex), null);
                            }
                        });
                        // Set without waiting for the background task, so history failures never
                        // change this response.
                        batchResponse.Success = true;
                        batchResponse.Message = "Serials have done receiving";
                    }
                    else
                    {
                        // Reached only when the request carried no serial list.
                        batchResponse.Success = false;
                        batchResponse.Message = "No items found";
                    }
                }
            }
            else
            {
                // Reached when the access check fails, before any database work.
                batchResponse.Success = false;
                batchResponse.Message = "Not authenticated!";
            }

            // The final return for the success, "No items found" and "Not authenticated!"
            // outcomes.
            return new JsonResult(batchResponse);
        }
    }
}
