/*
 * Moves a container's serials from their current bins into a warehouse's receiving staging bin,
 * writes transaction history for the move, and refreshes bin, zone and warehouse summaries. For
 * each request detail that lists serials, it looks up the staging bin and finds or creates the
 * container serial. It reads the serials' current bins before updating them to point at the
 * staging bin and container. It then queues transaction rows and summary keys. After the loop, the
 * queued transactions and recomputed summaries are written through Dapper Plus bulk operations.
 * All of this runs in one transaction scope that commits only when the method reaches its end.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        #region Container Migration

        /// <summary>
        /// Returns a JsonResponse whose Success is true only if every detail was processed; an
        /// early failure return carries a Message and leaves Success false. Thrown exceptions are
        /// not caught here and escape to the caller.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixContainerMigration(JsonCrossWarehouseAdjustPosting requestBody, int userId)
        {
            JsonResponse resp = new JsonResponse();

            // RequiresNew gives this method its own transaction, separate from any ambient one,
            // with a one-minute timeout and ReadCommitted isolation. Async flow is enabled so the
            // ambient transaction stays attached across the awaits below. Leaving the block
            // without Complete, by an early return or an exception, rolls back every write made so
            // far, including container inserts from earlier details.
            using (System.Transactions.TransactionScope scope = new System.Transactions.TransactionScope(
                System.Transactions.TransactionScopeOption.RequiresNew,
                new System.Transactions.TransactionOptions
                {
                    Timeout = TimeSpan.FromMinutes(1),
                    IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
                },
                System.Transactions.TransactionScopeAsyncFlowOption.Enabled)
                )
            {
                // Dapper queries and the Dapper Plus bulk calls both use this one connection, so
                // their writes share the scope's transaction.
                using (DbConnection connection = new Data.Model.CyrivelDataEntities().Database.Connection)
                {
                    // The mappings configured below are registered on this context only, so the
                    // bulk calls at the end must go through this same context.
                    using (Z.Dapper.Plus.DapperPlusContext context = new Z.Dapper.Plus.DapperPlusContext(connection))
                    {
                        #region Bulk Config

                        // Each mapping names the table after the entity type and marks its
                        // identity column, so bulk inserts and merges read back the generated
                        // keys.
                        context.Entity<a_item_serial>().Table(nameof(a_item_serial))
                            .Identity(x => x.ItemSerialId);

                        context.Entity<a_item_tran_detail>().Table(nameof(a_item_tran_detail))
                            .Identity(x => x.ItemTranDetailId);

                        // The detail navigation is ignored so it is not treated as a column. After
                        // a parent row is bulk inserted or merged, its new ItemTranId is copied
                        // into every child detail, so the chained AlsoBulkInsert writes children
                        // with the right foreign key.
                        context.Entity<a_item_tran>().Table(nameof(a_item_tran))
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_item_tran x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkMerge)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s => { s.ItemTranId = x.ItemTranId; });
                                }
                            });

                        context.Entity<a_warehouse_summary_log>().Table(nameof(a_warehouse_summary_log))
                            .Identity(x => x.WarehouseSummaryLogId);

                        // Same parent-to-log key propagation as for transactions, applied to
                        // warehouse summaries and their logs on insert or merge.
                        context.Entity<a_warehouse_summary>().Table(nameof(a_warehouse_summary))
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkMerge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                                }
                            });

                        context.Entity<a_zone_summary_log>().Table(nameof(a_zone_summary_log))
                            .Identity(x => x.ZoneSummaryLogId);

                        // Zone summaries pass their generated ZoneSummaryId down to their log rows
                        // in the same way.
                        context.Entity<a_zone_summary>().Table(nameof(a_zone_summary))
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_zone_summary x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkMerge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                                }
                            });

                        context.Entity<a_bin_summary_log>().Table(nameof(a_bin_summary_log))
                            .Identity(x => x.BinSummaryLogId);

                        // Bin summaries pass their generated BinSummaryId down to their log rows
                        // in the same way.
                        context.Entity<a_bin_summary>().Table(nameof(a_bin_summary))
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_bin_summary x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkMerge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });
                                }
                            });

                        #endregion

                        // Both lists collect entries across all details and are written once after
                        // the loop, so one bulk insert and one set of summary merges cover the
                        // whole request.
                        List<a_item_tran> itemTranList = new List<a_item_tran>();
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                        // Details with an empty SerialIdList are skipped without any query. If
                        // every detail is empty, nothing is written and the method still reports
                        // success.
                        foreach (var detail in requestBody.Details)
                        {
                            if (detail.SerialIdList.Any())
                            {
                                #region Get Bin/Zone/Warehouse 

                                // Finds a bin flagged IsReceivingStaging in one of the zones of
                                // the detail's warehouse, returning bin, zone and warehouse ids.
                                string sqlReceivingStagingBin = @"
                                                        SELECT 
	                                                        bin.BinId,
                                                            zone.ZoneId,
                                                            zone.WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                            ";

                                // No ORDER BY is given, so if a warehouse has several staging
                                // bins, which row comes first is not defined.
                                var receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(sqlReceivingStagingBin, new
                                {
                                    WarehouseId = detail.WarehouseId
                                }).ConfigureAwait(false);

                                // Failing here returns before scope.Complete, so writes from
                                // earlier details in this call are rolled back.
                                if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                                {
                                    resp.Success = false;
                                    resp.Message = "No receiving staging bin setup for one of the brand";
                                    return resp;
                                }

                                #endregion

                                #region Container Serial

                                // The container value is checked inside the loop, so it is only
                                // checked once some detail has serials; the first such detail
                                // returns this error.
                                if (string.IsNullOrEmpty(requestBody.Container))
                                {
                                    resp.Message = "Container number is empty";
                                    resp.Success = false;

                                    return resp;
                                }

                                // A container is identified as an active serial row with no
                                // ItemMasterId and no ItemUomId, which distinguishes it from item
                                // serials sharing the same text.
                                string sqlCheckContainer = @"
                                                            SELECT
                                                                *
                                                            FROM a_item_serial
                                                            WHERE Serial = @ContainerSerial AND IsActive 
                                                                AND ItemMasterId IS NULL AND ItemUomId IS NULL
                            ";
                                var containerSerial = await connection.QueryFirstOrDefaultAsync<a_item_serial>(sqlCheckContainer, new { ContainerSerial = requestBody.Container }).ConfigureAwait(false);
                                if (containerSerial == null)
                                {
                                    // A missing container is created as a pallet serial placed in
                                    // this detail's staging bin, with quantity 1 and one print
                                    // recorded.
                                    containerSerial = new a_item_serial()
                                    {
                                        BinId = receivingStagingBin.BinId,
                                        Serial = requestBody.Container,
                                        EncodedEPC = requestBody.Container,
                                        Qty = 1m,
                                        PrintedCount = 1,
                                        IsActive = true,
                                        IsPallet = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        UpdatedDate = DateTime.Now,
                                    };

                                    string sqlInsertContainer = @"
                                                                INSERT INTO 
                                                                    a_item_serial
                                                                    (
                                                                        BinId, Serial, EncodedEPC, 
                                                                        Qty, PrintedCount, IsActive,
                                                                        IsPallet, CreatedBy, CreatedDate, UpdatedDate
                                                                    )
                                                                VALUES
                                                                    (
                                                                        @BinId, @Serial, @EncodedEPC, 
                                                                        @Qty, @PrintedCount, @IsActive,
                                                                        @IsPallet, @CreatedBy, @CreatedDate, @UpdatedDate
                                                                    )
                                ";
                                    // The INSERT does not return the new identity, so the row is
                                    // read back with the lookup query to obtain its ItemSerialId
                                    // for ParentSerialId below.
                                    await connection.ExecuteAsync(sqlInsertContainer, containerSerial).ConfigureAwait(false);
                                    containerSerial = await connection.QueryFirstOrDefaultAsync<a_item_serial>(sqlCheckContainer, new { ContainerSerial = requestBody.Container }).ConfigureAwait(false);

                                }

                                #endregion

                                #region Get Serial List and Insert Into Tran

                                // Each active serial becomes one TransactionModel row. Warehouse,
                                // transaction type and container remark are constants from the
                                // parameters, TransactionId is 0, and OriginBin is the serial's
                                // bin before the move. Dapper expands the list parameter into the
                                // IN clause. Ids that are inactive or do not exist produce no row.
                                StringBuilder sqlGetSerialList = new StringBuilder(@"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            BinId AS OriginBin,
                                                            @Container AS Remark
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @SerialId AND IsActive
                            ");

                                // This read must run before the update below. After the update,
                                // BinId would already be the staging bin and OriginBin would no
                                // longer record where each serial came from.
                                var serialTranDetailList = await connection.QueryAsync<TransactionModel>(
                                    sqlGetSerialList.ToString(),
                                    new
                                    {
                                        Warehouse = detail.WarehouseId,
                                        Type = (int)JsonDataClass.TransactionType.ContainerMigration,
                                        Container = requestBody.Container,
                                        SerialId = detail.SerialIdList
                                    }
                                ).ConfigureAwait(false);

                                #endregion

                                #region Update Serial To Receiving Staging Bin

                                List<BinDetailSimple> originBinDetails = new List<BinDetailSimple>();

                                // Lists each distinct bin currently holding the requested serials
                                // with its zone and warehouse. Each bin joins to a single zone, so
                                // MIN only satisfies GROUP BY and returns that zone's values. Like
                                // the serial read, it must run before the update.
                                string getBinId = @"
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

                                var binIdResult = await connection.QueryAsync<BinDetailSimple>(getBinId, new { Serial = detail.SerialIdList }).ConfigureAwait(false);

                                originBinDetails = binIdResult.ToList();

                                // Moves the serials into the staging bin under the container and
                                // marks them received. It also clears the picked, issued,
                                // transfer-transit, sold and missing flags whatever their earlier
                                // state. The IsActive filter matches the reads above, so the same
                                // set of serials is touched.
                                var updateSerialStatement = @"UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = @ContainerSerialId, IsReceived = true, ReceivedBy = @User, ReceivedDate = @ReceivedDate, IsPicked = false, IsIssued = false, IsTransferTransit = false, IsSold = false, IsMissing = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @Serial AND IsActive";

                                await connection.ExecuteAsync(updateSerialStatement, new
                                {
                                    BinId = receivingStagingBin.BinId,
                                    ContainerSerialId = containerSerial.ItemSerialId,
                                    Serial = detail.SerialIdList,
                                    User = userId,
                                    ReceivedDate = DateTime.Now,
                                    UpdatedDate = DateTime.Now,
                                }).ConfigureAwait(false);

                                #endregion

                                #region Tran, Summaries and Item Tran Detail

                                // A 17-digit timestamp down to milliseconds that serves as the
                                // transaction reference. Two details processed within the same
                                // millisecond would share it.
                                string refGuid = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                // The transactions built for this detail are only queued here;
                                // they are inserted after the loop together with their details.
                                itemTranList.AddRange(
                                    InventoryHelper.GetItemTran(refGuid, serialTranDetailList, true, userId)
                                );

                                #region Bin Summary

                                // Origin-bin entries are added only for serials that were not
                                // already in the staging bin. They are grouped by item, UOM and
                                // origin bin, and each takes its bin, zone and warehouse from
                                // originBinDetails. For example, three serials of item A, UOM 1
                                // from bin 10 and two from bin 11 yield entries (A,1,10) and
                                // (A,1,11).
                                if (originBinDetails.Any())
                                {
                                    binSummaries.AddRange(
                                        serialTranDetailList
                                            .Where(x => x.OriginBin != receivingStagingBin.BinId)
                                            .GroupBy(x => new
                                            {
                                                x.ItemMasterId,
                                                x.ItemUomId,
                                                x.OriginBin
                                            })
                                            .Select(y => new SummaryModelSimple
                                            {
                                                BinDetail = originBinDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                                ItemMasterId = y.Key.ItemMasterId.Value,
                                                ItemUomId = y.Key.ItemUomId.Value
                                            })
                                            .ToList()
                                    );
                                }

                                // Every item and UOM pair also gets an entry for the staging bin,
                                // so in the example above one more entry (A,1,staging) is added.
                                // Both sides of the move are then recounted. Entries are not
                                // de-duplicated, so a pair repeated across details appears more
                                // than once.
                                binSummaries.AddRange(
                                    serialTranDetailList
                                        .GroupBy(x => new
                                        {
                                            x.ItemMasterId,
                                            x.ItemUomId
                                        })
                                        .Select(y => new SummaryModelSimple
                                        {
                                            BinDetail = receivingStagingBin,
                                            ItemMasterId = y.Key.ItemMasterId.Value,
                                            ItemUomId = y.Key.ItemUomId.Value
                                        })
                                        .ToList()
                                );

                                #endregion

                                #endregion
                            }
                        }

                        // The bulk insert writes the parent transactions first. The AfterAction
                        // configured above copies each new ItemTranId into the details, and then
                        // the details are inserted.
                        if (itemTranList.Any())
                        {
                            context.BulkInsert(itemTranList)
                                .AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        InventorySummary inventorySumary = new InventorySummary();
                        // The bin summary list is computed from the collected keys over the same
                        // connection and transaction, so it runs after the serial updates and
                        // transaction inserts made above.
                        inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, connection).ConfigureAwait(false);

                        if (inventorySumary.BinSummaryList.Any())
                        {
                            // BulkMerge inserts new summary rows and updates existing ones. The
                            // configured AfterAction passes the summary ids to the log rows before
                            // they are merged.
                            context.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        // Zone summaries are built from the same bin-level key list, after the bin
                        // summary merge on the same connection.
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);

                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.ZoneSummaryList)
                                .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }

                        // The warehouse-level list is also requested with binSummaries, after the
                        // zone merge.
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);

                        if (inventorySumary.WarehouseSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                        }
                    }
                }

                // Complete is reached only when no early return or exception occurred; the commit
                // itself happens when the scope is disposed at the end of the block.
                scope.Complete();
                resp.Success = true;
            }


            // On success the Message is left unset; only the failure paths fill it.
            return resp;
        }


        #endregion
    }
}
