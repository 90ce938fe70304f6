/*
 * Re-receives a random block of active item serials for one entity, moving each serial into the
 * receiving staging bin of the warehouse its brand maps to, all inside one ambient transaction. It
 * validates the quantity bounds and registers Dapper Plus mappings that copy each parent's
 * generated identity onto its child rows. Then it loads the entity's warehouse-brand map, draws a
 * random serial ID range, and groups the serials found by warehouse. For each warehouse it reads
 * the serials' current bins before overwriting them, updates the serial rows, and collects item
 * transactions and bin summary keys for both origin and staging bins. At the end it bulk inserts
 * the transactions with their details, then bulk merges bin, zone and warehouse summaries with
 * their logs.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Z.Dapper.Plus;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a response whose Success is false with a Message on any validation or setup
        /// failure, and true only once every write has run and the scope is completed;
        /// minSerialQuantity and maxSerialQuantity bound how many consecutive serial IDs are
        /// scanned.
        /// </summary>
        public static async Task<JsonResponse> DorvanixMigrationLoadTesting(int entityId, int userId, int minSerialQuantity, int maxSerialQuantity)
        {
            JsonResponse resp = new JsonResponse();
            // Async flow must be enabled so the ambient transaction follows the awaits below onto
            // other threads; without it the awaited Dapper calls would run outside the scope.
            using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                // The raw connection behind the Entity Framework context is used directly by
                // Dapper, and the same connection is handed to Dapper Plus so reads, updates and
                // bulk writes share it.
                using (var connection = new Cyrivel.Data.Model.CyrivelDataEntities().Database.Connection)
                {
                    // Bulk operations at the end run through this context, so the entity mappings
                    // registered on it below must be in place before any BulkInsert or BulkMerge
                    // call.
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // Every early return inside the scope skips scope.Complete(), so the
                        // ambient transaction is not committed.
                        if (entityId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "EntityId must be greater than 0";
                            return resp;
                        }

                        if (minSerialQuantity <= 0 || maxSerialQuantity <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "MinSerialQuantity and MaxSerialQuantity must be greater than 0 ";
                            return resp;
                        }

                        // The bounds must be strictly ordered, so min 5 with max 5 is rejected
                        // here even though both are positive.
                        if (minSerialQuantity >= maxSerialQuantity)
                        {
                            resp.Success = false;
                            resp.Message = "MinSerialQuantity must be less than MaxSerialQuantity";
                            return resp;
                        }

                        //// insert item tran into tran table
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // The detail navigation is ignored so it is not mapped as a column; after
                        // an insert or merge the generated ItemTranId is copied to every detail
                        // row, so the chained AlsoBulkInsert of details carries the parent key.
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });

                        ////summaryId
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // Same parent-then-log pattern as the transaction mapping: once a
                        // warehouse summary row is merged, its generated WarehouseSummaryId is
                        // copied to its log rows before they are merged.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        // Zone summary logs receive the merged ZoneSummaryId in the same way,
                        // which the chained AlsoBulkMerge in the zone summary step depends on.
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        // Bin summary logs receive the merged BinSummaryId; without this
                        // after-action the logs would be written without their parent key.
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });

                        // Accumulators filled across all warehouses in the loop below and consumed
                        // only after it: serials grouped per warehouse, transactions to bulk
                        // insert, and bin/item/UOM keys whose summaries are recalculated.
                        List<JsonWarehouseSerial> warehouseSerialList = new List<JsonWarehouseSerial>();
                        List<a_item_tran> itemTranList = new List<a_item_tran>();
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                        StringBuilder queryWarehouseBrandMap = new StringBuilder
                                (@"
                                                    SELECT 
	                                                    wbmap.WarehouseId,
                                                        wbmap.ItemBrandId AS BrandId
                                                    FROM a_entity entity
                                                    INNER JOIN a_warehouse warehouse
	                                                    ON entity.EntityId = warehouse.EntityId
                                                    INNER JOIN a_warehouse_brand_map wbmap
	                                                    ON warehouse.WarehouseId = wbmap.WarehouseId
                                                    WHERE entity.EntityId = @EntityId AND wbmap.IsActive
                        ");

                        // Only active brand mappings of warehouses owned by this entity are
                        // returned, one row per warehouse and brand pair.
                        IEnumerable<JsonWarehouseBrandMap> warehouseBrandMaps = await connection.QueryAsync<JsonWarehouseBrandMap>(queryWarehouseBrandMap.ToString(), new { @EntityId = entityId }).ConfigureAwait(false);
                        List<JsonWarehouseBrandMap> warehouseBrandMapList = warehouseBrandMaps.ToList();

                        if (!warehouseBrandMapList.Any())
                        {
                            resp.Success = false;
                            resp.Message = "No warehouse brand mapping for this entity";
                            return resp;
                        }

                        // Each brand must map to exactly one warehouse so the brand lookup in the
                        // grouping loop is unambiguous; for example rows with brands 1, 1 and 2
                        // give 3 rows but 2 distinct brands and are rejected.
                        if (warehouseBrandMapList.Count != warehouseBrandMapList.Select(x => x.BrandId).Distinct().Count())
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse brand mapping for this entity is not unique";
                            return resp;
                        }

                        Random random = new Random();

                        //// min id item_serial
                        string queryMinSerialId = "SELECT ItemSerialId FROM a_item_serial ORDER BY ItemSerialId LIMIT 1";
                        // QueryFirstOrDefault yields 0 for an int when the table has no rows, so
                        // an empty serial table gives 0 for both the lowest and highest ID.
                        int minSerialId = await connection.QueryFirstOrDefaultAsync<int>(queryMinSerialId).ConfigureAwait(false);

                        //// max id item_serial
                        string queryMaxSerialId = "SELECT ItemSerialId FROM a_item_serial ORDER BY ItemSerialId DESC LIMIT 1";
                        int maxSerialId = await connection.QueryFirstOrDefaultAsync<int>(queryMaxSerialId).ConfigureAwait(false);

                        //// min random
                        if (minSerialId > (maxSerialId - maxSerialQuantity))
                        {
                            // When the table holds fewer IDs than maxSerialQuantity above the
                            // lowest one, the start is pinned to the lowest ID; for example lowest
                            // 1, highest 30, maxSerialQuantity 50 gives 30 - 50 = -20, which is
                            // below 1, so the upper bound becomes 1.
                            maxSerialId = minSerialId;
                        }
                        else
                        {
                            // Otherwise the upper bound leaves room for a full block; for example
                            // lowest 1, highest 1000, maxSerialQuantity 50 gives an upper bound of
                            // 950.
                            maxSerialId = (maxSerialId - maxSerialQuantity);
                        }

                        // Random.Next(a, b) returns a value with a <= value < b and returns a when
                        // a equals b, so with bounds 1 and 950 the start lies in 1..949, and with
                        // bounds 1 and 1 it is 1.
                        int startSerialId = random.Next(minSerialId, maxSerialId);
                        // The quantity is likewise drawn with the upper bound excluded, so min 10
                        // and max 50 give 10..49.
                        int quantity = random.Next(minSerialQuantity, maxSerialQuantity);
                        // The query below uses an inclusive range on both ends; start 400 with
                        // quantity 20 scans IDs 400 to 420. Gaps, inactive serials and unmapped
                        // brands can leave fewer rows.
                        int lastSerialId = startSerialId + quantity;

                        StringBuilder queryTopOrder = new StringBuilder
                                (@"
                                                    SELECT 
	                                                    iserial.ItemSerialId, 
                                                        sku.ItemBrandId
                                                    FROM a_item_serial iserial
                                                    INNER JOIN a_item_master sku
	                                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                                    WHERE iserial.ItemSerialId >= @StartSerialId AND iserial.ItemSerialId <= @LastSerialId
                                                        AND sku.ItemBrandId IN @ItemBrandList
	                                                    AND iserial.IsActive  
                        ");

                        // Dapper expands the brand enumerable into an IN list, so only serials
                        // whose item brand is mapped to one of this entity's warehouses come back.
                        IEnumerable<JsonOrderSerial> serialQuantityResults = await connection.QueryAsync<JsonOrderSerial>(queryTopOrder.ToString(), new { @StartSerialId = startSerialId, @LastSerialId = lastSerialId, @ItemBrandList = warehouseBrandMapList.Select(x => x.BrandId) }).ConfigureAwait(false);

                        // Groups the returned serial IDs by warehouse through their brand,
                        // creating a warehouse entry the first time one of its brands is seen.
                        foreach (JsonOrderSerial serialDetail in serialQuantityResults)
                        {
                            // Brand uniqueness was checked above, so this finds the single
                            // warehouse for the serial's brand; a serial with no match is skipped.
                            var serialWarehouseBrandMap = warehouseBrandMapList.FirstOrDefault(s => s.BrandId == serialDetail.ItemBrandId);
                            if (serialWarehouseBrandMap != null)
                            {
                                var warehouseDetail = warehouseSerialList.FirstOrDefault(x => x.WarehouseId == serialWarehouseBrandMap.WarehouseId);
                                if (warehouseDetail != null)
                                {
                                    warehouseDetail.SerialIdList.Add(serialDetail.ItemSerialId);
                                }
                                else
                                {
                                    // A new warehouse entry gets its first serial before it is
                                    // added to the list, so every entry added here holds at least
                                    // one serial.
                                    warehouseDetail = new JsonWarehouseSerial
                                    {
                                        WarehouseId = serialWarehouseBrandMap.WarehouseId
                                    };

                                    warehouseDetail.SerialIdList.Add(serialDetail.ItemSerialId);
                                    warehouseSerialList.Add(warehouseDetail);
                                }
                            }
                        }

                        foreach (JsonWarehouseSerial detail in warehouseSerialList)
                        {
                            //// find receiving staging bin from warehouse
                            if (detail.SerialIdList.Any())
                            {
                                // Only the first row is taken, so if a warehouse has several bins
                                // flagged as receiving staging, whichever the database returns
                                // first becomes the destination.
                                StringBuilder queryReceivingStagingBin = new StringBuilder
                                        (@"
                                                        SELECT 
	                                                        bin.BinId,
                                                            zone.ZoneId,
                                                            zone.WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                            ");

                                BinDetailSimple receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(queryReceivingStagingBin.ToString(), new { @WarehouseId = detail.WarehouseId }).ConfigureAwait(false);

                                // Failing on one warehouse returns after earlier warehouses'
                                // serial updates have already run; since Complete is never
                                // reached, those updates are not committed.
                                if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                                {
                                    resp.Success = false;
                                    resp.Message = "No receiving staging bin setup for one of the brand";
                                    return resp;
                                }

                                ////get serial tran detail
                                StringBuilder sbInvTran = new StringBuilder
                                        (@"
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

                                // This read must happen before the update below, because OriginBin
                                // is taken from the serial's current BinId, which the update
                                // overwrites with the staging bin. TransactionId is returned as 0
                                // and the type is fixed to Migration.
                                IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sbInvTran.ToString(), new { @Warehouse = detail.WarehouseId, @Type = (int)JsonDataClass.TransactionType.Migration, @SerialId = detail.SerialIdList }).ConfigureAwait(false);

                                //// get bin before receiving
                                string queryGetOriginBin = "SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND IsActive";
                                // Rechecks which of the grouped serials are still active; an empty
                                // result skips the origin bin lookup and leaves originBinDetails
                                // empty.
                                IEnumerable<ulong> serialIdList = await connection.QueryAsync<ulong>(queryGetOriginBin, new { @SerialId = detail.SerialIdList }).ConfigureAwait(false);

                                List<BinDetailSimple> originBinDetails = new List<BinDetailSimple>();

                                if (serialIdList.Any())
                                {
                                    // One row per origin bin; each bin joins to one zone, so MIN
                                    // only collapses the grouped rows to that zone and its
                                    // warehouse. Like the transaction read, this must run before
                                    // the serials are moved.
                                    string queryGetOriginBinDetail = @"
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

                                    //// get origin bin from serial id
                                    IEnumerable<BinDetailSimple> originBinDetailList = await connection.QueryAsync<BinDetailSimple>(queryGetOriginBinDetail, new { @Serial = serialIdList }).ConfigureAwait(false);
                                    // Held so origin bin summaries can be matched to their bin,
                                    // zone and warehouse after the serials have left those bins.
                                    originBinDetails = originBinDetailList.ToList();
                                }

                                string queryUpdateEngineSerial = @"UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = NULL, IsReceived = true, ReceivedBy = @User, ReceivedDate = @ReceivedDate, IsPicked = false, IsIssued = false, IsTransferTransit = false, IsSold = false, IsMissing = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @Serial AND IsActive";
                                // Moves every active serial of this warehouse into the staging
                                // bin, marks it received by userId, clears its parent serial and
                                // resets the picked, issued, transfer transit, sold and missing
                                // flags. Both timestamps use local time.
                                await connection.ExecuteAsync(queryUpdateEngineSerial, new { @BinId = receivingStagingBin.BinId, @Serial = detail.SerialIdList, @User = userId, @ReceivedDate = DateTime.Now, @UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                                // The transaction ID is the local time down to milliseconds, a
                                // 17-digit string such as year, month, day, hour, minute, second
                                // and three millisecond digits run together.
                                string newTransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                // The built transactions are only collected here; they are written
                                // in one bulk insert after every warehouse has been processed.
                                itemTranList.AddRange(
                                    InventoryHelper.GetItemTran(
                                        newTransactionId, serialTranDetailList, true, userId, "")
                                    );

                                // Origin bins lose the serials that were moved, so their summaries
                                // are queued per item, UOM and origin bin, with the bin's zone and
                                // warehouse looked up from the details read before the update.
                                if (originBinDetails.Any())
                                {
                                    //// update origin bin summary
                                    binSummaries.AddRange(serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin })
                                                            .Select(y => new SummaryModelSimple
                                                            {
                                                                BinDetail = originBinDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                                                ItemMasterId = y.Key.ItemMasterId.Value,
                                                                ItemUomId = y.Key.ItemUomId.Value
                                                            }).ToList());
                                }

                                //// update new bin summary
                                binSummaries.AddRange(serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                                        .Select(y => new SummaryModelSimple
                                                        {
                                                            BinDetail = receivingStagingBin,
                                                            ItemMasterId = y.Key.ItemMasterId.Value,
                                                            ItemUomId = y.Key.ItemUomId.Value
                                                        }).ToList());
                            }
                        }

                        ////bulk insert tran 
                        if (itemTranList.Any())
                        {
                            // Inserts the parent transaction rows first; the after-action mapped
                            // on the context copies each generated ItemTranId to its detail rows,
                            // which the chained AlsoBulkInsert then writes.
                            context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        ////update summary insert log
                        var inventorySumary = new InventorySummary();

                        ////bin summary
                        inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, connection).ConfigureAwait(false);
                        // Only merged when the helper returns rows; the after-action sets
                        // BinSummaryId on the log rows before AlsoBulkMerge writes them.
                        if (inventorySumary.BinSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        ////zone summary
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                        // Zone summaries are built from the same bin summary keys rather than from
                        // the merged bin rows, then merged with their logs in the same
                        // parent-then-log way.
                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }

                        ////Warehouse summary
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                        // Warehouse summaries are also derived from the bin summary keys and
                        // merged with their logs, completing the bin, zone and warehouse chain.
                        if (inventorySumary.WarehouseSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                        }
                    }
                }
                // Reached only when no early return fired, so all serial updates, transactions and
                // summaries are committed together when the scope is disposed.
                scope.Complete();
                resp.Success = true;
            }
            // Early returns leave from inside the scope with Success false; this return is reached
            // only after Complete with Success true.
            return resp;
        }
    }
}
