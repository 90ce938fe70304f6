/*
 * Moves received serials, and any serials nested under a pallet, into one target bin of one
 * warehouse. For each serial it also marks its receiving serial as put away, adds that quantity to
 * the receiving detail's putaway quantity, and flags the receiving order as put away once no
 * active detail has quantity left to put away. The PUT action checks API access, resolves the
 * warehouse and bin, and snapshots the affected receiving details as JSON before any change. It
 * then processes the serials in request order and saves. A task that is not awaited re-reads the
 * same receiving rows and compares them with the snapshot to record order transactions. It also
 * starts a stock summary refresh per item and bin. UpdatePalletBin handles pallet children in its
 * own context and calls itself for nested pallets.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Entity;
using Cyrivel.Data.Model;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Microsoft.AspNetCore.Mvc;
using JsonDataClass;
using Cyrivel.Api.Services;
using Newtonsoft.Json;
using Dapper;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Putaway
{
    [Route("api/v1/PRILENOR/Putaway/[controller]")]
    [ApiController]
    public class PutawayController : Controller
    {

        /// <summary>
        /// Supplies the username, user id, company id and company settings used for the access
        /// check, debug logging and the PutawayBy/UpdatedBy stamps.
        /// </summary>
        private readonly IUserService _userService;
        public PutawayController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Returns a JsonBatchResponse with Success false and a message on failed access, an
        /// unknown warehouse or bin, or a null serial list. It does the same on the first serial
        /// that cannot be matched; in that case the changes already made for earlier serials in the
        /// list are saved before returning, so a partial putaway stays in the database.
        /// </summary>
        [Authorize]
        [Route("UpdateSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateSerialBin(JsonItemSerialList putawayList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSerialBin",
            };

            // Access is checked for the Update action on the Putaway controller type together with
            // the client IP; a failure skips all database work and falls through to the "Not
            // authenticated!" response.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // With automatic detection off, SaveChanges does not scan tracked entities on
                    // its own. Edits are persisted only where Entry(...).State is set or where
                    // DetectChanges is called explicitly. The bin change on each matched serial is
                    // never marked by hand, so the DetectChanges calls before the later saves are
                    // what pick it up.
                    db.Configuration.AutoDetectChangesEnabled = false;


                    var serialList = putawayList.ItemSerialList;
                    var serials = await db.a_item_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    var orderTran = new List<OrderTransactionModel>();
                    int userId = _userService.GetUserId();
                    string userName = _userService.GetUsername();
                    string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                    int compId = _userService.GetUserCompanyId();
							// The full incoming request is written to the log only when the user's
							// company has debug mode enabled.
							if (_userService.GetUserCompany().EnableDebugMode)
							{
                    Logger.Log(_userService.GetUserCompanyId(), "Putaway", "Incoming Putaway: " + JsonConvert.SerializeObject(putawayList), null);
							}


                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }
                    // The bin is looked up by code inside the resolved warehouse, so a code that
                    // exists only in another warehouse gives null and an early return.
                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);

                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";
                        return new JsonResult(resp);
                    }

                    // Only a null list is rejected here; an empty list passes, processes nothing
                    // and still reports success.
                    if (serialList != null)
                    {
                        // This block only builds the "before" snapshot; any failure is logged and
                        // leaves orderTran empty, so no order transactions are recorded later, but
                        // the putaway itself still runs.
                        try
                        {
                            using (var conn = new CyrivelDataEntities().Database.Connection)
                            {
                                // Dapper splits each joined row at the ReceivingDetailId column
                                // into a header and a detail, and creates a fresh header per row.
                                // Each returned header therefore holds exactly one detail, which
                                // the Single() call below relies on. The OrderId of each request
                                // item fills the IN list.
                                var result = conn.Query<a_receiving, a_receiving_detail, a_receiving>(
                                    "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid where a.receivingid in @Orders",
                                        (header, detail) =>
                                        {
                                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                            header.a_receiving_detail.Add(detail);
                                            return header;
                                        },
                                        new { Orders = putawayList.ItemSerialList.Select(x=>x.OrderId) },
                                        splitOn: "ReceivingDetailId"
                                    ).ToList();
                                if (result != null)
                                {
                                    // Collapses the per-row headers back into one header per
                                    // ReceivingId and drops repeated detail ids; for example rows
                                    // (7,70), (7,71), (8,80) become order 7 with details 70 and 71
                                    // and order 8 with detail 80.
                                    var purchaseOrder = result.GroupBy(x => x.ReceivingId)
                                        .Select(g =>
                                        {
                                            var order = g.First();
                                            order.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId)
                                            .Select(v =>
                                            {
                                                var detail = v.First();

                                                return detail;
                                            }).ToList();

                                            return order;

                                        }).ToList();
                                    if (purchaseOrder.Count > 0)
                                    {
                                        // One transaction model per receiving order, with each
                                        // detail serialized as JsonOldValue before any putaway
                                        // change, for comparison in the background task.
                                        orderTran = purchaseOrder.Select(x =>
                                                        new OrderTransactionModel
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
                            Logger.Log(compId, "Discrepancy Putaway",
                                LogHelper.GetExceptionMessage(ex)
                                );
                        }


                        // A timestamp string down to milliseconds, shared by every bin transaction
                        // recorded for serials handled directly by this request.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        foreach (var serial in serialList)
                        {
                            // A request item matches by SerialNo, or by EncodedEPC when EpcNo is
                            // given. The serial must also be received and active and currently sit
                            // in a bin whose zone belongs to the resolved warehouse; the first
                            // such row is used.
                            var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                            if (sn != null)
                            {
										if (_userService.GetUserCompany().EnableDebugMode)
										{
                                Logger.Log(compId, "Putaway", "Serial Processing [Serial: " + sn.Serial + "]", null);
										}
                                // The previous bin is kept because the bin transaction below
                                // records both the source and the destination.
                                var originBin = sn.BinId;
                                sn.BinId = bin.BinId;

                                // Pallet children are moved by UpdatePalletBin in a separate
                                // context that saves immediately, before this serial's own changes
                                // are saved.
                                if (sn.IsPallet)
                                    UpdatePalletBin(sn.ItemSerialId, bin.BinId);
                                
                                // Only the first received, active, not yet put away receiving
                                // serial is closed. If there is none, the serial still moves and
                                // its transaction is keyed by ItemSerialId instead.
                                var putawaySerial = sn.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                                if (putawaySerial != null)
                                {
                                    putawaySerial.IsPutaway = true;
                                    putawaySerial.PutawayBy = _userService.GetUserId();
                                    putawaySerial.PutawayDate = DateTime.Now;
                                    // Reloading the detail first makes the increment build on the
                                    // stored value, including increments already saved by earlier
                                    // iterations or by UpdatePalletBin's context; for example
                                    // stored 5 plus Qty 2 gives 7.
                                    await db.Entry(putawaySerial.a_receiving_detail).ReloadAsync();
                                    putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;
                                    // Both entries are marked Modified by hand because automatic
                                    // detection is off; the save runs per serial.
                                    db.Entry(putawaySerial).State = System.Data.Entity.EntityState.Modified;
                                    db.Entry(putawaySerial.a_receiving_detail).State = System.Data.Entity.EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    var rcv = putawaySerial.a_receiving_detail.a_receiving;
                                    // An order is flagged only if it is not yet put away and is
                                    // received or closed, and no active detail has ReceivedQty
                                    // above PutawayQty. Details at 10/10 and 4/4 flag it; one at
                                    // 4/3 does not. These order fields are not marked by hand, so
                                    // the DetectChanges before the next save carries them.
                                    if (!rcv.IsPutaway)
                                    {
                                        if (rcv.IsReceived || rcv.IsClosed)
                                        {
                                            bool anyPutawayQty = rcv.a_receiving_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0 && x.IsActive);
                                            if (!anyPutawayQty)
                                            {
                                                rcv.IsPutaway = true;
                                                rcv.PutawayBy = _userService.GetUserId();
                                                rcv.PutawayDate = DateTime.Now;
                                                rcv.UpdatedBy = _userService.GetUserId();
                                                rcv.UpdatedDate = DateTime.Now;
                                                Logger.Log(compId, "Putaway", "Order Putaway [Order No: " + rcv.ReceivingRefNo + "]", null);
                                            }
                                        }
                                    }
                                    // Records the bin move against the receiving serial. For a
                                    // pallet the package count is passed; for a single serial it
                                    // is 0.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.POUTBI, putawaySerial.ReceivingSerialId);
                                }
                                else
                                {
                                    // Same bin move record as above, but with the item serial id
                                    // as the reference because no open receiving serial was found.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.POUTBI, sn.ItemSerialId);
                                }

                                Logger.Log(compId, "Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Location: " + sn.a_bin.Code + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]", null);
                            }
                            else
                            {
                                // Stops at the first unmatched serial after saving what earlier
                                // iterations changed; the background audit and summary work below
                                // is not started for this request.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                db.ChangeTracker.DetectChanges();
                                await db.SaveChangesAsync();
                                return new JsonResult(resp);
                            }
                        }
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();

                        // Runs without being awaited, so the response does not wait for it. It
                        // works only with values captured earlier in the request: userId,
                        // userName, ipAddress, compId, orderTran, putawayList and bin.
                        _ = Task.Run(async () =>
                        {
                            using (var conn = new CyrivelDataEntities().Database.Connection)
                            {
                                try
                                {
                                    // Re-reads the same receiving orders after the save, collapsed
                                    // the same way as the snapshot, to get their new state.
                                    var result = conn.Query<a_receiving, a_receiving_detail, a_receiving>(
                                        "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid where a.receivingid in @Orders",
                                            (header, detail) =>
                                            {
                                                header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                                header.a_receiving_detail.Add(detail);
                                                return header;
                                            },
                                            new { Orders = putawayList.ItemSerialList.Select(x => x.OrderId) },
                                            splitOn: "ReceivingDetailId"
                                        ).ToList();
                                    if (result != null)
                                    {
                                        var purchaseOrder = result.GroupBy(x => x.ReceivingId)
                                            .Select(g =>
                                            {
                                                var order = g.First();
                                                order.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId)
                                                .Select(v => v.First()).ToList();

                                                return order;

                                            }).ToList();
                                        if (purchaseOrder.Count > 0)
                                        {
                                            foreach (var order in purchaseOrder)
                                            {
                                                // Pairs each re-read detail with its snapshot by
                                                // order and detail id. IsEdited is true when the
                                                // JSON differs, for example when PutawayQty went
                                                // from 5 to 7.
                                                var tran = orderTran.FirstOrDefault(x => x.TransactionId == order.ReceivingId);
                                                if (tran != null)
                                                {
                                                    foreach (var detail in order.a_receiving_detail.ToList())
                                                    {
                                                        var tranDetail = tran.TransactionDetail.FirstOrDefault(x => x.DetailId == detail.ReceivingDetailId);
                                                        if (tranDetail != null)
                                                        {
                                                            tranDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                                            tranDetail.IsEdited = !tranDetail.JsonOldValue.Equals(tranDetail.JsonNewValue);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        if (orderTran.Count > 0)
                                        {
                                            // Order transactions are written only when the
                                            // snapshot produced entries, using the user id, name,
                                            // IP and company captured at request time with the
                                            // Putaway operation.
                                            await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran,userId,userName,ipAddress,compId, OperationType.Putaway);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure in the audit step is only logged; the summary step
                                    // below still runs on the same connection.
                                    Logger.Log(compId, "Discrepancy Putaway",
                                        LogHelper.GetExceptionMessage(ex)
                                        );
                                }

                                var summaries = new List<SummaryModel>();

                                // Loads the bins named by the BinId on each request item, with
                                // their zones attached by splitting each row at the ZoneId column.
                                var Bins = conn.Query<a_bin, a_zone, a_bin>(
                                        "select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds",
                                            (bin, zone) =>
                                            {
                                                bin.a_zone = zone;
                                                return bin;
                                            },
                                            new { BinIds = putawayList.ItemSerialList.Select(x => x.BinId) },
                                            splitOn: "ZoneId"
                                        ).ToList();

                                // Two sets of summaries are built. The first has one entry per
                                // distinct pair of item and request BinId, pointing at that bin
                                // (null if it was not found). The second has one entry per
                                // distinct item, pointing at the target bin. Items A in bin 3
                                // twice and B in bin 4 give (A,3), (B,4), (A,target), (B,target).
                                summaries.AddRange(putawayList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.BinId })
                                                        .Select(f => new SummaryModel
                                                        {
                                                            Bin = Bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId),
                                                            ItemMasterId = f.FirstOrDefault().ItemMasterId
                                                        }).ToList());

                                summaries.AddRange(putawayList.ItemSerialList.GroupBy(x => new { x.ItemMasterId })
                                                     .Select(f => new SummaryModel
                                                     {
                                                         Bin = bin,
                                                         ItemMasterId = f.FirstOrDefault().ItemMasterId
                                                     }).ToList());

                                // The summary refresh is started on yet another task and not
                                // awaited.
                                _ = Task.Run(() =>
                                {
                                    Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, compId);
                                });
                            }

                        });

                        // Success is reported once all serials have been saved, without waiting
                        // for the audit or summary tasks.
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
        /// Moves every serial whose ParentSerialId equals serialId into binId, closes its open
        /// receiving serial and completes the order as the main action does, then calls itself for
        /// children that are pallets. It uses its own context with default change detection and
        /// saves after each step. Each call creates its own transaction id.
        /// </summary>
        void UpdatePalletBin(long serialId, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                // All serial rows are loaded, and the children are filtered in memory.
                var serials = db.a_item_serial.ToList();
                
                var childSerials = serials.Where(x=>x.ParentSerialId == serialId).ToList();

                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                foreach (var childSerial in childSerials)
                {
                    var originBin = childSerial.BinId;
                    // The child's new bin is saved at once, before its receiving serial is
                    // touched.
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    var putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                    if (putawaySerial != null)
                    {
                        putawaySerial.IsPutaway = true;
                        putawaySerial.PutawayBy = _userService.GetUserId();
                        putawaySerial.PutawayDate = DateTime.Now;
                        // Reloads the detail so the increment applies to the stored quantity.
                        // Automatic detection is on in this context, so SaveChanges picks up the
                        // PutawayQty change without its state being set by hand.
                        db.Entry(putawaySerial.a_receiving_detail).Reload();
                        putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;
                        db.Entry(putawaySerial).State = System.Data.Entity.EntityState.Modified;
                        db.SaveChanges();

                        var rcv = putawaySerial.a_receiving_detail.a_receiving;
                        if (!rcv.IsPutaway)
                        {
                            if (rcv.IsReceived || rcv.IsClosed)
                            {
                                // Same completion rule as the main action: no active detail may
                                // still have ReceivedQty above PutawayQty before the order is
                                // flagged.
                                bool anyPutawayQty = rcv.a_receiving_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0 && x.IsActive);
                                if (!anyPutawayQty)
                                {
                                    rcv.IsPutaway = true;
                                    rcv.PutawayBy = _userService.GetUserId();
                                    rcv.PutawayDate = DateTime.Now;
                                    rcv.UpdatedBy = _userService.GetUserId();
                                    rcv.UpdatedDate = DateTime.Now;
                                    db.Entry(rcv).State = System.Data.Entity.EntityState.Modified;
                                    db.SaveChanges();
                                }
                            }
                        }
                        
                        // A bin transaction is recorded only for children that had an open
                        // receiving serial; children without one are moved with no transaction.
                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", childSerial.ItemSerialId, childSerial.IsPallet ? (int)childSerial.Packages : 0, originBin, childSerial.BinId, childSerial.Qty, childSerial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.POUTBI, putawaySerial.ReceivingSerialId);

                    }
                    // The recursion follows ParentSerialId down through each nested pallet, moving
                    // every level to the same bin.
                    if (childSerial.IsPallet)
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                }
            }
        }
    }
}
