/*
 * Moves a set of item serials, along with any child serials whose parent is in the list, into the
 * warehouse's issuance staging bin as a putaway, and also looks up SKU details by barcode. The
 * putaway reads the serials' current bins first, then rewrites their bin, inserts item
 * transactions with their detail rows, and merges bin and zone summaries with their logs. All of
 * this runs on one connection inside one ambient transaction, so it commits only if every step
 * succeeds. The barcode lookup is a single read outside any transaction.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using System.Data.SqlClient;
using System.Data;


namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Order matters: the origin rows and origin bins must be read before the UPDATE moves the
        /// serials, and summaries are computed after it. Any exception leaves the scope without
        /// Complete, so every write rolls back and the exception reaches the caller. No
        /// serial-level validation is done: an empty or unmatched list still ends in Success true,
        /// with no transactions or summaries written.
        /// </summary>
        public static async Task<JsonResponse> UpdateIssuancePutawayAps(JsonPutawayPosting requestBody, int userId)
        {
            JsonResponse resp = new JsonResponse();
            // The one-minute timeout covers the whole scope, including the bulk operations; if
            // they run longer, the transaction aborts.
            var options = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Async flow is enabled so the ambient transaction follows the awaits below; without
            // it, the scope would not carry across the continuations that ConfigureAwait(false)
            // allows on other threads.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                // This one connection is shared by the Dapper queries, the bulk context and the
                // helper calls, so all of them enlist in the same transaction and later reads see
                // earlier uncommitted writes.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // ======================= CHANGING DAPPER TABLE MAPPING - BEGIN =======================
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail")
                                                            .Identity(x => x.ItemTranDetailId);
                        // The navigation collection is ignored so it is not treated as a column.
                        // After each parent row is inserted or merged, its generated identity is
                        // copied onto its child rows, so that AlsoBulkInsert or AlsoBulkMerge
                        // writes children with a valid parent id. The same pattern repeats for the
                        // warehouse, zone and bin summaries and their logs.
                        context.Entity<a_item_tran>().Table("a_item_tran")
                                                            .Identity(x => x.ItemTranId)
                                                            .Ignore(x => x.a_item_tran_detail)
                                                            .AfterAction((ActionType, x) =>
                                                            {
                                                                if (ActionType == DapperPlusActionKind.Insert
                                                                || ActionType == DapperPlusActionKind.Merge)
                                                                {
                                                                    // ToList takes a copy of the collection to iterate,
                                                                    // but the elements are the same objects, so setting
                                                                    // ItemTranId updates the rows that AlsoBulkInsert
                                                                    // writes next.
                                                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                                                }
                                                            });

                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert
                                || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });

                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert
                                || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert
                                || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });
                        // ======================= CHANGING DAPPER TABLE MAPPING - END =======================

                        var issuanceBinSql = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        zone.ZoneId,
                                                        zone.WarehouseId
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE zone.WarehouseId = @WarehouseId AND bin.IsIssuanceStaging AND bin.IsActive
                        ";
                        // Only the first matching active staging bin is used; without an ORDER BY,
                        // which one is picked when a warehouse has several is up to the database.
                        var issuanceStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(issuanceBinSql,
                                                                        new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        // Returning here skips scope.Complete, but nothing has been written yet,
                        // so the rollback loses no work.
                        if (issuanceStagingBin == null || issuanceStagingBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No issuance staging bin setup for this location";
                            return resp;
                        }

                        // Pallet rows are excluded, so only non-pallet serials get transaction
                        // rows and summaries. Every row is stamped with the request warehouse, the
                        // Putaway type and the staging bin as destination, while OriginBin
                        // captures the bin the serial is in before the move.
                        var serialSql = @"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            UnitCost AS Value,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            Batch,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            BinId AS OriginBin, 
                                                            @Destination AS DestinationBin
                                                        FROM a_item_serial
                                                        WHERE (ItemSerialId IN @Serial OR ParentSerialId IN @Serial) AND IsActive 
	                                                        AND NOT IsPallet AND NOT IsIssued AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff
                        ";
                        // Dapper expands the SerialId list into the IN clause. This read must come
                        // before the UPDATE below, or OriginBin would already equal the staging
                        // bin.
                        var serialTranDetailList = await connection.QueryAsync<TransactionModel>(serialSql, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.Putaway,
                            Destination = issuanceStagingBin.BinId,
                            Serial = requestBody.SerialId
                        }).ConfigureAwait(false);

                        // This query has no IsPallet filter, so bins that hold only pallet rows
                        // are included as well. Its rows are used only to look up BinDetail for
                        // the origin summaries.
                        var binDetailSql = @"
                                            SELECT 
                                                bin.BinId, 
                                                zone.ZoneId AS ZoneId,
                                                zone.WarehouseId AS WarehouseId
                                            FROM a_item_serial iserial
                                            INNER JOIN a_bin bin 
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE (iserial.ItemSerialId IN @Serial OR iserial.ParentSerialId IN @Serial)
                                                AND iserial.IsActive AND NOT iserial.IsIssued AND NOT iserial.IsSold
                                                AND NOT iserial.IsDisposed AND NOT iserial.IsWriteOff
                                            GROUP BY bin.BinId
                        ";
                        var binDetails = await connection.QueryAsync<BinDetailSimple>(binDetailSql, new { Serial = requestBody.SerialId })
                                                                        .ConfigureAwait(false);

                        // This uses the same serial filter without the IsActive/IsPallet split of
                        // the transaction query, so pallets matching the list are moved too, even
                        // though they get no transaction rows.
                        var updateItemSerialSql = @"
                                                        UPDATE 
                                                            a_item_serial 
                                                        SET BinId = @Bin, 
                                                            UpdatedDate = @UpdatedDate 
                                                        WHERE (ItemSerialId IN @Serial OR ParentSerialId IN @Serial) AND IsActive
                                                            AND NOT IsIssued AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff
                        ";
                        // The update runs before any summary is recomputed, so helper queries on
                        // this connection see the serials in their new bin.
                        await connection.ExecuteAsync(updateItemSerialSql, new
                        {
                            Bin = issuanceStagingBin.BinId,
                            Serial = requestBody.SerialId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Item Transaction
                        var itemTranList = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                                                                        serialTranDetailList, true, userId);
                        // GetItemTran receives a 17-digit timestamp string down to milliseconds,
                        // built from local time, plus the origin rows. Bulk insert is skipped when
                        // it produces nothing, for example when no serial matched.
                        if (itemTranList.Any())
                        {
                            // Parents are inserted first; the AfterAction mapping then fills
                            // ItemTranId on each detail before the details are inserted.
                            context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        // SUMMARY COMPUTATION AND TRACKING
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();
                        // One origin entry is built per item, UOM, origin bin and batch. For
                        // example, three serials of one item, UOM and batch, two in bin 10 and one
                        // in bin 11, give two entries here and one destination entry below, three
                        // in total. BinDetail is null if the origin bin is missing from
                        // binDetails, and .Value throws if a row has a null item or UOM id.
                        binSummaries = serialTranDetailList.GroupBy(x => new
                        {
                            x.ItemMasterId,
                            x.ItemUomId,
                            x.OriginBin,
                            x.Batch
                        }).Select(y => new SummaryModelSimple
                        {
                            BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                            ItemMasterId = y.Key.ItemMasterId.Value,
                            ItemUomId = y.Key.ItemUomId.Value,
                            Batch = y.Key.Batch
                        }).ToList();

                        // SUMMARY FOR DESTINATION
                        binSummaries.AddRange(serialTranDetailList.GroupBy(x => new
                        {
                            x.ItemMasterId,
                            x.ItemUomId,
                            x.Batch
                        }).Select(y => new SummaryModelSimple
                        {
                            BinDetail = issuanceStagingBin,
                            ItemMasterId = y.Key.ItemMasterId.Value,
                            ItemUomId = y.Key.ItemUomId.Value,
                            Batch = y.Key.Batch
                        }).ToList());

                        // Both origin and destination bins are recalculated from the post-update
                        // state and then merged, so each merge can insert a new summary row or
                        // update an existing one, and its log rows get the summary id through
                        // AfterAction.
                        InventorySummary inventorySumary = new InventorySummary();
                        // Summary Bin
                        inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection)
                                                                                .ConfigureAwait(false);
                        if (inventorySumary.BinSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        // Summary zone
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection)
                                                                                .ConfigureAwait(false);
                        // Zone summaries are derived from the same bin list after the bin merge,
                        // and are merged only when the helper returns rows.
                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }
                    }
                }

                // Complete is reached only if every query and bulk operation above succeeded; the
                // commit happens when the scope is disposed.
                scope.Complete();
                resp.Success = true;
            }

            // On success, Message is left as set by JsonResponse's own initialisation.
            return resp;
        }

        /// <summary>
        /// Looks up one barcode mapping joined to its item master, UOM and unit price, rounding
        /// volume and weight to three decimals. If the barcode exists but has no matching master,
        /// UOM or price row, the inner joins drop it and the barcode is reported as not found.
        /// </summary>
        public static async Task<JsonSkuResponse> QueryBarcode (string barcode)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            // No transaction scope is opened here; this is a single read.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Volume multiplies the three UOM dimensions and divides by 1,000,000,000: with
                // decimal dimensions of 500, 400 and 300, the product 60,000,000 gives 0.06. If
                // several price rows exist for the UOM, only the first returned row is used, and
                // which one is not fixed without an ORDER BY.
                var barcodeResult = await connection.QueryFirstOrDefaultAsync<JsonSKU>(@"
                                                SELECT 
                                                    a.ItemMasterId AS ItemMasterId,
                                                    a.Barcode AS Barcode,
                                                    a.ItemUomId AS ItemUomId,
                                                    b.Code AS ItemMasterCode,
                                                    c.Code AS ItemUomCode,
                                                    b.Description AS ItemMasterDesc,
                                                    Round(((c.Width * c.Length * c.Height) / 1000000000), 3) AS Volume,
                                                    Round(c.Weight, 3) AS Weight,
                                                    d.UnitPrice AS UnitPrice
                                                FROM
                                                    a_sku_barcode_map a
                                                        INNER JOIN
                                                    a_item_master b ON b.ItemMasterId = a.ItemMasterId
                                                        INNER JOIN
                                                    a_item_uom c ON c.ItemUomId = a.ItemUomId
                                                        INNER JOIN
                                                    a_unit_price d ON d.ItemUomId = a.ItemUomId
                                                WHERE
                                                    a.Barcode = @Barcode
                ", new { Barcode = barcode });
                // When nothing matches, Success and Detail are left as set by JsonSkuResponse's
                // own initialisation.
                if (barcodeResult != null)
                {
                    resp.Success = true;
                    resp.Detail = barcodeResult;
                }
            }

            // The connection is closed when the using block ends, before the response is returned.
            return resp;
        }
    }
}
