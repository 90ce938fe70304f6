/*
 * Posts a factory-receiving scan against a receiving order. It rejects closed orders, empty
 * submissions and scans above the pending quantity, then inserts one a_receiving_serial row per
 * scanned serial, flags those serials in a_item_serial and recalculates ReceivedQty on the order's
 * active details. When IsReceiveSerial is set, it also moves the serials into the warehouse's
 * receiving staging bin and merges bin, zone and warehouse summaries, with their logs, using
 * InventoryHelper. Dapper runs the plain SQL and a DapperPlusContext does the bulk insert and
 * merges, all on one connection inside a single new TransactionScope.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Every rejection returns Success false with a user-facing message. Success becomes true
        /// only after the scope completes. userId stamps the created, received and updated fields,
        /// and IsReceiveSerial chooses between the staging-bin path and the flag-only path.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixOutletFactoryReceiving(JsonFactoryReceivingPosting requestBody, int userId, bool IsReceiveSerial = false)
        {
            JsonResponse resp = new JsonResponse();

            // The scope has a one-minute timeout and ReadCommitted isolation.
            TransactionOptions options = new TransactionOptions();
            options.Timeout = TimeSpan.FromMinutes(1);
            options.IsolationLevel = IsolationLevel.ReadCommitted;
            // RequiresNew keeps this work out of any transaction the caller holds. Async flow must
            // be enabled so the ambient transaction survives the awaits below. Any return before
            // Complete disposes the scope uncommitted, so rows already written, such as the
            // bulk-inserted serials, are rolled back.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // Declaring identity columns lets Dapper Plus write generated keys back
                        // onto the inserted entities.
                        context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // The log collection is ignored as a column. After an insert or merge,
                        // AfterAction copies the generated WarehouseSummaryId into each child log,
                        // so the chained AlsoBulkMerge of logs stores the parent key.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        // Works the same way as the warehouse mapping: each zone summary log gets
                        // its parent's ZoneSummaryId after the parent is inserted or merged.
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        // Works the same way for bin summaries: the logs receive BinSummaryId
                        // before AlsoBulkMerge writes them.
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType == DapperPlusActionKind.Insert || actionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });

                        // An order counts as closed if it is active and already received,
                        // inactive, or cancelled. An OrderId with no row returns nothing and
                        // passes this check.
                        string sql = $@"SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND ((IsActive AND IsReceived) OR NOT IsActive OR IsCancelled)";

                        var closedOrder = await connection.QueryAsync<ulong>(sql, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);

                        if (closedOrder.Any())
                        {
                            resp.Success = false;
                            resp.Message = "Order has been closed or deactivated";
                            return resp;
                        }

                        // Serials are flattened across all submitted details, so the request is
                        // rejected only when every detail's serial list is empty.
                        if (!requestBody.Details.SelectMany(x => x.OrderSerialList).Any())
                        {
                            resp.Success = false;
                            resp.Message = "No serial submitted";
                            return resp;
                        }

                        // PendingQty is the remaining quantity per active detail. For example, Qty
                        // 10 with ReceivedQty 4 gives 6.
                        sql = $@"SELECT ReceivingDetailId AS OrderDetailId, ItemMasterId, ItemUomId, (Qty - ReceivedQty) AS PendingQty FROM a_receiving_detail WHERE ReceivingId = @OrderId AND IsActive";

                        IEnumerable<OrderDetail> rcvDetailList = await connection.QueryAsync<OrderDetail>(sql, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);

                        foreach (OrderDetail rcvDetail in rcvDetailList)
                        {
                            // A scan matches a detail on both ItemMasterId and ItemUomId, and only
                            // the first matching request detail is used. With PendingQty 6, a
                            // ScannedQty of 7 rejects the whole request before anything is
                            // written.
                            JsonSKU scannedSKU = requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId);

                            if (scannedSKU != null)
                            {
                                if (rcvDetail.PendingQty < scannedSKU.ScannedQty)
                                {
                                    resp.Success = false;
                                    resp.Message = $@"Pending qty of {scannedSKU.ItemMasterCode} has been updated by other user, please clear all and scan again";
                                    return resp;
                                }
                            }
                        }

                        List<a_receiving_serial> rcvSerialList = new List<a_receiving_serial>();

                        foreach (OrderDetail rcvDetail in rcvDetailList)
                        {
                            // Order details with no matching scan produce no rows. Scanned serials
                            // whose SKU matches no active detail get no receiving row here, but
                            // they are still included in scannedSerialList below.
                            if (requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId) != null)
                            {
                                List<JsonOrderSerial> detailSerialList = requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId).OrderSerialList;

                                if (detailSerialList.Any())
                                {
                                    foreach (JsonOrderSerial scannedSerial in detailSerialList)
                                    {
                                        // Each serial counts as quantity 1, so a detail's
                                        // ReceivedQty later equals the number of its active,
                                        // received serial rows.
                                        a_receiving_serial rcvSerial = new a_receiving_serial
                                        {
                                            ReceivingDetailId = (long)rcvDetail.OrderDetailId,
                                            ItemSerialId = (long)scannedSerial.ItemSerialId,
                                            Qty = 1,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedBy = userId,
                                            ReceivedDate = DateTime.Now
                                        };

                                        rcvSerialList.Add(rcvSerial);
                                    }
                                }
                            }
                        }

                        // This is the first write. Later rejections depend on the uncompleted
                        // scope to undo it.
                        context.BulkInsert(rcvSerialList);

                        // If a serial id appears twice, the list has two entries but the UPDATE
                        // matches only one row. The count check then fails and the request is
                        // rejected.
                        List<ulong> scannedSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId).ToList();
                        string sqlItemSerial = string.Empty;

                        if (IsReceiveSerial)
                        {
                            // Looks up a bin flagged IsReceivingStaging in any zone of the
                            // request's warehouse. The first row returned is used.
                            string sqlBin =
                            $@"
                                                        SELECT 
	                                                        bin.BinId,
                                                            zone.ZoneId,
                                                            zone.WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                            ";

                            BinDetailSimple receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(sqlBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);

                            // The staging path cannot continue without a positive BinId, and the
                            // inserted serial rows are rolled back.
                            if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "No receiving staging bin setup for this location";
                                return resp;
                            }

                            // The ReservedFlag2 condition lets only serials not yet claimed be
                            // updated. This makes the UPDATE a claim that competes with other
                            // users scanning the same serials.
                            sqlItemSerial = $@"UPDATE a_item_serial SET BinId = @BinId, IsReceived = true, ReservedFlag2 = true, ReceivedDate = @UpdatedDate, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId AND IsActive AND (ReservedFlag2 IS NULL OR NOT ReservedFlag2)";

                            int serialUpdateCount = await connection.ExecuteAsync(sqlItemSerial, new { BinId = receivingStagingBin.BinId, UpdatedDate = DateTime.Now, SerialId = scannedSerialList }).ConfigureAwait(false);

                            // Any shortfall means some serial was inactive or already claimed. For
                            // example, 5 scanned and 4 updated rejects the request, and the scope
                            // rollback undoes those 4 updates along with the inserts.
                            if (serialUpdateCount < scannedSerialList.Count)
                            {
                                resp.Success = false;
                                resp.Message = "Some serials have been received by other user, please clear and redo again";
                                return resp;
                            }

                            // Gives the distinct item, UOM and batch combinations among the
                            // scanned serials, one summary key each.
                            sql =
                            $@"
                                                            SELECT 
                                                                ItemMasterId,
                                                                ItemUomId,
                                                                Batch
                                                            FROM a_item_serial
                                                            WHERE ItemSerialId IN @SerialId 
                                                            GROUP BY ItemMasterId, ItemUomId, Batch
                            ";

                            IEnumerable<TransactionModel> itemSerialDetails = await connection.QueryAsync<TransactionModel>(sql, new { SerialId = scannedSerialList }).ConfigureAwait(false);

                            List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                            // Every key is placed in the same staging bin. ItemMasterId and
                            // ItemUomId are read with .Value, so each grouped row must have both
                            // set.
                            binSummaries.AddRange(itemSerialDetails.Select(x => new SummaryModelSimple
                            {
                                BinDetail = receivingStagingBin,
                                ItemMasterId = x.ItemMasterId.Value,
                                ItemUomId = x.ItemUomId.Value,
                                Batch = x.Batch,
                            }).ToList());

                            InventorySummary inventorySumary = new InventorySummary();

                            // Bin summaries are merged first, then zone summaries, then warehouse
                            // summaries, each built from the same binSummaries keys. Each merge
                            // also merges that level's logs, which already carry the parent id set
                            // by AfterAction.
                            inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false);

                            // A merge is skipped when the helper returns no rows.
                            if (inventorySumary.BinSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(x => x.a_bin_summary_log);
                            }

                            inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);

                            if (inventorySumary.ZoneSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.ZoneSummaryList)
                                    .AlsoBulkMerge(x => x.a_zone_summary_log);
                            }

                            inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);

                            if (inventorySumary.WarehouseSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                .AlsoBulkMerge(x => x.a_warehouse_summary_log);
                            }
                        }
                        else
                        {
                            // The flag-only path claims the serials but leaves their bin, received
                            // state and all summaries unchanged.
                            sqlItemSerial = $@"UPDATE a_item_serial SET ReservedFlag2 = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId AND IsActive AND (ReservedFlag2 IS NULL OR NOT ReservedFlag2)";

                            int serialUpdateCount = await connection.ExecuteAsync(sqlItemSerial, new { UpdatedDate = DateTime.Now, SerialId = scannedSerialList }).ConfigureAwait(false);

                            // Uses the same shortfall rule as the staging path, with the same
                            // rollback on rejection.
                            if (serialUpdateCount < scannedSerialList.Count)
                            {
                                resp.Success = false;
                                resp.Message = "Some serials have been received by other user, please clear and redo again";
                                return resp;
                            }
                        }

                        // Recomputes ReceivedQty from scratch as the sum of Qty over active,
                        // received serial rows, so it includes the rows inserted above. For
                        // example, 4 earlier serials plus 3 new ones gives 7. Because of the inner
                        // join, details with no serial rows keep their current value.
                        sql =
                        $@"
                                                            UPDATE
                                                                a_receiving_detail AS rdtl
                                                            INNER JOIN 
                                                            (
                                                                SELECT 
                                                                    rdtl.ReceivingDetailId, 
                                                                    sum(rserial.Qty) AS ReceivedQty 
                                                                FROM a_receiving_detail rdtl
                                                                INNER JOIN a_receiving_serial rserial
                                                                    ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                                                WHERE rserial.ReceivingDetailId IN @DetailId
                                                                    AND rserial.IsActive AND rserial.IsReceived
                                                                GROUP BY rdtl.ReceivingDetailId
                                                            ) AS rsummary
                                                                ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                            SET rdtl.ReceivedQty = rsummary.ReceivedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                            WHERE rdtl.ReceivingId = @OrderId
                        ";

                        // Dapper expands the detail id sequence into the IN list. It covers every
                        // active detail of the order, not only the scanned ones.
                        await connection.ExecuteAsync(sql, new { DetailId = rcvDetailList.Select(x => x.OrderDetailId), UserId = userId, UpdatedDate = DateTime.Now, OrderId = requestBody.OrderId }).ConfigureAwait(false);
                    }
                }

                // This is reached only when every check has passed. Without it, disposing the
                // scope discards all writes above.
                scope.Complete();
                resp.Success = true;
            }

            // Success is true only on the completed path. Every rejection returned earlier with
            // Success false.
            return resp;
        }
    }
}
