/*
 * Moves a loose quantity of one item out of a virtual carton in a bin of the requested type and
 * into a reserved carton in the warehouse's disposal bin, then records the move as an adjustment
 * awaiting approval. Dapper Plus mappings are set up first so that keys the database generates for
 * parent rows are copied into their child rows. The method then resolves the adjustment type and
 * the disposal bin, creates the disposal carton if none is found, credits it and conditionally
 * debits the source carton. After that it bulk-inserts the adjustment with its line and merges bin
 * and zone summaries for both bins. Each failed step returns before the transaction scope is
 * completed, and only after the scope is disposed is an email optionally started in the
 * background.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using JsonDataClass;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Entry point for a loose-quantity disposal. requestBody supplies the warehouse, item,
        /// unit of measure, bin type code, quantity, adjustment type code and texts. compId selects
        /// the notification, and userId is stamped on the carton, adjustment and adjustment line
        /// rows created here. Success is true only when the code reaches scope.Complete; otherwise
        /// Message carries the first failure met.
        /// </summary>
        public static async Task<JsonResponse> UpdateLooseDisposalAps(JsonSerialAdjustPosting requestBody,
            int compId, int userId)
        {
            // Success is set to true only after scope.Complete. Every early return sets Success to
            // false and gives a Message.
            var resp = new JsonResponse();
            var adjOrder = new a_adjustment();
            // The same text serves as the notification Name looked up at the end and as the type
            // passed to the email helper.
            const string type = "Adjustment Request";
            // needEmail and selectedAdj are declared outside the using blocks because the email is
            // started after the scope, connection and context have been disposed.
            a_notification needEmail = null;
            a_adjustment selectedAdj = null;
            // A transaction still open after the one-minute timeout is aborted. ReadCommitted
            // means the reads below see only rows that other transactions have committed.
            var options = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction flow across the
            // awaits below, including continuations that resume on other threads. The scope is
            // created before the connection so the connection is opened inside it and can enlist
            // in its transaction.
            using (var scope = new TransactionScope(
                TransactionScopeOption.Required,
                options,
                TransactionScopeAsyncFlowOption.Enabled)
                )
            using (var connection = new CyrivelDataEntities().Database.Connection)
            using (var context = new DapperPlusContext(connection))
            {
                // Identity marks the key the database generates, so after an insert or merge
                // Dapper Plus writes the new value back into the object.
                context.Entity<a_adjustment_serial>()
                    .Identity(serial => serial.AdjustmentSerialId);
                // After the adjustment row is inserted or merged, its new AdjustmentId is copied
                // into each child serial, so the child insert that follows carries the right
                // foreign key. Ignore stops the navigation collection from being mapped as a
                // column.
                context.Entity<a_adjustment>()
                    .Identity(order => order.AdjustmentId)
                    .AfterAction((action, order) =>
                    {
                        if (action == DapperPlusActionKind.Insert
                            || action == DapperPlusActionKind.Merge)
                        {
                            order.a_adjustment_serial.ToList().ForEach(serial =>
                            {
                                serial.AdjustmentId = order.AdjustmentId;
                            });
                        }
                    })
                    .Ignore(order => order.a_adjustment_serial);

                // Item transaction headers and details follow the same pattern: each detail's
                // ItemTranId is filled from the header's generated key after an insert or merge.
                context.Entity<a_item_tran_detail>()
                    .Table("a_item_tran_detail")
                    .Identity(x => x.ItemTranDetailId);
                context.Entity<a_item_tran>()
                    .Table("a_item_tran")
                    .Identity(x => x.ItemTranId)
                    .AfterAction((action, x) =>
                    {
                        if (action == DapperPlusActionKind.Insert
                            || action == DapperPlusActionKind.Merge)
                        {
                            x.a_item_tran_detail.ToList().ForEach(s =>
                            {
                                s.ItemTranId = x.ItemTranId;
                            });
                        }
                    })
                    .Ignore(x => x.a_item_tran_detail);

                // Bin summary logs get their parent's BinSummaryId in the bin summary AfterAction.
                // This is what lets AlsoBulkMerge below write logs that are linked to summaries
                // inserted in the same call.
                context.Entity<a_bin_summary_log>()
                    .Table("a_bin_summary_log")
                    .Identity(x => x.BinSummaryLogId);
                context.Entity<a_bin_summary>()
                    .Table("a_bin_summary")
                    .Identity(x => x.BinSummaryId)
                    .AfterAction((action, x) =>
                    {
                        if (action == DapperPlusActionKind.Insert
                            || action == DapperPlusActionKind.Merge)
                        {
                            x.a_bin_summary_log.ToList().ForEach(s =>
                            {
                                s.BinSummaryId = x.BinSummaryId;
                            });
                        }
                    })
                    .Ignore(x => x.a_bin_summary_log);

                context.Entity<a_zone_summary_log>()
                    .Table("a_zone_summary_log")
                    .Identity(x => x.ZoneSummaryLogId);
                // Zone summaries and their logs are wired the same way, for the zone summary merge
                // further down.
                context.Entity<a_zone_summary>()
                    .Table("a_zone_summary")
                    .Identity(x => x.ZoneSummaryId)
                    .AfterAction((action, x) =>
                    {
                        if (action == DapperPlusActionKind.Insert
                            || action == DapperPlusActionKind.Merge)
                        {
                            x.a_zone_summary_log.ToList().ForEach(s =>
                            {
                                s.ZoneSummaryId = x.ZoneSummaryId;
                            });
                        }
                    })
                    .Ignore(x => x.a_zone_summary_log);

                context.Entity<a_warehouse_summary_log>()
                    .Table("a_warehouse_summary_log")
                    .Identity(x => x.WarehouseSummaryLogId);

                // Warehouse summaries and their logs follow the same parent-to-child key copy.
                context.Entity<a_warehouse_summary>()
                    .Table("a_warehouse_summary")
                    .Identity(x => x.WarehouseSummaryId)
                    .AfterAction((action, x) =>
                    {
                        if (action == DapperPlusActionKind.Insert
                            || action == DapperPlusActionKind.Merge)
                        {
                            x.a_warehouse_summary_log.ToList().ForEach(s =>
                            {
                                s.WarehouseSummaryId = x.WarehouseSummaryId;
                            });
                        }
                    })
                    .Ignore(x => x.a_warehouse_summary_log);

                // Get Adjustment Type
                string sqlAdjustmentType = @"SELECT * FROM a_adjustment_type WHERE Code = @Code";
                // QueryFirstOrDefault returns null when no type has this code, and the next check
                // turns that into a failure response. If several types match, only the first row
                // is used.
                var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(
                    sqlAdjustmentType, new { Code = requestBody.AdjustmentTypeCode }).ConfigureAwait(false);
                if (adjType == null)
                {
                    resp.Success = false;
                    resp.Message = "Adjustment type " + requestBody.AdjustmentTypeCode + " not found. Please create it first";
                    return resp;
                }

                // Picks a disposal bin for the warehouse. The bin and its bin type must both be
                // active, and the type code must be DISPOSAL. There is no ORDER BY, so if the
                // warehouse has several such bins, the database decides which row comes first.
                string sqlGetDisposalBin = @"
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

                var disposalBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(
                    sqlGetDisposalBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                // Nothing has been written yet at this point. Disposing the scope without Complete
                // still aborts the transaction.
                if (disposalBin == null)
                {
                    resp.Success = false;
                    resp.Message = "No disposal bin setup for this location";
                    return resp;
                }

                // Get virtual carton
                var sqlCheckDispVirtualCarton = @"
                                                                SELECT 
                                                                    ais.ItemSerialId AS ItemSerialId, 
                                                                    ais.Qty AS BaseQty, 
                                                                    ais.ItemMasterId AS ItemMasterId
                                                                FROM a_item_serial ais
                                                                INNER JOIN a_bin b 
                                                                    ON ais.BinId = b.BinId
                                                                WHERE ais.ItemMasterId = @ItemMasterId
                                                                    AND ais.ReservedFlag AND b.BinId = @BinId
                        ";
                // Looks for a reserved serial for this item in the chosen disposal bin. Only
                // ItemSerialId is used from this result.
                var resultDispVirtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(
                    sqlCheckDispVirtualCarton, new { ItemMasterId = requestBody.ItemMasterId, BinId = disposalBin.BinId }).ConfigureAwait(false);

                // Virtual Carton Not Found - Create
                if (resultDispVirtualCarton == null || resultDispVirtualCarton.ItemSerialId <= 0)
                {
                    // Creates the disposal carton with Qty 0 and ReservedFlag 1. The quantity is
                    // added by the shared increment below, so new and existing cartons go through
                    // the same update. Serial and EncodedEPC are both "DP" + item + "W" +
                    // warehouse; for example, item 15 in warehouse 3 gives "DP15W3". ReservedInt
                    // holds the unit-of-measure id.
                    var insertVirtualCartonSql = @"
                                                                INSERT INTO 
                                                                    a_item_serial 
                                                                    (
                                                                        ItemMasterId, BinId, Serial, 
                                                                        EncodedEPC, ItemUomId, Qty, 
                                                                        ReservedFlag, CreatedBy, CreatedDate, 
                                                                        PrintedCount, UpdatedDate, IsReceived, 
                                                                        ReceivedDate, ReservedInt, ReceivedBy
                                                                    )
                                                                VALUES 
                                                                    (
                                                                        @ItemMasterId, @BinId, @SerialDetails, 
                                                                        @EncodedEpcDetails, @ItemUomId, 0, 
                                                                        1, @UserId, @UpdatedDate, 
                                                                        1, @UpdatedDate, 1, 
                                                                        @UpdatedDate, @ReservedInt, @UserId
                                                                    )
                            ";
                    int insertedRows = await connection.ExecuteAsync(insertVirtualCartonSql, new
                    {
                        ItemMasterId = requestBody.ItemMasterId,
                        BinId = disposalBin.BinId,
                        SerialDetails = string.Format("DP{0}W{1}", requestBody.ItemMasterId, requestBody.WarehouseId),
                        EncodedEpcDetails = string.Format("DP{0}W{1}", requestBody.ItemMasterId, requestBody.WarehouseId),
                        ItemUomId = requestBody.ItemUomId,
                        UserId = userId,
                        UpdatedDate = DateTime.Now,
                        ReservedInt = requestBody.ItemUomId
                    }).ConfigureAwait(false);
                    // A row count of zero means the insert did not take effect, so the method
                    // stops before any quantity moves.
                    if (insertedRows == 0)
                    {
                        resp.Success = false;
                        resp.Message = "Failed to create disposal virtual carton";
                        return resp;
                    }

                    // Get newly created virtual carton
                    resultDispVirtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(
                    sqlCheckDispVirtualCarton, new { ItemMasterId = requestBody.ItemMasterId, BinId = disposalBin.BinId }).ConfigureAwait(false);
                    // The carton is read back with the same query because the insert does not
                    // return the generated ItemSerialId. A miss here, or an id of zero or less,
                    // fails the request.
                    if (resultDispVirtualCarton == null || resultDispVirtualCarton.ItemSerialId <= 0)
                    {
                        resp.Success = false;
                        resp.Message = "Failed to retrieve newly created disposal virtual carton";
                        return resp;
                    }
                }

                // Update/Inc disposal virtual carton
                var updateVirtualCarton = @"
                                                                    UPDATE 
                                                                        a_item_serial
                                                                    SET Qty = Qty + @Qty, UpdatedDate = @UpdatedDate
                                                                    WHERE ItemSerialId = @ItemSerialId
                        ";
                // The disposal carton is credited before the source is checked. If a source check
                // below fails, the early return leaves the scope uncompleted, so it is disposed
                // without being committed.
                await connection.ExecuteAsync(updateVirtualCarton, new
                {
                    Qty = requestBody.NewQty,
                    UpdatedDate = DateTime.Now,
                    ItemSerialId = resultDispVirtualCarton.ItemSerialId
                }).ConfigureAwait(false);

                // The source is the active, reserved serial with no batch for this item, in a bin
                // whose type code is requestBody.Code within the requested warehouse. As with the
                // other lookups, only the first matching row is used.
                var sqlCheckSourceVirtualCarton = @"
                                                            SELECT 
                                                                iserial.ItemSerialId AS ItemSerialId, 
                                                                iserial.Qty AS BaseQty, 
                                                                iserial.ItemMasterId AS ItemMasterId
                                                            FROM a_item_serial iserial
                                                            INNER JOIN a_bin bin 
                                                                ON iserial.BinId = bin.BinId
                                                            INNER JOIN a_bin_type btype 
                                                                ON bin.BinTypeId = btype.BinTypeId
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
                                                            WHERE iserial.ItemMasterId = @ItemMasterId
                                                            AND iserial.ReservedFlag AND iserial.IsActive AND iserial.Batch IS NULL
                                                            AND btype.Code = @BinTypeCode
                                                            AND zone.WarehouseId = @WarehouseId
                        ";

                var resultSourceVirtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(
                    sqlCheckSourceVirtualCarton, new { ItemMasterId = requestBody.ItemMasterId, BinTypeCode = requestBody.Code, WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                // No matching carton means the item has no loose stock in bins of that type in
                // this warehouse.
                if (resultSourceVirtualCarton == null)
                {
                    resp.Success = false;
                    resp.Message = "No loose qty for selected SKU";
                    return resp;
                }
                // This is the read-side check. With BaseQty 10 and NewQty 4, the result 6 passes;
                // with NewQty 12 the result is -2, and the request fails before any deduction.
                if (resultSourceVirtualCarton.BaseQty - (int)requestBody.NewQty < 0)
                {
                    resp.Success = false;
                    resp.Message = "Loose qty is insufficient (Pending adjustment)";
                    return resp;
                }

                // Deduct loose qty
                var updateSourceVirtualCarton = @"UPDATE a_item_serial SET Qty = Qty - @Qty, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @ItemSerialId AND Qty >= @Qty";
                // The WHERE clause checks Qty >= @Qty again at write time. If another transaction
                // lowered the quantity after the read, the update touches no rows instead of
                // driving Qty below the requested amount.
                int deductedRows = await connection.ExecuteAsync(updateSourceVirtualCarton, new
                {
                    Qty = requestBody.NewQty,
                    UpdatedDate = DateTime.Now,
                    ItemSerialId = resultSourceVirtualCarton.ItemSerialId
                }).ConfigureAwait(false);
                // Zero rows means the conditional deduction did not apply. Returning here leaves
                // the scope uncompleted, so the disposal credit above is not committed either.
                if (deductedRows == 0)
                {
                    resp.Success = false;
                    resp.Message = "Loose qty is insufficient (Pending adjustment)";
                    return resp;
                }

                // Get Default Source/Destination Location
                var sqlDefaultBins = @"
                                            SELECT
	                                            bin.BinId AS BinId,
                                                zone.ZoneId AS ZoneId,
                                                zone.WarehouseId AS WarehouseId
                                            FROM a_bin bin
                                            INNER JOIN a_bin_type btype
	                                            ON bin.BinTypeId = btype.BinTypeId
                                            INNER JOIN a_zone zone
	                                            ON bin.ZoneId = zone.ZoneId
                                            INNER JOIN a_item_serial iserial
                                                ON iserial.BinId = bin.BinId
                                            WHERE iserial.ItemSerialId = @ItemSerialId
                        ";
                // Looks up the bin of the source carton the stock was deducted from. This bin is
                // the second entry in the summary refresh.
                var defaultBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(
                    sqlDefaultBins, new { ItemSerialId = resultSourceVirtualCarton.ItemSerialId }).ConfigureAwait(false);

                // Adjustment
                var currentDateStr = new DateTimeOffset(DateTime.Now);
                // RefNo is "ADJ-" followed by the current Unix time in whole seconds, so two
                // adjustments created within the same second share a RefNo. CurrentApprovalLevel
                // starts at 0, and the type's ApprovalLevel becomes the total to reach.
                adjOrder = new a_adjustment
                {
                    WarehouseId = requestBody.WarehouseId,
                    RefNo = $"ADJ-{currentDateStr.ToUnixTimeSeconds()}",
                    AdjustmentTypeId = adjType.AdjustmentTypeId,
                    TotalApprovalLevel = adjType.ApprovalLevel,
                    CurrentApprovalLevel = 0,
                    Reason = requestBody.Reason,
                    Remark = requestBody.Remark,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };
                // Records the source carton as the adjusted serial. OriginalQty is the quantity
                // read before the deduction and NewQty is the remainder; for example, BaseQty 10
                // with a request of 4 gives OriginalQty 10, NewQty 6 and QtyToAdjust 4.
                var serialOrder = new a_adjustment_serial
                {
                    ItemSerialId = (long)resultSourceVirtualCarton.ItemSerialId,
                    OriginalQty = resultSourceVirtualCarton.BaseQty,
                    NewQty = resultSourceVirtualCarton.BaseQty - requestBody.NewQty,
                    QtyToAdjust = requestBody.NewQty,
                    Batch = requestBody.BatchNo,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };
                // The line is attached through the navigation collection so that the child
                // expression in the bulk insert below can reach it.
                adjOrder.a_adjustment_serial.Add(serialOrder);
                // BulkInsert writes the adjustment first. Its AfterAction copies the generated
                // AdjustmentId into the serial, and the child expression then inserts the serial
                // with that key. adjOrder.AdjustmentId is also filled in by this call, and the
                // reload further down depends on it.
                await context.BulkActionAsync(action =>
                {
                    action.BulkInsert(adjOrder, order => order.a_adjustment_serial);
                }).ConfigureAwait(false);

                // Bin Summary
                var binSummaries = new List<SummaryModelSimple>
                {
                    new SummaryModelSimple()
                    {
                        // Both bins touched are summarised: the disposal bin that was credited and
                        // the source bin that was debited, each for this item and unit with no
                        // batch.
                        BinDetail = disposalBin,
                        ItemMasterId = (int)requestBody.ItemMasterId,
                        ItemUomId = requestBody.ItemUomId,
                        Batch = null
                    },
                    new SummaryModelSimple()
                    {
                        BinDetail = defaultBin,
                        ItemMasterId = (int)requestBody.ItemMasterId,
                        ItemUomId = requestBody.ItemUomId,
                        Batch = null
                    }
                };

                // Collects the bin and zone summary lists that are merged below.
                var inventorySumary = new InventorySummary();
                // The helper gets the same connection and runs after both quantity updates, so it
                // works on the rows as changed earlier in this method.
                inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false);
                // An empty list skips the merge because there is nothing to write.
                if (inventorySumary.BinSummaryList.Any())
                {
                    await context.BulkActionAsync(action =>
                    {
                        // BulkMerge inserts or updates each summary. The bin summary AfterAction
                        // then copies each BinSummaryId into that summary's logs before
                        // AlsoBulkMerge writes them.
                        action.BulkMerge(inventorySumary.BinSummaryList)
                        .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                    }).ConfigureAwait(false);
                }

                // Zone Summary
                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                // Zone summaries are built from the same two bin entries. An empty result skips
                // the merge.
                if (inventorySumary.ZoneSummaryList.Any())
                {
                    await context.BulkActionAsync(action =>
                    {
                        // After the merge, the zone summary AfterAction fills ZoneSummaryId into
                        // each log before the logs are merged.
                        action.BulkMerge(inventorySumary.ZoneSummaryList)
                        .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                    }).ConfigureAwait(false);
                }

                // Notification
                // An email is sent only when an active notification named "Adjustment Request"
                // exists for this company.
                string sqlNotif = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                // Returns null when no matching notification exists, and null later suppresses the
                // email.
                needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(sqlNotif, new 
                { 
                    Type = type,
                    CompId = compId
                }).ConfigureAwait(false);
                string sqlSelectedAdj = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                // Reloads the adjustment by the AdjustmentId the database assigned, which the
                // email needs.
                selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(sqlSelectedAdj, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                // Complete marks the scope for commit. The commit itself happens when the scope,
                // the outermost using, is disposed after the context and connection.
                scope.Complete();
                // Success is set to true only on this path.
                resp.Success = true;
            }

            // needEmail is assigned only after every failure check has passed, so an early return
            // never reaches this point with a notification set.
            if (needEmail != null)
            {
                // Runs the email without awaiting it. Its result is discarded, and the
                // response does not wait for the email to be sent. It is started after the
                // transaction has been committed.
                _ = Task.Run(async () =>
                {
                    // selectedAdj is the row reloaded inside the transaction. Its AdjustmentId,
                    // together with compId and the "Adjustment Request" type, tells the email
                    // helper which adjustment to report.
                    return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type);
                });
            }

            // The response is returned whether or not the background email has finished or
            // succeeded.
            return resp;
        }
    }
}
