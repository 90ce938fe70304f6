/*
 * Receives a batch of serials submitted against a receiving order, all inside one new transaction.
 * It first checks that the order is still open, that at least one serial was sent, that none is
 * already active or repeated, and that the warehouse has a receiving staging bin. It then
 * bulk-inserts one item serial and one receiving-serial link per submitted EPC at that bin,
 * recomputes the order's received quantities, and marks the order received once every detail is
 * complete. Finally it reads the new rows back to write pairing item transactions and to merge
 * bin, zone, warehouse and item master summaries with their logs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Transactions;
using JsonDataClass.HHT;
using Dapper;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// userId stamps every created, received and updated field, while compId is used only for
        /// the item master summaries. Each failed check returns early with Success false and a
        /// Message. Because those returns and any exception leave the scope without Complete,
        /// nothing written inside it is kept.
        /// </summary>
        public static async Task<JsonResponse> UpdatePairingReceiving(JsonReceivingPosting requestBody, int userId, int compId)
        {
            var resp = new JsonResponse();
            // Collects every new serial so that all of them, with their receiving links, go to the
            // database in one bulk insert.
            var itemSerialList = new List<a_item_serial>();
            // ReadCommitted with a one-minute timeout applies to every statement in the scope, so
            // a long batch that runs past a minute aborts the whole transaction.
            var option = new TransactionOptions
            {
                Timeout = System.TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };
            // RequiresNew gives this work its own transaction even under an ambient one. Async
            // flow must be enabled, or the scope would not follow the method across its awaits.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, option, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Dapper queries and Dapper Plus bulk operations both run on this one connection,
                // inside the scope opened above.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var dapperContext = new DapperPlusContext(connection))
                    {
                        // Ignore keeps the detail collection out of the column mapping. After a
                        // transaction row is inserted or merged, the callback copies its new
                        // ItemTranId into each detail, so the chained AlsoBulkInsert writes
                        // details that point at their parent.
                        dapperContext.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });

                        // Only the identity is mapped here. ReceivingSerialId is the value later
                        // read back as the TransactionId of each pairing transaction.
                        dapperContext.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);

                        // After each serial is inserted, its generated ItemSerialId is pushed into
                        // its receiving-serial rows before they are inserted. Without this
                        // callback, the link rows would carry no serial id.
                        dapperContext.Entity<a_item_serial>().Identity(x => x.ItemSerialId).Ignore(serial => serial.a_receiving_serial).AfterAction((ActionType, serial) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                serial.a_receiving_serial.ToList().ForEach(rcvSerial => rcvSerial.ItemSerialId = serial.ItemSerialId);
                            }
                        });

                        dapperContext.Entity<a_item_master_summary_log>().Table("a_item_master_summary_log").Identity(x => x.ItemMasterSummaryLogId);

                        // Each summary mapping below follows the same pattern: the summary's
                        // generated or merged id is copied into its log rows so that AlsoBulkMerge
                        // stores logs tied to the right summary.
                        dapperContext.Entity<a_item_master_summary>().Table("a_item_master_summary").Identity(x => x.ItemMasterSummaryId).Ignore(x => x.a_item_master_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_master_summary_log.ToList().ForEach(s => s.ItemMasterSummaryId = x.ItemMasterSummaryId);
                            }
                        });

                        dapperContext.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);

                        dapperContext.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                        dapperContext.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);

                        dapperContext.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });

                        dapperContext.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);

                        dapperContext.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });

                        var ordStatusQuery = "SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND (IsReceived OR NOT IsActive OR IsCancelled OR IsClosed)";

                        // Any returned row means the order is already received, inactive,
                        // cancelled or closed, so a single match is enough to reject the request.
                        var isOrderClosed = (await connection.QueryAsync<ulong>(ordStatusQuery, new { OrderId = requestBody.OrderId }).ConfigureAwait(false)).Any();

                        if (isOrderClosed)
                        {
                            resp.Success = false;
                            resp.Message = "Order has been closed or deactivated";
                            return resp;
                        }

                        // An empty Details list, or details with no serials, both reach this
                        // rejection.
                        if (!requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.EPC).Any())
                        {
                            resp.Success = false;
                            resp.Message = "No serial submitted";
                            return resp;
                        }

                        // If any submitted EPC already belongs to an active serial, or is listed
                        // twice in the request, the whole request is rejected before anything is
                        // written. Each serial is registered only once, and no partial batch is stored.
                        var serialExistQuery = "SELECT ItemSerialId FROM a_item_serial WHERE EncodedEPC IN @EPC AND IsActive";

                        // The same flattened EPC sequence is expanded into the IN list. Only
                        // active serials count as taken, so an EPC whose earlier serial was
                        // deactivated can be registered again.
                        var serialExist = (await connection.QueryAsync<ulong>(serialExistQuery, new { EPC = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.EPC) })).Any();

                        // Duplicates inside the request are caught by grouping the EPCs. For
                        // example, submitting A, B, A gives group A a count of 2, which rejects
                        // the whole batch.
                        if (serialExist || requestBody.Details.SelectMany(x => x.OrderSerialList).GroupBy(x => x.EPC).Any(g => g.Count() > 1))
                        {
                            resp.Success = false;
                            resp.Message = "Some serials has been regisered before, please clear and try again";
                            return resp;
                        }

                        // Every new serial is placed in this bin. Its BinId, its ZoneId and its
                        // zone's WarehouseId also key the summaries built later.
                        var receivingStagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, true, false, false);

                        if (receivingStagingBin == null)
                        {
                            resp.Success = false;
                            resp.Message = "No receiving staging bin in this location";
                            return resp;
                        }

                        // Serials are built per detail, so each one takes its item, unit of
                        // measure and receiving detail from the detail it was listed under.
                        foreach (var sku in requestBody.Details)
                        {
                            foreach (var serial in sku.OrderSerialList)
                            {
                                // Each EPC becomes one unit (Qty 1), with Serial and EncodedEPC
                                // both set to it. It is created already active and received, which
                                // lets the later read-back query find it.
                                var itemSerial = new a_item_serial
                                {
                                    Serial = serial.EPC,
                                    EncodedEPC = serial.EPC,
                                    Qty = 1,
                                    BinId = receivingStagingBin.BinId,
                                    ItemMasterId = (int)sku.ItemMasterId,
                                    ItemUomId = (int)sku.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = System.DateTime.Now,
                                    UpdatedDate = System.DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = System.DateTime.Now
                                };

                                // The link row ties the serial to its receiving detail. Its
                                // ItemSerialId is left unset here and filled by the after-action
                                // when the parent serial is inserted.
                                var itemSerialDetail = new a_receiving_serial
                                {
                                    ReceivingDetailId = (long)sku.DetailId,
                                    Qty = 1,
                                    IsActive = true,
                                    IsReceived = true,
                                    IsPrinted = false,
                                    CreatedBy = userId,
                                    CreatedDate = System.DateTime.Now,
                                    ReceivedBy = userId,
                                    ReceivedDate = System.DateTime.Now
                                };

                                // Attaching the link to the serial's collection lets
                                // AlsoBulkInsert find it and lets the after-action stamp it with
                                // the serial's id.
                                itemSerial.a_receiving_serial.Add(itemSerialDetail);
                                itemSerialList.Add(itemSerial);
                            }
                        }

                        // Serials are inserted first, then the links, in that order, because the
                        // links need the ids the first insert generates.
                        dapperContext.BulkInsert(itemSerialList)
                            .AlsoBulkInsert(serial => serial.a_receiving_serial);

                        // Recomputes ReceivedQty for each submitted detail from all of its
                        // receiving-serial rows. Qty is multiplied by IsActive, so an inactive row
                        // counts as zero: three active rows of Qty 1 plus one inactive row give 3.
                        // The outer WHERE limits the update to details of this order.
                        var updateDetailQuery = @"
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
                        // DetailId is built from Details, so a detail that appears several times
                        // in the request is simply listed again in the IN list.
                        await connection.ExecuteAsync(updateDetailQuery, new { DetailId = requestBody.Details.Select(x => x.DetailId), UserId = userId, UpdatedDate = System.DateTime.Now, OrderId = requestBody.OrderId }).ConfigureAwait(false);

                        // Marks the order received only when the summed ordered Qty equals the
                        // summed ReceivedQty over all its details. Details of 10 and 5 with 10 and
                        // 5 received match 15 to 15 and close the order, while 10 and 4 received
                        // leave it unchanged.
                        var updateOrderQuery = @"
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
                                                        SET rcv.IsReceived = true, rcv.ReceivedBy = @UserId, rcv.ReceivedDate = @UpdatedDate, 
                                                            rcv.UpdatedBy = @UserId, rcv.UpdatedDate = @UpdatedDate
                                                        WHERE rsummary.TotalQty = rsummary.ReceivedQty
                        ";
                        // This runs after the detail update, so the totals it compares already
                        // include the serials just inserted.
                        await connection.ExecuteAsync(updateOrderQuery, new { OrderId = requestBody.OrderId, UserId = userId, UpdatedDate = System.DateTime.Now }).ConfigureAwait(false);

                        // The inserted serials are read back by EPC to get their generated ids.
                        // Each ReceivingSerialId becomes the TransactionId, and every row is
                        // tagged with the warehouse and transaction type Pairing.
                        var getTransactionListQuery = @"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            rserial.ReceivingSerialId AS TransactionId,
                                                            iserial.Qty AS Qty,
                                                            iserial.ItemMasterId AS ItemMasterId,
                                                            iserial.ItemUomId AS ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_receiving_serial rserial
                                                        INNER JOIN a_item_serial iserial
                                                            ON rserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE iserial.EncodedEPC IN @EPC AND rserial.IsActive AND rserial.IsReceived AND iserial.IsActive AND iserial.IsReceived
                        ";

                        // Reads back the rows just written to get their generated ids. Requiring
                        // active and received on both tables keeps older inactive serials with the
                        // same EPC out of the list, so each submitted EPC yields one transaction
                        // row.
                        var transactionList = await connection.QueryAsync<TransactionModel>(getTransactionListQuery, new { Warehouse = requestBody.WarehouseId, Type = (int)JsonDataClass.TransactionType.Pairing, EPC = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.EPC) }).ConfigureAwait(false);

                        // The current time, formatted to the millisecond as a 17-character string,
                        // is passed along with the read-back rows. Transactions and their details
                        // are inserted only if the helper returns any.
                        var itemTranList = InventoryHelper.GetItemTran(System.DateTime.Now.ToString("yyyyMMddHHmmssfff"), transactionList, true, userId, "");

                        if (itemTranList.Any())
                        {
                            dapperContext.BulkInsert(itemTranList)
                                .AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        // One summary model per distinct item and unit-of-measure pair, all
                        // located at the staging bin. For example, five serials of one item in one
                        // unit give a single model.
                        var summaryModels = transactionList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select(x => new SummaryModelSimple
                        {
                            BinDetail = new BinDetailSimple
                            {
                                BinId = receivingStagingBin.BinId,
                                ZoneId = receivingStagingBin.ZoneId,
                                WarehouseId = receivingStagingBin.a_zone.WarehouseId
                            },
                            ItemMasterId = x.Key.ItemMasterId.Value,
                            ItemUomId = x.Key.ItemUomId.Value
                        }).ToList();

                        // The summary levels are built and merged in a fixed order: bin, zone,
                        // warehouse, then item master. Each level is merged before the next is
                        // read, so if a helper reads the level below from the database, it sees
                        // the rows just written in this transaction.
                        var inventorySummary = new InventorySummary();

                        // The bin-level rows returned here are merged, not inserted, so an
                        // existing summary row is updated while a missing one is created. Their
                        // logs are written with the merged ids.
                        inventorySummary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaryModels, connection).ConfigureAwait(false);

                        if (inventorySummary.BinSummaryList.Any())
                        {
                            dapperContext.BulkMerge(inventorySummary.BinSummaryList)
                                .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        // The zone-level summaries are merged together with their logs in the same
                        // way.
                        inventorySummary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaryModels, connection).ConfigureAwait(false);

                        if (inventorySummary.ZoneSummaryList.Any())
                        {
                            dapperContext.BulkMerge(inventorySummary.ZoneSummaryList)
                                .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }

                        // The warehouse-level summaries follow the same pattern, using the same
                        // item, unit and bin keys.
                        inventorySummary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaryModels, connection).ConfigureAwait(false);

                        if (inventorySummary.WarehouseSummaryList.Any())
                        {
                            dapperContext.BulkMerge(inventorySummary.WarehouseSummaryList)
                                .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                        }

                        // Only this level receives compId. The item master summaries and their
                        // logs are merged last.
                        inventorySummary.ItemMasterSummaryList = await InventoryHelper.GetItemMasterSummaryFromWarehouseSummary(summaryModels, compId, connection).ConfigureAwait(false);

                        if (inventorySummary.ItemMasterSummaryList.Any())
                        {
                            dapperContext.BulkMerge(inventorySummary.ItemMasterSummaryList)
                                .AlsoBulkMerge(summary => summary.a_item_master_summary_log);
                        }
                    }
                }
                // Complete is reached only when every step above has succeeded, and the
                // transaction then commits when the scope is disposed.
                scope.Complete();
                resp.Success = true;
            }
            // On success only Success is set, and Message keeps whatever default the response type
            // gives it.
            return resp;
        }
    }
}
