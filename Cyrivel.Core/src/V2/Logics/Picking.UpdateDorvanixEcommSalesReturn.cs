/*
 * Moves every serial unit listed in the request details into the requested warehouse's staging bin
 * and marks each one as received, all inside one new transaction scope. The serials are read
 * together with their bin, zone and warehouse in a single joined query. A serial-transfer
 * transaction is then recorded per unit and the serial rows are rewritten. Finally bin, zone and
 * warehouse summaries are fetched and merged for each item and unit-of-measure pair at the staging
 * bin. The Dapper Plus mappings configured first let each summary's log rows take the identity
 * generated for their parent summary during those merges.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Helpers;
using JsonDataClass;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Models;
using System.Data.Entity;
using Cyrivel.Data.Model;
using System.Transactions;
using static Cyrivel.Core.V2.Helpers.InventoryHelper;
using Dapper;
using JsonDataClass.Dorvanix.V2;
using System.Net.Http;
using System.Data;
using System.Threading;
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Returns Success true once every step finishes; any exception propagates to the caller
        /// and the scope is never completed.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixEcommSalesReturn(JsonSerialPosting requestBody, int userId, string userName, string ipAddress, int compId)
        {
            var resp = new JsonResponse();
            
            // Used only in the catch block below, to record summary-update failures before
            // rethrowing.
            var logger = new LogHelper
            {
                Controller = "Picking",
                Action = "UpdateDorvanixEcommSalesReturn",
                Username = AclHelper.GetUserName(userId)
            };
            // The one-minute timeout and ReadCommitted isolation cover everything inside the
            // scope, including the awaited helper calls.
            var option = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            var company = Helpers.StandardHelper.GetCompany(compId);

            // get virtual bin
            var destinationBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId);

            // RequiresNew keeps this work independent of any caller's ambient transaction. Async
            // flow is enabled because the scope spans awaits and must follow the continuation
            // across threads.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, option, TransactionScopeAsyncFlowOption.Enabled))
            {
                // This single connection is shared by the Dapper query, the transaction helper,
                // the bulk update and every bulk merge, so all of them run inside the same scope.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(conn))
                    {
                        // Declaring the identity lets Dapper Plus read the generated key back
                        // after an insert.
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // The log navigation is ignored so it is not mapped as a column. After
                        // each insert or merge, the new WarehouseSummaryId is copied into every
                        // child log, so AlsoBulkMerge at 192 writes logs that carry their parent's
                        // key.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert ||
                                ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(
                       s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                            }
                        });
                        // The zone mappings work the same way as the warehouse pair, feeding the
                        // merge at 182.
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert ||
                                ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(
                       s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                            }
                        });
                        // The bin mappings work the same way, feeding the merge at 173.
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert ||
                                ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(
                       s => { s.BinSummaryId = x.BinSummaryId; });
                            }
                        });


                        // Select all serial items in requested list
                        var items = requestBody.Details
                            .SelectMany(x => x.OrderSerialList)
                            .Select(i => i.ItemSerialId);

                        // Dapper expands @Serials into an IN list. Requested ids with no matching
                        // row are simply absent, and an id listed twice yields only one row.
                        var query = @"
                                                                        SELECT * 
                                                                        FROM a_item_serial a 
                                                                        INNER JOIN a_bin b 
                                                                            ON a.BinId = b.BinId 
                                                                        INNER JOIN a_zone c 
                                                                            ON b.ZoneId = c.ZoneId
                                                                        INNER JOIN a_warehouse d 
                                                                            ON c.warehouseid = d.warehouseid
                                                                        WHERE ItemSerialId in @Serials";

                        // The splitOn columns mark where each object begins in the SELECT * column
                        // order. The mapper links serial to bin to zone to warehouse, which
                        // transList then reads for origin zone and warehouse.
                        var result = conn.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_serial>(query,
                            (header, bin, zone, warehouse) =>
                            {
                                header.a_bin = bin;

                                bin.a_zone = zone;

                                zone.a_warehouse = warehouse;

                                return header;
                            },
                            new { Serials = items },
                            splitOn: "BinId, ZoneId, WarehouseId")
                            .ToList();

                        // When no serial matches, nothing is written, yet the scope still
                        // completes and Success is returned.
                        if (result != null && result.Count > 0)
                        {
                            // Each unit's destination is the requested warehouse's staging bin,
                            // the same bin the serial is moved to below.
                            var transList = result.Select(y => new TransactionModel
                            {
                                ItemSerialId = y.ItemSerialId,
                                ItemMasterId = y.ItemMasterId.Value,
                                Qty = y.Qty,
                                TransactionType = TransactionType.SerialTransfer,
                                WarehouseId = requestBody.WarehouseId,
                                OriginBin = y.BinId,
                                DestinationBin = destinationBin.BinId,
                                OriginZone = y.a_bin.ZoneId,
                                DestinationZone = destinationBin.ZoneId,
                                OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                DestinationWarehouse = destinationBin.a_zone.WarehouseId,
                                Remark = requestBody.Remark,
                            }).ToList();

                            // Produces one summary per distinct item and UOM pair, all located at
                            // the staging bin. For example, three serials of item 10 with UOM 1
                            // plus one of item 10 with UOM 2 give two summaries.
                            var summaries =  
                                result.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                .Select(y => new SummaryModelSimple
                                {
                                    BinDetail = new BinDetailSimple
                                    {
                                        BinId = destinationBin.BinId,
                                        ZoneId = destinationBin.ZoneId,
                                        WarehouseId = destinationBin.a_zone.WarehouseId
                                    },
                                    ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                    ItemUomId = y.FirstOrDefault().ItemUomId.Value
                                }).ToList();

                            // The batch key is the current time formatted as a 17-digit string
                            // down to milliseconds. This call runs before the serial rows are
                            // rewritten at 161.
                            if (transList.Count > 0)
                                await InventoryHelper.UpdateSerialTransactionWithConnAsync(
                                                                                                              DateTime.Now.ToString("yyyyMMddHHmmssfff")
                                                                                                             , transList, userId, userName, ipAddress, compId, TransactionType.SerialTransfer, conn);
                            // Only the in-memory rows change here. The origin bin, zone and
                            // warehouse were already copied into transList, so overwriting BinId
                            // does not alter the recorded transfers.
                            result.ForEach(x =>
                            {
                                x.BinId = destinationBin.BinId;
                                x.IsPicked = false;
                                x.IsIssued = false;
                                x.IsReceived = true;
                            });

                            // Writes the moved serial rows back by key on the shared connection.
                            conn.BulkUpdate(result);

                            try
                            {
                                // The levels are handled bin, then zone, then warehouse. Each
                                // level is merged before the next one is fetched on the same
                                // connection, so later reads see the earlier merges.
                                if (summaries.Any())  // checking for added new item
                                {
                                    var inventorySumary = new InventorySummary();
                                    
                                    // This runs after the bulk update, so any serial count read
                                    // from a_item_serial already places the moved units in the
                                    // staging bin.
                                    inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaries, conn).ConfigureAwait(false);

                                    if (inventorySumary.BinSummaryList.Any()) // checking for added new summary
                                    {
                                        // Merging the logs together with their summaries relies on
                                        // the AfterAction at 73 to fill in BinSummaryId.
                                        context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                    }



                                    // The zone summaries are fetched only after the bin merge
                                    // above.
                                    inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaries, conn).ConfigureAwait(false);

                                    if (inventorySumary.ZoneSummaryList.Any())  // checking for added new summary
                                    {
                                        // The zone logs get their ZoneSummaryId through the
                                        // AfterAction at 63.
                                        context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                    }




                                    // The warehouse summaries are fetched after both the bin and
                                    // zone merges.
                                    inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaries, conn).ConfigureAwait(false);

                                    if (inventorySumary.WarehouseSummaryList.Any())  // checking for added new summary
                                    {
                                        // The warehouse logs get their WarehouseSummaryId through
                                        // the AfterAction at 53.
                                        context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failing summaries are logged alongside the exception. The
                                // bare throw keeps the original stack trace and skips
                                // scope.Complete.
                                logger.LogUpdateSummaryException(ex, summaries);
                                throw;
                            }
                        }

                        // This line is reached only when every step has succeeded; marking the
                        // scope complete lets its transaction commit when the scope is disposed.
                        scope.Complete();
                        resp.Success = true;
                        return resp;
                    }
                }
            }
        }
    }
}
