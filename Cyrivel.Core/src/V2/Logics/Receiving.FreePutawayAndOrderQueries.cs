/*
 * Moves item serials into a destination bin and answers handheld queries about receiving orders
 * that are still open, paired or generated. The putaway method reads each serial's current bin,
 * rewrites the bin inside a transaction, then queues a transaction record and inventory summary
 * refreshes for the old and new bins to run after commit. The order queries read pending orders in
 * pages keyed on ReceivingId. The detail and serial queries read one order or one detail line,
 * keyed by the chosen mode. Every method opens its own entity context and disposes its connection
 * at the end of its using block.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;


namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Moves the given serial ids into binId and reports the outcome through resp.Success,
        /// which is set only after commit. Origin data is read before the UPDATE because both
        /// queries take the origin from a_item_serial.BinId, which the UPDATE overwrites.
        /// </summary>
        public static async Task<JsonResponse> UpdateFreePutawayDetailsBySerial(int compId, int warehouseId, int binId, int userId, string userName, string ipAddress, List<ulong> serials)
        {
            // Holds the caller's identity and client address so the log entries from this call can
            // be traced back to it.
            var Logger = new LogHelper()
            {
                Controller = "FreePutaway",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateFreePutawayHHT",
                CompId = compId
            };

            var resp = new JsonResponse();
            // The context exists only to supply the database connection; every read and write
            // below goes through Dapper on that connection.
            var ctx = new CyrivelDataEntities();

            using (var connection = ctx.Database.Connection)
            {
                await connection.OpenAsync();
                // The transaction is begun here, and Commit runs only after every query and UPDATE
                // above it has finished without error.
                var transaction = connection.BeginTransaction();
                try
                {
                    var sqlSerialDetail = new StringBuilder();
                    // Builds one movement row per serial: Qty and ItemMasterId come from the
                    // serial, OriginBin is its current BinId, and the warehouse, transaction type
                    // and destination bin are constants from the parameters. TransactionId is a
                    // placeholder 0 in each row.
                    sqlSerialDetail.Append("SELECT ItemSerialId, 0 AS TransactionId, Qty, ItemMasterId, @Warehouse AS WarehouseId, @Type AS TransactionType, BinId AS OriginBin, @Destination AS DestinationBin ");
                    sqlSerialDetail.Append("FROM a_item_serial ");
                    sqlSerialDetail.Append("WHERE ItemSerialId IN @Serial");
                    // Dapper expands the list bound to @Serial into an IN list, so one query
                    // covers every requested id.
                    var serialDetailList = await connection.QueryAsync<TransactionModel>(sqlSerialDetail.ToString(), new { Warehouse = warehouseId, Type = (int)TransactionType.FreePutawaySerial, Destination = binId, Serial = serials }).ConfigureAwait(false);

                    var sqlBinDetail = new StringBuilder();
                    // Grouping by BinId yields one row per distinct origin bin, with its zone
                    // joined, however many serials sit in that bin.
                    sqlBinDetail.Append("SELECT b.*, c.* ");
                    sqlBinDetail.Append("FROM a_item_serial a ");
                    sqlBinDetail.Append("INNER JOIN a_bin b ON a.BinId = b.BinId ");
                    sqlBinDetail.Append("INNER JOIN a_zone c ON b.ZoneId = c.ZoneId ");
                    sqlBinDetail.Append("WHERE a.ItemSerialId IN @Serial ");
                    sqlBinDetail.Append("GROUP BY b.BinId");
                    // Multi-mapping splits each row at the first ZoneId column: the columns before
                    // it fill a_bin and the rest fill a_zone. The zone is attached to the bin so
                    // later summary work has the zone without another query.
                    var binDetails = await connection.QueryAsync<a_bin, a_zone, a_bin>(sqlBinDetail.ToString(), (bin, zone) =>
                    {
                        bin.a_zone = zone;
                        return bin;
                    }, new { Serial = serials }, splitOn: "ZoneId").ConfigureAwait(false);

                    // Only serials flagged IsActive are moved. The movement rows and origin bins
                    // above were read without that filter.
                    var sql = "UPDATE a_item_serial SET BinId = @Bin WHERE ItemSerialId IN @Serial AND IsActive";
                    await connection.ExecuteAsync(sql, new { Bin = binId, Serial = serials }).ConfigureAwait(false);

                    // Builds a 17-digit timestamp id (year through milliseconds) that ties
                    // together the serial transaction rows written by the queued task.
                    var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // The following background tasks are fire-and-forget. They are not awaited and
                    // run outside the open transaction. The transaction record and summary updates
                    // are queued and started only after Commit; the log task starts before Commit.
                    // Their exceptions never reach this method's catch.
                    var afterCommit = new List<Action>();
                    afterCommit.Add(() =>
                    {
                        InventoryHelper.UpdateSerialTransaction(TransactionId, serialDetailList, userId);
                    });

                    // Origin summaries are keyed by item and origin bin. For example, serials A
                    // and B of item 5 in bin 10 and serial C of item 5 in bin 11 give two entries:
                    // (5, bin 10) and (5, bin 11). Each entry's Bin comes from the bins loaded
                    // above, matched by BinId.
                    var summariesFrom = serialDetailList.GroupBy(x => new
                    {
                        x.ItemMasterId,
                        x.OriginBin
                    })
                    .Select(y => new SummaryModel
                    {
                        Bin = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                        ItemMasterId = y.Key.ItemMasterId
                    }).ToList();

                    afterCommit.Add(() =>
                    {
                        InventoryHelper.UpdateSummary2(summariesFrom, compId);
                    });

                    // The destination bin is loaded once; its Code also appears in each log line
                    // below.
                    var binLocation = StandardHelper.GetBinLocationById(binId);
                    // Destination summaries are keyed by item alone, since every moved serial
                    // lands in the same bin. In the example above, this produces the single entry
                    // (5, destination).
                    var summariesTo = serialDetailList.GroupBy(x => new
                    {
                        x.ItemMasterId
                    })
                    .Select(y => new SummaryModel
                    {
                        Bin = binLocation,
                        ItemMasterId = y.Key.ItemMasterId
                    }).ToList();

                    afterCommit.Add(() =>
                    {
                        InventoryHelper.UpdateSummary2(summariesTo, compId);
                    });

                    var logDescSql = new StringBuilder();
                    logDescSql.Append("SELECT Serial FROM a_item_serial ");
                    logDescSql.Append("WHERE ItemSerialId IN @Serial");
                    // Reads the human-readable serial numbers so the log shows serial codes rather
                    // than internal ids.
                    var serialList = await connection.QueryAsync<string>(logDescSql.ToString(), new { Serial = serials }).ConfigureAwait(false);

                    // This is a deferred LINQ query, so the text is built when the logger
                    // enumerates it inside the background task.
                    var logDescription = serialList.Select(x => "Free Putaway Serial: " + x + " > Bin: " + binLocation.Code);
                    _ = Task.Run(() =>
                    {
                        Logger.Log(TransactionType.FreePutawaySerial.ToString(), logDescription);
                    });

                    // Commit comes before the queued tasks start, so the summary and transaction
                    // helpers run only after the bin changes are committed.
                    transaction.Commit();
                    // Each queued action gets its own Task.Run, so the transaction record and the
                    // two summary updates are not ordered relative to each other.
                    afterCommit.ForEach(a => Task.Run(a));
                    resp.Success = true;
                }
                catch
                {
                    // The bare throw rethrows the original exception. The inner catch then
                    // receives it, or any exception from Rollback, and logs its message. Nothing
                    // leaves this method, and resp.Success stays false.
                    try
                    {
                        transaction.Rollback();
                        throw;
                    }
                    catch (Exception e)
                    {
                        await Logger.LogAsync(compId, "UpdateFreePutawayDetailsBySerial", "Rollback failed: " + e.Message);
                    }
                }
            }

            // Callers learn of a failure only through Success being false; the response carries no
            // message for it.
            return resp;

        }
        /// <summary>
        /// Lists open receiving orders for a warehouse as id and reference-number pairs in
        /// ascending ReceivingId order. The mode selects which detail-line condition makes an order
        /// pending. startId is inclusive. limit caps the total number of rows, and a value of 0 or
        /// less reads every matching order in pages.
        /// </summary>
        public static async Task<JsonOrdersResponse> GetPendingReceivingOrders(int warehouseId, string type, bool isUnpair, ulong startId = 0, int limit = 0)
        {
            var resp = new JsonOrdersResponse();
            var ctx = new CyrivelDataEntities();
            var sql = string.Empty;
            // Largest number of rows any single query fetches; larger limits are split into pages
            // of this size.
            var maxLimitPerQuery = 1000;

            using (var connection = ctx.Database.Connection)
            {
                // Mode matching ignores case and surrounding spaces, but DocType is compared with
                // type exactly as passed. A type matching neither case leaves sql empty, so
                // nothing is queried and Success stays false. A null type throws at Trim.
                switch (type.Trim().ToUpper())
                {
                    case "PAIRING":
                        // In pairing mode an order is pending while some active line still has Qty
                        // above ReceivedQty.
                        if (!isUnpair)
                        {
                            sql = @"
                                       SELECT 
                                            rorder.ReceivingId AS OrderId, 
                                            rorder.ReceivingRefNo AS OrderNo
                                        FROM a_receiving rorder
                                        INNER JOIN a_receiving_detail rdtl 
                                            ON rorder.ReceivingId = rdtl.ReceivingId
                                        WHERE rorder.WarehouseId = @WarehouseId 
                                            AND rorder.ReceivingId >= @StartId
                                            AND rorder.DocType = @Type
                                            AND rorder.IsActive AND NOT rorder.IsReceived AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty
                                        GROUP BY rorder.ReceivingId
                            ";
                        }
                        else
                        {
                            // In unpair mode an order qualifies once any active line has a
                            // ReceivedQty above zero, meaning there is something already received
                            // to unpair.
                            sql = @"
                                        SELECT 
                                            rorder.ReceivingId AS OrderId, 
                                            rorder.ReceivingRefNo AS OrderNo
                                        FROM a_receiving rorder
                                        INNER JOIN a_receiving_detail rdtl 
                                            ON rorder.ReceivingId = rdtl.ReceivingId
                                        WHERE rorder.WarehouseId = @WarehouseId 
                                            AND rorder.ReceivingId >= @StartId
                                            AND rorder.DocType = @Type
                                            AND rorder.IsActive AND NOT rorder.IsReceived AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.ReceivedQty > 0 
                                        GROUP BY rorder.ReceivingId
                            ";
                        }
                        break;
                    case "GENERATE":
                        // In generate mode an order is pending while generated quantity exceeds
                        // received quantity on some active line.
                        sql = @"
                                    SELECT 
                                        rorder.ReceivingId AS OrderId, 
                                        rorder.ReceivingRefNo AS OrderNo
                                    FROM a_receiving rorder
                                    INNER JOIN a_receiving_detail rdtl 
                                        ON rorder.ReceivingId = rdtl.ReceivingId
                                    WHERE rorder.WarehouseId = @WarehouseId 
                                        AND rorder.ReceivingId >= @StartId
                                        AND rorder.DocType = @Type
                                        AND rorder.IsActive AND NOT rorder.IsReceived AND NOT rorder.IsClosed AND NOT rorder.IsCancelled 
                                        AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.GeneratedQty > rdtl.ReceivedQty
                                    GROUP BY rorder.ReceivingId
                        ";
                        break;
                }

                // Each query groups by ReceivingId, so an order appears once. Ordering on that
                // same key lets each page resume at the last OrderId plus one without skipping or
                // repeating orders.
                if (!string.IsNullOrEmpty(sql))
                {
                    sql += " ORDER BY rorder.ReceivingId";
                    // Limits from 1 to 1000 need only one query. The value is formatted straight
                    // into the SQL as an int.
                    if (limit > 0 && limit <= maxLimitPerQuery)
                    {
                        sql += string.Format(" LIMIT {0}", limit);
                        resp.Orders
                            .AddRange(await connection.QueryAsync<JsonOrder>(sql, new { WarehouseId = warehouseId, StartId = startId, Type = type }).ConfigureAwait(false));
                    }
                    else if (limit > 0 && limit > maxLimitPerQuery)
                    {
                        // For limits above 1000, the loop fetches full pages of 1000 while more
                        // than a page's worth of the limit remains, then one final query fetches
                        // the remainder. For limit 2500: pages one and two take 1000 each and
                        // leave nextLimit 500, the loop stops because 2500 - 3000 is not above 0,
                        // and the final query takes 500.
                        sql += " LIMIT @Limit";
                        var nextStartId = startId;
                        var nextLimit = limit;
                        var batchCount = 1;
                        var records = new List<JsonOrder>();
                        var hasRemaining = true;

                        // The condition is false once the pages fetched so far cover the whole
                        // limit. For limit 2000, the loop runs once and leaves 1000 for the final
                        // query.
                        while (limit - (batchCount * maxLimitPerQuery) > 0)
                        {
                            records = (await connection.QueryAsync<JsonOrder>(sql, new { WarehouseId = warehouseId, StartId = nextStartId, Type = type, Limit = maxLimitPerQuery }).ConfigureAwait(false)).ToList();

                            if (!records.Any())
                            {
                                hasRemaining = false;
                                break;
                            }

                            // StartId is inclusive (>=), so the next page starts one past the last
                            // id returned.
                            nextStartId = records.LastOrDefault().OrderId + 1;
                            // Remaining rows still allowed after this page, counted from the
                            // original limit rather than from rows actually received.
                            nextLimit = limit - (batchCount * maxLimitPerQuery);
                            batchCount++;

                            resp.Orders.AddRange(records);

                            // A short page means no more matching orders exist, so the remainder
                            // query is skipped.
                            if (records.Count < maxLimitPerQuery)
                            {
                                hasRemaining = false;
                                break;
                            }
                        }

                        // Runs only when every loop page was full. It fetches whatever part of the
                        // limit the full pages did not cover.
                        if (hasRemaining && nextLimit > 0)
                        {
                            resp.Orders
                                .AddRange(await connection.QueryAsync<JsonOrder>(sql, new { WarehouseId = warehouseId, StartId = nextStartId, Type = type, Limit = nextLimit }).ConfigureAwait(false));
                        }
                    }
                    else
                    {
                        // With no usable limit, pages of 1000 are read until one comes back short.
                        // If the last page is exactly full, one extra query returns zero rows and
                        // ends the loop.
                        sql += " LIMIT @Limit";
                        var nextStartId = startId;
                        var records = (await connection.QueryAsync<JsonOrder>(sql, new { WarehouseId = warehouseId, StartId = nextStartId, Type = type, Limit = maxLimitPerQuery }).ConfigureAwait(false)).ToList();

                        if (records.Any())
                        {
                            resp.Orders.AddRange(records);

                            // An empty page ends the loop because its Count is 0. The Any check
                            // above ensures Last is never called on an empty first page.
                            while (records.Count >= maxLimitPerQuery)
                            {
                                nextStartId = records.Last().OrderId + 1;
                                records = (await connection.QueryAsync<JsonOrder>(sql, new { WarehouseId = warehouseId, StartId = nextStartId, Type = type, Limit = maxLimitPerQuery }).ConfigureAwait(false)).ToList();

                                resp.Orders
                                    .AddRange(records);
                            }

                        }
                    }

                    // Success is true whenever a known mode was queried, even if no orders
                    // matched.
                    resp.Success = true;
                }
            }

            return resp;
        }
        /// <summary>
        /// Returns the open lines of one order. Pairing mode returns plain lines with remaining
        /// quantity. Generate mode returns lines with their unreceived serials nested inside.
        /// Success is false with a message when no line qualifies.
        /// </summary>
        public static async Task<JsonSkuResponse> GetPendingReceivingOrderDetails(ulong orderId, string type)
        {
            var resp = new JsonSkuResponse();
            var ctx = new CyrivelDataEntities();
            var sql = string.Empty;

            using (var connection = ctx.Database.Connection)
            {
                switch (type.Trim().ToUpper())
                {
                    case "PAIRING":
                        // Pairing mode filters on the lines only; the order header's received,
                        // closed and cancelled flags are not checked here. PendingQty is Qty minus
                        // ReceivedQty.
                        sql = @"
                                    SELECT
                                        rdtl.ReceivingDetailId AS DetailId,
                                        rdtl.LineNo AS LineNo,
                                        rdtl.ItemMasterId AS ItemMasterId,
                                        sku.Code AS ItemMasterCode,
                                        sku.Description AS ItemMasterDesc,
                                        rdtl.ItemUomId AS ItemUomId,
                                        uom.Code AS ItemUomCode,
                                        rdtl.Qty AS OrderQty,
                                        (rdtl.Qty - rdtl.ReceivedQty) AS PendingQty
                                    FROM a_receiving rcv
                                    INNER JOIN a_receiving_detail rdtl
                                        ON rcv.ReceivingId = rdtl.ReceivingId
                                    INNER JOIN a_item_master sku
                                        ON rdtl.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom
                                        ON rdtl.ItemUomId = uom.ItemUomId
                                    WHERE rcv.ReceivingId = @OrderId
                                        AND rdtl.IsActive AND rdtl.Qty > 0 AND (rdtl.Qty - rdtl.ReceivedQty) > 0
                                    ORDER BY ItemMasterCode
                        ";

                        // Each row maps directly to one JsonSKU, so the lines come back one per
                        // detail, sorted by item code.
                        resp.Details = (await connection.QueryAsync<JsonSKU>(sql, new { OrderId = orderId }).ConfigureAwait(false)).ToList();
                        break;
                    case "GENERATE":
                        // Returns one row per unreceived serial linked to a line whose generated
                        // quantity exceeds its received quantity. The header, line, item, UOM and
                        // both serial tables must all be active for a row to appear.
                        sql = @"
                                    SELECT 
	                                    rcv.ReceivingId AS OrderId,
	                                    rcv.ReceivingRefNo AS OrderNo,
	                                    rdtl.ReceivingDetailId AS DetailId, 
                                        rdtl.ItemMasterId AS ItemMasterId, 
                                        sku.Code AS ItemMasterCode, 
                                        sku.Description AS ItemMasterDesc, 
                                        rdtl.ItemUomId AS ItemUomId, 
                                        uom.Code AS ItemUomCode,
                                        (rdtl.GeneratedQty - rdtl.ReceivedQty) AS PendingQty,
	                                    iserial.ItemSerialId AS ItemSerialId, 
                                        rserial.ReceivingSerialId AS OrderSerialId,
                                        iserial.Serial AS Serial, 
                                        iserial.EncodedEPC AS EPC, 
                                        iserial.Qty AS BaseQty
                                    FROM a_receiving rcv 
                                    INNER JOIN a_receiving_detail rdtl 
	                                    ON rcv.ReceivingId = rdtl.ReceivingId 
                                    INNER JOIN a_item_master sku 
	                                    ON rdtl.ItemMasterId = sku.ItemMasterId 
                                    INNER JOIN a_item_uom uom 
	                                    ON rdtl.ItemUomId = uom.ItemUomId 
                                    INNER JOIN a_receiving_serial rserial 
	                                    ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId 
                                    INNER JOIN a_item_serial iserial 
	                                    ON rserial.ItemSerialId = iserial.ItemSerialId 
                                    WHERE rcv.ReceivingId = @OrderId
	                                    AND rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled 
                                        AND rdtl.IsActive AND rdtl.Qty > 0 AND (rdtl.GeneratedQty - rdtl.ReceivedQty) > 0
                                        AND sku.IsActive AND uom.IsActive 
                                        AND rserial.IsActive AND NOT rserial.IsReceived 
                                        AND iserial.IsActive AND NOT iserial.IsReceived
                                        
                        ";
                        // splitOn ItemSerialId puts ItemSerialId and every later column into
                        // JsonOrderSerial and the columns before it into JsonSKU. Each row
                        // therefore yields a separate JsonSKU carrying a one-item serial list.
                        var orderDetailList = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql,
                            (orderDetail, orderSerial) =>
                            {
                                orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                                orderDetail.OrderSerialList.Add(orderSerial);
                                return orderDetail;
                            },
                            new { OrderId = orderId },
                            splitOn: "ItemSerialId").ConfigureAwait(false);
                        // Merges the per-serial rows back into one entry per detail line. A line
                        // with three serials arrives as three JsonSKU objects and leaves as the
                        // first of them holding all three serials.
                        resp.Details = orderDetailList
                            .GroupBy(detail => detail.DetailId)
                            .Select(detailGroup =>
                            {
                                var orderDetail = detailGroup.First();
                                // Single works because the row mapper above gave every object
                                // exactly one serial.
                                orderDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                                return orderDetail;
                            }).ToList();
                        break;
                }

                // An empty result cannot tell apart a finished, cancelled or closed order from one
                // with nothing generated, so one shared message covers every case.
                if (resp.Details.Any())
                {
                    resp.Success = true;
                } else
                {
                    resp.Success = false;
                    resp.Message = "This order has been completed, cancelled or closed, please select another order";
                }
            }

            return resp;
        }
        /// <summary>
        /// Lists all active lines of one order whose header is active and not received, closed or
        /// cancelled. Lines with nothing received yet are included.
        /// </summary>
        public static async Task<JsonSkuResponse> GetPairedReceivingOrderDetails(ulong orderId)
        {
            var resp = new JsonSkuResponse();
            var ctx = new CyrivelDataEntities();

            using (var connection = ctx.Database.Connection)
            {
                // PendingQty is filled from ReceivedQty here, not from a remainder. The item UOM
                // is not joined in this query.
                var sql = @"
                                SELECT 
	                                sku.ItemMasterId AS ItemMasterId,
	                                sku.Code AS ItemMasterCode,
	                                sku.Description AS ItemMasterDesc,
                                    rdtl.Batch AS Batch,
                                    rdtl.Qty AS OrderQty,
                                    rdtl.ReceivedQty AS PendingQty,
                                    rdtl.ReceivingDetailId AS DetailId
                                FROM a_receiving rcv
                                INNER JOIN a_receiving_detail rdtl
	                                ON rcv.ReceivingId = rdtl.ReceivingId
                                INNER JOIN a_item_master sku
	                                ON rdtl.ItemMasterId = sku.ItemMasterId
                                WHERE rcv.ReceivingId = @OrderId AND rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled
                                    AND rdtl.IsActive
                ";

                resp.Details = (await connection.QueryAsync<JsonSKU>(sql, new { OrderId = orderId }).ConfigureAwait(false)).ToList();
            }

            // Success is false with a message only when no line was returned, which also happens
            // when the order id does not exist.
            if (resp.Details.Any())
            {
                resp.Success = true;
            } else
            {
                resp.Success = false;
                resp.Message = "No details found, order might be inactive, closed or cancelled";
            }


            return resp;
        }
        /// <summary>
        /// Returns the serials already received against one receiving detail line. Only links
        /// marked active and received, pointing to active serials, are included.
        /// </summary>
        public static async Task<JsonSerialResponse> GetPairedReceivingSerials(ulong rcvDetailId)
        {
            var resp = new JsonSerialResponse();
            var ctx = new CyrivelDataEntities();

            using (var connection = ctx.Database.Connection)
            {
                // Remark is filled with the same EncodedEPC value as EPC.
                var sql = @"
                                SELECT
	                                iserial.ItemSerialId AS ItemSerialId,
	                                iserial.Serial AS Serial,
	                                iserial.EncodedEPC AS EPC,
	                                iserial.Qty AS BaseQty,
	                                iserial.EncodedEPC AS Remark
                                FROM a_receiving_detail rdtl
                                INNER JOIN a_receiving_serial rserial
	                                ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                INNER JOIN a_item_serial iserial
	                                ON rserial.ItemSerialId = iserial.ItemSerialId
                                WHERE rdtl.ReceivingDetailId = @RcvDetailId AND rserial.IsActive AND rserial.IsReceived AND iserial.IsActive
                ";

                resp.Serials = (await connection.QueryAsync<JsonOrderSerial>(sql, new { RcvDetailId = rcvDetailId }).ConfigureAwait(false)).ToList();
                // Success is set to true even when the list is empty, so callers must check the
                // Serials count to tell whether anything was paired.
                resp.Success = true;
            }

            return resp;
        }
    }
}
