/*
 * Converts a batch of RFID-tagged serials from their current article variants to one target
 * variant and records the change as an adjustment, all inside one transaction scope that commits
 * only at the end. It first checks the target item and the adjustment type, then bulk-inserts an
 * adjustment header with one row per active scanned serial, and stops there when the type requires
 * approval. When no approval is needed, it snapshots each serial's old item and bin data, rewrites
 * the serials, and marks the adjustment approved. It then posts item transactions and merges bin,
 * zone and warehouse summaries. The Dapper Plus mappings set up first let each parent insert pass
 * its new identity down to its child rows.
 */
using Dapper;
using Z.Dapper.Plus;
using V2JsonClass = JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Cyrivel.Data.Model;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;
using System.Transactions;
using System.Data.Common;
using JsonDataClass.HHT;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns Success false with a message when the target variant or the adjustment type is
        /// missing, and Success true once the scope completes; requestBody.EpcDetails carries
        /// ItemSerialId values and is passed straight into the IN clauses below.
        /// </summary>
        public static async Task<V2JsonClass.JsonResponse> UpdateDorvanixTagConversion(V2JsonClass.JsonTagConvertPosting requestBody, int userId, int compId)
        {
            var resp = new V2JsonClass.JsonResponse();

            // The one-minute timeout and ReadCommitted isolation cover every query, update and
            // bulk operation below; if the work runs past the timeout, the scope aborts and
            // nothing is committed.
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // RequiresNew starts a separate transaction even when the caller already has one.
            // Async flow is enabled so the ambient transaction follows the awaits. Leaving the
            // block without Complete, by an early return or an exception, rolls the work back.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The Dapper queries and the Dapper Plus bulk calls all use this one connection,
                // so they run in the same scope.
                using (DbConnection connection = new Data.Model.CyrivelDataEntities().Database.Connection)
                using (var context = new DapperPlusContext(connection))
                {
                    // Adjustment serial rows take their AdjustmentSerialId from the database
                    // identity on insert.
                    context.Entity<a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);
                    // The navigation collection is ignored so it is not mapped as a column. After
                    // the header is bulk inserted, the hook copies the generated AdjustmentId into
                    // each child serial, so the following AlsoBulkInsert writes the right foreign
                    // key.
                    context.Entity<a_adjustment>().Identity(order => order.AdjustmentId).Ignore(order => order.a_adjustment_serial)
                    .AfterAction((ActionType, order) =>
                    {
                        // Only the two insert action kinds copy the id; any other action kind
                        // leaves the child keys as they are.
                        if (ActionType == DapperPlusActionKind.BulkInserted ||
                                    ActionType == DapperPlusActionKind.InsertOrIgnored)
                        {
                            order.a_adjustment_serial.ToList().ForEach(serial =>
                            {
                                serial.AdjustmentId = order.AdjustmentId;
                            });
                        }
                    });

                    // Item transaction details get identity ids and are written as children of the
                    // transactions built by InventoryHelper further down.
                    context.Entity<a_item_tran_detail>().Table(nameof(a_item_tran_detail)).Identity(x => x.ItemTranDetailId);
                    // Same parent-to-child hand-off as the adjustment: each inserted transaction's
                    // ItemTranId is copied into its detail rows before they are inserted.
                    context.Entity<a_item_tran>().Table(nameof(a_item_tran)).Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.BulkInserted ||
                                    ActionType == DapperPlusActionKind.InsertOrIgnored)
                        {
                            x.a_item_tran_detail.ToList().ForEach(s =>
                            {
                                s.ItemTranId = x.ItemTranId;
                            });
                        }
                    });

                    // Warehouse summary logs are the children of warehouse summaries, which are
                    // written with BulkMerge at the end of the inventory update.
                    context.Entity<a_warehouse_summary_log>().Table(nameof(a_warehouse_summary_log)).Identity(x => x.WarehouseSummaryLogId);
                    // The hook copies WarehouseSummaryId into the log rows only for the two insert
                    // action kinds checked below.
                    context.Entity<a_warehouse_summary>().Table(nameof(a_warehouse_summary)).Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.BulkInserted ||
                                    ActionType == DapperPlusActionKind.InsertOrIgnored)
                        {
                            x.a_warehouse_summary_log.ToList().ForEach(s =>
                            {
                                s.WarehouseSummaryId = x.WarehouseSummaryId;
                            });
                        }
                    });

                    // Zone summary logs follow the same identity and parent-id pattern as the
                    // warehouse summaries.
                    context.Entity<a_zone_summary_log>().Table(nameof(a_zone_summary_log)).Identity(x => x.ZoneSummaryLogId);
                    // After an insert, ZoneSummaryId is pushed into each zone log row so the child
                    // merge links to the right summary.
                    context.Entity<a_zone_summary>().Table(nameof(a_zone_summary)).Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.BulkInserted ||
                                    ActionType == DapperPlusActionKind.InsertOrIgnored)
                        {
                            x.a_zone_summary_log.ToList().ForEach(s =>
                            {
                                s.ZoneSummaryId = x.ZoneSummaryId;
                            });
                        }
                    });

                    // Bin summary logs follow the same pattern; bins are the first summary level
                    // merged below.
                    context.Entity<a_bin_summary_log>().Table(nameof(a_bin_summary_log)).Identity(x => x.BinSummaryLogId);
                    // After an insert, BinSummaryId is pushed into each bin log row.
                    context.Entity<a_bin_summary>().Table(nameof(a_bin_summary)).Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.BulkInserted ||
                                    ActionType == DapperPlusActionKind.InsertOrIgnored)
                        {
                            x.a_bin_summary_log.ToList().ForEach(s =>
                            {
                                s.BinSummaryId = x.BinSummaryId;
                            });
                        }
                    });

                    // Returns a row only if the target variant and at least one of its units are
                    // active. LIMIT 1 keeps a single active unit, and that ItemUomId is written to
                    // every converted serial.
                    var checkItemSql = @"
                                                    SELECT
                                                        sku.ItemMasterId,
                                                        sku.Code AS ItemMasterCode,
                                                        uom.ItemUomId,
                                                        uom.Code AS ItemUomCode
                                                    FROM a_item_master sku
                                                    INNER JOIN a_item_uom uom
                                                        ON sku.ItemMasterId = uom.ItemMasterId
                                                    WHERE sku.ItemMasterId = @ItemMasterId 
                                                        AND sku.IsActive AND uom.IsActive LIMIT 1
                        ";
                    var checkItemMasterResult = await connection.QueryFirstOrDefaultAsync<JsonSKU>(checkItemSql, new { ItemMasterId = (ulong)requestBody.ItemMasterId }).ConfigureAwait(false);
                    // A missing row or a non-positive id ends the call before anything is written;
                    // the scope is disposed without Complete.
                    if (checkItemMasterResult == null || checkItemMasterResult.ItemMasterId <= 0)
                    {
                        resp.Success = false;
                        resp.Message = $"Article variant is inactive or does not exist in the system";
                        return resp;
                    }

                    // The adjustment type is found by its fixed code. Its ApprovalLevel later
                    // decides whether inventory changes now or waits for approval.
                    var sqlAdjType = @"SELECT * FROM a_adjustment_type WHERE Code = 'RFID Tag Conversion'";
                    var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(sqlAdjType).ConfigureAwait(false);
                    if (adjType == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Adjustment type (RFID Tag Conversion) not created";
                        return resp;
                    }

                    // Only active serials among the scanned ids get adjustment rows. The old
                    // ItemMasterId read here is recorded on each row. Inactive or unknown ids
                    // produce no row.
                    var checkSerialSql = "SELECT ItemSerialId, ItemMasterId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND IsActive";
                    var serialLists = await connection.QueryAsync<a_item_serial>(checkSerialSql, new { SerialId = requestBody.EpcDetails }).ConfigureAwait(false);

                    // RefNo is ADJ- followed by Unix seconds, so a value of 1234 gives ADJ-1234.
                    // The later detail queries and the header approval find this adjustment
                    // through that RefNo rather than its id.
                    var transactionDateTimeOffset = new DateTimeOffset(DateTime.Now);
                    // TotalApprovalLevel is copied from the type and the adjustment starts at
                    // level 0.
                    var adjOrder = new a_adjustment()
                    {
                        WarehouseId = requestBody.WarehouseId,
                        RefNo = $"ADJ-{transactionDateTimeOffset.ToUnixTimeSeconds()}",
                        AdjustmentTypeId = adjType.AdjustmentTypeId,
                        TotalApprovalLevel = adjType.ApprovalLevel,
                        CurrentApprovalLevel = 0,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    foreach (var x in serialLists)
                    {
                        // OriginalQty and NewQty hold item master ids, not quantities: a serial on
                        // item 10 converted to item 20 gets OriginalQty 10 and NewQty 20.
                        var adjSerial = new a_adjustment_serial()
                        {
                            ItemSerialId = x.ItemSerialId,
                            OriginalQty = x.ItemMasterId,
                            NewQty = requestBody.ItemMasterId,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        adjOrder.a_adjustment_serial.Add(adjSerial);
                    }

                    // Inserting the header fills adjOrder.AdjustmentId. The AfterAction hook then
                    // sets that id on each serial row before they are inserted. The same id is
                    // reused in the serial approval update below.
                    context.BulkInsert(adjOrder).AlsoBulkInsert(order => order.a_adjustment_serial);

                    // Types with no approval levels apply the conversion at once. Otherwise only
                    // the pending adjustment is saved, and the method still commits with Success
                    // true.
                    if (adjType.ApprovalLevel <= 0)
                    {
                        #region Update Inventory
                        // Picks scanned serials that are not in stock: issued, sold or never
                        // received. WarehouseId comes from the request, and the join to this
                        // adjustment's serial rows supplies AdjustmentSerialId as TransactionId.
                        var originBinDetailsSql = @"
                                                            SELECT 
                                                                iserial.ItemSerialId,
	                                                            adserial.AdjustmentSerialId AS TransactionId,
	                                                            iserial.Qty,
	                                                            iserial.ItemMasterId,
	                                                            iserial.ItemUomId,
                                                                @Warehouse AS WarehouseId,
                                                                @Type AS TransactionType,
                                                                iserial.BinId AS OriginBin 
                                                            FROM a_item_serial iserial
                                                            INNER JOIN a_adjustment_serial adserial
	                                                            ON iserial.ItemSerialId = adserial.ItemSerialId
                                                            INNER JOIN a_adjustment adj
	                                                            ON adserial.AdjustmentId = adj.AdjustmentId
                                                            WHERE iserial.ItemSerialId IN @SerialId 
                                                                AND iserial.IsActive AND (iserial.IsIssued OR iserial.IsSold OR NOT iserial.IsReceived)
                                                                AND adj.RefNo = @AdjRef
                            ";
                        // Runs before the serial update, so the rows still show the pre-conversion
                        // state of each serial.
                        var serialDetailList = await connection.QueryAsync<TransactionModel>(originBinDetailsSql, new {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.SkuConversion,
                            SerialId = requestBody.EpcDetails,
                            AdjRef = adjOrder.RefNo
                        }).ConfigureAwait(false);

                        // Picks in-stock serials: received, not issued and not sold. WarehouseId
                        // comes from the zone of the serial's bin, not from the request.
                        var serialReceivedDetailsSql = @"
                                                                    SELECT 
	                                                                    iserial.ItemSerialId,
	                                                                    adserial.AdjustmentSerialId AS TransactionId,
	                                                                    iserial.Qty,
	                                                                    iserial.ItemMasterId,
	                                                                    iserial.ItemUomId,
	                                                                    zone.WarehouseId,
	                                                                    @Type AS TransactionType,
	                                                                    iserial.BinId AS OriginBin 
                                                                    FROM a_item_serial iserial
                                                                    INNER JOIN a_bin bin
	                                                                    ON iserial.BinId = bin.BinId
                                                                    INNER JOIN a_zone zone
	                                                                    ON bin.ZoneId = zone.ZoneId
                                                                    INNER JOIN a_adjustment_serial adserial
	                                                                    ON iserial.ItemSerialId = adserial.ItemSerialId
                                                                    INNER JOIN a_adjustment adj
	                                                                    ON adserial.AdjustmentId = adj.AdjustmentId
                                                                    WHERE iserial.ItemSerialId IN @SerialId AND iserial.IsActive AND iserial.IsReceived 
                                                                        AND NOT iserial.IsIssued AND NOT iserial.IsSold
                                                                        AND adj.RefNo = @AdjRef
                            ";
                        // This snapshot must precede the update below: its ItemMasterId and
                        // ItemUomId are still the old values, which the reversing transactions and
                        // the old-item bin summaries depend on.
                        var serialReceivedDetailList = await connection.QueryAsync<TransactionModel>(serialReceivedDetailsSql, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.SkuConversion,
                            SerialId = requestBody.EpcDetails,
                            AdjRef = adjOrder.RefNo
                        }).ConfigureAwait(false);

                        var originBinDetails = new List<BinDetailSimple>();
                        // With no EPCs sent, originBinDetails stays empty, which later skips every
                        // summary update.
                        if (requestBody.EpcDetails.Any())
                        {
                            // One row per bin holding an in-stock scanned serial, with that bin's
                            // zone and warehouse. MIN only collapses the grouped rows, since a bin
                            // joins to a single zone.
                            var originBinDetailSql = @"
                                                    SELECT 
                                                        bin.BinId, 
                                                        MIN(zone.ZoneId) AS ZoneId,
                                                        MIN(zone.WarehouseId) AS WarehouseId
                                                    FROM a_item_serial iserial
                                                    INNER JOIN a_bin bin 
                                                        ON iserial.BinId = bin.BinId
                                                    INNER JOIN a_zone zone 
                                                        ON bin.ZoneId = zone.ZoneId
                                                    WHERE iserial.ItemSerialId IN @Serial 
                                                        AND iserial.IsActive AND iserial.IsReceived 
                                                        AND NOT (iserial.IsIssued OR iserial.IsSold)
                                                    GROUP BY bin.BinId
                                ";
                            var binDetails = await connection.QueryAsync<BinDetailSimple>(originBinDetailSql, new { Serial = requestBody.EpcDetails }).ConfigureAwait(false);
                            originBinDetails = binDetails.ToList();
                        }

                        // Rewrites every active scanned serial to the target item and unit,
                        // whether in stock or not. Both snapshots above must be taken before this
                        // statement.
                        var updateSerialSql = "UPDATE a_item_serial SET ItemMasterId = @ItemMaster, ItemUomId = @ItemUom, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId AND IsActive";
                        await connection.ExecuteAsync(updateSerialSql, new
                            {
                                ItemMaster = checkItemMasterResult.ItemMasterId,
                                ItemUom = checkItemMasterResult.ItemUomId,
                                SerialId = requestBody.EpcDetails,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                        // This update matches on ItemSerialId, NOT IsCompleted and the adjustment
                        // inserted above, so only its own serial rows are completed and approved.
                        var updateAdjSerialSql = @"
                                                            UPDATE 
                                                                a_adjustment_serial 
                                                            SET 
                                                                IsCompleted = true, CompletedBy = @UserId, CompletedDate = @UpdatedDate, 
                                                                IsApproved = true, ApprovedBy = @UserId, ApprovedDate = @UpdatedDate
                                                            WHERE
                                                                ItemSerialId IN @SerialId AND NOT IsCompleted AND AdjustmentId = @AdjustmentId
                            ";
                        await connection.ExecuteAsync(updateAdjSerialSql, new
                        {
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            SerialId = requestBody.EpcDetails,
                            AdjustmentId = adjOrder.AdjustmentId
                        }).ConfigureAwait(false);

                        // Marks the header approved, matched by RefNo; CurrentApprovalLevel is
                        // left at 0.
                        var updateAdjSql = "UPDATE a_adjustment SET IsApproved = true, ApprovedBy = @UserId, ApprovedDate = @UpdatedDate WHERE RefNo = @AdjRef";
                        await connection.ExecuteAsync(updateAdjSql, new
                        {
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            AdjRef = adjOrder.RefNo,
                        }).ConfigureAwait(false);

                        // One timestamp string, down to milliseconds, is shared by both
                        // transaction batches below.
                        var tranDateTime = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        var serialTransactions = new List<TransactionModel>();
                        if (serialDetailList.Any())
                        {
                            // Each not-in-stock serial gets a single row with its quantity under
                            // the new item and unit, and no old-item reversal.
                            serialTransactions.AddRange(serialDetailList.Select(x => new TransactionModel()
                            {
                                ItemSerialId = x.ItemSerialId,
                                TransactionId = x.TransactionId,
                                Qty = x.Qty,
                                ItemMasterId = (int)checkItemMasterResult.ItemMasterId,
                                ItemUomId = (int)checkItemMasterResult.ItemUomId,
                                WarehouseId = x.WarehouseId,
                                TransactionType = x.TransactionType
                            }));
                        }
                        if (serialTransactions.Any())
                        {
                            // The not-in-stock batch passes false here, while the in-stock batch
                            // below passes true; the transactions and their details are bulk
                            // inserted together.
                            var serialTrans = InventoryHelper.GetItemTran(tranDateTime, serialTransactions, false, userId, "");
                            if (serialTrans.Any())
                            {
                                context.BulkInsert(serialTrans).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                            }
                        }

                        var serialReceivedTransactions = new List<TransactionModel>();
                        if (serialReceivedDetailList.Any())
                        {
                            // Each in-stock serial yields a pair, first removing its quantity
                            // under the old item and unit. For example, Qty 1 moving from item 10
                            // to 20 gives (10, -1) here and (20, +1) from the next block.
                            serialReceivedTransactions.AddRange(serialReceivedDetailList.Select(x => new TransactionModel()
                            {
                                ItemSerialId = x.ItemSerialId,
                                TransactionId = x.TransactionId,
                                Qty = -x.Qty,
                                ItemMasterId = x.ItemMasterId,
                                ItemUomId = x.ItemUomId,
                                WarehouseId = x.WarehouseId,
                                TransactionType = x.TransactionType
                            }));
                            // The second half of each pair adds the same quantity back under the
                            // new item and unit, with the same TransactionId.
                            serialReceivedTransactions.AddRange(serialReceivedDetailList.Select(x => new TransactionModel()
                            {
                                ItemSerialId = x.ItemSerialId,
                                TransactionId = x.TransactionId,
                                Qty = x.Qty,
                                ItemMasterId = (int)checkItemMasterResult.ItemMasterId,
                                ItemUomId = (int)checkItemMasterResult.ItemUomId,
                                WarehouseId = x.WarehouseId,
                                TransactionType = x.TransactionType
                            }));
                        }
                        if (serialReceivedTransactions.Any())
                        {
                            // Both halves of every pair go through one call, so they share
                            // tranDateTime and are inserted in the same bulk operation.
                            var serialTrans = InventoryHelper.GetItemTran(tranDateTime, serialReceivedTransactions, true, userId, "");
                            if (serialTrans.Any())
                            {
                                context.BulkInsert(serialTrans).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                            }
                        }

                        var binSummaries = new List<SummaryModelSimple>();

                        // Summaries are rebuilt only when some scanned serial sits in a bin as
                        // received stock; the not-in-stock serials never touch bin figures.
                        if (originBinDetails.Any())
                        {
                            // The first set has one entry per old item, unit and origin bin, so
                            // the old variant's counts in each bin are recomputed. BinDetail is
                            // null when the bin is not found in originBinDetails.
                            binSummaries = serialReceivedDetailList.GroupBy(x => new { 
                                ItemMasterId = x.ItemMasterId, 
                                ItemUomId = x.ItemUomId,
                                OriginBin = x.OriginBin
                            }).Select(y => new SummaryModelSimple()
                            {
                                BinDetail = originBinDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                ItemMasterId = (int)y.Key.ItemMasterId,
                                ItemUomId = (int)y.Key.ItemUomId
                            }).ToList();
                            // The second set has one entry per origin bin under the new item and
                            // unit, shared by every converted serial. Old item 10 in bins 5 and 6
                            // yields (5,10), (6,10), (5,20) and (6,20).
                            binSummaries.AddRange(serialReceivedDetailList.GroupBy(x => new {
                                OriginBin = x.OriginBin
                            }).Select(y => new SummaryModelSimple()
                            {
                                BinDetail = originBinDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                ItemMasterId = (int)checkItemMasterResult.ItemMasterId,
                                ItemUomId = (int)checkItemMasterResult.ItemUomId
                            }).ToList());

                            var inventorySumary = new InventorySummary();
                            // The helpers get the same connection inside the scope, after the
                            // serials were rewritten. The zone and warehouse helpers below are
                            // also fed binSummaries, not the previous level's merged results.
                            inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, connection).ConfigureAwait(false);
                            if (inventorySumary.BinSummaryList.Any())
                            {
                                // Merges the bin summaries together with their log rows; the zone
                                // and warehouse levels repeat this with their own lists.
                                context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                            }

                            inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                            if (inventorySumary.ZoneSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                            }

                            inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                            if (inventorySumary.WarehouseSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                            }
                        }
                        #endregion
                    }
                }
                // Reached after the immediate inventory update, or straight after the adjustment
                // insert when approval is required. An exception before this point leaves the
                // transaction uncommitted.
                scope.Complete();
                resp.Success = true;
            }
            // Message stays unset on success.
            return resp;
        }
    }
}
