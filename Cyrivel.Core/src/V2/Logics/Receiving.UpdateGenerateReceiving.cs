/*
 * Posts a receiving scan for one order inside its own transaction. It first checks that the order
 * is still open, that at least one serial was scanned, that no scanned serial is already received,
 * and that the warehouse has a receiving staging bin. It then marks the item serials and receiving
 * serials received, recomputes received quantities on the details, and closes the order once every
 * detail is fully received. Finally it writes stock transaction lines and merges bin, zone,
 * warehouse and item-master summaries with their logs. Plain Dapper calls and the bulk
 * DapperPlusContext share one connection, and the context's entity mappings must be set up before
 * any bulk call uses them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass.HHT;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns Success false with a message on the first failed check, or Success true once all
        /// writes are done. userId is stamped on every updated row, and compId is used only for the
        /// item-master summary.
        /// </summary>
        public static async Task<JsonResponse> UpdateGenerateReceiving(JsonReceivingPosting requestBody, int userId, int compId)
        {
            JsonResponse resp = new JsonResponse();

            // RequiresNew keeps this work out of any surrounding transaction. Enabled async flow
            // lets the ambient transaction follow the method across its awaits. If the method
            // returns early or throws, the scope is disposed without Complete, so nothing written
            // inside it is committed. The whole posting must finish within the one-minute timeout.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            }, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Dapper queries and the bulk context below both use this one connection, so all
                // their reads and writes take part in the same transaction.
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // Maps a_item_tran with its identity key. The detail navigation is ignored
                        // so the parent insert writes only its own columns.
                        context.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    // Runs after the parent rows are inserted or merged and their
                                    // identities are known. It copies each new ItemTranId onto
                                    // that parent's detail rows, so the later AlsoBulkInsert of
                                    // details carries the right foreign key.
                                    x.a_item_tran_detail.ToList().ForEach(s => { s.ItemTranId = x.ItemTranId; });

                                }


                            });


                        // Log tables need only their identity key, since they have no children of
                        // their own.
                        context.Entity<a_item_master_summary_log>()
                            .Table("a_item_master_summary_log")
                            .Identity(x => x.ItemMasterSummaryLogId);


                        // Same parent-then-child key copy as for a_item_tran, here from the
                        // item-master summary to its log rows.
                        context.Entity<a_item_master_summary>()
                            .Table("a_item_master_summary")
                            .Identity(x => x.ItemMasterSummaryId)
                            .Ignore(x => x.a_item_master_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                // After a merge the identity holds either the existing row's id or
                                // the newly inserted one, so log rows attach to the right summary
                                // row in both cases.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_item_master_summary_log.ToList().ForEach(s => { s.ItemMasterSummaryId = x.ItemMasterSummaryId; });

                                }


                            });

                        // Warehouse summary log rows are written through AlsoBulkMerge after their
                        // parent summary.
                        context.Entity<a_warehouse_summary_log>()
                            .Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);


                        // Warehouse summary mapping. Its log rows get WarehouseSummaryId after
                        // each insert or merge.
                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });

                                }


                            });

                        // Zone summary log mapping, keyed only by its identity.
                        context.Entity<a_zone_summary_log>()
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);


                        // Zone summary mapping. Its log rows get ZoneSummaryId after each insert
                        // or merge.
                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });

                                }


                            });

                        // Bin summary log mapping, keyed only by its identity.
                        context.Entity<a_bin_summary_log>()
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);


                        // Bin summary mapping. Its log rows get BinSummaryId after each insert or
                        // merge.
                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });

                                }


                            });

                        // The order counts as closed if any one of these holds: already received,
                        // inactive, cancelled or closed. A returned row means the posting is
                        // refused.
                        string checkStatusSQL = @"SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND (IsReceived OR NOT IsActive OR IsCancelled OR IsClosed)";
                        IEnumerable<ulong> checkIsReceived = await connection.QueryAsync<ulong>(checkStatusSQL, new
                        {
                            OrderId = requestBody.OrderId
                        }).ConfigureAwait(false);

                        // Refuses the posting before any write, so disposing the scope has nothing
                        // to roll back.
                        if (checkIsReceived.Any())
                        {
                            resp.Success = false;
                            resp.Message = "Order has been closed or deactivated";
                            return resp;
                        }

                        // This query is deferred: every later use enumerates requestBody again.
                        // Only serials flagged IsScan are posted, and unscanned serials on the
                        // same details are left untouched.
                        IEnumerable<ulong> itemSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan).Select(x => x.ItemSerialId);
                        // An empty scan list is refused here, so the IN lists below always get at
                        // least one id.
                        if (!itemSerialList.Any())
                        {
                            resp.Success = false;
                            resp.Message = "No serial submitted";
                            return resp;
                        }

                        // Rejects the whole posting if even one scanned serial is already active
                        // and received, so a serial is never counted into stock twice.
                        // The scanned serial rows are locked first, so a concurrent posting of the
                        // same serials waits here until this transaction ends and then sees them received.
                        string lockSQL = $@"SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @ItemSerialId FOR UPDATE";
                        // The returned ids are discarded; the query is run only to take the row
                        // locks.
                        await connection.QueryAsync<ulong>(lockSQL, new { ItemSerialId = itemSerialList }).ConfigureAwait(false);
                        // A serial blocks the posting only if it is both active and already
                        // received; an inactive received serial does not.
                        string receivedCheckSQL = $@"SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @ItemSerialId AND IsActive AND IsReceived";
                        if ((await connection.QueryAsync<ulong>(receivedCheckSQL, new { ItemSerialId = itemSerialList })).Any())
                        {
                            resp.Success = false;
                            resp.Message = "Some serials has been received before, please clear and try again";
                            return resp;
                        }

                        // The flags are passed through as given. The returned bin is used later as
                        // the target location for every summary row.
                        a_bin receivingStagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, true, false, false);

                        // Checked before the first update, so a missing staging bin refuses the
                        // posting without changing any serial.
                        if (receivingStagingBin == null)
                        {
                            resp.Success = false;
                            resp.Message = "No receiving staging bin in this location";
                            return resp;
                        }

                        // Marks every scanned item serial received by this user. Each statement
                        // reads DateTime.Now on its own, so timestamps can differ by a few
                        // milliseconds between tables.
                        string sql = $@"UPDATE a_item_serial SET IsReceived = true, ReceivedBy = @UserId, ReceivedDate = @UpdatedDate, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @ItemSerialId";
                        await connection.ExecuteAsync(sql, new
                        {
                            ItemSerialId = itemSerialList,
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);


                        // These OrderSerialId values are matched against
                        // a_receiving_serial.ReceivingSerialId in the next statement.
                        IEnumerable<ulong> orderSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan).Select(x => x.OrderSerialId);

                        string rsSQL = $@"UPDATE a_receiving_serial SET IsReceived = true, ReceivedBy = @UserId, ReceivedDate = @UpdatedDate WHERE ReceivingSerialId IN @OrderSerialId";

                        await connection.ExecuteAsync(rsSQL, new
                        {
                            OrderSerialId = orderSerialList,
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Recomputes each requested detail's ReceivedQty from its serial rows,
                        // treating the booleans as 0 or 1. For example, serials with Qty 1, 1, 2
                        // where only the first and third are active and received give 1 + 2 = 3.
                        // The WHERE on rserial drops details with no serial rows, so those keep
                        // their old value. The outer WHERE limits updates to details of this
                        // order.
                        string rdSQL = $@"
                                                        UPDATE
                                                            a_receiving_detail AS rdtl
                                                        INNER JOIN 
                                                        (
                                                            SELECT 
                                                                rdtl.ReceivingDetailId,
                                                                SUM(rserial.Qty * rserial.IsActive * rserial.IsReceived) AS ReceivedQty
                                                            FROM a_receiving_detail rdtl
                                                            LEFT JOIN a_receiving_serial rserial
                                                                ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                                            WHERE rserial.ReceivingDetailId IN @DetailId
                                                            GROUP BY rdtl.ReceivingDetailId
                                                        ) AS rsummary
                                                            ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                        SET rdtl.ReceivedQty = rsummary.ReceivedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                        WHERE rdtl.ReceivingId = @OrderId
                        ";

                        // DetailId comes from every detail in the request, including details with
                        // no scanned serial, so their totals are also refreshed.
                        await connection.ExecuteAsync(rdSQL, new
                        {
                            DetailId = requestBody.Details.Select(x => x.DetailId),
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            OrderId = requestBody.OrderId
                        }).ConfigureAwait(false);

                        // Marks the whole order received only when the sum of Qty equals the sum
                        // of ReceivedQty over all its details. For example, totals of 10 against 7
                        // leave the order open, and a later posting that raises ReceivedQty to 10
                        // closes it. This depends on the detail totals just written above.
                        string rSQL = $@"
                                                        UPDATE
                                                            a_receiving rcv
                                                        INNER JOIN 
                                                        (
                                                            SELECT
                                                                ReceivingId,
                                                                SUM(Qty) AS TotalQty,
                                                                SUM(ReceivedQty) AS ReceivedQty
                                                            FROM a_receiving_detail
                                                            WHERE ReceivingId = @OrderId
                                                            GROUP BY ReceivingId
                                                        ) AS rsummary
                                                            ON rcv.ReceivingId = rsummary.ReceivingId
                                                        SET rcv.IsReceived = true, rcv.ReceivedBy = @UserId, rcv.ReceivedDate = @UpdatedDate, 
                                                            rcv.UpdatedBy = @UserId, rcv.UpdatedDate = @UpdatedDate
                                                        WHERE rsummary.TotalQty = rsummary.ReceivedQty
                        ";

                        // Runs after the detail update on the same transaction, so it reads the
                        // new ReceivedQty values.
                        await connection.ExecuteAsync(rSQL, new
                        {
                            OrderId = requestBody.OrderId,
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Each returned row becomes one stock transaction line keyed by its
                        // receiving serial, with the request warehouse and transaction type Receiving.
                        string getItemTranSerialSQL = $@"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            rserial.ReceivingSerialId AS TransactionId,
                                                            iserial.Qty AS Qty,
                                                            iserial.ItemMasterId AS ItemMasterId,
                                                            iserial.ItemUomId AS ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_receiving_serial rserial
                                                        INNER JOIN a_item_serial iserial
                                                            ON rserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE iserial.ItemSerialId IN @ItemSerialId AND rserial.IsActive AND rserial.IsReceived AND iserial.IsActive AND iserial.IsReceived
                        ";

                        // Reads only pairs where both the receiving serial and the item serial are
                        // active and received. Serials just marked by the updates above are
                        // therefore included. Dapper buffers the result by default, so the two
                        // later uses do not query again.
                        IEnumerable<TransactionModel> transactionModels = await connection.QueryAsync<TransactionModel>(getItemTranSerialSQL, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.Receiving,
                            ItemSerialId = itemSerialList
                        }).ConfigureAwait(false);

                        // The first argument is a 17-digit timestamp string running from year down
                        // to milliseconds. The other arguments are passed as given.
                        List<a_item_tran> models = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), transactionModels, true, userId, "");

                        // Skips the bulk call when the helper returns no rows.
                        if (models.Any())
                        {
                            // Inserts parents first; the AfterAction mapping then fills ItemTranId
                            // on each detail before the details are inserted.
                            context.BulkInsert(models).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        //inventory summary pocedure

                        List<SummaryModelSimple> summaryModels = transactionModels.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select(x => new SummaryModelSimple
                        {
                            BinDetail = new BinDetailSimple { BinId = receivingStagingBin.BinId, ZoneId = receivingStagingBin.ZoneId, WarehouseId = receivingStagingBin.a_zone.WarehouseId },
                            ItemMasterId = x.Key.ItemMasterId.Value,
                            ItemUomId = x.Key.ItemUomId.Value
                        }).ToList();

                        // summaryModels holds one entry per distinct item master and UOM pair, and
                        // every entry points at the receiving staging bin, its zone and the zone's
                        // warehouse. The .Value calls throw if a returned row has a null
                        // ItemMasterId or ItemUomId.
                        InventorySummary inventorySummary = new InventorySummary
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaryModels, connection).ConfigureAwait(false)
                        };

                        // Bin summaries are merged first, so the zone step that follows runs after
                        // them on the same connection and transaction.
                        if (inventorySummary.BinSummaryList.Any())
                        {
                            context.BulkMerge(inventorySummary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }


                        // Called only after the bin merge has completed.
                        inventorySummary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaryModels, connection).ConfigureAwait(false);

                        // The zone merge must finish before the warehouse summary step, which
                        // comes next.
                        if (inventorySummary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySummary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }


                        // Called only after the zone merge has completed.
                        inventorySummary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaryModels, connection).ConfigureAwait(false);

                        // The warehouse merge must finish before the item-master step.
                        if (inventorySummary.WarehouseSummaryList.Any())
                        {
                            context.BulkMerge(inventorySummary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                        }


                        // The only summary step that takes compId. It runs last, after the
                        // warehouse merge.
                        inventorySummary.ItemMasterSummaryList = await InventoryHelper.GetItemMasterSummaryFromWarehouseSummary(summaryModels, compId, connection).ConfigureAwait(false);

                        // Merges the item-master summaries, then their logs, with keys copied by
                        // the AfterAction mapping.
                        if (inventorySummary.ItemMasterSummaryList.Any())
                        {
                            context.BulkMerge(inventorySummary.ItemMasterSummaryList).AlsoBulkMerge(summary => summary.a_item_master_summary_log);
                        }

                    }
                }

                // Reached only after every check passed and every write succeeded. Success is set
                // after Complete, so a failure inside the scope never reports success.
                scope.Complete();
                resp.Success = true;
            }

            // Commit happens when the scope is disposed just above. Success stays true only if
            // that commit does not throw.
            return resp;
        }
    }
}
