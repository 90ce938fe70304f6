/*
 * Moves scanned item serials to new destination bins during putaway, records the matching
 * inventory transactions, refreshes bin and zone summaries, and can report the moves to an
 * external integration. The request is validated first. Each SKU detail's serials are then read
 * with their origin bin, zone and warehouse, which builds up transaction rows, summary keys for
 * both sides of the move, deferred update delegates and movement entries. Only after that loop
 * does a transaction scope run the serial updates, insert the transactions and merge the
 * summaries. The external post runs after the scope has completed, and only when the company
 * enables integration and at least one movement was collected.
 */
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;
using JsonPutawayPosting = JsonDataClass.Dorvanix.V2.JsonPutawayPosting;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a failed response without touching the database when SkuDetails is null or
        /// empty, or when any detail has BinId 0. Otherwise it returns success, even when no detail
        /// matched any serial and nothing was changed. Exceptions from queries, bulk operations or
        /// the external call propagate to the caller instead of becoming a failed response.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixZonePutaway(JsonPutawayPosting requestBody, int userId, int compId)
        {
            JsonResponse response = new JsonResponse();
            // The one-minute timeout and ReadCommitted isolation apply to the transaction scope
            // opened further down, not to the reads in the loop.
            var tranOption = new TransactionOptions { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };
            // This single connection is shared by the origin lookups, the deferred serial updates,
            // the Dapper Plus context and the company lookup.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                List<TransactionModel> serialTranDetailList = new List<TransactionModel>();
                List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();
                DorvanixZoneMovementDetailJson zoneMovementIntegration = new DorvanixZoneMovementDetailJson();
                // Updates are collected as delegates rather than run in the loop, so every BinId
                // change happens inside the transaction scope after all origin rows have been
                // read.
                List<Func<Task>> serialMoves = new List<Func<Task>>();
                if (requestBody.SkuDetails == null || !requestBody.SkuDetails.Any())
                {
                    response.Success = false;
                    response.Message = "No data has been submitted";
                    return response;
                }
                else
                {
                    // One detail with BinId 0 rejects the whole request, and its item code is
                    // named in the message.
                    var hasNoDestination = requestBody.SkuDetails.FirstOrDefault(x => x.BinId == 0);
                    if (hasNoDestination != null)
                    {
                        response.Success = false;
                        response.Message = "Destination zone for " + hasNoDestination.ItemMasterCode + " does not exist";
                        return response;
                    }
                    foreach (var detail in requestBody.SkuDetails)
                    {
                        // This is a lazy sequence. Dapper expands it into the IN list of the
                        // lookup, and the deferred update expands it again from OrderSerialList
                        // when it runs.
                        var itemSerialList = detail.OrderSerialList.Select(x => x.ItemSerialId);
                        // Returns one row per serial found. TransactionId, WarehouseId,
                        // TransactionType and DestinationBin are filled from parameters rather
                        // than columns, so each row maps straight onto a TransactionModel for
                        // GetItemTran.
                        string queryGetOriginZoneSku = @"
                                                        SELECT 
                                                            iserial.ItemSerialId,
                                                            0 AS TransactionId,
                                                            iserial.Qty,
                                                            iserial.ItemMasterId,
                                                            iserial.ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            iserial.BinId AS OriginBin,
                                                            bin.Code AS OriginBinCode,
                                                            bin.ZoneId AS OriginZone,
                                                            zone.Code AS OriginZoneCode,
                                                            zone.WarehouseId AS OriginWarehouse,
                                                            warehouse.Code AS OriginWarehouseCode,
                                                            @Destination AS DestinationBin
                                                        FROM a_item_serial iserial
                                                        INNER JOIN a_bin bin
                                                            ON iserial.BinId = bin.BinId
                                                        INNER JOIN a_zone zone
                                                            ON bin.ZoneId = zone.ZoneId
                                                        INNER JOIN a_warehouse warehouse
                                                            ON zone.WarehouseId = warehouse.WarehouseId
                                                        WHERE ItemSerialId IN @Serial
                    ";

                        var SerialTranDetailResult = await connection.QueryAsync<TransactionModel>(queryGetOriginZoneSku,
                                                                                     new
                                                                                     {
                                                                                         Warehouse = requestBody.WarehouseId,
                                                                                         Type = (int)JsonDataClass.TransactionType.Putaway,
                                                                                         Destination = detail.BinId,
                                                                                         Serial = itemSerialList,
                                                                                     })
                                                                                    .ConfigureAwait(false);
                        // When none of the detail's serials are found, the detail adds no
                        // transaction, summary key, update or movement, and no error is raised.
                        if (!SerialTranDetailResult.Any())
                        {
                            continue;
                        }
                        serialTranDetailList.AddRange(SerialTranDetailResult);
                        // Adds origin keys, one per item, UOM and origin bin, taking the zone and
                        // warehouse from the group's first row. Example: three serials of one item
                        // and UOM, two in bin 10 and one in bin 11, give two origin keys here and
                        // one destination key below.
                        binSummaries.AddRange(SerialTranDetailResult.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin })
                            .Select(y => new SummaryModelSimple()
                            {
                                BinDetail = new BinDetailSimple()
                                {
                                    BinId = y.FirstOrDefault().OriginBin.Value,
                                    ZoneId = y.FirstOrDefault().OriginZone.Value,
                                    WarehouseId = y.FirstOrDefault().OriginWarehouse.Value,
                                },
                                ItemMasterId = y.Key.ItemMasterId.Value,
                                ItemUomId = y.Key.ItemUomId.Value,
                            }));
                        // Adds destination keys, one per item and UOM, using the detail's own bin,
                        // zone and warehouse. Keys repeated across details are not merged here.
                        binSummaries.AddRange(SerialTranDetailResult.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                            .Select(y => new SummaryModelSimple()
                            {
                                BinDetail = new BinDetailSimple()
                                {
                                    BinId = (int)detail.BinId,
                                    ZoneId = (int)detail.ZoneId,
                                    WarehouseId = (int)detail.WarehouseId,
                                },
                                ItemMasterId = y.Key.ItemMasterId.Value,
                                ItemUomId = y.Key.ItemUomId.Value,
                            }));

                        string queryUpdateSerialToNewZone = @"UPDATE a_item_serial SET BinId = @Bin, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                        // The closure captures this iteration's detail and serial list.
                        // DateTime.Now is read when the delegate runs inside the scope, not when
                        // the detail is processed.
                        serialMoves.Add(() => connection.ExecuteAsync(queryUpdateSerialToNewZone, new { Bin = detail.BinId, UpdatedDate = DateTime.Now, SerialId = itemSerialList }));

                        // Movements are grouped by origin warehouse code, origin zone code and
                        // destination zone code, and each detail takes the origin from the first
                        // serial row returned. Later details with the same origin and destination
                        // are added under that same entry.
                        var itemMovementResult = zoneMovementIntegration.MovementDetails.FirstOrDefault(x => x.OperatingSite == SerialTranDetailResult.FirstOrDefault().OriginWarehouseCode && x.FromZone == SerialTranDetailResult.FirstOrDefault().OriginZoneCode && x.ToZone == detail.ZoneCode);
                        if (itemMovementResult == null)
                        {
                            itemMovementResult = new DorvanixZoneMovementJson()
                            {
                                OperatingSite = SerialTranDetailResult.FirstOrDefault().OriginWarehouseCode,
                                FromZone = SerialTranDetailResult.FirstOrDefault().OriginZoneCode,
                                ToZone = detail.ZoneCode
                            };
                            zoneMovementIntegration.MovementDetails.Add(itemMovementResult);
                        }

                        // The reported quantity is the detail's ScannedQty, not the count or Qty
                        // of the serial rows found.
                        itemMovementResult.Details.Add(new DorvanixZoneMovementItemDetailJson()
                        {
                            Sku = detail.ItemMasterCode,
                            Qty = (int)detail.ScannedQty
                        });
                    }
                }

                List<a_item_tran> transactionList;
                InventorySummary inventorySumary;
                using (var context = new DapperPlusContext(connection))
                {
                    // Each parent mapping ignores its child collection during its own insert. Its
                    // AfterAction copies the generated parent id onto the children, so the
                    // AlsoBulkInsert or AlsoBulkMerge that follows writes children with the right
                    // foreign key.
                    context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                    context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((actiontype, x) =>
                    {
                        if (actiontype == DapperPlusActionKind.BulkInsert || actiontype == DapperPlusActionKind.Insert)
                        {
                            x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                        }
                    });
                    context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                    context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((actiontype, x) =>
                    {
                        if (actiontype == DapperPlusActionKind.BulkInsert || actiontype == DapperPlusActionKind.Insert)
                        {
                            x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                        }
                    });
                    context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                    context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((actiontype, x) =>
                    {
                        if (actiontype == DapperPlusActionKind.BulkInsert || actiontype == DapperPlusActionKind.Insert)
                        {
                            x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                        }
                    }); ;
                    context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                    context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((actiontype, x) =>
                    {
                        if (actiontype == DapperPlusActionKind.BulkInsert || actiontype == DapperPlusActionKind.Insert)
                        {
                            x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                        }
                    });

                    // RequiresNew with async flow enabled keeps the ambient transaction across the
                    // awaits below. Work done before Complete is reached is not committed if an
                    // exception leaves the block.
                    using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, tranOption, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // Runs one update per matched detail, in request order.
                        foreach (var move in serialMoves)
                        {
                            await move().ConfigureAwait(false);
                        }
                        // The batch key is the current local time written with digits only, from
                        // year down to milliseconds, which gives a 17-character string.
                        transactionList = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), serialTranDetailList, false, userId);
                        if (transactionList.Any())
                        {
                            context.BulkInsert(transactionList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        // Runs after the serial updates in this scope and receives both origin and
                        // destination keys, so bins that lost serials and bins that gained them
                        // are both passed in.
                        inventorySumary = new InventorySummary()
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, connection).ConfigureAwait(false),
                        };
                        // Skips the bulk call when the helper returns no bin summaries.
                        if (inventorySumary.BinSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        // Zone summaries come from the same bin keys and are merged with their
                        // logs in the same scope.
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }
                        // Until this call the serial moves, transaction rows and summary merges
                        // stay uncommitted together.
                        scope.Complete();
                    }

                }

                // Runs after the scope has been disposed, so the inventory changes are already
                // committed, and an exception here or from the post below does not undo them.
                var thisCompany = await connection.QueryFirstOrDefaultAsync<a_company>("SELECT * FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId = compId });
                if (thisCompany != null && thisCompany.EnableIntegration)
                {
                    // The movement list is empty when every detail was skipped for lack of
                    // serials, and no call is made then.
                    if (zoneMovementIntegration.MovementDetails.Any())
                    {
                        ExternalApiCaller Dorvanix = new ExternalApiCaller();
                        await Dorvanix.PostZoneMovement(compId, userId, zoneMovementIntegration);
                    }
                }
            }
            // Reached on every path that passed validation, whether or not any serial was moved.
            response.Success = true;
            return response;
        }
    }
}
