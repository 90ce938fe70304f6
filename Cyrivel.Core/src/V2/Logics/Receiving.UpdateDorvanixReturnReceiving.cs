/*
 * Records a scan-based receiving against a receiving order. Everything runs inside one new
 * read-committed transaction with a one-minute timeout. The order is checked first: it must not be
 * closed, cancelled or inactive, the container ID must be unused by other orders, and scanned
 * quantities must not exceed what is pending. The code then inserts one receiving serial per
 * scanned serial and moves serials held in another warehouse through a transfer transaction. It
 * moves every scanned serial to the receiving staging bin, re-merges the affected bin, zone and
 * warehouse summaries, and recomputes received quantities. After the commit, an ASN scanning post
 * is sent when the company has integration enabled.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using V2Models = Cyrivel.Core.V2.Models;
using Z.Dapper.Plus;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        public static async Task<JsonResponse> UpdateDorvanixReturnReceiving(JsonFactoryReceivingPosting requestBody, int userId,
                                                                           string userName, string ipAddress, int compId)
        {
            // Every early return below sets Success to false with a message, and happens before
            // any write, so the scope is disposed without Complete and nothing is committed.
            JsonResponse resp = new JsonResponse();
            TransactionOptions scopeOption = new TransactionOptions();
            scopeOption.Timeout = TimeSpan.FromMinutes(1);
            scopeOption.IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted;
            // RequiresNew keeps this work out of any ambient transaction, and async flow lets the
            // scope follow the awaits below; the one-minute timeout bounds the whole receiving.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, scopeOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The Dapper Plus context shares this connection, so its bulk operations join
                    // the same transaction scope as the raw Dapper queries.
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        List<SummaryModelSimple> summaries = new List<SummaryModelSimple>();

                        // The staging bin of the requested warehouse is read up front; its BinId
                        // is the destination of the final serial location update.
                        a_bin receivingStagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, connection, isReceving: true);

                        // Mapping ReceivingSerialId as the identity makes BulkInsert write the
                        // generated keys back onto the objects, which the transfer transactions
                        // later read as TransactionId.
                        context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // The log collection is ignored so the summary merge writes only summary
                        // columns; the logs are merged separately through AlsoBulkMerge.
                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction(delegate (DapperPlusActionKind ActionType, a_warehouse_summary x)
                            {
                                // After a summary row is inserted, its new WarehouseSummaryId is
                                // copied into each child log, so the following log merge carries
                                // the right parent key.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.BulkInsert)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(delegate (a_warehouse_summary_log s)
                                    {
                                        s.WarehouseSummaryId = x.WarehouseSummaryId;
                                    });
                                }
                            });
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction(delegate (DapperPlusActionKind ActionType, a_zone_summary x)
                            {
                                // Same parent-key hand-off as the warehouse summary, for zone
                                // summaries and their logs.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.BulkInsert)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(delegate (a_zone_summary_log s)
                                    {
                                        s.ZoneSummaryId = x.ZoneSummaryId;
                                    });
                                }
                            });
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction(delegate (DapperPlusActionKind ActionType, a_bin_summary x)
                            {
                                // Same parent-key hand-off, for bin summaries and their logs.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.BulkInsert)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(delegate (a_bin_summary_log s)
                                    {
                                        s.BinSummaryId = x.BinSummaryId;
                                    });
                                }
                            });

                        // A row comes back when the order is already active and received, is
                        // inactive, or is cancelled; any of these blocks further receiving.
                        string plannedSql = "SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND ((IsActive AND IsReceived) OR NOT IsActive OR IsCancelled)";
                        var plannedOrderNo = await connection.QueryAsync<ulong>(plannedSql, new 
                        {
                            OrderId = requestBody.OrderId
                        }).ConfigureAwait(false);

                        if (plannedOrderNo.Any())
                        {
                            resp.Success = false;
                            resp.Message = "Order has been closed or deactivated";
                            return resp;
                        }

                        if (!string.IsNullOrEmpty(requestBody.ContainerId))
                        {
                            // Container IDs longer than 13 characters are rejected before the
                            // database is consulted.
                            if (requestBody.ContainerId.Length > 13) 
                            {
                                resp.Success = false;
                                resp.Message = "Invalid container ID format";
                                return resp;
                            }
                        }

                        // Container IDs are stored in a_receiving_serial.Remarks, so this finds
                        // the most recent order (highest ReceivingId) that already has a serial
                        // scanned into this container.
                        if (!string.IsNullOrEmpty(requestBody.ContainerId))
                        {
                            //check container id first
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

                            // The untyped query returns dynamic rows, which is why OrderId and
                            // OrderNo are read by name below.
                            var orderContId = await connection.QueryAsync(checkContainerSql, new
                            {
                                Container = requestBody.ContainerId,
                            }).ConfigureAwait(false);

                            if (orderContId.Any())
                            {
                                var chkcont = orderContId.FirstOrDefault();

                                // The same container may be reused within its own order; it is
                                // only refused when the latest order holding it is a different
                                // one.
                                if (chkcont.OrderId > 0 && chkcont.OrderId != (long)requestBody.OrderId)
                                {
                                    resp.Success = false;
                                    resp.Message = $"Container ID has been used by order {chkcont.OrderNo}";
                                    return resp;
                                }
                            }

                        }

                        // PendingQty is computed in SQL as Qty minus ReceivedQty, for active
                        // detail lines only.
                        string receiveDetailSql = "SELECT ReceivingDetailId AS OrderDetailId, ItemMasterId, ItemUomId, (Qty - ReceivedQty) AS PendingQty FROM a_receiving_detail WHERE ReceivingId = @OrderId AND IsActive";
                        var rcvDetailList = await connection.QueryAsync<OrderDetail>(receiveDetailSql, new
                        {
                            OrderId = requestBody.OrderId
                        }).ConfigureAwait(false);

                        // Each active line is matched to the first request detail with the same
                        // item and UOM. For example, Qty 10 and ReceivedQty 7 give PendingQty 3,
                        // so a scan of 4 is refused; a scan of 3 passes.
                        foreach (var rcvDetail in rcvDetailList)
                        {
                            var requestBodyDetail = requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId);

                            if (requestBodyDetail != null)
                            {
                                // Because this runs before any insert, a concurrent receipt that
                                // raised ReceivedQty fails the whole request instead of
                                // over-receiving.
                                if (rcvDetail.PendingQty < requestBodyDetail.ScannedQty)
                                {
                                    resp.Success = false;
                                    resp.Message = $"Pending qty of {requestBodyDetail.ItemMasterCode} has been updated by other user, please clear all and scan again";
                                    return resp;
                                }
                            }
                        }

                        List<a_receiving_serial> rcvSerialList = new List<a_receiving_serial>();

                        // Only request details that match an active receiving line produce serial
                        // rows; unmatched request details get no a_receiving_serial rows.
                        foreach (var rcvDetail in rcvDetailList)
                        {
                            var requestBodyDetail = requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId);

                            if (requestBodyDetail != null)
                            {
                                List<JsonOrderSerial> scannedSerialList = requestBody.Details.FirstOrDefault(x => x.ItemMasterId == rcvDetail.ItemMasterId && x.ItemUomId == rcvDetail.ItemUomId).OrderSerialList;

                                if (scannedSerialList.Any())
                                {
                                    foreach (var scanSerial in scannedSerialList)
                                    {
                                        // Each scanned serial becomes one received row with Qty 1,
                                        // so summing Qty later counts serials; IsAcceptInvalid
                                        // from the scan is kept as the discrepancy flag.
                                        a_receiving_serial rcvSerial = new a_receiving_serial()
                                        {
                                            ReceivingDetailId = (long)rcvDetail.OrderDetailId,
                                            ItemSerialId = (long)scanSerial.ItemSerialId,
                                            Qty = 1,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedBy = userId,
                                            ReceivedDate = DateTime.Now,
                                            Remarks = string.IsNullOrEmpty(requestBody.ContainerId) ? null : requestBody.ContainerId,
                                            IsDiscrepancy = scanSerial.IsAcceptInvalid,
                                        };

                                        rcvSerialList.Add(rcvSerial);
                                    }
                                }
                            }
                        }

                        // The bulk insert fills in ReceivingSerialId on every object in
                        // rcvSerialList through the identity mapping.
                        context.BulkInsert(rcvSerialList);

                        // This list takes serials from every request detail, including details
                        // with no matching receiving line; it drives both the lookup and the final
                        // location update.
                        List<ulong> scannedSerialList_ = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId).ToList();

                        string sql = @"
                                                    SELECT 
                                                        * 
                                                    FROM a_item_serial a 
                                                    INNER JOIN a_bin b 
                                                        ON a.BinId = b.BinId 
                                                    INNER JOIN a_zone c 
                                                        ON b.ZoneId = c.ZoneId
                                                    INNER JOIN a_warehouse d 
                                                        ON c.warehouseid = d.warehouseid
                                                    INNER JOIN a_item_master e
                                                        ON e.ItemMasterId = a.ItemMasterId
                                                    WHERE ItemSerialId IN @Serials
                        ";
                        // The multi-map splits each row at BinId, ZoneId, WarehouseId and
                        // ItemMasterId and links the pieces onto the serial. Because the joins are
                        // inner, a serial without a bin, zone, warehouse or item master is left
                        // out of this list but is still moved by the later update.
                        var allItemSerialList = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_master, a_item_serial>(sql, (header, bin, zone, warehouse, itemmaster) =>
                        {
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            header.a_item_master = itemmaster;
                            return header;
                        }, new
                        {
                            Serials = scannedSerialList_
                        }, splitOn: "BinId, ZoneId, WarehouseId, ItemMasterId").ToList();

                        // Since && binds tighter than ||, a serial qualifies when it sits in
                        // another warehouse and is in one of three states. The states are received
                        // and not picked, sold, issued or in transit; picked and not in transit or
                        // issued; or missing and not in transit.
                        var differentLocationSerials = allItemSerialList.Where(x => x.a_bin.a_zone.WarehouseId != requestBody.WarehouseId &&
                                                        (x.IsReceived && !x.IsPicked && !x.IsSold && !x.IsIssued && !x.IsTransferTransit ||
                                                        x.IsPicked && !x.IsTransferTransit && !x.IsIssued ||
                                                        x.IsMissing && !x.IsTransferTransit)).ToList();

                        if (differentLocationSerials.Any())
                        {
                            // Each such serial gets a transaction of Qty -1 from its current bin
                            // to the staging bin that GetStagingBinLocation returns for its own
                            // warehouse. That lookup is called three times per serial, once each
                            // for bin, zone and warehouse.
                            List<TransactionModel> trxModelList = differentLocationSerials.Select(y => new TransactionModel
                            {
                                ItemSerialId = y.ItemSerialId,
                                ItemMasterId = y.ItemMasterId.Value,
                                ItemUomId = y.ItemUomId.Value,
                                TransactionId = rcvSerialList.Where(x => x.ItemSerialId == y.ItemSerialId).Select(x => x.ReceivingSerialId).FirstOrDefault(),
                                IsReceivingSerial = true,
                                Qty = -1,
                                TransactionType = TransactionType.TransferToReceiving,
                                WarehouseId = y.a_bin.a_zone.WarehouseId,
                                OriginBin = y.BinId,
                                DestinationBin = StandardHelper.GetStagingBinLocation(y.a_bin.a_zone.WarehouseId, connection, false, false, true).BinId,
                                OriginZone = y.a_bin.ZoneId,
                                DestinationZone = StandardHelper.GetStagingBinLocation(y.a_bin.a_zone.WarehouseId, connection, false, false, true).ZoneId,
                                OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                DestinationWarehouse = StandardHelper.GetStagingBinLocation(y.a_bin.a_zone.WarehouseId, connection, false, false, true).a_zone.WarehouseId
                            }).ToList();

                            //updating serial and summary for different bin first
                            await InventoryHelper.UpdateSerialTransactionWithConnAsync(DateTime.Now.ToString("yyyyMMddHHmmssfff"), trxModelList, userId, userName,
                                                                                       ipAddress, compId, TransactionType.TransferFromReceiving, connection);
                            // One summary entry is built per item, UOM and origin bin, so only
                            // bins the serials left from have their summaries recounted below.
                            summaries = differentLocationSerials.GroupBy(x => new
                            {
                                x.ItemMasterId,
                                x.ItemUomId,
                                x.BinId
                            }).Select(y => new SummaryModelSimple
                            {
                                BinDetail = new BinDetailSimple
                                {
                                    BinId = y.FirstOrDefault().a_bin.BinId,
                                    ZoneId = y.FirstOrDefault().a_bin.ZoneId,
                                    WarehouseId = y.FirstOrDefault().a_bin.a_zone.WarehouseId,
                                },
                                ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                ItemUomId = y.FirstOrDefault().ItemUomId.Value
                            }).ToList();
                        }

                        //then update all item serial status
                        string locationUpdSql = "UPDATE a_item_serial SET IsActive = true, BinId = @Bin, IsReceived = false, IsPicked = false, IsIssued = false, IsTransferTransit = false, IsMissing = false, IsSold = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                        // Every scanned serial is set active, placed in the receiving staging bin,
                        // and has all status flags cleared, regardless of where it was before. The
                        // transfer above runs first so that it still sees the original bin.
                        await connection.ExecuteAsync(locationUpdSql, new
                        {
                            UpdatedDate = DateTime.Now,
                            Bin = receivingStagingBin.BinId,
                            SerialId = scannedSerialList_
                        }).ConfigureAwait(false);

                        // Summaries exist only when some serials came from another warehouse;
                        // otherwise no summary table is touched.
                        if (summaries.Any())
                        {
                            InventorySummary inventorySumary = new InventorySummary();
                            // Bin summaries are recounted after the location update, so the
                            // serials that just moved are no longer counted in their origin bins.
                            inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaries, connection).ConfigureAwait(false);

                            if (inventorySumary.BinSummaryList.Any())
                            {
                                // AlsoBulkMerge writes each summary's logs after the summary
                                // itself, relying on the AfterAction hook to set the parent ID on
                                // inserted rows.
                                context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                            }

                            // The zone and warehouse levels are fetched and merged in that order
                            // after the bin level, each call receiving the same summaries list and
                            // this connection.
                            inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaries, connection).ConfigureAwait(false);

                            if (inventorySumary.ZoneSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                            }

                            inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaries, connection).ConfigureAwait(false);

                            if (inventorySumary.WarehouseSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                            }
                        }

                        // ReceivedQty is recomputed from scratch as the sum of Qty over active,
                        // received serials, not incremented. For example, 5 earlier serials plus 3
                        // new ones give 8. Lines with no such serials are dropped by the inner
                        // join and keep their value.
                        string receiveUpdSql = @"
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

                        // The detail IDs cover every active line of the order, whether or not it
                        // was scanned in this request.
                        await connection.ExecuteAsync(receiveUpdSql, new
                        {
                            DetailId = rcvDetailList.Select(x => x.OrderDetailId).ToList(),
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            OrderId = requestBody.OrderId
                        }).ConfigureAwait(false);
                        // Complete marks the scope to commit when it is disposed at the end of the
                        // using block; without this call every write above rolls back.
                        scope.Complete();
                    }
                }
            }

            // The integration post uses a fresh connection opened after the commit, so its outcome
            // does not undo the receiving, and an exception thrown here reaches the caller after
            // the data is saved.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                var company = StandardHelper.GetCompany(compId);

                // The post is sent only when the company is found and EnableIntegration is exactly
                // true.
                if ((company != null) && (company.EnableIntegration == true))
                {
                    DorvanixASNScanningJson post = new DorvanixASNScanningJson()
                    {
                        WarehouseId = requestBody.WarehouseId,
                        AsnNumber = requestBody.OrderNo,
                        ReceiptDate = DateTime.Now,
                    };

                    // Details with zero scanned quantity are left out of the ASN post; the others
                    // report their scanned quantity as an int, with UOM fixed to "EA".
                    foreach (var dtl in requestBody.Details.Where(x => x.ScannedQty != 0))
                    {
                        DorvanixASNScanningDetailJson post_detail = new DorvanixASNScanningDetailJson()
                        {
                            AsnLineNumber = dtl.LineNo.ToString(),
                            Sku = dtl.ItemMasterCode,
                            ReceiptQty = (int)dtl.ScannedQty,
                            UOM = "EA",
                            CartonID = string.IsNullOrEmpty(requestBody.ContainerId) ? string.Empty:requestBody.ContainerId,
                        };
                        post.Details.Add(post_detail);
                    }

                    await PostASNScanning(connection, compId, userId, requestBody.OrderId, post, false).ConfigureAwait(false);
                }
            }

            // Success is true when the local receiving committed and the integration post, if any,
            // returned without throwing.
            resp.Success = true;
            return resp;
        }
    }
}
