/*
 * Moves a set of requested serials, together with their child serials, into the warehouse's
 * putaway staging bin and records that movement, all inside one ambient transaction. Both staging
 * bins are looked up first, and if either is missing the method returns a failure before anything
 * is written. The movement rows are read before the serials are updated. They then become item
 * transactions, bin summaries and zone summaries, written through bulk operations whose key
 * mappings are set up at the top. After that, either an ERP transfer posting is prepared for the
 * APS endpoint, or one system log row per transfer line is written when that integration is off.
 * The prepared ERP call only runs once the scope has been disposed after completing.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.APS;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.APS;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using IntegrationHelper = Cyrivel.Core.V2.Helpers.IntegrationHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// requestBody supplies the WarehouseId and the SerialId list. compId selects the
        /// integration setting and goes to the ERP caller. userId is stamped as ReceivedBy and
        /// passed on to the transaction and ERP helpers. Success is false with a message when a
        /// staging bin is missing, and true once the scope completes. There is no catch, so any
        /// exception leaves the scope uncompleted and rolls everything back.
        /// </summary>
        public static async Task<JsonResponse> UpdateReceivingPutawayAps(JsonPutawayPosting requestBody, int compId, int userId)
        {
            JsonResponse resp = new JsonResponse();
            // The whole body, including every awaited query and bulk write, must finish within one
            // minute under ReadCommitted, or the transaction aborts and the commit fails.
            var transactionOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // This is declared outside the scope so it can run after the scope is disposed. It
            // stays null on the early returns, when no rows moved, and when integration is
            // disabled.
            Action postToErp = null;
            // Enabled async flow lets the ambient transaction follow the awaits, which resume
            // without the captured context because of ConfigureAwait(false). Without it the
            // continuations would lose the transaction, and disposing the scope on another thread
            // would throw. Required joins a caller's ambient transaction if one exists.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // This connection is opened inside the scope, so it enlists in the ambient
                // transaction, and both the Dapper queries and the Dapper Plus bulk writes run
                // within it.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // These entity mappings belong to this context only, and they must be
                    // configured before any of the bulk calls below use them.
                    using (var context = new DapperPlusContext(connection))
                    {
                        // * Table Key Mappings
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);

                        // Ignore keeps the detail collection out of the column mapping.
                        // AfterAction runs once the insert has filled ItemTranId and copies that
                        // key to every detail row, so the chained AlsoBulkInsert writes the
                        // details under their parent. For example, a transaction given identity
                        // 501 passes 501 to each of its details.
                        context.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction
                            (
                                (DapperPlusActionKind ActionType, a_item_tran x) =>
                                {
                                    // Other action kinds leave the child rows untouched, so only
                                    // inserted or merged parents pass their keys down.
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_item_tran_detail.ToList().ForEach(s => { s.ItemTranId = x.ItemTranId; });
                                    }
                                }
                            );

                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);

                        // This follows the same parent-to-log key copying as the item transaction
                        // mapping above, applied to warehouse summaries and their log rows.
                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction
                            (
                                (DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_warehouse_summary_log.ToList().ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                                    }
                                }
                            );


                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);

                        // Zone summaries are written with BulkMerge, so the Merge branch is the
                        // one that applies. The merged row's ZoneSummaryId, whether it already
                        // existed or was newly assigned, is copied to its log rows before
                        // AlsoBulkMerge writes them.
                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction
                            (
                                (DapperPlusActionKind ActionType, a_zone_summary x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_zone_summary_log.ToList().ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                                    }
                                }
                            );

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);

                        // Bin summaries are also merged, so each a_bin_summary_log row receives
                        // its summary's BinSummaryId before it is written.
                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction
                            (
                                (DapperPlusActionKind ActionType, a_bin_summary x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });
                                    }
                                }
                            );

                        // System log rows are only written in the branch that runs when ERP
                        // integration is disabled.
                        context.Entity<a_system_log>().Table("a_system_log").Identity(x => x.SystemLogId);

                        // * Get system bins
                        var focusBinQuery = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        bin.Description AS BinCode,
	                                                    zone.ZoneId,
	                                                    warehouse.WarehouseId,
                                                        warehouse.Code AS WarehouseCode
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    INNER JOIN a_warehouse warehouse
	                                                    ON zone.WarehouseId = warehouse.WarehouseId
                                                    WHERE warehouse.WarehouseId = @WarehouseId AND bin.IsReceivingStaging AND bin.IsActive
                        ";
                        // The bin must belong to the warehouse and be flagged as active receiving
                        // staging. With no ORDER BY, if several bins match, whichever row comes
                        // back first is used. Its BinCode only feeds InvTag__Code in the ERP
                        // header.
                        var receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(focusBinQuery, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        // A BinId of zero or less counts as not set up. Returning here skips
                        // Complete, so disposing the scope rolls back, and nothing has been
                        // written yet.
                        if (receivingStagingBin is null || receivingStagingBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No receiving staging bin setup for this location";
                            return resp;
                        }

                        var focusBinQuery2 = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        bin.Description AS BinCode,
	                                                    zone.ZoneId,
	                                                    warehouse.WarehouseId,
                                                        warehouse.Code AS WarehouseCode
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    INNER JOIN a_warehouse warehouse
	                                                    ON zone.WarehouseId = warehouse.WarehouseId
                                                    WHERE zone.WarehouseId = @WarehouseId AND bin.IsPutawayStaging AND bin.IsActive
                        ";
                        // This bin is the destination for every moved serial. Its WarehouseCode
                        // becomes the ERP Branch__Code and appears in the log text.
                        var putawayStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(focusBinQuery2, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        if (putawayStagingBin is null || putawayStagingBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No putaway staging bin setup for this location";
                            return resp;
                        }

                        // * Construct Transaction Detail
                        var serialTranDetailListQuery = @"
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
                                                            AND BinId != @Destination
                        ";
                        // * @Serial can take both a Single Long (ItemSerialId) and a List of Longs (List<long>). If there is only one item, either approach will work.
                        var parameters = new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)TransactionType.Putaway,
                            Destination = putawayStagingBin.BinId, // * Destination Bin
                            Serial = requestBody.SerialId // * Serial Ids to receive (List<ulong>) used in @Serial
                        };

                        // Each row is a requested serial or a child of one (matched through
                        // ParentSerialId), excluding pallets, inactive serials, serials that are
                        // issued, sold, disposed or written off, and serials already in the
                        // destination. OriginBin is the serial's current bin. This must run before
                        // the update below, because afterwards BinId equals the destination and
                        // the filter would drop every row.
                        var serialTranDetailList = await connection.QueryAsync<TransactionModel>(serialTranDetailListQuery, param: parameters).ConfigureAwait(false);
                        // All UOMs are loaded in one query over the distinct ids and then attached
                        // row by row. A row whose UOM is not found keeps ItemUom null, and the
                        // summary step below reads ItemUom.Multiplier from every row.
                        var itemUoms = (await connection.QueryAsync<a_item_uom>("SELECT * FROM a_item_uom WHERE ItemUomId IN @Ids", new { Ids = serialTranDetailList.Select(x => x.ItemUomId).Distinct() }).ConfigureAwait(false)).ToList();
                        foreach (var tranDetail in serialTranDetailList) { tranDetail.ItemUom = itemUoms.FirstOrDefault(u => u.ItemUomId == tranDetail.ItemUomId); }

                        // * Update serial's Bin
                        var updateSerialsQuery = @"
                                                        UPDATE 
                                                            a_item_serial 
                                                        SET BinId = @Bin, 
                                                            IsReceived = true,
                                                            ReceivedBy = @UserId,
                                                            ReceivedDate = @UpdatedDate,
                                                            UpdatedDate = @UpdatedDate 
                                                        WHERE (ItemSerialId IN @Serial OR ParentSerialId IN @Serial) AND IsActive
                                                            AND NOT IsIssued AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff
                                                            AND BinId != @Bin
                        ";

                        // The same timestamp is used for ReceivedDate and UpdatedDate. These are
                        // the select's criteria without the IsPallet filter, so pallet serials
                        // among the requested ids are moved too, although they have no transaction
                        // row.
                        await connection.ExecuteAsync(updateSerialsQuery, new
                        {
                            Bin = putawayStagingBin.BinId,
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            Serial = requestBody.SerialId
                        }).ConfigureAwait(false);

                        // * Update Inventory Summary with transaction

                        var transactionDateNow = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // The transactions are built from the pre-update rows, using the
                        // millisecond timestamp string and the user.
                        var itemTrans = InventoryHelper.GetItemTran(transactionDateNow, serialTranDetailList, true, userId, "");
                        // Details are inserted after their parents, by which point the AfterAction
                        // mapping has already given each detail its ItemTranId. The insert is
                        // skipped when nothing was built.
                        if (itemTrans.Any()) { context.BulkInsert(itemTrans).AlsoBulkInsert(tran => tran.a_item_tran_detail); }

                        // * Summary
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                        // When nothing moved, no summaries are written and the integration block
                        // below is skipped too, yet the response still reports success.
                        if (serialTranDetailList.Any())
                        {
                            // Moved rows are aggregated per item, UOM and batch for the bin and
                            // zone summaries. PieceQty converts to the base unit. For example, 3
                            // units with a Multiplier of 12 gives a PieceQty of 36. Qty, Value
                            // and PieceQty are rounded to 2 decimals.
                            binSummaries = serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.Batch })
                                .Select(ugf =>
                                {
                                    var qty = ugf is object ? ugf.Sum(x => x.Qty) : 0;
                                    var values = ugf is object ? ugf.Sum(x => x.Value) : 0;
                                    // Because ItemUomId is part of the group key, this list always
                                    // holds exactly one id: the group's UOM, or 0 when that is
                                    // null.
                                    var containUomIds = ugf is object ? ugf.Select(x => x.ItemUomId ?? 0).Distinct() : new List<int>();
                                    var piece_qty = ugf is object ? ugf.Sum(x => x.Qty * x.ItemUom.Multiplier) : 0;

                                    // Value and Amt both carry the rounded total cost, and every
                                    // entry names the putaway staging bin as its BinDetail.
                                    return new SummaryModelSimple
                                    {
                                        BinDetail = putawayStagingBin,
                                        ItemMasterId = (int)ugf.Key.ItemMasterId,
                                        ItemUomId = (int)ugf.Key.ItemUomId,
                                        Batch = ugf.Key.Batch,
                                        Qty = Math.Round(qty, 2),
                                        Value = Math.Round(values, 2),
                                        Amt = Math.Round(values, 2),
                                        ContainUomIds = containUomIds.ToList(),
                                        PieceQty = Math.Round(piece_qty, 2),
                                    };
                                }).ToList();

                            // * Bin Summary
                            var inventorySumary = new InventorySummary()
                            {
                                BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries,connection).ConfigureAwait(false)
                            };

                            // * Bulk process for Bin Summary, SKIP if empty
                            if (inventorySumary.BinSummaryList.Any()) { context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log); }

                            // * Zone Summary
                            inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);

                            // * Bulk process for Zone Summary, SKIP if empty
                            if (inventorySumary.ZoneSummaryList.Any()) { context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log); }
                        }

                        // * Update APS Receiving Transfer
                        // * Bulk Post RCV Transfer Details
                        // * Integration, NOT SKIPPABLE
                        if (serialTranDetailList.Any())
                        {
                            // The integration switch is read per company for this endpoint name,
                            // while the transaction is still open.
                            var isEnableIntegration = await IntegrationHelper.EnableIntegrationAps(compId, "ErpRCVTransferEndpoint").ConfigureAwait(false);

                            // Lines are grouped by item, UOM and unit cost, and batch is not part
                            // of the grouping, so different batches merge into one line. For
                            // example, four serials of qty 1 at rate 5.00 give Quantity 4 and
                            // Gross 20.00. The ids come from the movement rows, so child serials
                            // are included and pallets are not.
                            var tranDetailsQuery = @"
                                                                SELECT 
	                                                                sku.Code AS Product__Code,
                                                                    uom.Code AS Unit__Code,
                                                                    SUM(iserial.Qty) AS Quantity,
                                                                    iserial.UnitCost AS Rate,
                                                                    SUM(iserial.Qty)*iserial.UnitCost AS Gross
                                                                FROM a_item_serial iserial
                                                                INNER JOIN a_item_master sku
	                                                                ON iserial.ItemMasterId = sku.ItemMasterId
                                                                INNER JOIN a_item_uom uom
	                                                                ON iserial.ItemUomId = uom.ItemUomId
                                                                WHERE iserial.ItemSerialId IN @Serial
                                                                GROUP BY iserial.ItemMasterId, iserial.ItemUomId, iserial.UnitCost
                            ";
                            // This is read after the bin update, inside the same transaction. The
                            // result is needed by both branches, which is why it is loaded before
                            // the integration check.
                            var transferDetails = (await connection.QueryAsync<ApsRCVTransferDetailJson>(tranDetailsQuery, new { Serial = serialTranDetailList.Select(x => x.ItemSerialId) }).ConfigureAwait(false)).ToList();
                            if (isEnableIntegration)
                            {
                                // The payload is a single-element Data array that pairs the
                                // transfer header with its lines.
                                var integrationDetails = new
                                {
                                    Data = new[]
                                    {
                                        new
                                        {
                                            // DocNo is "RCVT" followed by the current Unix time in
                                            // whole seconds, so postings made in the same second
                                            // share a number.
                                            JsonObj = new ApsRCVTransferJson
                                            {
                                                DocNo = $"RCVT{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}",
                                                Date = UtilitiesHelper.EncodeToIntegerDate(DateTime.Now).ToString(),
                                                Branch__Code = putawayStagingBin.WarehouseCode,
                                                InvTag__Code = receivingStagingBin.BinCode,
                                                InvTag2__Code = putawayStagingBin.BinCode,
                                            },
                                            Lines = transferDetails
                                        },
                                    }
                                };

                                // The caller and the payload are captured by the closure, and
                                // nothing is posted until postToErp is invoked after the scope.
                                var erpCaller = new ApsErpCaller(compId, userId);
                                // The ERP call is started without being awaited, after the scope
                                // has committed. The response returns without waiting for it, and
                                // its outcome does not change resp.Success.
                                postToErp = () => Task.Run(() => erpCaller.PostRCVTransfer(compId, userId, integrationDetails));
                            }
                            else
                            {
                                // One log row is written per transfer line, inside the
                                // transaction, so the log rows roll back with the movement if the
                                // commit fails.
                                var systemLogEntries = new List<a_system_log> { };
                                foreach (var transferDetail in transferDetails)
                                {
                                    var accountDetails = $"Receiving Transfer Integration Disabled | Warehouse: {putawayStagingBin.WarehouseCode} | Item Master: {transferDetail.Product__Code} | UOM: {transferDetail.Unit__Code} | Unit Cost: {transferDetail.Rate} | Quantity: {transferDetail.Quantity}";
                                    var systemLogEntry = new a_system_log()
                                    {
                                        Operation = "Gantry Receiving Transfer",
                                        Description = accountDetails,
                                        TransactedDate = DateTime.Now
                                    };
                                    systemLogEntries.Add(systemLogEntry);
                                }

                                // The insert is skipped when the detail query returned no lines.
                                if (systemLogEntries.Any())
                                {
                                    context.BulkInsert(systemLogEntries);
                                }
                            }
                        }
                    }
                }

                // Complete only votes to commit. The commit itself happens when the using block
                // disposes the scope, or is left to the outer scope if this one joined it.
                scope.Complete();
                // Success is set before disposal. If the commit throws during dispose, the
                // exception escapes and resp is never returned.
                resp.Success = true;
            }
            // This line is reached only after the scope was disposed without throwing. Task.Run
            // returns at once, so the ERP post runs in the background.
            postToErp?.Invoke();

            return resp;
        }
    }
}
