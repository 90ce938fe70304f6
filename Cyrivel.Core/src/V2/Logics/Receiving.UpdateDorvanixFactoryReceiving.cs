/*
 * Records a scan of serial-numbered items against a receiving order and optionally moves them into
 * stock. UpdateDorvanixFactoryReceiving runs its checks and writes inside one transaction scope:
 * order open, container ID format and ownership, serials present, pending quantities. It writes
 * one receiving-serial row per scanned serial, recomputes each order line's received quantity and
 * flags the serials. When serials are received it also places them in the warehouse's receiving
 * staging bin and merges bin, zone and warehouse summaries with their logs. Only after the scope
 * completes does it read the company and, if integration is enabled, post the scan through
 * PostASNScanning.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass.Dorvanix.V2;
using Newtonsoft.Json;
using Z.Dapper.Plus;

using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Any rejection returns Success false with a message before scope.Complete(), so the scope
        /// is left uncompleted and work enlisted in it is rolled back on dispose. IsReceiveSerial
        /// chooses between moving serials into the staging bin with summary updates, or only
        /// reserving them.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixFactoryReceiving(JsonFactoryReceivingPosting requestBody, int userId, int compId, bool IsReceiveSerial = false)
        {
            // The same response object carries every early rejection and the final success.
            JsonResponse resp = new JsonResponse();
            // ReadCommitted isolation with a one-minute timeout applies to everything run inside
            // the scope below.
            TransactionOptions options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // RequiresNew starts a fresh transaction even if the caller already has one. Async
            // flow is enabled so the ambient transaction follows the method across each await.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
            {
            using DbConnection connection = new CyrivelDataEntities().Database.Connection;
            // The bulk context shares the Dapper connection, so bulk writes and plain SQL go to
            // the same database connection.
            using var context = new DapperPlusContext(connection);
            // Mapping the identity column lets BulkInsert write the generated ReceivingSerialId
            // back onto each object.
            context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
            context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
            // The log collection is ignored so it is not treated as a column. After an insert or
            // merge, the hook copies the new or matched summary ID onto each child log, which
            // AlsoBulkMerge then writes with its parent key set.
            context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
        {
            // Only inserts and merges produce an ID worth copying, so other action kinds leave the
            // logs untouched.
            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
            {
                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
            }
        });
            context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
            // Same parent-to-log ID hand-off as the warehouse summary, for zone summaries.
            context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
            {
                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                {
                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                }
            });
            context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
            // Same parent-to-log ID hand-off, for bin summaries.
            context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
            {
                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                {
                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                }
            });
            // An order counts as closed when it is active and already received, inactive, or
            // cancelled. Any row returned blocks the scan.
            string checkRcvIsClosedSql = @"SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND ((IsActive AND IsReceived) OR NOT IsActive OR IsCancelled)";
            var checkRcvIsClosed = await connection.QueryAsync<ulong>(checkRcvIsClosedSql, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);
            if (checkRcvIsClosed.Any())
            {
                resp.Success = false;
                resp.Message = "Order has been closed or deactivated";
                return resp;
            }

            //Check Container ID validation
            if (string.IsNullOrEmpty(requestBody.ContainerId) || requestBody.ContainerId.Length > 13)
            {
                resp.Success = false;
                resp.Message = "Invalid container ID format";
                return resp;
            }

            // The container ID is stored in the receiving serial's Remarks. This finds the most
            // recent order, by highest ReceivingId, that already has serials under this container.
            string checkContainerSql = @"
                                                    SELECT
                                                        rcv.ReceivingId AS OrderId,
                                                        rcv.ReceivingRefNo AS OrderNo
                                                    FROM a_receiving_serial rserial
                                                    INNER JOIN a_receiving_detail rdtl
                                                        ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                                    INNER JOIN a_receiving rcv
                                                        ON rdtl.ReceivingId = rcv.ReceivingId
                                                    WHERE rserial.Remarks = @Container
                                                    GROUP BY rcv.ReceivingId
                                                    ORDER BY rcv.ReceivingId DESC
                                                    LIMIT 1
                        ";
            var checkContainerRes = await connection.QueryAsync(checkContainerSql, new { Container = requestBody.ContainerId }).ConfigureAwait(false);
            if (checkContainerRes.Any())
            {
                dynamic resCheckCont = checkContainerRes.FirstOrDefault();
                // Reuse is allowed only by the same order. For example, a container already on
                // order 42 is rejected for order 57, and the message names order 42's reference
                // number.
                if (resCheckCont.OrderId > 0 && resCheckCont.OrderId != (long)requestBody.OrderId)
                {
                    resp.Success = false;
                    resp.Message = string.Format("Container ID has been used by order {0}", resCheckCont.OrderNo);
                    return resp;
                }
            }
            // Flattens the serial lists of every detail. If all of them are empty, nothing would
            // be inserted, so the request is refused.
            if (!requestBody.Details.SelectMany(x => x.OrderSerialList).Any())
            {
                resp.Success = false;
                resp.Message = "No serial submitted";
                return resp;
            }

            // PendingQty is what is still expected per active line. For example, Qty 10 with
            // ReceivedQty 7 gives 3.
            string query = "SELECT ReceivingDetailId AS OrderDetailId, ItemMasterId, ItemUomId, (Qty - ReceivedQty) AS PendingQty FROM a_receiving_detail WHERE ReceivingId = @OrderId AND IsActive";

            var result = await connection.QueryAsync<OrderDetail>(query, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);

            // Checks every line before any write. A scan of 4 against the pending 3 above fails,
            // which catches lines received by someone else since the client loaded them.
            foreach (OrderDetail rcvDetail in result)
            {
                // Request details are matched to order lines by item and UOM, and the first match
                // is used. Order lines with no matching detail are skipped.
                JsonSKU sku = requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId);
                if (sku != null)
                {
                    if (rcvDetail.PendingQty < sku.ScannedQty)
                    {
                        resp.Success = false;
                        resp.Message = "Pending qty of " + sku.ItemMasterCode + " has been updated by other user, please clear all and scan again";
                        return resp;
                    }
                }
            }

            List<a_receiving_serial> RcvDtlSerialList = new List<a_receiving_serial>();
            // Builds one a_receiving_serial row per scanned serial, each with Qty 1. The container
            // ID goes into Remarks, which is the field the container ownership check reads.
            foreach (OrderDetail rcvDetail in result)
            {
                if (requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId) != null)
                {
                    List<JsonOrderSerial> orderSerialList = requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId).OrderSerialList;
                    if (orderSerialList.Any())
                    {
                        foreach (JsonOrderSerial orderSerialObj in orderSerialList)
                        {
                            a_receiving_serial obj = new a_receiving_serial
                            {
                                ReceivingDetailId = (long)rcvDetail.OrderDetailId,
                                ItemSerialId = (long)orderSerialObj.ItemSerialId,
                                Qty = 1,
                                IsActive = true,
                                IsPrinted = true,
                                IsReceived = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                ReceivedBy = userId,
                                ReceivedDate = DateTime.Now,
                                Remarks = requestBody.ContainerId
                            };

                            RcvDtlSerialList.Add(obj);
                        }
                    }
                }
            }

            // All new serial rows go in with one bulk insert. Their IDs come back through the
            // identity mapping.
            context.BulkInsert(RcvDtlSerialList);
            // ReceivedQty is recomputed as the sum of active, received serial quantities rather
            // than incremented. A line with 7 earlier serials plus 3 new ones becomes 10. Lines
            // with no serials are not joined, so they keep their value.
            string updateRcvDetailQtyQuery = @"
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
            await connection.ExecuteAsync(updateRcvDetailQtyQuery, new { DetailId = result.Select(x => x.OrderDetailId).ToList(), UserId = userId, UpdatedDate = DateTime.Now, OrderId = requestBody.OrderId }).ConfigureAwait(false);

            // Collects serial IDs from every request detail. This list is both the update filter
            // and the expected count of affected rows.
            List<ulong> scannedSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId).ToList();
            string updateSerialSql = string.Empty;
            if (IsReceiveSerial)
            {
                // Looks up the bin flagged as receiving staging in any zone of the request's
                // warehouse. With several such bins, the first row returned is used.
                string getReceivingStagingBinSql = @"
                                                        SELECT 
	                                                        bin.BinId,
                                                            zone.ZoneId,
                                                            zone.WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                            ";
                BinDetailSimple receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(getReceivingStagingBinSql, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                {
                    resp.Success = false;
                    resp.Message = "No receiving staging bin setup for this location";
                    return resp;
                }

                // ReservedFlag2 serves as a claim marker. Only active serials not yet flagged are
                // moved to the staging bin and marked received.
                updateSerialSql = @"UPDATE a_item_serial SET BinId = @BinId, IsReceived = true, ReservedFlag2 = true, ReceivedDate = @UpdatedDate, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId AND IsActive AND (ReservedFlag2 IS NULL OR NOT ReservedFlag2)";
                int updRes = await connection.ExecuteAsync(updateSerialSql, new
                {
                    BinId = receivingStagingBin.BinId,
                    UpdatedDate = DateTime.Now,
                    SerialId = scannedSerialList
                }).ConfigureAwait(false);

                // A lower affected count means some serials were already flagged or inactive. For
                // example, 5 scanned and 4 updated rejects the whole scan and rolls everything
                // back. A serial ID listed twice also counts twice here but updates once.
                if (updRes < scannedSerialList.Count)
                {
                    resp.Success = false;
                    resp.Message = "Some serials have been received by other user, please clear and redo again";
                    return resp;
                }

                // Groups the scanned serials into distinct item, UOM and batch combinations, which
                // are the keys the summaries are kept by.
                string getTranModel = @"
                                                            SELECT 
                                                                ItemMasterId,
                                                                ItemUomId,
                                                                Batch
                                                            FROM a_item_serial
                                                            WHERE ItemSerialId IN @SerialId 
                                                            GROUP BY ItemMasterId, ItemUomId, Batch
                            ";
                IEnumerable<TransactionModel> transactionModelList = await connection.QueryAsync<TransactionModel>(getTranModel, new { SerialId = scannedSerialList }).ConfigureAwait(false);
                List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();
                // Every combination is tied to the single staging bin, since that is where all
                // scanned serials were just placed.
                binSummaries.AddRange(transactionModelList.Select(x => new SummaryModelSimple
                {
                    BinDetail = receivingStagingBin,
                    ItemMasterId = x.ItemMasterId.Value,
                    ItemUomId = x.ItemUomId.Value,
                    Batch = x.Batch
                }).ToList());

                // The helper builds the bin summary rows from the serial counts per batch. They
                // are merged before the zone and warehouse helpers run, which also read this
                // bin-level input.
                InventorySummary inventorySumary = new InventorySummary
                {
                    BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false),
                };

                if (inventorySumary.BinSummaryList.Any())
                {
                    // Merges the bin summaries, then their logs. The AfterAction hook has already
                    // set each log's BinSummaryId by the time the logs are merged.
                    context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                }

                // Zone summaries are built from the same bin-level input and merged with their
                // logs.
                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                if (inventorySumary.ZoneSummaryList.Any())
                {
                    context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                }

                // Warehouse summaries follow zones in the same way, completing the bin, zone and
                // warehouse order.
                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                if (inventorySumary.WarehouseSummaryList.Any())
                {
                    context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                }
            }
            else
            {
                // Without serial receiving, serials are only claimed through ReservedFlag2. Bin,
                // received state and summaries stay as they were.
                updateSerialSql = @"UPDATE a_item_serial SET ReservedFlag2 = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId AND IsActive AND (ReservedFlag2 IS NULL OR NOT ReservedFlag2)";
                int updRes = await connection.ExecuteAsync(updateSerialSql, new
                {
                    UpdatedDate = DateTime.Now,
                    SerialId = scannedSerialList
                }).ConfigureAwait(false);

                // Same claim check as the receiving path: fewer updated rows than scanned serials
                // rejects the request.
                if (updRes < scannedSerialList.Count)
                {
                    resp.Success = false;
                    resp.Message = "Some serials have been received by other user, please clear and redo again";
                    return resp;
                }
            }
            // Marks the scope as successful so that disposing it commits all the writes above.
            scope.Complete();
            }

            using DbConnection connection2 = new CyrivelDataEntities().Database.Connection;
            // Runs on a separate connection after the scope has ended, so the company read and the
            // integration post happen only once the receiving data has been committed.
            a_company comp = await connection2.QueryFirstOrDefaultAsync<a_company>("SELECT * FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId = compId });
            if (comp != null && comp.EnableIntegration)
            {
                // ReceiptDate is the time of posting. The ASN number is the request's OrderNo.
                var scanningJson = new DorvanixASNScanningJson
                {
                    WarehouseId = requestBody.WarehouseId,
                    AsnNumber = requestBody.OrderNo,
                    ReceiptDate = DateTime.Now
                };
                // Only details with a nonzero scanned quantity become ASN lines. Each line carries
                // the line number, item code, container ID and a fixed "EA" UOM.
                foreach (JsonSKU sku in requestBody.Details.Where(x => x.ScannedQty != 0))
                {
                    var detail = new DorvanixASNScanningDetailJson
                    {
                        AsnLineNumber = sku.LineNo.ToString(),
                        Sku = sku.ItemMasterCode,
                        ReceiptQty = (int)sku.ScannedQty,
                        UOM = "EA",
                        CartonID = requestBody.ContainerId
                    };
                    scanningJson.Details.Add(detail);
                }
                // The request's OrderId, user and company are passed with the built JSON. The
                // final argument is given as false.
                await PostASNScanning(connection2, compId, userId, requestBody.OrderId, scanningJson, false).ConfigureAwait(false);
            }
            // Success is reported whether or not the company has integration enabled.
            resp.Success = true;
            return resp;
        }
    }
}
