/*
 * Moves a set of inventory serials into a destination bin as a putaway and, for serials not yet
 * received, marks them received and either queues an ERP receiving-transfer post or writes system
 * log rows. All database work runs on one connection inside a single ambient transaction. Reads of
 * the serials' current bins and received flags are taken before the updates that change them, so
 * later steps see the pre-move state. Item transactions, bin summaries and zone summaries are then
 * bulk-written through a Dapper Plus context. The ERP post is only started after the transaction
 * has committed.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.APS;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.APS;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using IntegrationHelper = Cyrivel.Core.V2.Helpers.IntegrationHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns Success false with a message when the warehouse has no receiving or putaway
        /// staging bin, and Success true after commit. compId picks the integration setting and
        /// builds the ERP caller; userId stamps ReceivedBy and the item transactions.
        /// </summary>
        public static async Task<JsonResponse> UpdatePutawayAps(JsonPutawayPosting requestBody, int compId, int userId)
        {
            var resp = new JsonResponse();

            // A one-minute timeout bounds the whole posting, including every bulk write.
            // ReadCommitted keeps the reads below from seeing uncommitted rows of other
            // transactions.
            var tranOp = new System.Transactions.TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };
            // Holds the ERP post so it can be started after the scope ends. It stays null unless
            // integration is enabled and at least one serial was newly received.
            Action postToErp = null;
            // Async flow must be enabled, or the ambient transaction would not follow the awaited
            // Dapper calls across threads and the writes would escape the scope.
            using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, tranOp, System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                // Only the underlying connection of the entity context is used; every query and
                // bulk operation below goes through this one connection.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // The mappings below apply only to this context instance and must be set
                    // before any bulk call that uses these entity types.
                    using (var context = new Z.Dapper.Plus.DapperPlusContext(conn))
                    {
                        //map db table names for bulk operations
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // The navigation collection is ignored so the parent row maps only its own
                        // columns. The after-action hands the database-generated ItemTranId to
                        // each detail row, so AlsoBulkInsert writes the details with the right
                        // foreign key.
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail)
                                                                                                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_item_tran x) =>
                        {
                            // Only insert and merge produce or confirm an identity; other action
                            // kinds leave the children untouched.
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkMerge)
                            {
                                // ToList makes a copy, so the loop only sets keys and never
                                // changes the collection it walks.
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });
                        // Same parent-then-children pattern as the item transaction mapping: the
                        // log rows get WarehouseSummaryId after their summary is written.
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // Mapped like the other summary tables so any bulk merge of warehouse
                        // summaries would carry its log rows.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log)
                                                                                                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                        {
                            // Copies the key on insert and on merge, because a merge may insert a
                            // new summary row whose key exists only after the write.
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkMerge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });
                        // Zone summary logs take ZoneSummaryId from their parent through the
                        // after-action below.
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        // Used by the zone summary merge further down, which also merges each
                        // summary's log rows.
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log)
                                                                                                        .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_zone_summary x) =>
                        {
                            // Merge is the path used here, so this branch is the one that links
                            // zone logs to their summary.
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkMerge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });
                        // Bin summary logs get BinSummaryId after their bin summary is merged.
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        // Used by the bin summary merge further down.
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log)
                                                                                                        .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_bin_summary x) =>
                        {
                            // As for zones, the merge path is what fills the log rows' foreign
                            // key.
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkMerge)
                            {
                                // The system log mapping chained after this line is used only when
                                // integration is disabled.
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        }); context.Entity<a_system_log>().Table("a_system_log").Identity(x => x.SystemLogId);

                        // The rows returned here become both the item transaction details and the
                        // input for the summary groupings. TransactionId is a constant 0.
                        // OriginBin is the serial's bin before the move, because this read happens
                        // before the BinId update.
                        var serialTranDetailQuery = @"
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

                        // Returns the listed serials and their direct children, without pallets.
                        // For example, if pallet 100 holding serials 101 and 102 is requested,
                        // only 101 and 102 come back, each with OriginBin set to its current bin.
                        var serialTranDetailList = await conn.QueryAsync<TransactionModel>(serialTranDetailQuery, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.Putaway,
                            Destination = requestBody.BinId,
                            Serial = requestBody.SerialId
                        }).ConfigureAwait(false);

                        // Must run before the IsReceived update below, or it would always return
                        // nothing.
                        var nonReceivedSerialListQuery = @"
                                                            SELECT
                                                                ItemSerialId
                                                            FROM a_item_serial
                                                            WHERE ItemSerialId IN @Serial AND IsActive AND NOT IsReceived
	                                                            AND NOT IsPallet AND NOT IsIssued AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff
                        ";

                        // Uses the IDs from the previous result rather than the request, so pallet
                        // children are included and pallet serials are left out.
                        var nonReceivedSerialList = await conn.QueryAsync<ulong>(nonReceivedSerialListQuery, new
                        {
                            Serial = serialTranDetailList.Select(x => x.ItemSerialId)
                        }).ConfigureAwait(false);

                        // Get Actual Bin from serial
                        var binQuery = @"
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

                        // Read before the BinId update so it captures each serial's origin bin
                        // with its zone and warehouse. GROUP BY gives one row per distinct bin,
                        // and ToOriginBinSummary looks up by BinId.
                        var binDetails = await conn.QueryAsync<BinDetailSimple>(binQuery, new
                        {
                            Serial = requestBody.SerialId
                        }).ConfigureAwait(false);

                        //Select Receiving or Putaway Staging Bin from location
                        var receivingStagingBinQuery = @"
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

                        // QueryFirstOrDefault takes the first matching bin if a warehouse has
                        // several receiving staging bins.
                        var receivingStagingBin = await conn.QueryFirstOrDefaultAsync<BinDetailSimple>(receivingStagingBinQuery, new
                        {
                            WarehouseId = requestBody.WarehouseId
                        }).ConfigureAwait(false);

                        // These returns happen before any write, and the scope is disposed without
                        // Complete, so nothing is committed.
                        if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No receiving staging bin setup for this location";
                            return resp;
                        }

                        // Filters by zone.WarehouseId; its WarehouseCode and BinCode later fill
                        // the ERP header and the log text.
                        var putawayStagingBinQuery = @"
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

                        // The first matching putaway staging bin is used if there are several.
                        var putawayStagingBin = await conn.QueryFirstOrDefaultAsync<BinDetailSimple>(putawayStagingBinQuery, new
                        {
                            WarehouseId = requestBody.WarehouseId
                        }).ConfigureAwait(false);

                        // Like the receiving check, this returns before any update, so the
                        // rolled-back scope loses nothing.
                        if (putawayStagingBin == null || putawayStagingBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No putaway staging bin setup for this location";
                            return resp;
                        }

                        // Moves both the listed serials and their direct children, including
                        // pallets, which the detail query left out.
                        string serialUpdateQuery = @"
                                                        UPDATE 
                                                            a_item_serial 
                                                        SET BinId = @Bin, 
                                                            UpdatedDate = @UpdatedDate 
                                                        WHERE (ItemSerialId IN @Serial OR ParentSerialId IN @Serial) AND IsActive
                                                            AND NOT IsIssued AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff
                        ";

                        // The UserId value is bound, but this statement only sets the bin and
                        // UpdatedDate.
                        await conn.ExecuteAsync(serialUpdateQuery, new
                        {
                            Bin = requestBody.BinId,
                            Serial = requestBody.SerialId,
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Receipt is only recorded when some serial in the move had not been
                        // received, and the ERP post or log below follows the same test.
                        if (nonReceivedSerialList.Any())
                        {
                            // Filtered by ID alone, because the list was already limited to
                            // active, unissued, non-pallet serials.
                            string serialUpdateQuery2 = @"
                                                                        UPDATE 
                                                                            a_item_serial 
                                                                        SET IsReceived = true,
                                                                            ReceivedBy = @UserId,
                                                                            ReceivedDate = @UpdatedDate,
                                                                            UpdatedDate = @UpdatedDate 
                                                                        WHERE ItemSerialId IN @Serial
                            ";

                            // DateTime.Now is read again, so ReceivedDate may differ slightly from
                            // the UpdatedDate written by the bin move.
                            await conn.ExecuteAsync(serialUpdateQuery2, new
                            {
                                Serial = nonReceivedSerialList,
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);
                        }

                        // A positive ExistingPalletSerialId means the moved serials are placed
                        // onto an existing pallet; zero or less leaves their parent unchanged.
                        if (requestBody.ExistingPalletSerialId > 0)
                        {
                            // Only the directly listed serials are re-parented; their own children
                            // keep their current ParentSerialId.
                            string serialUpdateQuery3 = @"UPDATE a_item_serial SET ParentSerialId = @PalletSerialId WHERE ItemSerialId IN @Serial";
                            await conn.ExecuteAsync(serialUpdateQuery3, new
                            {
                                Serial = requestBody.SerialId,
                                PalletSerialId = requestBody.ExistingPalletSerialId
                            }).ConfigureAwait(false);

                            // The NOT HasChild guard means a pallet that already has children
                            // keeps its UpdatedDate.
                            string serialUpdateQuery4 = @"UPDATE a_item_serial SET HasChild = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @PalletSerialId AND NOT HasChild";
                            await conn.ExecuteAsync(serialUpdateQuery4, new
                            {
                                PalletSerialId = requestBody.ExistingPalletSerialId,
                                UpdatedDate = DateTime.Now
                            });
                        }

                        //create trans
                        var fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // The file name is the current time down to milliseconds, such as a string
                        // starting with the year and ending with three millisecond digits, and it
                        // is passed along with the detail rows read before the move.
                        var itemTranList = InventoryHelper.GetItemTran(fileName, serialTranDetailList, false, userId, "");

                        // The bulk insert is skipped when no transactions were built, for example
                        // when every requested serial was a pallet with no active children.
                        if (itemTranList.Any())
                        {
                            // The parent rows are inserted first; the after-action then sets
                            // ItemTranId on each detail before the details are inserted.
                            context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        // update summary
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                        // Origin summaries are split by bin as well as item, UOM and batch. Three
                        // serials of one item, UOM and batch taken from bins 10 and 11 give two
                        // origin entries.
                        binSummaries = serialTranDetailList.GroupBy(x => new {
                            x.ItemMasterId, x.ItemUomId, x.OriginBin, x.Batch
                        }).Select(group => ToOriginBinSummary(group, binDetails)).ToList();

                        // The destination bin row, whose zone is read by ToDestinationBinSummary
                        // for the warehouse ID.
                        var binLocation = StandardHelper.GetBinLocationById(requestBody.BinId);

                        // add bin location summaries
                        binSummaries.AddRange(serialTranDetailList.GroupBy(x => new {
                            x.ItemMasterId, x.ItemUomId, x.Batch
                        }).Select(group => ToDestinationBinSummary(group, binLocation)).ToList());

                        // Holds the computed bin and zone summaries so each can be merged in its
                        // own step.
                        var inventorySumary = new InventorySummary();

                        // Origin and destination entries are passed together, so both the bins
                        // being emptied and the bin being filled are recalculated.
                        inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, conn).ConfigureAwait(false);

                        if (inventorySumary.BinSummaryList.Any())
                        {
                            // A merge inserts or updates each summary, and the after-action links
                            // its log rows before they are merged.
                            context.BulkMerge(inventorySumary.BinSummaryList)
                               .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        // Zone summaries are derived from the same bin entry list rather than from
                        // the merged bin summaries.
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, conn).ConfigureAwait(false);
                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            // Skipped when there are no zone summaries.
                            context.BulkMerge(inventorySumary.ZoneSummaryList)
                               .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }

                        if (nonReceivedSerialList.Any())
                        {
                            // Read only when something was newly received; the flag is read per
                            // company for this endpoint name.
                            var isEnableIntegration = await IntegrationHelper.EnableIntegrationAps(compId, "ErpRCVTransferEndpoint").ConfigureAwait(false);

                            // One line per item, UOM and unit cost. Two serials of quantity 5 and
                            // 3 at cost 2.50 give Quantity 8 and Gross 8 × 2.50 = 20.00.
                            string serialItemQuery = @"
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

                            // Runs after the IsReceived update, but it filters only by ID, so the
                            // newly received serials are still found.
                            var serialDetailList = (await conn.QueryAsync<ApsRCVTransferDetailJson>(serialItemQuery, new
                            {
                                Serial = nonReceivedSerialList
                            }).ConfigureAwait(false)).ToList();

                            // Either an ERP post is prepared or one system log row is written per
                            // detail line, never both.
                            if (isEnableIntegration)
                            {
                                // DocNo uses Unix seconds, so its number is the same for any two
                                // posts made in the same second. The branch code comes from the
                                // putaway staging warehouse, and the two tags are the receiving
                                // and putaway staging bin codes.
                                var eltezaRequestData = new ApsRCVTransferJson()
                                {
                                    DocNo = $"RCVT{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}",
                                    Date = UtilitiesHelper.EncodeToIntegerDate(DateTime.Now).ToString(),
                                    Branch__Code = putawayStagingBin.WarehouseCode,
                                    InvTag__Code = receivingStagingBin.BinCode,
                                    InvTag2__Code = putawayStagingBin.BinCode
                                };

                                // A single-entry array pairs the header with its detail lines in
                                // the shape passed to PostRCVTransfer.
                                var apsIntegrationDetails = new[]
                                {
                                    new
                                    {
                                        // The property name is kept as the variable name, so it is
                                        // part of the payload's member names.
                                        eltezaRequestData = eltezaRequestData,
                                        detailList = serialDetailList
                                    }
                                };

                                // The array is wrapped once more under the member name
                                // apsIntegrationDetails.
                                var integrationDetails = new { apsIntegrationDetails };

                                // Built inside the scope and captured by the closure, so the call
                                // made after commit uses the same company and user.
                                var erpCaller = new ApsErpCaller(compId, userId);
                                // The call is fire-and-forget: it is not awaited and is started
                                // only after the scope has committed, so it runs outside the
                                // transaction; its failure does not roll back this posting.
                                postToErp = () => Task.Run(async () => await erpCaller.PostRCVTransfer(compId, userId, integrationDetails));
                            }
                            else
                            {
                                // Collected first and then written in one bulk insert.
                                var systemLogList = new List<a_system_log>();

                                // One log row per ERP detail line, so the log records what would
                                // have been sent.
                                foreach (var detail in serialDetailList)
                                {
                                    // The text lists warehouse code, item code, UOM code, unit
                                    // cost and quantity, split by pipe characters.
                                    string systemLogDescription = string.Format("Receiving Transfer Integration Disabled" +
                                                                                " | Warehouse: {0}" +
                                                                                " | Item Master: {1}" +
                                                                                " | UOM: {2}" +
                                                                                " | Unit Cost: {3}" +
                                                                                " | Quantity: {4}",
                                                                                    putawayStagingBin.WarehouseCode,
                                                                                    detail.Product__Code,
                                                                                    detail.Unit__Code,
                                                                                    detail.Rate,
                                                                                    detail.Quantity);
                                    // No user or company is set on the log row here; only
                                    // operation, description and time are filled.
                                    var log = new a_system_log
                                    {
                                        Operation = "Putaway Receiving Transfer",
                                        Description = systemLogDescription,
                                        TransactedDate = DateTime.Now
                                    };
                                    // The row is added to the list, which is bulk-inserted in one
                                    // call.
                                    systemLogList.Add(log);
                                }

                                // The insert is skipped when the detail query returned nothing.
                                if (systemLogList.Any())
                                {
                                    // Runs inside the transaction, so these log rows are committed
                                    // or rolled back with the putaway.
                                    context.BulkInsert(systemLogList);
                                }
                            }
                        }
                    }
                }

                // Reached only when no early return or exception happened; the commit takes effect
                // when the scope is disposed at the end of this block.
                scope.Complete();
                // Set inside the scope, but if disposal fails to commit, the exception stops this
                // response from being returned.
                resp.Success = true;
            }           
            // Nothing is posted when no serial was newly received or when integration is disabled.
            postToErp?.Invoke();
                        
            // Success is false only for the two staging bin checks; any other failure surfaces as
            // an exception.
            return resp;
        }

        /// <summary>
        /// One origin summary per group: the bin is the serial's current bin, looked up by
        /// OriginBin in binDetails (null when that bin was not read).
        /// </summary>
        private static SummaryModelSimple ToOriginBinSummary<TKey>(IGrouping<TKey, TransactionModel> group, IEnumerable<BinDetailSimple> binDetails)
        {
            // GroupBy never yields an empty group, so First cannot throw here.
            var first = group.First();
            // ItemMasterId.Value and ItemUomId.Value throw if either is null. If OriginBin is
            // missing from binDetails, BinDetail is left null.
            return new SummaryModelSimple
            {
                BinDetail = binDetails.FirstOrDefault(x => x.BinId == first.OriginBin),
                ItemMasterId = first.ItemMasterId.Value,
                ItemUomId = first.ItemUomId.Value,
                Batch = first.Batch
            };
        }

        /// <summary>
        /// One destination summary per group, all in the bin the serials are moved to.
        /// </summary>
        private static SummaryModelSimple ToDestinationBinSummary<TKey>(IGrouping<TKey, TransactionModel> group, a_bin binLocation)
        {
            // Only the first row of the group is read, because all rows share the key fields
            // copied below.
            var first = group.First();
            // The destination bin must be loaded with its a_zone, since WarehouseId is read
            // through that navigation.
            return new SummaryModelSimple
            {
                BinDetail = new BinDetailSimple { BinId = binLocation.BinId, ZoneId = binLocation.ZoneId, WarehouseId = binLocation.a_zone.WarehouseId },
                ItemMasterId = first.ItemMasterId.Value,
                ItemUomId = first.ItemUomId.Value,
                Batch = first.Batch
            };
        }
    }
}
