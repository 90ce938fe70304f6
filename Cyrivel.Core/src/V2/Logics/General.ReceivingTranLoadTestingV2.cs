/*
 * Simulates receiving against a test order so the inventory write path can be load tested. All
 * writes run inside one ambient transaction. It picks an open receiving whose reference starts
 * with TEST and a random set of item/UOM lines with pending quantity, then claims free serials for
 * each line and records them as received. It then recomputes the lines' received quantities, moves
 * the serials into the warehouse's receiving staging bin, writes item transactions, and refreshes
 * bin, zone and warehouse summaries. Dapper handles reads and updates, and Dapper Plus handles
 * bulk writes, where hooks copy generated parent ids into child rows.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class General
    {
        public static async Task<JsonResponse> ReceivingTranLoadTestingV2(int userId, int orderLineNumLimit, int serialCountPerLine)
        {
            JsonResponse resp = new JsonResponse();


            // Everything must finish within one minute, or the scope aborts and the transaction
            // rolls back; ReadCommitted lets the serial queries see rows committed by other runs.
            TransactionOptions transOption = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1), // Adjust timeout as needed
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Async flow must be enabled because the body awaits; without it the ambient
            // transaction does not follow continuations that resume on other threads, and
            // disposing the scope fails.
            using (var tranScope = new TransactionScope(
                TransactionScopeOption.Required, 
                transOption, 
                TransactionScopeAsyncFlowOption.Enabled))
            {
                // The connection is opened inside the scope, so it enlists in the ambient
                // transaction; every Dapper and Dapper Plus call below uses this single connection
                // and commits or rolls back together.
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    connection.Open();
                    // The mappings below are registered on this context only; each Identity call
                    // makes bulk inserts and merges write the generated key back onto the entity
                    // object.
                    using (DapperPlusContext dapperPlusContext = new DapperPlusContext(connection))
                    {
                        // Receiving serial ids are filled after BulkInsert, which the later
                        // item-tran query relies on through MAX(ReceivingSerialId).
                        dapperPlusContext.Entity<a_receiving_serial>().Table("a_receiving_serial").Identity(x => x.ReceivingSerialId);
                        dapperPlusContext.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // The detail collection is ignored as a column set, and the hook runs
                        // after each insert or merge of a tran, so the cascaded detail insert sees
                        // the parent's new id.
                        dapperPlusContext.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {

                                    // Without this copy, the details written by AlsoBulkInsert
                                    // would carry no valid ItemTranId; this holds only because the
                                    // parent action completes before the cascaded one.
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);

                                }
                            });

                        dapperPlusContext.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // Same parent-then-log pattern as item trans: the merge fills
                        // WarehouseSummaryId, then the hook stamps it on each log row before the
                        // log merge.
                        dapperPlusContext.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });

                        dapperPlusContext.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        // Zone summaries follow the same pattern: the generated or matched
                        // ZoneSummaryId is pushed onto the zone logs.
                        dapperPlusContext.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });

                        dapperPlusContext.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        // Bin summaries follow the same pattern, keyed by BinSummaryId.
                        dapperPlusContext.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });

                        // Only one order is taken, and with no ORDER BY the database decides which
                        // matching row it is; closed, cancelled or inactive orders are never
                        // chosen.
                        string q = "SELECT * FROM a_receiving WHERE ReceivingRefNo LIKE 'TEST%' AND IsActive AND NOT IsClosed AND NOT IsCancelled LIMIT 1";
                        var selectedRcv = await connection.QueryFirstOrDefaultAsync<a_receiving>(q).ConfigureAwait(false);

                        // When no order matches, the else branch returns before Complete, so
                        // nothing is written.
                        if (selectedRcv != null)
                        {
                            string detailQ = @"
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
                            var rcvDetails = (await connection.QueryAsync<JsonSKU>(detailQ, new
                            {
                                ReceivingId = selectedRcv.ReceivingId,
                                OrderLineNumLimit = orderLineNumLimit,
                            }).ConfigureAwait(false)).ToList();

                            List<a_receiving_serial> rcvSerialList = new List<a_receiving_serial>();
                            foreach (JsonSKU detail in rcvDetails)
                            {
                                // Get serial numbers
                                int limit = (int)detail.PendingQty > serialCountPerLine ? serialCountPerLine : (int)detail.PendingQty;
                                // Only serials that are active and not yet received, picked,
                                // issued, in transfer transit or sold are eligible. With no ORDER
                                // BY, which serials are chosen is up to the database, and fewer
                                // than the limit may come back.
                                string serialQ = @"
                                                            SELECT
                                                                ItemSerialId
                                                            FROM a_item_serial
                                                            WHERE ItemMasterId = @ItemMasterId AND ItemUomId = @ItemUomId
                                                                AND IsActive AND NOT IsReceived AND NOT IsPicked AND NOT IsIssued
                                                                AND NOT IsTransferTransit AND NOT IsSold
                                                            LIMIT @SerialCountLimit
                                ";

                                // Ids come back as ulong and are narrowed to long when stored on
                                // the receiving serial.
                                IEnumerable<ulong> loadedSerialIds = await connection.QueryAsync<ulong>(serialQ, new
                                {
                                    ItemMasterId = detail.ItemMasterId,
                                    ItemUomId = detail.ItemUomId,
                                    SerialCountLimit = limit
                                }).ConfigureAwait(false);

                                foreach (ulong serialId in loadedSerialIds)
                                {
                                    // Each serial counts as quantity 1 and is marked received at
                                    // once by the same user, so the ReceivedQty update below sums
                                    // these rows directly.
                                    a_receiving_serial obj = new a_receiving_serial
                                    {
                                        ItemSerialId = (long)serialId,
                                        ReceivingDetailId = (long)detail.DetailId,
                                        Qty = 1,
                                        IsActive = true,
                                        IsReceived = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivedBy = userId,
                                        ReceivedDate = DateTime.Now
                                    };

                                    rcvSerialList.Add(obj);
                                }
                            }

                            // After this call each object holds its generated ReceivingSerialId.
                            dapperPlusContext.BulkInsert(rcvSerialList);
                            // When no serials were found, all of the remaining work is skipped;
                            // the scope still completes and the response reports success.
                            if (rcvSerialList.Any())
                            {
                                //Update received qty
                                string qRcvDetail = @"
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

                                await connection.ExecuteAsync(qRcvDetail, new
                                {
                                    ReceivingDetailId = rcvDetails.Select(x => x.DetailId).ToList(),
                                    UserId = userId,
                                    UpdatedDate = DateTime.Now,
                                    ReceivingId = selectedRcv.ReceivingId
                                }).ConfigureAwait(false);

                                //Retrieve bins from warehouse
                                string binQ = @"
                                                            SELECT 
	                                                            bin.BinId,
                                                                zone.ZoneId,
                                                                zone.WarehouseId
                                                            FROM a_bin bin
                                                            INNER JOIN a_zone zone
	                                                            ON bin.ZoneId = zone.ZoneId
                                                            WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                                ";
                                BinDetailSimple receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(binQ, new
                                {
                                    WarehouseId = selectedRcv.WarehouseId
                                }).ConfigureAwait(false);
                                // Returning here skips Complete, so disposing the scope rolls back
                                // the serial inserts and quantity updates already made.
                                if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                                {
                                    resp.Success = false;
                                    resp.Message = "No receiving staging bin setup for this location";
                                    return resp;
                                }

                                //Update bin to receiving staging bin
                                string binQ2 = "UPDATE a_item_serial SET BinId = @BinId, IsReceived = true, ReservedFlag2 = true, ReceivedDate = @UpdatedDate, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId AND IsActive AND (ReservedFlag2 IS NULL OR NOT ReservedFlag2)";
                                // Dapper expands the sequence of serial ids into an IN list; this
                                // must run before the item-tran query because that query reads
                                // BinId back as OriginBin.
                                await connection.ExecuteAsync(binQ2, new
                                {
                                    BinId = receivingStagingBin.BinId,
                                    UpdatedDate = DateTime.Now,
                                    SerialId = rcvSerialList.Select(x => x.ItemSerialId),
                                }).ConfigureAwait(false);

                                //Generate item tran 
                                string serialQ = @"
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

                                // This reads back after the bin update, so OriginBin is the
                                // staging bin. MAX picks one receiving serial id per item serial
                                // when a serial has several receiving rows. Receiving is passed as
                                // the transaction type.
                                IEnumerable<TransactionModel> fromSerialList = await connection.QueryAsync<TransactionModel>(serialQ, new
                                {
                                    Warehouse = selectedRcv.WarehouseId,
                                    Type = (int)JsonDataClass.TransactionType.Receiving,
                                    SerialId = rcvSerialList.Select(x => x.ItemSerialId),
                                }).ConfigureAwait(false);

                                // The tran number passed in is the current time formatted to
                                // milliseconds; the flag, user and empty string are passed through
                                // as the helper expects.
                                List<a_item_tran> itemtranList = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), fromSerialList, true, userId, "");
                                if (itemtranList.Any())
                                {
                                    // The parent trans are inserted first, and then their details
                                    // are inserted after the AfterAction hook has stamped each
                                    // detail with its ItemTranId.
                                    dapperPlusContext.BulkInsert(itemtranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                                }


                                //Summary
                                List<SummaryModelSimple> binSummaries = [];
                                // One entry is built per distinct item/UOM pair, all pointing at
                                // the staging bin. The null-forgiving operator only silences the
                                // compiler, so a null ItemMasterId or ItemUomId would make .Value
                                // throw and abort the transaction.
                                binSummaries.AddRange(fromSerialList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                .Select(y => new SummaryModelSimple()
                                {
                                    BinDetail = receivingStagingBin,
                                    ItemMasterId = y.Key.ItemMasterId!.Value,
                                    ItemUomId = y.Key.ItemUomId!.Value
                                }).ToList());


                                // The bin, zone and warehouse lists are all derived from the same
                                // binSummaries list and the same open connection, so each helper
                                // can read rows written earlier in this transaction.
                                InventorySummary inventorySumary = new InventorySummary();
                                inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.BinSummaryList.Any())
                                {
                                    // This is a merge rather than an insert, so existing summary
                                    // rows are updated and missing ones are created; the hook then
                                    // gives each log row its summary id before the logs are
                                    // merged.
                                    dapperPlusContext.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }

                                // Zone summaries are computed after the bin merge, and their logs
                                // are linked by the zone hook before their own merge.
                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.ZoneSummaryList.Any())
                                {
                                    dapperPlusContext.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }

                                // Warehouse summaries come last, following the same merge-then-log
                                // order.
                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.WarehouseSummaryList.Any())
                                {
                                    dapperPlusContext.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                }
                            }
                        }
                        else
                        {
                            // No receiving matched, so the method reports failure and returns
                            // without calling Complete.
                            resp.Success = false;
                            resp.Message = "No receiving order with prefix 'TEST'";
                            return resp;
                        }
                    }
                }

                // Only this path calls Complete; the actual commit happens when the scope is
                // disposed at the end of the using block, and if that commit fails the dispose
                // throws instead of returning.
                tranScope.Complete();
                // Success is set before disposal, so a commit failure surfaces as an exception
                // rather than as this response.
                resp.Success = true;
            }

            return resp;
        }
    }
}
