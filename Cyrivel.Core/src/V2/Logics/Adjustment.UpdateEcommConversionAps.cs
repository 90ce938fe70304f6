/*
 * Converts scanned serials of one SKU into stock held in the warehouse's ECOMM bin, all inside one
 * database transaction. The method first records the conversion as a completed adjustment whose
 * lines each point at one origin serial. It then reads those serials back through the new
 * adjustment lines to build item transactions. Next it adds the scanned quantity to a single merge
 * serial in the ECOMM bin, deactivates the origin serials and clears HasChild on parents that no
 * longer have live children. Finally it recomputes bin, zone and warehouse summaries. The Dapper
 * Plus mappings registered at the start must exist before any bulk call, because their AfterAction
 * hooks copy new parent identities into the child rows.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Returns Success = false with a message, and writes nothing, when the warehouse has no
        /// ECOMM bin, the SKU has no active base UOM or adjustment type ECON is missing. These
        /// checks all run before the first write, so returning leaves the scope uncompleted and
        /// nothing is committed. Any exception thrown later also leaves the scope uncompleted, so
        /// every insert and update made up to that point rolls back. Success = true is set only
        /// after every step has finished.
        /// </summary>
        public static async Task<JsonResponse> UpdateEcommConversionAps(JsonDetailPosting requestBody, int userId)
        {
            // Every adjustment line created below gets this fixed QtyToAdjust of 1, whatever the
            // scanned quantity or multiplier.
            var qtyToAdjust = 1;
            var resp = new JsonResponse();
            // The one-minute timeout covers the whole conversion, including every bulk merge. If
            // the work runs longer, the transaction aborts and all of it rolls back.
            var option = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            // The ambient transaction can only follow the method across each awaited call because
            // async flow is enabled. Without it, TransactionScope does not support awaits inside
            // the scope.
            using (var scope = new TransactionScope(
                TransactionScopeOption.Required, option, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Only the underlying DbConnection is used. Dapper queries and Dapper Plus bulk
                // actions both run their SQL directly on this one connection.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // The mappings registered on this context apply only to bulk actions issued
                    // through it. The plain conn.ExecuteAsync calls further down do not use them.
                    using (var context = new DapperPlusContext(conn))
                    {
                        #region Adj Order
                        // The child table maps its identity so that inserted rows receive their
                        // generated AdjustmentSerialId.
                        context.Entity<a_adjustment_serial>(temp => temp
                            .Table("a_adjustment_serial")
                            .Identity(serial => serial.AdjustmentSerialId));

                        // The navigation collection is ignored so it is not treated as a column.
                        // After the header is inserted or merged, the hook copies its new
                        // AdjustmentId onto each child line, so the child insert that follows
                        // carries a valid foreign key.
                        context.Entity<a_adjustment>(temp => temp
                            .Table("a_adjustment")
                            .Identity(order => order.AdjustmentId)
                            .Ignore(order => order.a_adjustment_serial)
                            .AfterAction((ActionType, order) =>
                            {
                                // Other action kinds skip the copy, because only insert and merge
                                // produce a new identity for the header.
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.Merge)
                                {
                                    order.a_adjustment_serial.ToList().ForEach(serial =>
                                    {
                                        serial.AdjustmentId = order.AdjustmentId;
                                    });
                                }
                            }));
                        #endregion

                        #region Item Tran
                        // Detail rows of item transactions are inserted after their header, using
                        // the ItemTranId that the hook on a_item_tran copies onto them.
                        context.Entity<a_item_tran_detail>(temp => temp
                            .Table("a_item_tran_detail")
                            .Identity(x => x.ItemTranDetailId));

                        // This follows the same parent-then-child pattern as the adjustment. The
                        // identity from each inserted a_item_tran is pushed into its detail rows
                        // before AlsoBulkInsert writes them.
                        context.Entity<a_item_tran>(temp => temp
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                }
                            }));
                        #endregion

                        #region Summary 
                        // Bin, zone and warehouse summaries all follow one pattern. Each summary
                        // identity is mapped, its log collection is ignored as a column, and after
                        // an insert or merge the summary id is copied onto its log rows.
                        context.Entity<a_bin_summary_log>(temp => temp
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId));

                        context.Entity<a_bin_summary>(temp => temp
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                // The copy also runs for Merge, so log rows get the summary id
                                // whether their summary row was newly inserted or already existed.
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            }));

                        context.Entity<a_zone_summary_log>(temp => temp
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId));

                        context.Entity<a_zone_summary>(temp => temp
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            }));

                        context.Entity<a_warehouse_summary_log>(temp => temp
                            .Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId));

                        context.Entity<a_warehouse_summary>(temp => temp
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            }));
                        #endregion

                        // This is a deferred LINQ query, not a materialized list, so it is
                        // re-enumerated each time it is passed as a parameter. Dapper expands each
                        // such IN @ItemSerialId into one parameter per serial id.
                        var selectedSerialIdList = requestBody.SkuDetailList
                                                                .SelectMany(x => x.OrderSerialList)
                                                                .Select(x => x.ItemSerialId);

                        #region Insert Into Adj Order
                        // The query collects the bin, zone and warehouse of every bin that
                        // currently holds one of the scanned serials. The summary step later uses
                        // these rows to attach a BinDetail to each origin bin.
                        var selectedBinQuery = @"
                                            SELECT 
                                                bin.BinId, 
                                                zone.ZoneId AS ZoneId,
                                                zone.WarehouseId AS WarehouseId
                                            FROM a_item_serial iserial
                                            INNER JOIN a_bin bin 
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.ItemSerialId IN @ItemSerialId
                                            GROUP BY bin.BinId
                        ";

                        // This read runs before the serials are deactivated, so it still sees
                        // their current bins.
                        var binDetails = await conn.QueryAsync<BinDetailSimple>(
                            selectedBinQuery,
                            new { ItemSerialId = selectedSerialIdList }
                            ).ConfigureAwait(false);

                        // An ECOMM bin qualifies only when the bin and its bin type are both
                        // active and its zone belongs to the request's warehouse.
                        var ecommQuery = @"
                                                SELECT
	                                                bin.BinId AS BinId,
                                                    zone.ZoneId AS ZoneId,
                                                    zone.WarehouseId AS WarehouseId
                                                FROM a_bin bin
                                                INNER JOIN a_bin_type btype
	                                                ON bin.BinTypeId = btype.BinTypeId
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'ECOMM'
	                                                AND zone.WarehouseId = @WarehouseId
                        ";

                        // If several bins qualify, only the first row returned is used as the
                        // destination.
                        var ecommBin = await conn.QueryFirstOrDefaultAsync<BinDetailSimple>(
                            ecommQuery,
                            new
                            {
                                WarehouseId = requestBody.WarehouseId
                            }
                            ).ConfigureAwait(false);

                        // A missing row comes back as null, and a row with a non-positive BinId is
                        // treated the same way.
                        if (ecommBin == null || ecommBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No ecomm bin setup for this location";
                            return resp;
                        }

                        // The base UOM is the item's active UOM flagged IsBase. It becomes the UOM
                        // of the merge serial and of the ECOMM bin summary.
                        var sUomQuery = "SELECT ItemUomId FROM a_item_uom WHERE ItemMasterId = @ItemMasterId AND IsActive AND IsBase";
                        // When no row matches, the value comes back as 0, which the check below
                        // rejects. Because the type is ulong, <= 0 can only mean 0.
                        var itemBaseUom = await conn.QueryFirstOrDefaultAsync<ulong>(
                            sUomQuery,
                            new { ItemMasterId = requestBody.ItemMasterId }
                            ).ConfigureAwait(false);

                        if (itemBaseUom <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No base UOM setup for this SKU";
                            return resp;
                        }

                        // Header 
                        var adjTypeQuery = "SELECT * FROM a_adjustment_type WHERE Code = 'ECON'";
                        // The adjustment type supplies its id, and its ApprovalLevel becomes the
                        // header's TotalApprovalLevel.
                        var adjType = await conn.QueryFirstOrDefaultAsync<a_adjustment_type>(adjTypeQuery).ConfigureAwait(false);

                        if (adjType == null)
                        {
                            resp.Success = false;
                            resp.Message = "Adjustment type ECON not found. Please create it first";
                            return resp;
                        }

                        // RefNo carries Unix seconds. This run's adjustment lines are found below
                        // by the AdjustmentId set on insert.
                        var currentDateTimeOffset = new DateTimeOffset(DateTime.Now);

                        // The header starts with CurrentApprovalLevel at 0 and is saved in one
                        // bulk action together with its lines.
                        var adjOrder = new a_adjustment()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"ADJ-{currentDateTimeOffset.ToUnixTimeSeconds()}",
                            AdjustmentTypeId = adjType.AdjustmentTypeId,
                            TotalApprovalLevel = adjType.ApprovalLevel,
                            CurrentApprovalLevel = 0,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                        };

                        // One adjustment line is built for each scanned serial across all SKU
                        // lines. For example, two SKU lines with 3 and 2 serials give 5 lines
                        // under the same header.
                        foreach (var sku in requestBody.SkuDetailList)
                        {
                            foreach (var serial in sku.OrderSerialList)
                            {
                                // Each line is created already completed, with the creator as
                                // completer. No separate approval step runs for these lines inside
                                // this method.
                                var adjSerial = new a_adjustment_serial()
                                {
                                    ItemSerialId = (long)serial.ItemSerialId,
                                    OriginalQty = sku.ItemUomId,
                                    NewQty = itemBaseUom,
                                    QtyToAdjust = qtyToAdjust,
                                    Batch = serial.Batch,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    IsCompleted = true,
                                    CompletedBy = userId,
                                    CompletedDate = DateTime.Now
                                };

                                // Lines are attached through the navigation collection.
                                // AdjustmentId is not set here; the AfterAction hook fills it once
                                // the header has its identity.
                                adjOrder.a_adjustment_serial.Add(adjSerial);
                            }
                        }

                        // This call inserts the header first, which gives it its AdjustmentId, and
                        // then inserts the lines collected in a_adjustment_serial. After it,
                        // adjOrder.AdjustmentId holds the new identity that the next query filters
                        // on.
                        await context.BulkActionAsync(action => {
                            action.BulkInsert(adjOrder, order => order.a_adjustment_serial);
                        }).ConfigureAwait(false);
                        #endregion

                        #region ItemTran

                        // Joining on the new AdjustmentId limits the rows to this run's lines.
                        // Each serial's AdjustmentSerialId is returned as TransactionId, along
                        // with its current Qty, UnitCost, UOM, batch and bin as OriginBin.
                        // Warehouse and transaction type are bound as constant columns.
                        var summaryTranQuery = @"
                                                        SELECT
                                                            iserial.ItemSerialId,
                                                            aserial.AdjustmentSerialId AS TransactionId,
                                                            iserial.Qty AS Qty,
                                                            iserial.UnitCost AS Value,
                                                            iserial.ItemMasterId,
                                                            iserial.ItemUomId,
                                                            iserial.Batch,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            iserial.BinId AS OriginBin
                                                        FROM a_item_serial iserial
                                                        INNER JOIN a_adjustment_serial aserial
                                                            ON iserial.ItemSerialId = aserial.ItemSerialId
                                                        INNER JOIN a_adjustment adj
                                                            ON aserial.AdjustmentId = adj.AdjustmentId
                                                        WHERE iserial.ItemSerialId IN @ItemSerialId
                                                            AND adj.AdjustmentId = @AdjustmentId
                        ";
                        // This read must come after the bulk insert, or the join to
                        // a_adjustment_serial finds no rows. Every row is tagged with the
                        // UomConversion transaction type.
                        var serialTranDetailList = await conn.QueryAsync<TransactionModel>(
                            summaryTranQuery,
                            new {
                                Warehouse = requestBody.WarehouseId,
                                Type = (int)JsonDataClass.TransactionType.UomConversion,
                                ItemSerialId = selectedSerialIdList,
                                AdjustmentId = adjOrder.AdjustmentId,
                            }
                        ).ConfigureAwait(false);

                        #endregion

                        #region Merge Item Serial
                        // The merge target is an active serial of the same item marked
                        // ReservedFlag and located in the ECOMM bin. If several match, the first
                        // row returned is used.
                        var ecommSerialQuery = @"
                                                        SELECT 
	                                                        iserial.ItemSerialId 
                                                        FROM a_item_serial iserial
                                                        INNER JOIN a_bin bin
	                                                        ON iserial.BinId = bin.BinId
                                                        WHERE iserial.ItemMasterId = @ItemMasterId AND iserial.IsActive AND iserial.ReservedFlag
	                                                        AND bin.BinId = @BinId
                        ";

                        // When no row matches, the value comes back as 0, which selects the insert
                        // branch below.
                        var ecommItemSerialId = await conn.QueryFirstOrDefaultAsync<ulong>(
                            ecommSerialQuery,
                            new
                            {
                                ItemMasterId = requestBody.ItemMasterId,
                                BinId = ecommBin.BinId
                            }
                        ).ConfigureAwait(false);

                        // With no merge serial yet, one is created. Because it is created with
                        // ReservedFlag = true, later runs find it with the query above and add to
                        // it instead of creating another.
                        if (ecommItemSerialId <= 0)
                        {
                            var newItemSerial =new a_item_serial()
                            {
                                ItemMasterId = requestBody.ItemMasterId,
                                BinId = ecommBin.BinId,
                                Serial = $"EC{requestBody.ItemMasterId}W{ecommBin.WarehouseId}",
                                EncodedEPC = $"EC{requestBody.ItemMasterId}W{ecommBin.WarehouseId}",
                                ItemUomId = (int)itemBaseUom,
                                Qty = requestBody.SkuDetailList.Sum(x => x.ScannedQty * x.Multiplier),
                                PrintedCount = 1,
                                IsActive = true,
                                IsReceived = true,
                                ReservedInt = (int)itemBaseUom,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                ReceivedBy= userId,
                                ReceivedDate = DateTime.Now,
                                UpdatedDate = DateTime.Now,
                                ReservedFlag = true
                            };

                            // This is a plain Dapper insert, so the column values come from the
                            // matching properties of newItemSerial. It does not go through the
                            // bulk mappings.
                            var ecommSerialInsertQuery = @"
                                                                INSERT INTO 
                                                                    a_item_serial
                                                                    (
                                                                        ItemMasterId, BinId, Serial,
                                                                        EncodedEPC, ItemUomId, Qty,
                                                                        PrintedCount, IsActive, IsReceived,
                                                                        ReservedInt, CreatedBy, CreatedDate,
                                                                        ReceivedBy, ReceivedDate, UpdatedDate,
                                                                        ReservedFlag
                                                                    )
                                                                VALUES
                                                                    (
                                                                        @ItemMasterId, @BinId, @Serial,
                                                                        @EncodedEPC, @ItemUomId, @Qty,
                                                                        @PrintedCount, @IsActive, @IsReceived,
                                                                        @ReservedInt, @CreatedBy, @CreatedDate,
                                                                        @ReceivedBy, @ReceivedDate, @UpdatedDate,
                                                                        @ReservedFlag
                                                                    )
                            ";

                            await conn.ExecuteAsync(
                                ecommSerialInsertQuery,
                                newItemSerial
                            ).ConfigureAwait(false);

                        } else
                        {
                            // The quantity is added in SQL rather than read and rewritten, so the
                            // increment happens against the row's current value inside the
                            // transaction.
                            var ecommSerialUpdateQuery = "UPDATE a_item_serial SET Qty = Qty + @Qty, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @ItemSerialId";

                            // Add qty to merge serial
                            await conn.ExecuteAsync(
                                ecommSerialUpdateQuery,
                                new
                                {
                                    ItemSerialId = ecommItemSerialId,
                                    Qty = requestBody.SkuDetailList.Sum(x => x.ScannedQty * x.Multiplier),
                                    UpdatedDate = DateTime.Now
                                }
                            ).ConfigureAwait(false);

                        }

                        // Origin serials are deactivated, but their Qty is left unchanged. The
                        // item transactions read earlier already hold each serial's quantity.
                        var updateSerial = "UPDATE a_item_serial SET IsActive = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @ItemSerialId";

                        // update qty origin serial
                        await conn.ExecuteAsync(
                            updateSerial,
                            new
                            {
                                ItemSerialId = selectedSerialIdList,
                                UpdatedDate = DateTime.Now
                            }
                        ).ConfigureAwait(false);

                        // These are the parents of the scanned serials; serials with no parent are
                        // skipped.
                        var parentSerialListQuery = "SELECT ParentSerialId FROM a_item_serial WHERE ItemSerialId IN @ItemSerialId AND ParentSerialId IS NOT NULL";

                        // The result may repeat a parent id when several scanned serials share the
                        // same parent.
                        var serialParentList = await conn.QueryAsync<ulong>(
                            parentSerialListQuery,
                            new { ItemSerialId = selectedSerialIdList }
                        ).ConfigureAwait(false);

                        // When no scanned serial has a parent, the whole HasChild cleanup is
                        // skipped.
                        if (serialParentList != null && serialParentList.Any())
                        {

                            // This finds which of those parents still have at least one child that
                            // is active, received and not issued, sold, disposed or written off.
                            // It runs after the deactivation above, so the serials just converted
                            // no longer count as live children.
                            var getHasChildParentQuery = @"
                                                                        SELECT 
	                                                                        ParentSerialId 
                                                                        FROM a_item_serial 
                                                                        WHERE ParentSerialId IN @ParentSerialId AND IsActive AND IsReceived 
	                                                                        AND NOT IsIssued AND NOT IsSold AND NOT IsDisposed
                                                                            AND NOT IsWriteOff
                                                                        GROUP BY ParentSerialId
                            ";

                            var hasChildParentSerialList = await conn.QueryAsync<long>(
                                getHasChildParentQuery,
                                new
                                {
                                    ParentSerialId = serialParentList.AsEnumerable()
                                }
                            ).ConfigureAwait(false);

                            // Example: the parents are {10, 11} and only 10 still has a live
                            // child. This branch then clears HasChild on 11 alone.
                            if (hasChildParentSerialList != null && hasChildParentSerialList.Any())
                            {

                                // NOT IN excludes the parents that were just found to still have
                                // children.
                                var updateParentSerialQuery = "UPDATE a_item_serial SET HasChild = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @AllParentSerial AND ItemSerialId NOT IN @HasChildParentSerial";

                                // Free hasChild when serial is inactive
                                await conn.ExecuteAsync(
                                    updateParentSerialQuery,
                                    new
                                    {
                                        UpdatedDate = DateTime.Now,
                                        AllParentSerial = serialParentList.AsEnumerable(),
                                        HasChildParentSerial = hasChildParentSerialList.AsEnumerable()
                                    }
                                ).ConfigureAwait(false); ;

                            }
                            else
                            {
                                // None of the parents keeps a live child, so HasChild is cleared
                                // on all of them.
                                var updateParentSerialQuery = "UPDATE a_item_serial SET HasChild = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @ItemSerialId";

                                // free parent hasChild when serial is inactive
                                await conn.ExecuteAsync(
                                    updateParentSerialQuery,
                                    new
                                    {
                                        UpdatedDate = DateTime.Now,
                                        ItemSerialId = serialParentList.AsEnumerable(),
                                    }
                                ).ConfigureAwait(false); ;
                            }

                        }

                        #endregion

                        #region Summary
                        // The format gives a 17-digit timestamp string, from year down to
                        // milliseconds. It is passed to GetItemTran together with the transaction
                        // rows read earlier.
                        var sysDateTime = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // The transaction list is built from serialTranDetailList, the rows
                        // captured right after the adjustment insert.
                        var itemTranList = InventoryHelper.GetItemTran(
                            sysDateTime,
                            serialTranDetailList,
                            false,
                            userId,
                            ""
                        );

                        // Both the bulk insert of transactions and the summary merges below are
                        // skipped when their lists are empty.
                        if (itemTranList.Any())
                        {
                            // Headers are inserted first. The a_item_tran hook then stamps
                            // ItemTranId onto the details before AlsoBulkInsert writes them.
                            await context.BulkActionAsync(action => {
                                action.BulkInsert(itemTranList)
                                .AlsoBulkInsert(tran => tran.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }

                        // The ECOMM bin is always listed, with the base UOM and no batch, so its
                        // summary reflects the merge serial.
                        var binSummaries = new List<SummaryModelSimple> 
                        { 
                            new SummaryModelSimple { 
                                BinDetail = ecommBin, 
                                ItemMasterId = requestBody.ItemMasterId,
                                ItemUomId = (int)itemBaseUom,
                            } 
                        };

                        // One entry is added per distinct item, UOM, origin bin and batch among
                        // the converted serials. BinDetail comes from the earlier bin lookup and
                        // is null if that lookup had no row for the bin. ItemMasterId and
                        // ItemUomId must be non-null on every row, or .Value throws and the
                        // transaction rolls back.
                        binSummaries.AddRange(
                            serialTranDetailList
                            .GroupBy(x => 
                                new { 
                                    x.ItemMasterId, x.ItemUomId, x.OriginBin, x.Batch 
                                })
                            .Select(y => 
                                new SummaryModelSimple 
                                { 
                                    BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                    ItemMasterId = y.Key.ItemMasterId.Value,
                                    ItemUomId = y.Key.ItemUomId.Value,
                                    Batch = y.Key.Batch
                                }
                            )
                            .ToList()
                        );

                        // Bin summaries are computed by the helper from binSummaries on the same
                        // connection, so they see the writes made above.
                        var inventorySumary = new InventorySummary
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, conn).ConfigureAwait(false),
                        };
                        // Merging inserts missing summary rows and updates existing ones. The log
                        // rows receive the summary id through the AfterAction hook.
                        if (inventorySumary.BinSummaryList.Any())
                        {
                            await context.BulkActionAsync(action => {
                                action.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                            }).ConfigureAwait(false);
                        }

                        // Zone summaries are derived from the same binSummaries list, and each
                        // step merges its results before the next level is computed.
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, conn).ConfigureAwait(false);
                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            await context.BulkActionAsync(action => {
                                action.BulkMerge(inventorySumary.ZoneSummaryList)
                                .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                            }).ConfigureAwait(false);
                        }

                        // Warehouse totals come last, after the bin and zone merges have been
                        // written.
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummarySerialCount(binSummaries, conn).ConfigureAwait(false);
                        if (inventorySumary.WarehouseSummaryList.Any())
                        {
                            await context.BulkActionAsync(action => {
                                action.BulkMerge(inventorySumary.WarehouseSummaryList)
                                .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                            }).ConfigureAwait(false);
                        }

                        #endregion
                    }
                }

                // Completing the scope is what commits everything. Any earlier return or exception
                // skips this call and rolls back every write.
                scope.Complete();
                resp.Success = true;
            }

            // On the early-failure paths the method has already returned, so reaching this line
            // means Success is true.
            return resp;
        }
    }
}
