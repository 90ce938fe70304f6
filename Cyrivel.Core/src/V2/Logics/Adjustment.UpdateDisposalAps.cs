/*
 * Records a disposal adjustment request for a list of item serial ids. The request passes only if
 * the adjustment type exists, no serial sits in another open adjustment, every distinct serial is
 * in stock and the warehouse has an active disposal bin. After that it saves an adjustment header
 * with one row per submitted serial and moves the serials into the disposal bin, flagged as in
 * transit. It then bulk-merges bin and zone summaries for both the origin bins and the disposal
 * bin. All database work shares one connection inside one ambient transaction, and a configured
 * email is started only after that scope has been left.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Returns a response whose Success is true only when every check passed and the scope was
        /// completed; compId selects the notification setting and the email's company, and userId
        /// is stamped as CreatedBy on the header and serial rows.
        /// </summary>
        public static async Task<JsonDataClass.HHT.JsonResponse> UpdateDisposalAps(JsonDataClass.HHT.JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            var response = new JsonDataClass.HHT.JsonResponse();
            // Each serial is treated as one unit, so this value fills both OriginalQty and
            // QtyToAdjust on every adjustment serial row.
            int adjustVolume = 1;

            // All work below must finish within one minute under read-committed isolation, or the
            // ambient transaction is aborted and nothing is committed.
            TransactionOptions transactionOptions = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted,
            };

            Action sendEmail = null;
            // Async flow is enabled so the ambient transaction follows the awaits below, including
            // continuations resumed after ConfigureAwait(false). The connection is created inside
            // the scope so it can enlist in that transaction when opened.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Dapper queries and Dapper Plus bulk actions share this one connection, so the
                // later checks and merges see the writes made earlier in the same transaction.
                using (var connection = new Data.Model.CyrivelDataEntities().Database.Connection)
                using (var context = new DapperPlusContext(connection))
                {
                    #region Entity Mapping
                    // Declaring the identity lets the bulk insert write each generated
                    // AdjustmentSerialId back onto its object.
                    context.Entity<Data.Model.a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);

                    // The child collection is ignored as a column. After the header is inserted or
                    // merged, its generated AdjustmentId is copied onto every child serial, which
                    // is what lets the bulk insert below save the children with the right parent
                    // key.
                    context
                        .Entity<Data.Model.a_adjustment>()
                        .Identity(order => order.AdjustmentId)
                        .Ignore(order => order.a_adjustment_serial)
                        .AfterAction((ActionType, order) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                order.a_adjustment_serial.ToList().ForEach(serial =>
                                {
                                    serial.AdjustmentId = order.AdjustmentId;
                                });
                            }
                        });

                    // Item transaction headers and details follow the same pattern: after the
                    // parent is inserted or merged, each detail receives the generated ItemTranId.
                    context.Entity<Data.Model.a_item_tran_detail>().Table("a_item_tran_detail")
                        .Identity(x => x.ItemTranDetailId);
                    context.Entity<Data.Model.a_item_tran>()
                        .Table("a_item_tran")
                        .Identity(x => x.ItemTranId)
                        .Ignore(x => x.a_item_tran_detail)
                        .AfterAction((ActionType, x) =>
                        {
                            if ((ActionType == DapperPlusActionKind.Insert) || (ActionType == DapperPlusActionKind.Merge))
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            };
                        });
                    // After a bin summary is inserted or merged, its BinSummaryId is copied onto
                    // each of its log rows, so the AlsoBulkMerge of logs below writes them against
                    // the right summary.
                    context.Entity<Data.Model.a_bin_summary_log>().Table("a_bin_summary_log")
                        .Identity(x => x.BinSummaryLogId);
                    context.Entity<Data.Model.a_bin_summary>()
                        .Table("a_bin_summary")
                        .Identity(x => x.BinSummaryId)
                        .Ignore(x => x.a_bin_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if ((ActionType == DapperPlusActionKind.Insert) || (ActionType == DapperPlusActionKind.Merge))
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            };
                        });

                    // Zone summaries use the same parent-key hand-off to their log rows as bin
                    // summaries.
                    context.Entity<Data.Model.a_zone_summary_log>().Table("a_zone_summary_log")
                        .Identity(x => x.ZoneSummaryLogId);
                    context.Entity<Data.Model.a_zone_summary>()
                        .Table("a_zone_summary")
                        .Identity(x => x.ZoneSummaryId)
                        .Ignore(x => x.a_zone_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if ((ActionType == DapperPlusActionKind.Insert) || (ActionType == DapperPlusActionKind.Merge))
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            };
                        });

                    // Warehouse summaries use the same parent-key hand-off to their log rows.
                    context.Entity<Data.Model.a_warehouse_summary_log>().Table("a_warehouse_summary_log")
                        .Identity(x => x.WarehouseSummaryLogId);
                    context.Entity<Data.Model.a_warehouse_summary>()
                        .Table("a_warehouse_summary")
                        .Identity(x => x.WarehouseSummaryId)
                        .Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if ((ActionType == DapperPlusActionKind.Insert) || (ActionType == DapperPlusActionKind.Merge))
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            };
                        });
                    #endregion

                    // An empty serial list ends the call before any query runs; the early return
                    // leaves the scope without Complete, so nothing is committed.
                    if (!requestBody.SerialIdDetails.Any())
                    {
                        response.Success = false;
                        response.Message = "No data submitted";
                        return response;
                    }

                    #region Validation
                    string sqlGetAdjType = @"SELECT * FROM a_adjustment_type WHERE Code = @Code";

                    // The adjustment type supplies the header's AdjustmentTypeId and its approval
                    // level count.
                    var adjType = await connection.QueryFirstOrDefaultAsync<Data.Model.a_adjustment_type>(sqlGetAdjType, new
                    {
                        Code = requestBody.AdjustmentTypeCode
                    }).ConfigureAwait(false);

                    if (adjType == null)
                    {
                        response.Success = false;
                        response.Message = $"Adjustment type {requestBody.AdjustmentTypeCode} not found. Please create it first";
                        return response;
                    }

                    // An adjustment counts as open when its header is active and not cancelled,
                    // approved or rejected, and its serial row is not completed, approved or
                    // rejected. Dapper expands the IN list from the submitted ids.
                    string sqlCheckExisting = @"
                                                    SELECT 
                                                        aserial.ItemSerialId 
                                                    FROM 
                                                        a_adjustment adj 
                                                    INNER JOIN 
                                                        a_adjustment_serial aserial 
                                                    ON adj.AdjustmentId = aserial.AdjustmentId
                                                    WHERE 
                                                        adj.IsActive
                                                        AND NOT (adj.IsCancelled OR adj.IsApproved OR adj.IsRejected)
                                                        AND NOT (aserial.IsCompleted OR aserial.IsApproved OR aserial.IsRejected)
                                                        AND aserial.ItemSerialId IN @SerialIds
                        ";

                    // Only the presence of a match matters: one serial in any open adjustment
                    // rejects the whole request.
                    if ((await connection.QueryAsync<ulong>(sqlCheckExisting, new
                    {
                        SerialIds = requestBody.SerialIdDetails
                    }).ConfigureAwait(false)).Any())
                    {
                        response.Success = false;
                        response.Message = "Some serials already exist in another active adjustment order";
                        return response;
                    }

                    // Returns one row per bin that currently holds any in-stock submitted serial,
                    // together with that bin's zone and warehouse. These rows become BinDetail for
                    // the origin-side summary keys below.
                    string sqlGetBinInfo = @"
                                            SELECT 
                                                bin.BinId, 
                                                zone.ZoneId AS ZoneId,
                                                zone.WarehouseId AS WarehouseId
                                            FROM a_item_serial iserial
                                            INNER JOIN a_bin bin 
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.ItemSerialId IN @Serial
                                                AND iserial.IsActive AND NOT iserial.IsIssued AND NOT iserial.IsSold
                                                AND NOT iserial.IsDisposed AND NOT iserial.IsWriteOff
                                            GROUP BY bin.BinId
                        ";

                    var binDetails = await connection.QueryAsync<Models.BinDetailSimple>(sqlGetBinInfo, new
                    {
                        Serial = requestBody.SerialIdDetails
                    }).ConfigureAwait(false);

                    // In stock means active and not issued, sold, disposed or written off.
                    string sqlCountInStock = @"SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId IN @Serial
                                                AND IsActive AND NOT IsIssued AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff";
                    var inStockCount = await connection.ExecuteScalarAsync<long>(sqlCountInStock, new
                    {
                        Serial = requestBody.SerialIdDetails
                    }).ConfigureAwait(false);

                    // The count is compared with the distinct ids, so a repeated id does not cause
                    // a mismatch. For [5, 5, 7] with both serials in stock, the count is 2 and the
                    // distinct count is 2, so the check passes. The loop below still adds one row
                    // per submitted entry.
                    if (inStockCount != requestBody.SerialIdDetails.Distinct().Count())
                    {
                        response.Success = false;
                        response.Message = "Some serials are not available in stock";
                        return response;
                    }

                    // Looks for an active bin whose active bin type has code DISPOSAL, in any zone
                    // of the request's warehouse.
                    string sqlCheckBin = @"
                                                        SELECT
	                                                        bin.BinId AS BinId,
                                                            zone.ZoneId AS ZoneId,
                                                            zone.WarehouseId AS WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'DISPOSAL'
	                                                        AND zone.WarehouseId = @WarehouseId
                        ";

                    // When several disposal bins qualify, the query has no ORDER BY, so whichever
                    // row the database returns first is used.
                    var disposalBin = await connection.QueryFirstOrDefaultAsync<Models.BinDetailSimple>(sqlCheckBin, new
                    {
                        WarehouseId = requestBody.WarehouseId
                    }).ConfigureAwait(false);

                    if(disposalBin == null)
                    {
                        response.Success = false;
                        response.Message = "No disposal bin setup for this location";
                        return response;
                    }
                    
                    #endregion

                    #region SaveHeader
                    // The reference number is the current time in whole Unix seconds after the
                    // ADJ- prefix.
                    DateTimeOffset dto = new DateTimeOffset(DateTime.Now);
                    // A new order starts at approval level 0 out of the level count taken from the
                    // adjustment type.
                    var adjOrder = new Data.Model.a_adjustment()
                    {
                        WarehouseId = requestBody.WarehouseId,
                        RefNo = $"ADJ-{dto.ToUnixTimeSeconds()}",
                        AdjustmentTypeId = adjType.AdjustmentTypeId,
                        TotalApprovalLevel = adjType.ApprovalLevel,
                        CurrentApprovalLevel = 0,
                        Reason = requestBody.Reason,
                        Remark = requestBody.Remark,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    foreach (var serialId in requestBody.SerialIdDetails)
                    {
                        // Each serial row records the whole unit going to zero: OriginalQty 1,
                        // NewQty 0, QtyToAdjust 1.
                        adjOrder.a_adjustment_serial.Add(new Data.Model.a_adjustment_serial
                        {
                            ItemSerialId = serialId,
                            OriginalQty = adjustVolume,
                            NewQty = 0,
                            QtyToAdjust = adjustVolume,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        });
                    }
                    #endregion

                    #region PreparingSummary
                    // This reads each serial's current BinId as OriginBin. It has to run before
                    // the bin update below, which overwrites BinId with the disposal bin.
                    // WarehouseId is taken from the request, not from the row.
                    string sqlGetSerialInfo = @"
                                                        SELECT
                                                            ItemSerialId,
                                                            Qty,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            Batch,
                                                            @Warehouse AS WarehouseId,
                                                            BinId AS OriginBin
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @ItemSerialId
                        ";

                    var serialTranDetailList = await connection.QueryAsync<Models.TransactionModel>(sqlGetSerialInfo, new
                    {
                        Warehouse = requestBody.WarehouseId,
                        ItemSerialId = requestBody.SerialIdDetails
                    }).ConfigureAwait(false);

                    #region UpdateSerialLocation
                    // Moves every submitted serial into the disposal bin and flags it as in
                    // disposal transit; the bulk summary recalculation below depends on this new
                    // placement.
                    string updateSerialBin = @"UPDATE a_item_serial SET BinId = @BinId, IsDisposalTransit = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                    await connection.ExecuteAsync(updateSerialBin, new
                    {
                        BinId = disposalBin.BinId,
                        UpdatedDate = DateTime.Now,
                        SerialIds = requestBody.SerialIdDetails
                    }).ConfigureAwait(false);
                    #endregion

                    #region UpdateBulkOperation

                    //Insert Adjustment Order
                    await context.BulkActionAsync(action =>
                    {
                        // Inserts the header first. The AfterAction mapping then sets AdjustmentId
                        // on each child, and only then are the child serial rows inserted.
                        action.BulkInsert(adjOrder, order => order.a_adjustment_serial);
                    }).ConfigureAwait(false);

                    List<Models.SummaryModelSimple> binSummaries = new List<Models.SummaryModelSimple>();

                    // Two sets of summary keys are built here. The origin side has one row per
                    // item, UOM, batch and source bin, and the disposal side has one row per item,
                    // UOM and batch in the disposal bin. For example, 3 serials of one item and
                    // batch spread over bins A and B give 2 origin rows plus 1 disposal row.
                    binSummaries = serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin, x.Batch })
                    .Select(y => new Models.SummaryModelSimple
                    {
                        BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                        ItemMasterId = y.Key.ItemMasterId.Value,
                        ItemUomId = y.Key.ItemUomId.Value,
                        Batch = y.Key.Batch
                    }).ToList();

                    binSummaries.AddRange(serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.Batch })
                    .Select(y => new Models.SummaryModelSimple
                    {
                        BinDetail = disposalBin,
                        ItemMasterId = y.Key.ItemMasterId.Value,
                        ItemUomId = y.Key.ItemUomId.Value,
                        Batch = y.Key.Batch
                    }).ToList());

                    // Holds the recalculated bin and zone summary rows that are merged into the
                    // database below.
                    var inventorySumary = new Models.InventorySummary();

                    //Get Vol + Weight for Bin Summary
                    inventorySumary.BinSummaryList = await Helpers.InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false);

                    //Update Summary Bulk Merge
                    if (inventorySumary.BinSummaryList.Any()) 
                    { 
                        // Merges the bin summaries and then their log rows, which by then carry
                        // the BinSummaryId set by the AfterAction mapping. The step is skipped
                        // when the helper returns no rows.
                        await context.BulkActionAsync(action =>
                        {
                            action.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }).ConfigureAwait(false);
                    }
                    //Get Vol + Weight for Zone Summary
                    inventorySumary.ZoneSummaryList = await Helpers.InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);

                    //Update Summary Bulk Merge
                    if (inventorySumary.ZoneSummaryList.Any())
                    { 
                        // Merges the zone summaries and then their log rows, linked through
                        // ZoneSummaryId in the same way as the bin summaries; skipped when the
                        // list is empty.
                        await context.BulkActionAsync(action =>
                        {
                            action.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }).ConfigureAwait(false);
                    }
                    #endregion

                    #region SendEmail
                    string type = "Adjustment Request";
                    // An active notification named Adjustment Request for this company is what
                    // turns on the email.
                    var needEmail = await connection.QueryFirstOrDefaultAsync<Data.Model.a_notification>("SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId", new { Type = type, CompId = compId }).ConfigureAwait(false);
                    // The saved order is read back by the AdjustmentId set on insert, for the email.
                    var selectedAdj = await connection.QueryFirstOrDefaultAsync<Data.Model.a_adjustment>("SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId", new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                    // The email is only captured here as a delegate, not started, so it cannot run
                    // while the transaction is still open.
                    if (needEmail != null)
                    {
                        // When invoked, it starts the email on the thread pool and discards the
                        // returned task. The caller does not wait for it, and any failure inside
                        // it does not reach this method's response.
                        sendEmail = () => { _ = Task.Run(async () => { return await Helpers.EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type); }); };
                    }
                    #endregion
                    #endregion
                }

                // Complete is reached only on the success path. Every earlier return disposes the
                // scope without it, which rolls back any writes made on this connection.
                scope.Complete();
                response.Success = true;
            }

            // Invoked after the scope has been disposed and the work committed, so the email runs
            // against the saved order and is never started for a rejected request.
            sendEmail?.Invoke();

            return response;
        }
    }
}
