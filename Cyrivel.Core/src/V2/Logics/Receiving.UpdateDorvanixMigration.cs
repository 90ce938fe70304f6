/*
 * Moves a batch of serialized items into a warehouse's receiving staging bin as a migration and
 * posts matching inventory records, all in one transaction. It first maps the header and log
 * tables for bulk writes, then checks the request and finds the staging bin. Next it reads each
 * serial's current bin before overwriting it, and stamps the serials as received in the staging
 * bin. Finally it inserts item transactions and their details, then merges bin, zone and warehouse
 * summaries with their logs. Any failure before the scope completes rolls back every write.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns Success false with a message when no serial ids are given or the warehouse has
        /// no receiving staging bin, and Success true once everything is committed; userId is
        /// recorded as the receiver and passed to the transaction builder.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixMigration(JsonSerialAdjustPosting requestBody, int userId)
        {
            JsonResponse resp = new JsonResponse();
            // A one-minute ReadCommitted window bounds the whole batch; a larger batch that runs
            // past the timeout aborts the scope and rolls everything back.
            var transactionOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };
            // RequiresNew keeps this work out of any ambient transaction, and async flow lets the
            // scope follow the awaits below; without it the awaited Dapper calls would run outside
            // the transaction.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Only the connection of the Entity Framework context is used; every query and
                // bulk write below shares it, so they all enlist in the same scope.
                using (var Con = new Data.Model.CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(Con))
                    {
                        // Each table is mapped with its identity column so the bulk operations
                        // read generated keys back into the objects.
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail")
                            .Identity(a => a.ItemTranDetailId);
                        // The child collection is ignored as a column. After a header row is
                        // inserted or merged, the AfterAction copies its new ItemTranId into each
                        // detail row, so AlsoBulkInsert writes the details with the right parent
                        // key.
                        context.Entity<a_item_tran>().Table("a_item_tran")
                            .Identity(a => a.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s =>
                                    {
                                        s.ItemTranId = x.ItemTranId;
                                    });
                                }

                            });

                        // The same parent-key hand-off is repeated for the warehouse, zone and bin
                        // summaries and their log rows.
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log")
                            .Identity(a => a.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary")
                            .Identity(a => a.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s =>
                                    {
                                        s.WarehouseSummaryId = x.WarehouseSummaryId;
                                    });
                                }
                            });

                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log")
                            .Identity(a => a.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary")
                            .Identity(a => a.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s =>
                                    {
                                        s.ZoneSummaryId = x.ZoneSummaryId;
                                    });
                                }
                            });

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log")
                            .Identity(a => a.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary")
                            .Identity(a => a.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s =>
                                    {
                                        s.BinSummaryId = x.BinSummaryId;
                                    });
                                }
                            });
                            
                        // This check runs before any database access, so an empty request costs no
                        // queries.
                        if (!requestBody.SerialIdDetails.Any())
                        {
                            resp.Success = false;
                            resp.Message = "No serial submitted";
                            return resp;
                        }

                        //validating warehouse staging bin
                        var warehouseStagingQuery = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        zone.ZoneId,
                                                        zone.WarehouseId
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                        ";
                        // Looks up a bin flagged IsReceivingStaging in a zone of the requested
                        // warehouse; if several qualify, the first returned row is used.
                        var receivingStagingBin = await Con.QueryFirstOrDefaultAsync<BinDetailSimple>(warehouseStagingQuery, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);

                        // A missing row or a non-positive BinId ends the call before anything is
                        // written; disposing the scope without Complete leaves the database
                        // unchanged.
                        if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No receiving staging bin setup for this location";
                            return resp;
                        }

                        //get serial transaction
                        StringBuilder serialTranDetailSB = new StringBuilder();
                        // Builds one migration transaction line per active serial. The serial's
                        // current BinId is kept as OriginBin, the requested warehouse is stamped
                        // on every line, and TransactionId is 0 until the insert assigns one.
                        serialTranDetailSB.Append(@"
                                                    SELECT 
                                                        ItemSerialId,
                                                        0 AS TransactionId,
                                                        Qty,
                                                        ItemMasterId,
                                                        ItemUomId,
                                                        @Warehouse AS WarehouseId,
                                                        @Type AS TransactionType,
                                                        BinId AS OriginBin
                                                    FROM a_item_serial
                                                    WHERE ItemSerialId IN @SerialId AND IsActive
                        ");
                        // This read must happen before the UPDATE below moves the serials, or
                        // OriginBin would already hold the staging bin. Inactive or unknown ids,
                        // and repeated ids, add no extra lines because of the IN filter.
                        var serialTranDetailList = await Con.QueryAsync<TransactionModel>(serialTranDetailSB.ToString(),
                            new
                            {
                                Warehouse = requestBody.WarehouseId,
                                Type = (int)JsonDataClass.TransactionType.Migration,
                                SerialId = requestBody.SerialIdDetails
                            }).ConfigureAwait(false);


                        //get origin bin detail
                        var existingSerial = @"SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND IsActive";
                        // Uses the same filter as the query above, so it returns only the ids that
                        // will actually be processed.
                        var existingSerialIdList = await Con.QueryAsync<UInt64>(existingSerial,
                            new
                            {
                                SerialId = requestBody.SerialIdDetails
                            }).ConfigureAwait(false);

                        List<BinDetailSimple> originBinDetails = new List<BinDetailSimple>();
                        // When no submitted serial is active, no origin bins are looked up and no
                        // origin-bin summaries are built later.
                        if (existingSerialIdList.Any())
                        {
                            // Grouping by BinId gives one row per origin bin; MIN only satisfies
                            // the grouping, since each bin belongs to a single zone and warehouse
                            // through its ZoneId.
                            var getOriginBinQuery = @"
                                                SELECT 
                                                    bin.BinId, 
                                                    MIN(zone.ZoneId) AS ZoneId,
                                                    MIN(zone.WarehouseId) AS WarehouseId
                                                FROM a_item_serial iserial
                                                INNER JOIN a_bin bin 
                                                    ON iserial.BinId = bin.BinId
                                                INNER JOIN a_zone zone 
                                                    ON bin.ZoneId = zone.ZoneId
                                                WHERE iserial.ItemSerialId IN @Serial AND iserial.IsActive
                                                GROUP BY bin.BinId
                            ";
                            var originBin = await Con.QueryAsync<BinDetailSimple>(getOriginBinQuery,
                            new
                            {
                                Serial = existingSerialIdList
                            }).ConfigureAwait(false);

                            originBinDetails = originBin.ToList();
                        }


                        //update serial table with receiving details
                        var updateSerialSql = @"UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = NULL, IsReceived = true, ReceivedBy = @User, ReceivedDate = @ReceivedDate, IsPicked = false, IsIssued = false, IsTransferTransit = false, IsSold = false, IsMissing = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @Serial AND IsActive";
                        // Moves every active submitted serial into the staging bin. It clears the
                        // parent link and the picked, issued, in-transit, sold and missing flags,
                        // and marks the serial received by userId at the current local time.
                        await Con.ExecuteAsync(updateSerialSql, new
                        {
                            BinId = receivingStagingBin.BinId,
                            Serial = requestBody.SerialIdDetails,
                            User = userId,
                            UpdatedDate = DateTime.Now,
                            ReceivedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        //create item transaction to receiving
                        string DateToday_ = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // The yyyyMMddHHmmssfff stamp is a 17-digit, millisecond-precision string;
                        // together with the lines read earlier and userId, it is handed to the
                        // helper that builds transaction headers with their detail lists.
                        var item_trans = InventoryHelper.GetItemTran(DateToday_, serialTranDetailList, true, userId);

                        if (item_trans.Any())
                        {
                            // The headers are inserted first; the AfterAction mapped above then
                            // fills in ItemTranId on their details before the details are
                            // inserted.
                            context.BulkInsert(item_trans).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        //add to summary
                        var binSummaries = new List<SummaryModelSimple>();
                        if (originBinDetails.Any())
                        {
                            // Lists the summaries to recalculate in the bins the serials left,
                            // skipping serials already in the staging bin. For example, two
                            // serials of item 5, uom 1 in bin 10 and one in bin 11 give entries
                            // (bin 10, 5, 1) and (bin 11, 5, 1). The .Value calls require every
                            // active serial to have an item and a uom.
                            binSummaries.AddRange(serialTranDetailList.Where(x => x.OriginBin != receivingStagingBin.BinId)
                            .GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin })
                            .Select(y => new SummaryModelSimple()
                            {
                                BinDetail = originBinDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                ItemMasterId = y.Key.ItemMasterId.Value,
                                ItemUomId = y.Key.ItemUomId.Value
                            }).ToList());
                        }

                        // Adds one staging-bin entry per item and uom pair across all lines, so
                        // the previous example also yields (staging, 5, 1).
                        binSummaries.AddRange(serialTranDetailList
                        .GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                        .Select(y => new SummaryModelSimple()
                        {
                            BinDetail = receivingStagingBin,
                            ItemMasterId = y.Key.ItemMasterId.Value,
                            ItemUomId = y.Key.ItemUomId.Value
                        }).ToList());

                        // The summaries are computed only after the serial UPDATE, on the same
                        // connection and transaction, from the combined origin and staging
                        // entries.
                        var inventorySumary = new InventorySummary
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(
                            binSummaries, Con).ConfigureAwait(false)
                        };

                        //bin summary
                        if (inventorySumary.BinSummaryList.Any())
                        {
                            // Merge either updates an existing summary row or inserts a new one;
                            // its log rows pick up the resulting key through the AfterAction.
                            context.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        //zone summary
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, Con).ConfigureAwait(false);
                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.ZoneSummaryList)
                                .AlsoBulkMerge(summary => summary.a_zone_summary_log);

                        }

                        //warehouse summary
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, Con).ConfigureAwait(false);
                        // The warehouse level is written last, after the bin and zone summaries
                        // have been merged.
                        if (inventorySumary.WarehouseSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                        }
                    }
                }
            // Reached only if every step above succeeded; an exception skips it, and disposing the
            // scope then rolls back the serial update and all bulk writes.
            scope.Complete();
            resp.Success = true;
        }

            // Success stays at its default unless the scope was completed.
            return resp;
        }
    }
}
