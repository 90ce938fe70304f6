/*
 * Three receiving endpoints share one pattern: check API access, resolve the warehouse, validate
 * the request, then write through an Entity Framework context. Discrepancy putaway checks every
 * requested serial before changing any of them. It then marks the matching discrepancy serials as
 * put away, moves each serial into the target bin and records a bin transaction for it. After that
 * it starts background work for a follow-up update and notifications, using pre-change snapshots
 * taken with Dapper. Pairing creates new received serials for one item master and unit of measure
 * in the warehouse staging bin and updates the stock summaries. The bin suggestion endpoint only
 * checks access and delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Data.Entity;
using Dapper;
using Cyrivel.Data.Model;
using System.Threading.Tasks;
using JsonDataClass.Standard;
using System.Transactions;
using System.Linq.Expressions;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Models;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Puts away received serials that belong to discrepancy orders into one bin. The first
        /// loop validates the whole list, and any failure returns before anything is written. The
        /// second loop applies the changes, saving each discrepancy serial as it goes and saving
        /// the remaining tracked changes once at the end.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // The logger carries controller, action, user and client IP, so the Log calls below
            // only pass the company, a category and the message.
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDiscrepancyOrderSerialBin"
            };

            // Access needs the Update action on the Receive controller; otherwise the response is
            // "Not authenticated!" and no data is loaded.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Receive.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Automatic change detection is off. Edits to tracked entities reach the
                    // database only through the explicit Modified state set below or the
                    // DetectChanges call before the final save.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var serialList = putawayList.ItemSerialList;

                    // The full serial and discrepancy tables are loaded, and every later lookup by
                    // serial number or order id runs in memory against these lists.
                    var serials = await db.a_item_serial.ToListAsync();
                    var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                    var packings = await db.a_packing.ToListAsync();
                    var pickingSerials = await db.a_picking_serial.ToListAsync();

                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    var orderTran = new List<OrderTransactionModel>();

                    int userId = _userService.GetUserId();
                    string userName = _userService.GetUsername();
                    int compId = _userService.GetUserCompanyId();
                    string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

                    // In debug mode the whole incoming request is serialized into the log before
                    // any validation.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Incoming Putaway: " + JsonConvert.SerializeObject(putawayList));
                    }

                    // An unknown warehouse ends the request early and echoes the requested
                    // warehouse code.
                    if (wareHouse is null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }

                    // The bin is looked up only within the resolved warehouse, so a bin code from
                    // another warehouse counts as not found.
                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);

                    if (bin is null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }

                    // A null serial list skips all processing and ends with "No items found"; an
                    // empty list passes this check and simply changes nothing.
                    if (!(serialList is null))
                    {
                        List<a_discrepancy> queryResults;
                        try
                        {
                            // The snapshot query runs on its own connection from a fresh context,
                            // so it sees stored values from before any change made in this
                            // request.
                            using (System.Data.Common.DbConnection connection = new CyrivelDataEntities().Database.Connection)
                            {
                                var sql = @"select * from a_discrepancy a inner join a_discrepancy_detail b on a.discrepancyid = b.discrepancyid where a.discrepancyid in @Orders";
                                // Dapper builds a new header for each joined row, so every header
                                // carries exactly the one detail added here; this is why Single()
                                // holds in the grouping below.
                                Func<a_discrepancy, a_discrepancy_detail, a_discrepancy> map = (header, detail) =>
                                {
                                    header.a_discrepancy_detail = header.a_discrepancy_detail ?? new List<a_discrepancy_detail>();
                                    header.a_discrepancy_detail.Add(detail);
                                    return header;
                                };
                                // splitOn makes the columns from DiscrepancyDetailId onward map to
                                // the detail object. The order id list is expanded into the IN
                                // clause, and repeated order ids do not duplicate rows.
                                queryResults = connection.Query(sql, map, new { Orders = putawayList.ItemSerialList.Select(x => x.OrderId) }, splitOn: "DiscrepancyDetailId").ToList();
                            }
                            if (!(queryResults is null))
                            {
                                // The per-row headers are merged back into one header per order,
                                // and repeated detail ids are collapsed. For example, rows
                                // (D1,d10), (D1,d11), (D1,d10) and (D2,d20) give D1 with [d10,d11]
                                // and D2 with [d20].
                                var groupedResults = queryResults.GroupBy(x => x.DiscrepancyId).Select(g =>
                                {
                                    var discrepancy = g.First();
                                    discrepancy.a_discrepancy_detail = g.Select(p => p.a_discrepancy_detail.Single()).ToList().GroupBy(a => a.DiscrepancyDetailId).Select(v =>
                                    {
                                        return v.First();
                                    }).ToList();
                                    return discrepancy;
                                }).ToList();
                                if (groupedResults.Count > 0)
                                {
                                    // Each order becomes a transaction model whose details hold
                                    // the serialized pre-change detail as the old value, which is
                                    // later handed to the background update.
                                    orderTran = groupedResults.Select(x => new OrderTransactionModel
                                    {
                                        TransactionId = x.DiscrepancyId,
                                        OrderType = OrderType.Discrepancy,
                                        TransactionDetail = x.a_discrepancy_detail.Select(d => new OrderTransactionDetailModel
                                        {
                                            DetailId = d.DiscrepancyDetailId,
                                            JsonOldValue = JsonConvert.SerializeObject(d)
                                        }).ToList()
                                    }).ToList();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed snapshot is only logged, and putaway continues with an
                            // empty transaction list.
                            Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex));
                        }

                        // One timestamp id, precise to the millisecond, is shared by every bin
                        // transaction written in this request, so the moves can be grouped as one
                        // batch.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Validation pass: each entry needs an existing discrepancy order id and a
                        // serial that is both received and active. The first failure is reported,
                        // and a missing order is reported as a delivery order.
                        foreach (JsonItemSerial serial in serialList)
                        {
                            bool orderFound = discrepancyOrders.Any(x => x.DiscrepancyId == serial.OrderId);
                            if (!orderFound || !serials.Any(x => x.Serial == serial.SerialNo && x.IsReceived && x.IsActive))
                            {
                                resp.Success = false;
                                resp.Message = !orderFound ? "Delivery order " + serial.OrderNo + " not found" : "Serial: " + serial.SerialNo + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }
                        }

                        // Apply pass: changes happen only here, after the whole list has passed
                        // validation.
                        foreach (JsonItemSerial serial in serialList)
                        {
                            var discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyId == serial.OrderId);
                            if (!(discrepancyOrder is null))
                            {
                                var sn = serials.FirstOrDefault(x => x.Serial == serial.SerialNo && x.IsReceived && x.IsActive);
                                if (!(sn is null))
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Discrepancy Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }

                                    a_discrepancy_detail discrepancyOrderDetail = null;

                                    // get matched item master disc order details
                                    discrepancyOrderDetail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive && (x.ReceivedQty - x.PutawayQty) > 0);

                                    if (!(discrepancyOrderDetail is null))
                                    {
                                        // Package serials are matched through the packing serial's
                                        // picking serial, other serials through the picking serial
                                        // directly. Only received serials not yet put away
                                        // qualify, so a repeated request finds nothing left to
                                        // match.
                                        var discrepancySerial = serial.IsPackage ?
                                            discrepancyOrderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId && x.IsReceived && !x.IsPutaway)
                                            : discrepancyOrderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId && x.IsReceived && !x.IsPutaway);
                                        
                                        if (!(discrepancySerial is null))
                                        {
                                            // PutawayQty grows by the serial quantity on the
                                            // in-memory detail. For example, received 10 with
                                            // putaway 4 and a serial qty of 6 leaves 0 remaining,
                                            // so the next serial for the same item looks for
                                            // another detail.
                                            discrepancySerial.IsPutaway = true;
                                            discrepancySerial.PutawayDate = DateTime.Now;
                                            discrepancySerial.PutawayBy = _userService.GetUserId();
                                            discrepancySerial.a_discrepancy_detail.PutawayQty += sn.Qty;
                                            // Only the discrepancy serial is marked Modified, so
                                            // this save persists it alone. The detail's new
                                            // PutawayQty is written by the final save after
                                            // DetectChanges.
                                            db.Entry(discrepancySerial).State = EntityState.Modified;
                                            // Saving per serial means serials handled before a
                                            // later exception stay committed.
                                            await db.SaveChangesAsync();

                                            // The original bin is captured before reassignment
                                            // because the transaction record needs both the source
                                            // and the destination bin.
                                            int origBinId = sn.BinId;
                                            int origZoneId = sn.a_bin.ZoneId;

                                            sn.BinId = bin.BinId;
                                            // The move is recorded under the shared transaction id
                                            // with the discrepancy serial id as the reference. The
                                            // package count is passed only for pallets; other
                                            // serials pass 0.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, 
                                                sn.IsPallet ? sn.Packages.Value : 0, origBinId, sn.BinId, sn.Qty,
                                                sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.ReceiveV2, discrepancySerial.DiscrepancySerialId, null, null);

                                            // This putaway entry is logged whether or not debug
                                            // mode is on.
                                            Logger.Log(compId, "Discrepancy Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Location: " +
                                                                      sn.a_bin.Code + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");

                                            // update pallet child bin based on id
                                            if (sn.IsPallet) UpdatePalletBin(sn.ItemSerialId, sn.BinId);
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

                                // update discrepancy order flag
                                if (!discrepancyOrder.IsPutaway && (discrepancyOrder.IsReceived || discrepancyOrder.IsClosed))
                                {
                                    var hasRemainingQty = discrepancyOrder.a_discrepancy_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0);
                                    if (!hasRemainingQty)
                                    {
                                        discrepancyOrder.IsPutaway = true;
                                        discrepancyOrder.PutawayDate = DateTime.Now;
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }
                        }

                        // Automatic detection is off, so this call is what picks up the bin moves,
                        // detail quantities and order flags before the final save.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        // The follow-up update is started without being awaited. It gets the
                        // pre-change snapshots plus user, IP and bin values copied earlier, so it
                        // does not rely on the request's HttpContext.
                        _ = Task.Run(async () => await RUpdateDiscrepancyPaway(putawayList, Logger, orderTran, userId, userName, ipAddress, compId, bin));

                        // push notification jobs
                        _ = Task.Run(async () =>
                        {
                            // Warehouse-level live notifications are sent only for a positive
                            // warehouse id, and the company push only for a positive company id.
                            // This task is also not awaited, so the response does not wait for any
                            // notification.
                            if (wareHouse.WarehouseId > 0)
                            {
                                // sse notify
                                await Receiving.SseNotifyOrderStatus(wareHouse.WarehouseId);
                            }
                            if (wareHouse.a_entity.a_entity_group.CompanyId > 0)
                            {
                                // api push
                                await StandardHelper.PushWaitingOrderNotification(wareHouse.a_entity.a_entity_group.CompanyId);
                            }
                            if (wareHouse.WarehouseId > 0)
                            {
                                // sse nofify
                                await Inventory.SseNotifyGetItemSerialList(wareHouse.WarehouseId);
                            }
                        });

                        // Success is reported once the final save completes, regardless of whether
                        // the background tasks have finished.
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

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Creates new received, active serials for one item master and unit of measure and places
        /// them in the warehouse staging bin. The batch is rejected if any requested serial number
        /// already exists as an active serial. Stock summaries and a serial transaction are then
        /// written for each created serial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreatePairingSerial")]
        [HttpPost]
        public async Task<JsonResult> CreatePairingSerial(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePairingSerial"
            };

            // Access needs the Create action on the Pairing controller.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Pairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = receivingList.ItemSerialList;
                    // All stored serials are loaded so the duplicate check below can run in
                    // memory.
                    var serials = await db.a_item_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Incoming Pairing: " + JsonConvert.SerializeObject(receivingList));
                    }

                    if (wareHouse is null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }

                    // The company id used for logging comes from the warehouse's entity group, not
                    // from the signed-in user.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (!(serialList is null))
                    {
                        // Without a staging bin the request fails as "Receiving bin not found"
                        // before the item lookups run.
                        var stagingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false);

                        if (stagingBinId.HasValue)
                        {
                            // The item master must be active and match the requested code; the
                            // unit of measure must be active and belong to that item master.
                            var itemMaster =
                                await db.a_item_master.FirstOrDefaultAsync(x =>
                                    x.Code == receivingList.Master.ItemMasterCode && x.IsActive);

                            if (!(itemMaster is null))
                            {
                                var uomMaster = await db.a_item_uom.FirstOrDefaultAsync(x =>
                                    x.Code == receivingList.Master.ItemUomCode && x.IsActive &&
                                    x.ItemMasterId == itemMaster.ItemMasterId);

                                if (!(uomMaster is null))
                                {
                                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                    // Request serials are checked only against active stored
                                    // serials. The first clash in request order is reported, and
                                    // nothing is created.
                                    var existingSerial = serialList.FirstOrDefault(s => serials.Any(x => x.Serial == s.SerialNo && x.IsActive));
                                    if (!(existingSerial is null))
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + existingSerial.SerialNo + " already exists";

                                        return new JsonResult(resp);
                                    }
                                    foreach (var serial in serialList)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Pairing Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                                        }

                                        // The encoded EPC is set to the serial number itself, the
                                        // serial starts in the staging bin, and it is already
                                        // flagged as received.
                                        var newSerial = new a_item_serial
                                        {
                                            Serial = serial.SerialNo,
                                            EncodedEPC = serial.SerialNo,
                                            Qty = serial.Qty,
                                            IsReceived = true,
                                            ReceivedBy = _userService.GetUserId(),
                                            ReceivedDate = DateTime.Now,
                                            BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false)
                                                .Value,
                                            ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = uomMaster.ItemUomId,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = DateTime.Now,
                                            PrintedCount = 0,
                                            IsActive = true
                                        };
                                        db.a_item_serial.Add(newSerial);
                                        // Saving here assigns the new ItemSerialId, which the
                                        // transaction record below needs. Serials created before a
                                        // later failure remain saved.
                                        await db.SaveChangesAsync();

                                        // The serial quantity is added to the warehouse, bin, zone
                                        // and company item-master summaries, each derived from the
                                        // serial's bin.
                                        InventoryHelper.UpdateWarehouseSummary(
                                            StandardHelper.GetWarehouseIdByBin(newSerial.BinId),
                                            newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                        InventoryHelper.UpdateBinSummary(newSerial.BinId, newSerial.ItemMasterId.Value,
                                            newSerial.ItemUomId.Value, newSerial.Qty);
                                        InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(newSerial.BinId),
                                            newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                        InventoryHelper.UpdateItemMasterSummary(
                                            StandardHelper.GetCompanyIdByBin(newSerial.BinId),
                                            newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);

                                        // The transaction uses the ad-hoc pairing type, shares the
                                        // per-request timestamp id, and uses the new serial's own
                                        // id as the reference id.
                                        InventoryHelper.UpdateSerialTransaction(transactionId, "Ad-Hoc Pairing", newSerial.ItemSerialId,
                                            newSerial.IsPallet ? newSerial.Packages.Value : 0,
                                            newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.AdHocPair, newSerial.ItemSerialId, null, null, null);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Item UOM: " + receivingList.Master.ItemUomCode +
                                                   " not found";

                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Item code: " + receivingList.Master.ItemMasterCode +
                                               " not found";

                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Receiving bin not found";

                            return new JsonResult(resp);
                        }


                        // Success is reported only after every serial in the list has been created
                        // and its summaries updated.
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

        /// <summary>
        /// Uses the same Update-on-Receive access check as putaway and returns the helper's bin
        /// response unchanged. On failure it returns an empty response marked as not authenticated.
        /// </summary>
        [Authorize]
        [Route("GetPutawayBinSuggestion")]
        [HttpGet]
        public async Task<JsonResult> GetPutawayBinSuggestion(string Serial, int WarehouseId)
        {
            var resp = new JsonBinResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Receive.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Receiving.GetPutawayBinSuggestionStandard(Serial, WarehouseId);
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
