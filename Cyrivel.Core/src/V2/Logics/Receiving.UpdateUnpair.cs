/*
 * Unpairs serials from a receiving order and reverses their stock, all inside one new transaction.
 * It first rejects the request if the order is no longer open or if any serial is inactive or in
 * use by another process. It then reads each serial's current bin, zone and warehouse as
 * negative-quantity transaction rows. Next it deactivates the serials and their receiving links,
 * recounts the received quantities on the order, and bulk-writes item transactions. Last, it
 * rebuilds the bin, zone, warehouse and item-master summaries from those rows. The transaction
 * commits only if every step finishes.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Reads the order id, the warehouse id and a detail list from requestBody; each detail
        /// carries a DetailId and an OrderSerialList of ItemSerialId and EPC pairs. userId is
        /// stamped on deactivated and updated rows, and compId is passed only to the item-master
        /// summary step.
        /// </summary>
        public static async Task<JsonResponse> UpdateUnpair(JsonReceivingPosting requestBody, int userId, int compId)
        {

            JsonResponse resp = new JsonResponse();
            // The whole unpair must finish within one minute at ReadCommitted, or the scope aborts
            // and nothing is committed.
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted,
            };

            // RequiresNew gives this method its own transaction even when a caller already has one
            // open; async flow must be enabled, otherwise the scope would not follow the awaits
            // below onto other threads.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The same connection serves the raw Dapper statements and the DapperPlus bulk
                // operations, so both kinds of write belong to one transaction scope.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {

                        #region [DapperPlus Config]
                        //Item Tran
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId);
                        // The detail collection is ignored in the column mapping. After a parent
                        // row is inserted or merged, the hook copies its new identity onto every
                        // child, so the later AlsoBulkInsert writes details with the right
                        // ItemTranId.
                        context.Entity<a_item_tran>().Ignore(x => x.a_item_tran_detail).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);

                            }
                        });

                        //Item Master Summary Log
                        context.Entity<a_item_master_summary_log>().Table("a_item_master_summary_log").Identity(s => s.ItemMasterSummaryLogId);

                        //Item Master Summary
                        context.Entity<a_item_master_summary>().Table("a_item_master_summary").Identity(x => x.ItemMasterSummaryId);
                        // Same hook as for item transactions: after the merge, the generated
                        // summary id is copied into each log row before the logs are merged.
                        context.Entity<a_item_master_summary>().Ignore(x => x.a_item_master_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_master_summary_log.ToList().ForEach(s => s.ItemMasterSummaryId = x.ItemMasterSummaryId);

                            }
                        });

                        //Warehouse Summary Log
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(s => s.WarehouseSummaryLogId);

                        //Warehouse Summary
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId);
                        // Warehouse summary logs get their parent WarehouseSummaryId from this
                        // hook after the parent merge.
                        context.Entity<a_warehouse_summary>().Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                        //Zone Summary Log
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(s => s.ZoneSummaryLogId);

                        //Zone Summary
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId);
                        // Zone summary logs get their parent ZoneSummaryId from this hook after
                        // the parent merge.
                        context.Entity<a_zone_summary>().Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });

                        //Bin Summary Log
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(s => s.BinSummaryLogId);

                        //Bin Summary
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId);
                        // Bin summary logs get their parent BinSummaryId from this hook after the
                        // parent merge.
                        context.Entity<a_bin_summary>().Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });
                        #endregion

                        // A row comes back only when the order is already received, inactive,
                        // cancelled or closed; an empty result lets the unpair go ahead.
                        string ValidateOrderQuery = @"SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND (IsReceived OR NOT IsActive OR IsCancelled OR IsClosed)";

                        // This early return, like the next one, runs before any write, so leaving
                        // the scope without Complete has nothing to roll back.
                        if ((await connection.QueryAsync<ulong>(ValidateOrderQuery, new
                        {
                            OrderId = requestBody.OrderId
                        }).ConfigureAwait(false)).Any())
                        {
                            resp.Success = false;
                            resp.Message = "Order has been closed or deactivated";
                            return resp;
                        }

                        // Any returned id means at least one requested serial is inactive or
                        // already picked, issued, in transfer, missing, written off or sold; one
                        // such serial rejects the whole request.
                        string ValidateHandoverQuery = @"SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND (!IsActive OR IsPicked OR IsIssued OR IsTransferTransit OR IsMissing OR IsWriteOff OR IsSold)";

                        if ((await connection.QueryAsync<ulong>(ValidateHandoverQuery, new
                        {
                            SerialId = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId)
                        }).ConfigureAwait(false)).Any())
                        {
                            resp.Success = false;
                            resp.Message = "One or more serials are in used in other processes";
                            return resp;
                        }




                        // Builds one transaction row per serial, matched by EPC. Qty is negated so
                        // the row removes stock, and the origin columns come from the serial's bin
                        // and that bin's zone. For example, a serial with Qty 5 in bin 12 yields
                        // Qty -5 and OriginBin 12. Only serials whose item and receiving rows are
                        // both still active and received are matched.
                        string GetItemSerialTransactionQuery = @"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            rserial.ReceivingSerialId AS TransactionId,
                                                            -iserial.Qty AS Qty,
                                                            iserial.ItemMasterId AS ItemMasterId,
                                                            iserial.ItemUomId AS ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            iserial.BinId AS OriginBin,
                                                            bin.ZoneId AS OriginZone,
                                                            zone.WarehouseId AS OriginWarehouse
                                                        FROM a_receiving_serial rserial
                                                        INNER JOIN a_item_serial iserial
                                                            ON rserial.ItemSerialId = iserial.ItemSerialId
                                                        INNER JOIN a_bin bin
                                                            ON iserial.BinId = bin.BinId
                                                        INNER JOIN a_zone zone
                                                            ON bin.ZoneId = zone.ZoneId
                                                        WHERE iserial.EncodedEPC IN @EPC AND iserial.IsActive AND iserial.IsReceived AND rserial.IsActive AND rserial.IsReceived
                        ";


                        // This read has to run before the two updates below. They clear IsActive
                        // and IsReceived, which this query filters on, so reading afterwards would
                        // return nothing and no transactions or summaries would be written.
                        var serialTranDetailList = await connection.QueryAsync<TransactionModel>(GetItemSerialTransactionQuery, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.UnPair,
                            EPC = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.EPC)
                        }).ConfigureAwait(false);

                        #region [Update Serial]
                        // Serials are deactivated by ItemSerialId, while the read above matched
                        // them by EPC; both lists come from the same OrderSerialList entries.
                        string UpdateItemSerialQuery = "UPDATE a_item_serial SET IsActive = false, IsReceived = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";

                        await connection.ExecuteAsync(UpdateItemSerialQuery, new
                        {
                            SerialId = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);
                        #endregion

                        #region [Update Receiving Serial]
                        // Receiving-serial links are switched off with the same timestamp kind and
                        // record who deactivated them; later steps rely on IsActive now being
                        // false for these rows.
                        string UpdateReceivingSerialQuery = "UPDATE a_receiving_serial SET IsActive = false, IsReceived = false, DeactivatedBy = @UserId, DeactivatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                        await connection.ExecuteAsync(UpdateReceivingSerialQuery, new
                        {
                            SerialId = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                            UpdatedDate = DateTime.Now,
                            UserId = userId
                        }).ConfigureAwait(false);
                        #endregion

                        #region [Update Receiving Detail]
                        // Recounts each listed detail's ReceivedQty from its serial rows.
                        // Multiplying Qty by the IsActive flag, which counts as 1 or 0, means only
                        // active serials add to the sum. For example, three serials of Qty 1 with
                        // one just deactivated give 1*1 + 1*1 + 1*0 = 2. Only details named in the
                        // request and belonging to this order are changed.
                        string UpdateReceivingDetailQuery = @"
                                                        UPDATE
                                                            a_receiving_detail AS rdtl
                                                        INNER JOIN 
                                                        (
                                                            SELECT 
                                                                rdtl.ReceivingDetailId,
                                                                SUM(rserial.Qty * rserial.IsActive) AS ReceivedQty
                                                            FROM a_receiving_detail rdtl
                                                            LEFT JOIN a_receiving_serial rserial
                                                                ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                                            WHERE rserial.ReceivingDetailId IN @DetailId
                                                            GROUP BY rdtl.ReceivingDetailId
                                                        ) AS rsummary
                                                            ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                        SET rdtl.ReceivedQty = rsummary.ReceivedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                        WHERE rdtl.ReceivingId = @OrderId
                        ";
                        // DetailId takes the request's detail ids, so details with no serials in
                        // the request keep their stored ReceivedQty.
                        await connection.ExecuteAsync(UpdateReceivingDetailQuery, new
                        {
                            DetailId = requestBody.Details.Select(x => x.DetailId),
                            UpdatedDate = DateTime.Now,
                            UserId = userId,
                            OrderId = requestBody.OrderId
                        }).ConfigureAwait(false);
                        #endregion

                        #region [Update Receiving]
                        // Totals ordered and received quantities across all details of the order,
                        // using the counts just written. The header is touched only when it is
                        // flagged received and a shortfall exists, for example Qty 10 against
                        // ReceivedQty 8. In that case ReceivedBy and ReceivedDate are cleared and
                        // the updater is stamped.
                        string UpdateReceivingQuery = @"
                                                        UPDATE
                                                            a_receiving rcv
                                                        INNER JOIN 
                                                        (
                                                            SELECT
                                                                ReceivingId,
                                                                SUM(Qty) AS TotalQty,
                                                                SUM(ReceivedQty) AS ReceivedQty
                                                            FROM a_receiving_detail
                                                            WHERE ReceivingId = @OrderId
                                                            GROUP BY ReceivingId
                                                        ) AS rsummary
                                                            ON rcv.ReceivingId = rsummary.ReceivingId
                                                        SET rcv.IsReceived = true, rcv.ReceivedBy = null, rcv.ReceivedDate = null, 
                                                            rcv.UpdatedBy = @UserId, rcv.UpdatedDate = @UpdatedDate
                                                        WHERE rsummary.TotalQty > rsummary.ReceivedQty AND rcv.IsReceived
                        ";
                        await connection.ExecuteAsync(UpdateReceivingQuery, new
                        {
                            OrderId = requestBody.OrderId,
                            UpdatedDate = DateTime.Now,
                            UserId = userId
                        }).ConfigureAwait(false);
                        #endregion

                        // The first argument is the current time formatted down to milliseconds;
                        // the helper turns the negative-quantity rows read earlier into
                        // transaction headers with their details.
                        var itemTran = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), serialTranDetailList, true, userId, "");
                        // The insert is skipped when no rows came back, for example when no EPC
                        // matched an active received serial.
                        if (itemTran.Any())
                        {
                            // Headers are inserted first so the identity hook can give each detail
                            // its ItemTranId before AlsoBulkInsert writes the details.
                            context.BulkInsert(itemTran).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        #region [Update Summary]

                        // Gives one summary model per distinct item, UoM and origin bin. For
                        // example, three serials of item 7, UoM 2 in bin 12 and one in bin 13 give
                        // two models. Zone and warehouse come from the group's first row, which is
                        // enough because both follow from the bin through the joins. Each .Value
                        // needs the column to be non-null.
                        var summaryModels = serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin }).Select(x => new SummaryModelSimple()
                        {
                            BinDetail = new BinDetailSimple()
                            {
                                BinId = x.Key.OriginBin.Value,
                                ZoneId = x.FirstOrDefault().OriginZone.Value,
                                WarehouseId = x.FirstOrDefault().OriginWarehouse.Value,
                            },
                            ItemMasterId = x.Key.ItemMasterId.Value,
                            ItemUomId = x.Key.ItemUomId.Value
                        }).ToList();

                        InventorySummary inventorySummary = new InventorySummary();
                        // Levels are built bottom-up: bin, zone, warehouse, then item master. Each
                        // level is merged before the helper for the next level runs on the same
                        // connection and transaction.
                        inventorySummary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaryModels, connection).ConfigureAwait(false);

                        if (inventorySummary.BinSummaryList.Any())
                        {
                            // BulkMerge inserts new summary rows or updates existing ones; the
                            // hook then gives each log row its parent id before the logs are
                            // merged.
                            context.BulkMerge(inventorySummary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }
                        // Built from the same summary models once the bin summaries have been
                        // merged.
                        inventorySummary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaryModels, connection).ConfigureAwait(false);

                        if (inventorySummary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySummary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }
                        // Built from the same summary models once the zone summaries have been
                        // merged.
                        inventorySummary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaryModels, connection).ConfigureAwait(false);

                        if (inventorySummary.WarehouseSummaryList.Any())
                        {
                            context.BulkMerge(inventorySummary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                        }

                        // compId is used only at this top level, where summaries are kept per item
                        // master rather than per location.
                        inventorySummary.ItemMasterSummaryList = await InventoryHelper.GetItemMasterSummaryFromWarehouseSummary(summaryModels, compId, connection).ConfigureAwait(false);

                        if (inventorySummary.ItemMasterSummaryList.Any())
                        {
                            context.BulkMerge(inventorySummary.ItemMasterSummaryList).AlsoBulkMerge(summary => summary.a_item_master_summary_log);
                        }
                        #endregion

                    }
                }
                // Reached only when every step above finished without an exception. If one throws
                // or returns early, the scope is disposed without Complete and all writes are
                // rolled back.
                scope.Complete();
                // On success only Success is set; Message keeps whatever value JsonResponse starts
                // with.
                resp.Success = true;
            }

            // The same response object is returned on both paths; failures leave it from inside
            // the scope with Success false and a message.
            return resp;
        }
    }
}
