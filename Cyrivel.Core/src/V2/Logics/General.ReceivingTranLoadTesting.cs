/*
 * Simulates a warehouse receipt for load testing. It picks one open receiving order whose
 * reference starts with TEST and takes a random set of its pending item lines. It attaches free
 * item serials to those lines, recomputes received quantities and moves the serials into the
 * warehouse's receiving staging bin. It then writes item transactions and merges bin, zone and
 * warehouse summaries with their logs. Dapper queries and DapperPlus bulk operations share the
 * Entity Framework connection inside one TransactionScope, and any early return leaves the scope
 * without Complete, so nothing is committed.
 */
using Cyrivel.Data.Model;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using Dapper;
using System.Data;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class General
    {
        /// <summary>
        /// userId stamps every created or updated row, orderLineNumLimit caps how many grouped item
        /// lines are processed, and serialCountPerLine caps serials per line. Success is true
        /// whenever the scope completes, which includes the case where no pending lines or no free
        /// serials are found and nothing is written.
        /// </summary>
        public static async Task<JsonResponse> ReceivingTranLoadTesting(int userId, int orderLineNumLimit, int serialCountPerLine)
        {
            JsonResponse resp = new JsonResponse();

            // ReadCommitted with a one-minute timeout; if the whole run takes longer, the ambient
            // transaction is aborted and the run fails instead of committing.
            TransactionOptions transactionOptions = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Async flow must be enabled because every await uses ConfigureAwait(false); without
            // it the ambient transaction would not follow the continuations onto other threads.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (CyrivelDataEntities ctx = new CyrivelDataEntities())
                {
                    // The bulk context wraps the same connection the Dapper queries use, so bulk
                    // writes and raw SQL act on one connection within the same scope.
                    using (DapperPlusContext plusCtx = new DapperPlusContext(ctx.Database.Connection))
                    {
                        // Each mapping names the table after the entity class and marks the
                        // identity column, so generated keys are written back into the objects
                        // after a bulk insert or merge.
                        plusCtx.Entity<a_receiving_serial>().Table(nameof(a_receiving_serial)).Identity(x => x.ReceivingSerialId);
                        plusCtx.Entity<a_item_tran_detail>().Table(nameof(a_item_tran_detail)).Identity(x => x.ItemTranDetailId);
                        // The detail collection is ignored for the parent row itself; after an
                        // insert or merge, the AfterAction copies the new ItemTranId into each
                        // detail. That is what lets the AlsoBulkInsert on the details carry the
                        // parent key, and it only works because the parent is written first.
                        plusCtx.Entity<a_item_tran>().Table(nameof(a_item_tran)).Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });

                        plusCtx.Entity<a_warehouse_summary_log>().Table(nameof(a_warehouse_summary_log)).Identity(x => x.WarehouseSummaryLogId);
                        // Same parent-then-log key propagation as the item transaction mapping,
                        // used by the warehouse summary merge further down; the zone and bin pairs
                        // below repeat it.
                        plusCtx.Entity<a_warehouse_summary>().Table(nameof(a_warehouse_summary)).Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                        plusCtx.Entity<a_zone_summary_log>().Table(nameof(a_zone_summary_log)).Identity(x => x.ZoneSummaryLogId);
                        plusCtx.Entity<a_zone_summary>().Table(nameof(a_zone_summary)).Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });

                        plusCtx.Entity<a_bin_summary_log>().Table(nameof(a_bin_summary_log)).Identity(x => x.BinSummaryLogId);
                        plusCtx.Entity<a_bin_summary>().Table(nameof(a_bin_summary)).Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });

                        // LIMIT 1 without ORDER BY means any one matching open, active,
                        // uncancelled TEST order may be chosen.
                        string checkQuery = $@"SELECT * FROM a_receiving WHERE ReceivingRefNo LIKE 'TEST%' AND IsActive AND NOT IsClosed AND NOT IsCancelled LIMIT 1";

                        a_receiving selectedRcv = await ctx.Database.Connection.QueryFirstOrDefaultAsync<a_receiving>(checkQuery).ConfigureAwait(false);

                        if (selectedRcv != null)
                        {
                            // Outstanding quantity is summed per item and unit, and the highest
                            // detail id in each group becomes the line that serials attach to. For
                            // example, two lines of one item with Qty 10 / received 4 and Qty 5 /
                            // received 0 give PendingQty 11 and DetailId of the later line. ORDER
                            // BY RAND() with the limit picks a random subset of groups.
                            string rcvDetailQuery = $@"
                                                            SELECT
                                                                MAX(rdtl.ReceivingDetailId) AS DetailId,
                                                                rdtl.ItemMasterId AS ItemMasterId,
                                                                rdtl.ItemUomId AS ItemUomId,
                                                                SUM(rdtl.Qty - rdtl.ReceivedQty) AS PendingQty
                                                            FROM a_receiving rcv
                                                            INNER JOIN a_receiving_detail rdtl
                                                                ON rcv.ReceivingId = rdtl.ReceivingId
                                                            WHERE rcv.ReceivingId = @ReceivingId
                                                                AND rdtl.IsActive AND rdtl.Qty > 0 AND (rdtl.Qty - rdtl.ReceivedQty) > 0
                                                            GROUP BY ItemMasterId, ItemUomId ORDER BY RAND() LIMIT @OrderLineNumLimit
                            ";

                            // The order's id and the line limit are passed as Dapper parameters
                            // rather than spliced into the SQL text.
                            List<JsonSKU> rcvDetails = (await ctx.Database.Connection.QueryAsync<JsonSKU>(rcvDetailQuery, new { ReceivingId = selectedRcv.ReceivingId, OrderLineNumLimit = orderLineNumLimit }).ConfigureAwait(false)).ToList();

                            List<a_receiving_serial> rcvSerialList = new List<a_receiving_serial>();

                            foreach (var detail in rcvDetails)
                            {
                                // Takes the smaller of outstanding quantity and the per-line cap.
                                // With a cap of 5, PendingQty 11 gives 5 and PendingQty 3 gives 3;
                                // the int cast drops any fraction.
                                int serialCount = detail.PendingQty > serialCountPerLine ? serialCountPerLine : (int)detail.PendingQty;

                                // Only serials of this item and unit that are active and not yet
                                // received, picked, issued, in transit or sold qualify. Because
                                // the grouping above yields each item and unit pair once, the
                                // serial sets chosen for different lines cannot overlap.
                                string itemSerialIdQuery = $@"
                                                            SELECT
                                                                ItemSerialId
                                                            FROM a_item_serial
                                                            WHERE ItemMasterId = @ItemMasterId AND ItemUomId = @ItemUomId
                                                                AND IsActive AND NOT IsReceived AND NOT IsPicked AND NOT IsIssued
                                                                AND NOT IsTransferTransit AND NOT IsSold
                                                            LIMIT @SerialCountLimit
                                ";

                                // May return fewer ids than requested, or none, when stock is
                                // short; the loop just adds what it gets.
                                IEnumerable<ulong> itemSerialIdList = await ctx.Database.Connection.QueryAsync<ulong>(itemSerialIdQuery,
                                    new { ItemMasterId = detail.ItemMasterId, ItemUomId = detail.ItemUomId, SerialCountLimit = serialCount }).ConfigureAwait(false);

                                foreach (ulong id in itemSerialIdList)
                                {
                                    // Each serial becomes one receiving row of quantity 1, already
                                    // marked received by the same user at the current time.
                                    a_receiving_serial x = new a_receiving_serial()
                                    {
                                        ItemSerialId = (long)id,
                                        ReceivingDetailId = (long)detail.DetailId,
                                        Qty = 1,
                                        IsActive = true,
                                        IsReceived = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivedBy = userId,
                                        ReceivedDate = DateTime.Now,
                                    };

                                    rcvSerialList.Add(x);
                                }
                            }

                            // The bulk insert happens before the emptiness check, and the identity
                            // mapping fills ReceivingSerialId on each object.
                            plusCtx.BulkInsert(rcvSerialList);

                            // With no serials found, every later step is skipped, yet the scope
                            // still completes and reports success.
                            if (rcvSerialList.Any())
                            {
                                // ReceivedQty is overwritten with the sum of all active received
                                // serial rows for each chosen detail line, not incremented, so
                                // earlier serial rows on that line are counted too. Only the
                                // DetailId line of each group is updated; sibling lines in the
                                // same group keep their previous ReceivedQty.
                                string updateRcvDetailQuery = $@"
                                                                UPDATE
                                                                    a_receiving_detail AS rdtl
                                                                INNER JOIN 
                                                                (
                                                                    SELECT 
                                                                        rdtl.ReceivingDetailId, 
                                                                        sum(rserial.Qty) AS ReceivedQty 
                                                                    FROM a_receiving_detail rdtl
                                                                    INNER JOIN a_receiving_serial rserial
                                                                        ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                                                    WHERE rserial.ReceivingDetailId IN @ReceivingDetailId
                                                                        AND rserial.IsActive AND rserial.IsReceived
                                                                    GROUP BY rdtl.ReceivingDetailId
                                                                ) AS rsummary
                                                                    ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                                SET rdtl.ReceivedQty = rsummary.ReceivedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                                WHERE rdtl.ReceivingId = @ReceivingId
                                ";

                                // Dapper expands the DetailId list into the IN clause, and the
                                // extra ReceivingId filter keeps the update inside the selected
                                // order.
                                await ctx.Database.Connection.ExecuteAsync(updateRcvDetailQuery, new
                                {
                                    ReceivingDetailId = rcvDetails.Select(x => x.DetailId).ToList(),
                                    UserId = userId,
                                    UpdatedDate = DateTime.Now,
                                    ReceivingId = selectedRcv.ReceivingId
                                }).ConfigureAwait(false);

                                // Finds a bin flagged as receiving staging in any zone of the
                                // order's warehouse; with several such bins, the query has no
                                // ordering, so any of them may come back.
                                string receivingStagingBin = $@"
                                                            SELECT 
	                                                            bin.BinId,
                                                                zone.ZoneId,
                                                                zone.WarehouseId
                                                            FROM a_bin bin
                                                            INNER JOIN a_zone zone
	                                                            ON bin.ZoneId = zone.ZoneId
                                                            WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                                ";

                                BinDetailSimple receivingStagingBinDetail = await ctx.Database.Connection.QueryFirstOrDefaultAsync<BinDetailSimple>(receivingStagingBin, new
                                {
                                    WarehouseId = selectedRcv.WarehouseId,
                                }).ConfigureAwait(false);

                                // This return comes after serial rows were inserted and detail
                                // quantities updated; since Complete is never called, those writes
                                // are not committed.
                                if (receivingStagingBinDetail == null || receivingStagingBinDetail.BinId <= 0)
                                {
                                    resp.Success = false;
                                    resp.Message = "No receiving staging bin setup for this location";
                                    return resp;
                                }

                                // Serials already carrying ReservedFlag2 are skipped, so a
                                // repeated call does not move or restamp them.
                                string updateSerialQuery = $@"UPDATE a_item_serial SET BinId = @BinId, IsReceived = true, ReservedFlag2 = true, ReceivedDate = @UpdatedDate, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId AND IsActive AND (ReservedFlag2 IS NULL OR NOT ReservedFlag2)";

                                await ctx.Database.Connection.ExecuteAsync(updateSerialQuery, new
                                {
                                    BinId = receivingStagingBinDetail.BinId,
                                    UpdatedDate = DateTime.Now,
                                    SerialId = rcvSerialList.Select(x => x.ItemSerialId)
                                }).ConfigureAwait(false);

                                // Builds one receiving transaction row per serial, using the
                                // latest receiving serial row as TransactionId. OriginBin reads
                                // the serial's BinId after the update above, so it is the staging
                                // bin.
                                string serialQuery = $@"
                                                                SELECT
	                                                                iserial.ItemSerialId AS ItemSerialId,
	                                                                MAX(rserial.ReceivingSerialId) AS TransactionId,
	                                                                iserial.Qty AS Qty,
	                                                                iserial.ItemMasterId AS ItemMasterId,
	                                                                iserial.ItemUomId AS ItemUomId,
	                                                                @Warehouse AS WarehouseId,
	                                                                @Type AS TransactionType,
                                                                    iserial.BinId AS OriginBin
                                                                FROM a_receiving_serial rserial
                                                                INNER JOIN a_item_serial iserial
	                                                                ON rserial.ItemSerialId = iserial.ItemSerialId
                                                                WHERE iserial.ItemSerialId IN @SerialId AND rserial.IsActive AND iserial.IsActive
                                                                GROUP BY iserial.ItemSerialId
                                ";

                                // The warehouse id and the Receiving transaction type are passed
                                // in as constants so every row carries them.
                                IEnumerable<TransactionModel> data = await ctx.Database.Connection.QueryAsync<TransactionModel>(serialQuery, new
                                {
                                    Warehouse = selectedRcv.WarehouseId,
                                    Type = (int)JsonDataClass.TransactionType.Receiving,
                                    SerialId = rcvSerialList.Select(x => x.ItemSerialId)
                                }).ConfigureAwait(false);

                                // The current time formatted down to milliseconds is passed as the
                                // first argument, along with the user and the transaction rows
                                // just read.
                                IEnumerable<a_item_tran> itemTrans = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), data, true, userId, "");

                                if (itemTrans.Any())
                                {
                                    // Parents are inserted first so the AfterAction mapping can
                                    // copy each new ItemTranId into its details before they are
                                    // inserted.
                                    plusCtx.BulkInsert(itemTrans).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                                }

                                List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();
                                // One summary request per distinct item and unit, all pointing at
                                // the staging bin. The Value accessors throw if a row came back
                                // without an item or unit id.
                                binSummaries.AddRange(data.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select(y => new SummaryModelSimple()
                                {
                                    BinDetail = receivingStagingBinDetail,
                                    ItemMasterId = y.Key.ItemMasterId.Value,
                                    ItemUomId = y.Key.ItemUomId.Value,
                                }).ToList());

                                InventorySummary inventorySumary = new InventorySummary();

                                // Bin summaries are merged first, then zone, then warehouse; each
                                // helper receives the same request list and reads through the same
                                // connection.
                                inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, ctx.Database.Connection).ConfigureAwait(false);

                                if (inventorySumary.BinSummaryList.Any())
                                {
                                    // BulkMerge inserts or updates each summary, and the mapped
                                    // AfterAction hands the resulting key to its log rows before
                                    // they are merged.
                                    plusCtx.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }

                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, ctx.Database.Connection).ConfigureAwait(false);

                                if (inventorySumary.ZoneSummaryList.Any())
                                {
                                    plusCtx.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }

                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, ctx.Database.Connection).ConfigureAwait(false);

                                if (inventorySumary.WarehouseSummaryList.Any())
                                {
                                    plusCtx.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No receiving order with prefix 'TEST'";
                            return resp;
                        }
                    }
                }

                // Only the full path reaches Complete; every early return above disposes the scope
                // uncommitted.
                scope.Complete();

                // Success is set only after Complete; the early-return paths set it to false
                // themselves.
                resp.Success = true;
            }

            return resp;
        }
    }
}
