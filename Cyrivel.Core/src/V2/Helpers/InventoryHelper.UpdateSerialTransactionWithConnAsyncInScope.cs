/*
 * Writes a batch of serial-level inventory movements as grouped transaction headers with one
 * detail row per serial, all inside a TransactionScope that runs through a deadlock-retry
 * pipeline. Serials are folded in memory into headers keyed by transaction type, item master and
 * inventory flag. Each serial becomes a detail whose source-document column is chosen from its
 * Is…Serial flags, or from its TransactionType when no flag is set. A Dapper Plus context bulk
 * inserts the headers, a hook copies each generated header id into that header's details, and the
 * details are inserted in the same chain before the scope is completed.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Saves the serial rows as one a_item_tran header per distinct (TranType, ItemMasterId,
        /// IsInventoryTransaction) with one detail row per serial; TransactionId is shared by every
        /// header. Exceptions are logged and rethrown, so callers see the failure; nothing is
        /// committed.
        /// </summary>
        public static async Task UpdateSerialTransactionWithConnAsync(string TransactionId, IEnumerable<TransactionModel> serials, int userId, string username, string ipAddress, int compId, TransactionType type)
        {
            // Built before the try so the catch block can log with the caller's IP, user name and
            // action name.
            Cyrivel.Core.Helpers.LogHelper log = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "InventoryHelper",
                ClientIP = ipAddress,
                Username = username,
                Action = "UpdateSerialTransactionWithConnAsync"
            };

            try
            {
                // The whole body, including building rows from serials, sits inside this delegate,
                // so each attempt enumerates serials again and starts from fresh header and detail
                // objects.
                DapperExtensions.pipeline.Execute(() =>
                {
                // Scope and connection are created per attempt; if an attempt throws before
                // Complete, disposing the scope rolls back anything that attempt wrote.
                using (TransactionScope scope = new TransactionScope())
                {
                    // The connection comes from a new Entity Framework context and is created
                    // inside the scope, so its work runs under the ambient transaction; the using
                    // disposes it before the scope ends.
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // Mapping is configured on this context only, so the identity and
                        // after-action setup below applies just to this call's inserts.
                        var context = new DapperPlusContext(conn);
                        // Identity makes the insert read back each header's generated ItemTranId;
                        // the after-action hook then runs for each header.
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).AfterAction((ActionType, x) =>
                        {
                            // Only inserts and merges produce a new id; other action kinds leave
                            // the details untouched.
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                // Stamps the new header id on every detail, which is what lets the
                                // chained detail insert carry the foreign key; without it the
                                // details would keep their default ItemTranId.
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });

                        // In-memory headers, one per distinct group; nothing is written until the
                        // bulk insert at the end.
                        List<a_item_tran> dapper_item_tran = new List<a_item_tran>();
                        foreach (TransactionModel item in serials)
                        {
                            // Linear search over the headers built so far. Every header gets the
                            // TransactionId parameter, so that part of the key always matches, and
                            // grouping really depends on type, item master and inventory flag.
                            // Example: GoodReceive item 5 qty 2, GoodReceive item 5 qty 3 and
                            // PickList item 5 qty 1 give two headers, one with TotalQty 5 and two
                            // details, one with TotalQty 1.
                            a_item_tran dtl = dapper_item_tran.FirstOrDefault(s => s.TransactionId == TransactionId && s.TranType == item.TransactionType.ToString() && s.ItemMasterId == item.ItemMasterId && s.IsInventoryTransaction == item.IsInventoryTransaction);
                            // A match means this serial joins an existing header, whose warehouse,
                            // zone, bin, remark and date stay those of the group's first serial.
                            if (dtl != null)
                            {
                                // Quantities add up per header; a detail's Qty counts here even if
                                // that detail is later filtered out of the insert.
                                dtl.TotalQty = dtl.TotalQty + item.Qty;

                                var dtl_batch = new a_item_tran_detail
                                {
                                    ItemSerialId = item.ItemSerialId,
                                    Qty = item.Qty
                                };
                                // When the serial's TransactionId is zero or negative, none of the
                                // source-document columns are set and the detail carries only the
                                // serial id and quantity.
                                if (item.TransactionId > 0L)
                                {
                                    // Explicit flags take priority over the transaction type. Each
                                    // flag is checked on its own, so if two are true both columns
                                    // receive the same id; for example IsPickingSerial with
                                    // TransactionId 42 sets PickingSerialId to 42 and the rest to
                                    // null.
                                    if (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial)
                                    {
                                        dtl_batch.ReceivingSerialId = item.IsReceivingSerial ? item.TransactionId : null;
                                        dtl_batch.PickingSerialId = item.IsPickingSerial ? item.TransactionId : null;
                                        dtl_batch.PackingSerialId = item.IsPackingSerial ? item.TransactionId : null;
                                        dtl_batch.DeliveryOrderSerialId = item.IsDeliveryOrderSerial ? item.TransactionId : null;
                                        dtl_batch.StockCountEntryId = item.IsStockCountEntry ? item.TransactionId : null;
                                        // These four columns are assigned from a cast of the long
                                        // id to int, while the others take the long value
                                        // directly.
                                        dtl_batch.DisposalSerialId = item.IsDisposalSerial ? (int)item.TransactionId : null;
                                        dtl_batch.WriteOffSerialId = item.IsWriteOffSerial ? (int)item.TransactionId : null;
                                        dtl_batch.DiscrepancySerialId = item.IsDiscrepancySerial ? (int)item.TransactionId : null;
                                        dtl_batch.QcOrderSerialId = item.IsQcOrderSerial ? (int)item.TransactionId : null;
                                        dtl_batch.AdjustmentSerialId = item.IsAdjustmentSerial ? item.TransactionId : null;
                                    }
                                    else
                                    {
                                        // Fallback when no flag is set: the transaction type picks
                                        // the column, so SalesReturn, for example, lands in
                                        // DeliveryOrderSerialId. Types not listed leave every
                                        // column null, and this branch never sets
                                        // AdjustmentSerialId.
                                        dtl_batch.ReceivingSerialId = (item.TransactionType == TransactionType.GoodReceive || item.TransactionType == TransactionType.QcReceive || item.TransactionType == TransactionType.GrnForMasterDo || item.TransactionType == TransactionType.ReceiveReplenish) ? item.TransactionId : null;
                                        dtl_batch.PickingSerialId = item.TransactionType == TransactionType.PickList ? item.TransactionId : null;
                                        dtl_batch.PackingSerialId = item.TransactionType == TransactionType.PackList ? item.TransactionId : null;
                                        dtl_batch.DeliveryOrderSerialId = (item.TransactionType == TransactionType.DeliveryOrder || item.TransactionType == TransactionType.WsDeliveryOrder || item.TransactionType == TransactionType.MasterDeliveryOrder || item.TransactionType == TransactionType.SalesReturn) ? item.TransactionId : null;
                                        dtl_batch.StockCountEntryId = item.TransactionType == TransactionType.StockCountEntry ? item.TransactionId : null;
                                        dtl_batch.DisposalSerialId = (item.TransactionType == TransactionType.Disposal || item.TransactionType == TransactionType.DisposalReplenish) ? (int)item.TransactionId : null;
                                        dtl_batch.WriteOffSerialId = (item.TransactionType == TransactionType.WriteOff || item.TransactionType == TransactionType.WriteOffReplenish) ? (int)item.TransactionId : null;
                                        dtl_batch.DiscrepancySerialId = (item.TransactionType == TransactionType.Discrepancy) ? (int)item.TransactionId : null;
                                        dtl_batch.QcOrderSerialId = (item.TransactionType == TransactionType.Qc) ? (int)item.TransactionId : null;
                                    }
                                }

                                // The detail goes into the header's child collection, which the
                                // chained insert reads later.
                                dtl.a_item_tran_detail.Add(dtl_batch);
                            }
                            else
                            {
                                // The first serial of a new group supplies every header field;
                                // TransactionDate is taken from the local clock when the header is
                                // built.
                                var reserved_tran = new a_item_tran
                                {
                                    TransactionId = TransactionId,
                                    TranType = item.TransactionType.ToString(),
                                    IsInventoryTransaction = item.IsInventoryTransaction,
                                    ItemMasterId = (int)item.ItemMasterId,
                                    TotalQty = item.Qty,
                                    TransactionWarehouseId = item.WarehouseId,
                                    TransactionBy = userId,
                                    TransactionDate = DateTime.Now,
                                    OriginWarehouseId = (item.OriginWarehouse != null) ? item.OriginWarehouse : null,
                                    DestinationWarehouseId = (item.DestinationWarehouse != null) ? item.DestinationWarehouse : null,
                                    OriginZoneId = (item.OriginZone != null) ? item.OriginZone : null,
                                    DestinationZoneId = (item.DestinationZone != null) ? item.DestinationZone : null,
                                    OriginBinId = (item.OriginBin != null) ? item.OriginBin : null,
                                    DestinationBinId = (item.DestinationBin != null) ? item.DestinationBin : null,
                                    Remark = item.Remark,
                                };

                                // The detail and linking logic below repeat the existing-header
                                // branch, so a change to the mapping has to be made in both
                                // places.
                                var dtl_batch = new a_item_tran_detail
                                {
                                    ItemSerialId = item.ItemSerialId,
                                    Qty = item.Qty
                                };
                                if (item.TransactionId > 0L)
                                {
                                    // Same flag-first rule as for an existing header: with
                                    // TransactionId 42 and IsQcOrderSerial set, QcOrderSerialId
                                    // becomes 42.
                                    if (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial)
                                    {
                                        dtl_batch.ReceivingSerialId = item.IsReceivingSerial ? item.TransactionId : null;
                                        dtl_batch.PickingSerialId = item.IsPickingSerial ? item.TransactionId : null;
                                        dtl_batch.PackingSerialId = item.IsPackingSerial ? item.TransactionId : null;
                                        dtl_batch.DeliveryOrderSerialId = item.IsDeliveryOrderSerial ? item.TransactionId : null;
                                        dtl_batch.StockCountEntryId = item.IsStockCountEntry ? item.TransactionId : null;
                                        dtl_batch.DisposalSerialId = item.IsDisposalSerial ? (int)item.TransactionId : null;
                                        dtl_batch.WriteOffSerialId = item.IsWriteOffSerial ? (int)item.TransactionId : null;
                                        dtl_batch.DiscrepancySerialId = item.IsDiscrepancySerial ? (int)item.TransactionId : null;
                                        dtl_batch.QcOrderSerialId = item.IsQcOrderSerial ? (int)item.TransactionId : null;
                                        dtl_batch.AdjustmentSerialId = item.IsAdjustmentSerial ? item.TransactionId : null;
                                    }
                                    else
                                    {
                                        // Same type-based fallback as for an existing header, used
                                        // only when no Is…Serial flag is true.
                                        dtl_batch.ReceivingSerialId = (item.TransactionType == TransactionType.GoodReceive || item.TransactionType == TransactionType.QcReceive || item.TransactionType == TransactionType.GrnForMasterDo || item.TransactionType == TransactionType.ReceiveReplenish) ? item.TransactionId : null;
                                        dtl_batch.PickingSerialId = item.TransactionType == TransactionType.PickList ? item.TransactionId : null;
                                        dtl_batch.PackingSerialId = item.TransactionType == TransactionType.PackList ? item.TransactionId : null;
                                        dtl_batch.DeliveryOrderSerialId = (item.TransactionType == TransactionType.DeliveryOrder || item.TransactionType == TransactionType.WsDeliveryOrder || item.TransactionType == TransactionType.MasterDeliveryOrder || item.TransactionType == TransactionType.SalesReturn) ? item.TransactionId : null;
                                        dtl_batch.StockCountEntryId = item.TransactionType == TransactionType.StockCountEntry ? item.TransactionId : null;
                                        dtl_batch.DisposalSerialId = (item.TransactionType == TransactionType.Disposal || item.TransactionType == TransactionType.DisposalReplenish) ? (int)item.TransactionId : null;
                                        dtl_batch.WriteOffSerialId = (item.TransactionType == TransactionType.WriteOff || item.TransactionType == TransactionType.WriteOffReplenish) ? (int)item.TransactionId : null;
                                        dtl_batch.DiscrepancySerialId = (item.TransactionType == TransactionType.Discrepancy) ? (int)item.TransactionId : null;
                                        dtl_batch.QcOrderSerialId = (item.TransactionType == TransactionType.Qc) ? (int)item.TransactionId : null;
                                    }
                                }

                                // The detail is attached before the header is added, so a later
                                // serial that matches this group finds the header with its first
                                // detail already in place.
                                reserved_tran.a_item_tran_detail.Add(dtl_batch);
                                // Adding the header here makes it visible to the FirstOrDefault
                                // lookup for the remaining serials.
                                dapper_item_tran.Add(reserved_tran);
                            }
                        }

                        // The pipeline retries on deadlock; a retry builds a new scope, connection
                        // and rows, then reruns both inserts.
                        {
                            // Headers are inserted first so the after-action hook can fill
                            // ItemTranId before the details are inserted. Details with
                            // ItemSerialId of zero or less are skipped, although their quantities
                            // are already in TotalQty.
                            context.BulkInsert(dapper_item_tran).AlsoBulkInsert(s => s.a_item_tran_detail.Where(x => x.ItemSerialId > 0L));
                            // Complete only marks the scope; the commit happens when the using
                            // disposes it. If either insert throws, this line is skipped and the
                            // scope rolls back.
                            scope.Complete();
                        }
                    }
                }
                });
            }
            catch (Exception ex)
            {
                // The entry is recorded under the caller's company id and transaction type, with
                // the exception text from LogHelper.
                log.Log(compId, type.ToString(), "Error Transaction: " + LogHelper.GetExceptionMessage(ex));
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
    }
}
