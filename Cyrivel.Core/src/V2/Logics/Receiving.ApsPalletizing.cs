/*
 * Attaches serials to a pallet serial or detaches them, all inside one ambient transaction, and
 * records item transactions for each move. Both methods first check that the pallet serial exists
 * and is active. They then read the transaction rows from a_item_serial before changing parent
 * links and the pallet's HasChild flag. Finally they bulk insert item transactions through a
 * DapperPlusContext whose mappings copy generated header ids into child detail and log rows.
 * Palletizing also moves serials into the pallet's bin and refreshes bin and zone summaries.
 * Nothing commits unless execution reaches scope.Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using static Dapper.SqlMapper;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using System.Transactions;
using Serilog;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Puts every serial in requestBody.SerialList onto pallet requestBody.PalletId and moves
        /// them into the pallet's bin. It returns Success false with a message if the pallet is
        /// missing or inactive, and Success true after the scope completes. There is no catch, so
        /// an exception propagates and disposing the uncompleted scope rolls back every write.
        /// </summary>
        public static async Task<JsonResponse> UpdatePalletizeAps(JsonPalletizePosting requestBody, int userId)
        {
            var resp = new JsonResponse();
            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // awaits below, which use ConfigureAwait(false) and may resume on another thread;
            // without it later statements would run outside the transaction.
            var transOpts = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            // The connection is created inside the scope, so when it is opened it enlists in the
            // ambient transaction and the bulk operations join the same unit of work.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, transOpts, TransactionScopeAsyncFlowOption.Enabled))
            using (var connection = new CyrivelDataEntities().Database.Connection)
            using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
            {
                context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                // The child collection is ignored when the header is mapped, and AfterAction
                // copies each generated ItemTranId into its detail rows. This runs after the
                // header insert and before AlsoBulkInsert writes the details, so each detail gets
                // the correct foreign key.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail)
                .AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);

                });
                context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                // Same header and child wiring as item transactions: merged zone summaries push
                // their ZoneSummaryId into their log rows before AlsoBulkMerge writes them.
                context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log)
                .AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);

                });
                context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                // Bin summaries follow the same pattern, so merged summaries and their logs stay
                // linked.
                context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log)
                .AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);

                });

                // OriginSerialId is read as ParentSerialId so that the branch below can tell
                // whether the pallet itself has an origin serial.
                var serialQuery = "SELECT ItemSerialId, Serial, BinId, OriginSerialId AS ParentSerialId FROM a_item_serial WHERE ItemSerialId = @SerialId AND IsActive";
                var checkPalletResult = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(serialQuery, new { SerialId = requestBody.PalletId }).ConfigureAwait(false);
                // QueryFirstOrDefaultAsync returns null when no active row matches; the id check
                // also rejects a row with a non-positive id. Nothing has been written yet at this
                // point.
                if (checkPalletResult == null || checkPalletResult.ItemSerialId <= 0)
                {
                    resp.Success = false;
                    resp.Message = "Pallet is inactive or does not exist in the system";
                    return resp;
                }
                // Only serials whose BinId differs from the pallet's bin get putaway rows,
                // carrying OriginBin and DestinationBin. Example: serial 10 in bin 5 and serial 11
                // in bin 7, with the pallet in bin 7, yields one row for serial 10 with origin 5
                // and destination 7.
                var backupOriginBinJoinQuery = @"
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
                                                            WHERE ItemSerialId IN @SerialId AND BinId != @Destination
                        ";
                // This must run before the bin update below. Afterwards every serial's BinId
                // equals the destination and the query would return nothing.
                var serialDetailListPutaway = await connection.QueryAsync<TransactionModel>(backupOriginBinJoinQuery, new
                {
                    Warehouse = requestBody.WarehouseId,
                    Type = (int)JsonDataClass.TransactionType.Putaway,
                    Destination = checkPalletResult.BinId,
                    SerialId = requestBody.SerialList
                }).ConfigureAwait(false);
                // Palletization rows cover every listed serial whatever its bin. Remark carries
                // the pallet's serial text.
                var serialDetailListJoinQuery = @"
                                                                SELECT 
                                                                    ItemSerialId,
                                                                    0 AS TransactionId,
                                                                    Qty,
                                                                    UnitCost AS Value,
                                                                    ItemMasterId,
                                                                    ItemUomId,
                                                                    @Warehouse AS WarehouseId,
                                                                    @Type AS TransactionType,
                                                                    @Remark AS Remark
                                                                FROM a_item_serial
                                                                WHERE ItemSerialId IN @SerialId
                        ";
                var serialDetailListPalletize = await connection.QueryAsync<TransactionModel>(serialDetailListJoinQuery, new
                {
                    Warehouse = requestBody.WarehouseId,
                    Type = (int)JsonDataClass.TransactionType.Palletization,
                    Remark = checkPalletResult.Serial,
                    SerialId = requestBody.SerialList
                }).ConfigureAwait(false);

                // Lists each bin currently holding a listed serial, with its zone and warehouse.
                // Grouping by bin gives one row per bin. This read also has to happen before the
                // update, because it captures the origin bins used at the summary step.
                var binQuery = @"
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
                                            GROUP BY bin.BinId
                        ";
                var binDetails = await connection.QueryAsync<BinDetailSimple>(binQuery, new { Serial = requestBody.SerialList }).ConfigureAwait(false);

                var updateQuery = string.Empty;
                // If the pallet already has an origin serial, only ParentSerialId is set on the
                // children. Otherwise OriginSerialId is set to the pallet as well.
                if (checkPalletResult.ParentSerialId > 0)
                {
                    updateQuery = "UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = @PalletSerial, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                }
                else
                {
                    updateQuery = "UPDATE a_item_serial SET BinId = @BinId, OriginSerialId = @PalletSerial, ParentSerialId = @PalletSerial, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                }

                // Moves all listed serials into the pallet's bin and points them at the pallet.
                // With an empty SerialList, no transaction rows or summaries are produced by the
                // steps that follow.
                await connection.ExecuteAsync(updateQuery, new
                {
                    BinId = checkPalletResult.BinId,
                    PalletSerial = requestBody.PalletId,
                    UpdatedDate = DateTime.Now,
                    SerialId = requestBody.SerialList
                }).ConfigureAwait(false);

                // The NOT HasChild condition makes this affect a row only when the flag is not
                // already set. Repeat palletizing of the same pallet updates nothing.
                var updateQueryPallet = "UPDATE a_item_serial SET HasChild = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @PalletSerialId AND NOT HasChild";
                await connection.ExecuteAsync(updateQueryPallet, new { UpdatedDate = DateTime.Now, PalletSerialId = requestBody.PalletId });

                // Each call takes its own DateTime.Now, so the two timestamp strings can differ by
                // milliseconds. The boolean argument is true only for the putaway rows.
                var itemTranList = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), serialDetailListPutaway, true, userId);
                // The Any guards skip the bulk call entirely when there are no rows to insert.
                if (itemTranList.Any()) context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                var itemTranListPalletize = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), serialDetailListPalletize, false, userId);
                if (itemTranListPalletize.Any()) context.BulkInsert(itemTranListPalletize).AlsoBulkInsert(tran => tran.a_item_tran_detail);

                // Summaries change only when at least one serial actually changed bin. Palletizing
                // within the pallet's own bin leaves them untouched.
                if (serialDetailListPutaway.Any())
                {
                    var binSummaries = new List<SummaryModelSimple>();
                    // One origin-side entry per item, UOM, batch and origin bin. Example: two
                    // serials of item A, batch B1 from bin 5 and one from bin 6 give two entries.
                    // BinDetail comes from the pre-update bin query and is null if no row matches.
                    // The .Value calls throw if ItemMasterId or ItemUomId is null.
                    binSummaries = serialDetailListPutaway.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.Batch, x.OriginBin })
                       .Select(y =>
                       {
                           return new SummaryModelSimple
                           {
                               BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                               ItemMasterId = y.Key.ItemMasterId.Value,
                               ItemUomId = y.Key.ItemUomId.Value,
                               Batch = y.Key.Batch,
                           };
                       }).ToList();
                    var binLocation = StandardHelper.GetBinLocationById(checkPalletResult.BinId);
                    // One destination-side entry per item, UOM and batch, all pointing at the
                    // pallet's bin. Continuing the example, this adds a single entry for bin 7, so
                    // both the emptied and the filled bins are recalculated.
                    binSummaries.AddRange(serialDetailListPutaway.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.Batch })
                      .Select(y =>
                      {
                          return new SummaryModelSimple
                          {
                              BinDetail = new BinDetailSimple() { BinId = binLocation.BinId, ZoneId = binLocation.ZoneId, WarehouseId = binLocation.a_zone.WarehouseId },
                              ItemMasterId = y.Key.ItemMasterId.Value,
                              ItemUomId = y.Key.ItemUomId.Value,
                              Batch = y.Key.Batch,
                          };
                      }).ToList());

                    // The summary helper receives the same connection and runs after the update.
                    // Any reads it makes inside the transaction therefore see the serials already
                    // moved.
                    var inventorySumary = new InventorySummary
                    {
                        BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false),
                    };
                    if (inventorySumary.BinSummaryList.Any())
                    {
                        // BulkMerge writes the bin summaries, the AfterAction hook then stamps
                        // BinSummaryId on each log row, and AlsoBulkMerge writes the logs.
                        context.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                    }

                    // Zone summaries are derived from the same origin and destination entries and
                    // merged with their logs the same way.
                    inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                    if (inventorySumary.ZoneSummaryList.Any())
                    {
                        context.BulkMerge(inventorySumary.ZoneSummaryList)
                               .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                    }
                }

                // Commit happens only here, after all reads, updates and bulk writes have
                // succeeded.
                scope.Complete();
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Detaches the listed serials from pallet requestBody.PalletId by clearing ParentSerialId
        /// only. Bins do not change, so there are no putaway rows or summary updates, only
        /// DePalletization transactions. It returns Success false when the pallet is missing or
        /// inactive.
        /// </summary>
        public static async Task<JsonResponse> UpdateDePalletizeAps(JsonPalletizePosting requestBody, int userId)
        {
            var resp = new JsonResponse();
            var transOpts = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            using (var scope = new TransactionScope(TransactionScopeOption.Required, transOpts, TransactionScopeAsyncFlowOption.Enabled))
            using (var connection = new CyrivelDataEntities().Database.Connection)
            using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
            {
                context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                // Only the item transaction mapping is needed here because no summaries are
                // written.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail)
                .AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);

                });

                var serialQuery = "SELECT ItemSerialId, Serial, BinId FROM a_item_serial WHERE ItemSerialId = @SerialId AND IsActive";
                var checkPalletResult = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(serialQuery, new { SerialId = requestBody.PalletId }).ConfigureAwait(false);
                if (checkPalletResult == null || checkPalletResult.ItemSerialId <= 0)
                {
                    resp.Success = false;
                    resp.Message = "Pallet is inactive or does not exist in the system";
                    return resp;
                }
                var serialDetailListJoinQuery = @"
                                                                SELECT 
                                                                    ItemSerialId,
                                                                    0 AS TransactionId,
                                                                    Qty,
                                                                    UnitCost AS Value,
                                                                    ItemMasterId,
                                                                    ItemUomId,
                                                                    @Warehouse AS WarehouseId,
                                                                    @Type AS TransactionType,
                                                                    @Remark AS Remark
                                                                FROM a_item_serial
                                                                WHERE ItemSerialId IN @SerialId
                        ";
                // These rows are read before the update and cover every listed serial. The query
                // does not check which parent a serial currently has.
                var serialTranDetailList = await connection.QueryAsync<TransactionModel>(serialDetailListJoinQuery, new
                {
                    Warehouse = requestBody.WarehouseId,
                    Type = (int)JsonDataClass.TransactionType.DePalletization,
                    Remark = checkPalletResult.Serial,
                    SerialId = requestBody.SerialList
                }).ConfigureAwait(false);

                // BinId and OriginSerialId are left as they were; only the parent link is cleared.
                var updateQuery = "UPDATE a_item_serial SET ParentSerialId = NULL, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                await connection.ExecuteAsync(updateQuery, new
                {
                    UpdatedDate = DateTime.Now,
                    SerialId = requestBody.SerialList
                }).ConfigureAwait(false);

                // Counts children still linked to the pallet that are active and not issued, sold,
                // disposed or written off. Example: a pallet with three children, two of them
                // detached here, keeps one child and its HasChild flag stays true.
                var childSerialQuery = "SELECT ItemSerialId FROM a_item_serial WHERE ParentSerialId = @ParentSerialId AND IsActive AND NOT IsIssued AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff";
                var childSerials = await connection.QueryAsync<ulong>(childSerialQuery, new { ParentSerialId = requestBody.PalletId }).ConfigureAwait(false);
                // The ids themselves are not used; only whether any remain.
                var hasChild = childSerials.Any();
                if (!hasChild)
                {
                    // Clears the flag only when no qualifying child is left, so the pallet no
                    // longer reports children.
                    var updateQueryPallet = "UPDATE a_item_serial SET HasChild = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @PalletSerialId";
                    await connection.ExecuteAsync(updateQueryPallet, new { UpdatedDate = DateTime.Now, PalletSerialId = requestBody.PalletId });
                }

                // The same false flag as palletization rows is passed here, and the rows carry the
                // DePalletization type set in the query.
                var itemTranList = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), serialTranDetailList, false, userId);
                if (itemTranList.Any()) context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);

                // As in palletizing, the transaction commits only once the parent links, the flag
                // and the transaction rows have all been written.
                scope.Complete();
                resp.Success = true;
            }

            return resp;
        }
    }
}
