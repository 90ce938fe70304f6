/*
 * Reads receiving order lines and item serials for handheld use through Dapper, over the database
 * connection taken from a new Entity Framework context. The three pending-detail methods each
 * compute a pending quantity in base units for a different stage: generated but not received,
 * ordered but not received (pairing), and received but not put away. The serial-bearing queries
 * return one flat row per serial. Dapper splits each row at ItemSerialId into a detail object and
 * a serial object, and LINQ then regroups the rows so each detail carries its own serial list.
 * Every method opens and disposes its own connection, and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns the receiving lines of the given orders that still have generated but unreceived
        /// quantity, each with its unreceived serials attached. PendingQty is (GeneratedQty -
        /// ReceivedQty) * Multiplier. For example, GeneratedQty 10, ReceivedQty 4 and Multiplier 12
        /// give 72 base units. Because the serial tables are inner-joined, a line with no active,
        /// unreceived serial row is left out even if its quantities are pending.
        /// </summary>
        public static async Task<JsonItemDetailsResponse> GetGenerateReceivingPendingDetailsHHT(List<ulong> OrderIdList)
        {
            var resp = new JsonItemDetailsResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var sqlCommand =
                    @"
                                                SELECT 
	                                                rcv.ReceivingId AS OrderId,
	                                                rcv.ReceivingRefNo AS OrderNo,
	                                                rdtl.ReceivingDetailId AS OrderDetailId, 
                                                    rdtl.ItemMasterId AS ItemMasterId, 
                                                    sku.Code AS ItemMasterCode, 
                                                    sku.Description AS ItemMasterDesc, 
                                                    rdtl.ItemUomId AS ItemUomId, 
                                                    uom.Code AS ItemUomCode,
                                                    (rdtl.GeneratedQty - rdtl.ReceivedQty) * uom.Multiplier AS PendingQty,
	                                                iserial.ItemSerialId AS ItemSerialId, 
                                                    iserial.Serial AS Serial, 
                                                    iserial.EncodedEPC AS EPC, 
                                                    iserial.Qty*uom.Multiplier AS BaseQty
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
                                                WHERE rcv.ReceivingId IN @OrderId
	                                                AND rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled 
                                                    AND rdtl.IsActive AND rdtl.Qty > 0 AND (rdtl.GeneratedQty - rdtl.ReceivedQty) > 0
                                                    AND sku.IsActive AND uom.IsActive 
                                                    AND rserial.IsActive AND NOT rserial.IsReceived 
                                                    AND iserial.IsActive AND NOT iserial.IsReceived  
                ";

                // Columns before the ItemSerialId alias fill JsonItemDetail and the rest fill
                // JsonOrderSerial, so the splitOn value must match that alias exactly. Each row
                // produces a separate detail object holding exactly one serial. That one-serial
                // list is what the Single() call in the regrouping step relies on.
                var orderDetails = await connection.QueryAsync<JsonItemDetail, JsonOrderSerial, JsonItemDetail>(sqlCommand, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);

                    return orderDetail;
                },
               new
               {
                   OrderId = OrderIdList
               }, transaction: null, buffered: true, splitOn: "ItemSerialId", commandTimeout: null, commandType: null).ConfigureAwait(false);

                // Rows are merged per OrderDetailId. The first row's detail object is kept and its
                // list is replaced with the serials from every row in the group. For example,
                // detail 5 with serials 100, 101 and 102 arrives as three rows and leaves as one
                // detail with three serials. The per-line columns such as PendingQty are repeated
                // on every row of a line, so taking them from the first row loses nothing.
                resp.Details = orderDetails.GroupBy(detail => detail.OrderDetailId)
                    .Select(detailGroup =>
                    {
                        var orderDetail = detailGroup.First();
                        orderDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                        return orderDetail;
                    }).ToList();

                // With no pending lines, a second query tells the caller why. Either none of the
                // ids is an active receiving, or the orders exist but nothing in them is pending.
                if (!resp.Details.Any())
                {
                    // Only IsActive is checked here. A received, closed or cancelled order
                    // therefore still counts as existing and gets the "no pending details"
                    // message. If any one of several ids is active, the whole request also gets
                    // that message.
                    var query = @"SELECT ReceivingId FROM a_receiving WHERE ReceivingId IN @OrderId AND IsActive";
                    var isOrderExists = (await connection.QueryAsync<long>(query, new
                    {
                        OrderId = OrderIdList
                    }).ConfigureAwait(false)).Any();

                    if (!isOrderExists)
                        resp.Message = "Selected order/orders no longer exist or active";
                    else
                        resp.Message = "Selected order/orders have no pending details";
                }

                // Success is set even when Details is empty, so callers must check Details and
                // Message to tell an empty result apart.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Returns the pending lines of one order for pairing, without serials. Here PendingQty is
        /// (Qty - ReceivedQty) * Multiplier, measured against the ordered Qty rather than
        /// GeneratedQty. For example, Qty 20, ReceivedQty 5 and Multiplier 1 give 15. No serial
        /// tables are joined, so this method never fills OrderSerialList.
        /// </summary>
        public static async Task<JsonItemDetailsResponse> GetPairingReceivingPendingDetailsHHT(ulong OrderId)
        {
            var resp = new JsonItemDetailsResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var sqlCommand =
                    @"
                                                SELECT 
	                                                rcv.ReceivingId AS OrderId, 
	                                                rcv.ReceivingRefNo AS OrderNo, 
	                                                rdtl.ReceivingDetailId AS OrderDetailId, 
                                                    rdtl.ItemMasterId AS ItemMasterId, 
                                                    sku.Code AS ItemMasterCode, 
                                                    sku.Description AS ItemMasterDesc, 
                                                    rdtl.ItemUomId AS ItemUomId, 
                                                    uom.Code AS ItemUomCode,
                                                    (rdtl.Qty - rdtl.ReceivedQty) * uom.Multiplier AS PendingQty
                                                FROM a_receiving rcv 
                                                INNER JOIN a_receiving_detail rdtl 
	                                                ON rcv.ReceivingId = rdtl.ReceivingId 
                                                INNER JOIN a_item_master sku 
	                                                ON rdtl.ItemMasterId = sku.ItemMasterId 
                                                INNER JOIN a_item_uom uom 
	                                                ON rdtl.ItemUomId = uom.ItemUomId 
                                                WHERE rcv.ReceivingId = @OrderId
	                                                AND rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled 
                                                    AND rdtl.IsActive AND rdtl.Qty > 0 AND (rdtl.Qty - rdtl.ReceivedQty) > 0
                                                    AND sku.IsActive AND uom.IsActive 
                ";

                // Single-type mapping is enough because each row is already one distinct receiving
                // detail line, so no regrouping is needed.
                var orderDetails = await connection.QueryAsync<JsonItemDetail>(sqlCommand, new
                {
                    OrderId = OrderId
                }).ConfigureAwait(false);
                resp.Details = orderDetails.ToList();

                if (!resp.Details.Any())
                {
                    // This is the same existence fallback as the multi-order method, but it uses
                    // equality on the single id instead of an IN list.
                    var query = @"SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND IsActive";
                    var isOrderExists = (await connection.QueryAsync<long>(query, new
                    {
                        OrderId = OrderId
                    }).ConfigureAwait(false)).Any();

                    if (!isOrderExists)
                        resp.Message = "Selected order/orders no longer exist or active";
                    else
                        resp.Message = "Selected order/orders have no pending details";
                }

                // As in the other methods, Success stays true whether or not any lines were found.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Returns the lines of the given orders that have received but not yet put-away quantity,
        /// each with the serials that are received and not put away. PendingQty is (ReceivedQty -
        /// PutawayQty) * Multiplier. For example, ReceivedQty 8, PutawayQty 3 and Multiplier 6 give
        /// 30. The order-level filter checks IsPutaway and IsCancelled but not IsReceived or
        /// IsClosed, so a fully received order still qualifies here.
        /// </summary>
        public static async Task<JsonItemDetailsResponse> GetReceivingPutawayPendingDetailsHHT(List<ulong> OrderIdList)
        {
            var resp = new JsonItemDetailsResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var sqlCommand =
                    @"
                                                SELECT 
	                                                rcv.ReceivingId AS OrderId,
	                                                rcv.ReceivingRefNo AS OrderNo,
	                                                rdtl.ReceivingDetailId AS OrderDetailId, 
                                                    rdtl.ItemMasterId AS ItemMasterId, 
                                                    sku.Code AS ItemMasterCode, 
                                                    sku.Description AS ItemMasterDesc, 
                                                    rdtl.ItemUomId AS ItemUomId, 
                                                    uom.Code AS ItemUomCode,
                                                    (rdtl.ReceivedQty - rdtl.PutawayQty) * uom.Multiplier AS PendingQty,
	                                                iserial.ItemSerialId AS ItemSerialId, 
                                                    iserial.Serial AS Serial, 
                                                    iserial.EncodedEPC AS EPC, 
                                                    iserial.Qty*uom.Multiplier AS BaseQty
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
                                                WHERE rcv.ReceivingId IN @OrderId
	                                                AND rcv.IsActive AND NOT rcv.IsPutaway AND NOT rcv.IsCancelled
                                                    AND rdtl.IsActive AND rdtl.Qty > 0 AND (rdtl.ReceivedQty - rdtl.PutawayQty) > 0
                                                    AND sku.IsActive AND uom.IsActive 
                                                    AND rserial.IsActive AND rserial.IsReceived AND NOT rserial.IsPutaway
                                                    AND iserial.IsActive AND iserial.IsReceived
                ";

                // The split at ItemSerialId and the one-serial-per-row list follow the same
                // pattern as the generate query. The grouping below depends on that one-serial
                // list.
                var orderDetails = await connection.QueryAsync<JsonItemDetail, JsonOrderSerial, JsonItemDetail>(sqlCommand, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);

                    return orderDetail;
                },
                new
                {
                    OrderId = OrderIdList
                }, transaction: null, buffered: true, splitOn: "ItemSerialId", commandTimeout: null, commandType: null).ConfigureAwait(false);

                // Rows are merged by OrderDetailId, taking the line fields from the first row and
                // collecting every row's single serial into its list.
                resp.Details = orderDetails.GroupBy(detail => detail.OrderDetailId)
                    .Select(detailGroup =>
                    {
                        var orderDetail = detailGroup.First();
                        orderDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                        return orderDetail;
                    }).ToList();

                // When no lines are pending, the same IsActive-only existence check chooses which
                // message to return.
                if (!resp.Details.Any())
                {
                    var query = @"SELECT ReceivingId FROM a_receiving WHERE ReceivingId IN @OrderId AND IsActive";
                    var isOrderExists = (await connection.QueryAsync<long>(query, new
                    {
                        OrderId = OrderIdList
                    }).ConfigureAwait(false)).Any();

                    if (!isOrderExists)
                        resp.Message = "Selected order/orders no longer exist or active";
                    else
                        resp.Message = "Selected order/orders have no pending details";
                }

                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Looks up serials by encoded EPC and groups them by item and unit of measure, with each
        /// serial carrying its own status flags and location. EPCs that match no active serial are
        /// simply absent from the result, and an empty result is returned as an empty list. BaseQty
        /// here is the raw serial Qty, not multiplied by the UOM multiplier as in the pending
        /// queries.
        /// </summary>
        public static async Task<List<JsonSKU>> CheckEpcReceivingStatus(List<string> epcList)
        {
            List<JsonSKU> orderDetails = new List<JsonSKU>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The item master and UOM tables are left-joined, so a serial whose item or UOM
                // row is missing still returns, with those columns null. Bin, zone and warehouse
                // are inner-joined, so a serial without a complete bin-to-warehouse chain is
                // dropped.
                var sqlCommand =
                    @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId, 
	                                    sku.Code AS ItemMasterCode, 
	                                    sku.Description AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId,
	                                    uom.Code AS ItemUomCode,
                                        sku.ItemBrandId AS ItemBrandId,
                                        iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
	                                    iserial.Qty AS BaseQty,
	                                    sku.Code AS Remark,
                                        true AS IsScan,
	                                    iserial.IsReceived AS IsReceived,
                                        iserial.IsPicked AS IsPicked,
                                        iserial.IsTransferTransit AS IsTransferTransit,
                                        iserial.IsIssued AS IsIssued,
                                        iserial.IsSold AS IsSold,
                                        iserial.IsMissing AS IsMissing,
                                        iserial.BinId AS BinId,
                                        zone.WarehouseId AS WarehouseId,
                                        warehouse.EntityId AS EntityId
                                    FROM a_item_serial iserial
                                    LEFT JOIN a_item_master sku 
                                        ON iserial.ItemMasterId = sku.ItemMasterId
                                    LEFT JOIN a_item_uom uom 
                                        ON iserial.ItemUomId = uom.ItemUomId
                                    INNER JOIN a_bin bin
	                                    ON iserial.BinId = bin.BinId
                                    INNER JOIN a_zone zone
	                                    ON bin.ZoneId = zone.ZoneId
                                    INNER JOIN a_warehouse warehouse
                                        ON zone.WarehouseId = warehouse.WarehouseId
                                    WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive
                ";

                // Everything from ItemSerialId onward goes to JsonOrderSerial. That includes the
                // Is* flags, BinId, WarehouseId and EntityId, so they are recorded per serial.
                // ItemBrandId and the other columns before the split stay on JsonSKU.
                var serialDetails = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sqlCommand, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);

                    return orderDetail;
                },
                 new
                 {
                     Epc = epcList
                 }, transaction: null, buffered: true, splitOn: "ItemSerialId", commandTimeout: null, commandType: null).ConfigureAwait(false);

                // The anonymous-type key compares ItemMasterId and ItemUomId by value, so serials
                // of the same item and UOM merge into one entry. For example, three EPCs of one
                // item in one UOM become one JsonSKU with three serials.
                orderDetails = serialDetails.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                    .Select(detailGroup =>
                    {
                        var orderDetail = detailGroup.First();
                        orderDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                        return orderDetail;
                    }).ToList();
            }

            return orderDetails;
        }

        /// <summary>
        /// Returns active serials from a randomly placed, contiguous window of ItemSerialId values,
        /// grouped by item and UOM. Gaps in the ids, inactive serials and serials failing the inner
        /// joins mean the result can hold fewer serials than requested.
        /// </summary>
        public static async Task<List<JsonSKU>> QueryRandomSerial(int quantity)
        {
            List<JsonSKU> orderDetails = new List<JsonSKU>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The lowest id is read by sorting and taking one row. QueryFirstOrDefaultAsync
                // yields 0 when the table is empty, and the highest id below does the same.
                var minSerialIdCommand = $"SELECT ItemSerialId FROM a_item_serial ORDER BY ItemSerialId LIMIT 1";
                var minSerialId = await connection.QueryFirstOrDefaultAsync<int>(minSerialIdCommand).ConfigureAwait(false);

                var maxSerialIdCommand = $"SELECT ItemSerialId FROM a_item_serial ORDER BY ItemSerialId DESC LIMIT 1";
                var maxSerialId = await connection.QueryFirstOrDefaultAsync<int>(maxSerialIdCommand).ConfigureAwait(false);

                // The window's upper start point is pulled back by quantity so the window fits
                // under the highest id. If the id range is narrower than quantity, the start is
                // pinned to the lowest id. For example, min 1, max 1000 and quantity 50 make the
                // start limit 950. With min 1, max 30 and quantity 50, the start limit is 1.
                if (minSerialId > (maxSerialId - quantity))
                {
                    maxSerialId = minSerialId;
                }
                else
                {
                    maxSerialId = maxSerialId - quantity;
                }

                // Both branches keep maxSerialId greater than or equal to minSerialId, which
                // Random.Next needs to avoid throwing an out-of-range error.
                Random random = new Random();

                // Random.Next excludes its upper bound. With limits 1 and 950 the start falls in
                // 1..949, and when both limits are equal it returns that value.
                int startSerialId = random.Next(minSerialId, maxSerialId);
                // The query below uses >= and <= on both ends, so the window spans quantity + 1
                // ids. For example, a start of 200 with quantity 50 covers ids 200 through 250.
                int endSerialId = startSerialId + quantity;

                // Unlike the EPC lookup, this query inner-joins item master and UOM, so serials
                // missing either row are excluded. It also does not select BinId.
                var sqlCommand =
                    @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId, 
	                                    sku.Code AS ItemMasterCode, 
	                                    sku.Description AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId,
	                                    uom.Code AS ItemUomCode,
                                        sku.ItemBrandId AS ItemBrandId,
                                        iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
	                                    iserial.Qty AS BaseQty,
	                                    sku.Code AS Remark,
                                        true AS IsScan,
	                                    iserial.IsReceived AS IsReceived,
                                        iserial.IsPicked AS IsPicked,
                                        iserial.IsTransferTransit AS IsTransferTransit,
                                        iserial.IsIssued AS IsIssued,
                                        iserial.IsSold AS IsSold,
                                        iserial.IsMissing AS IsMissing,
                                        zone.WarehouseId AS WarehouseId,
                                        warehouse.EntityId AS EntityId
                                    FROM a_item_serial iserial
                                    INNER JOIN a_item_master sku 
                                        ON iserial.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom 
                                        ON iserial.ItemUomId = uom.ItemUomId
                                    INNER JOIN a_bin bin
	                                    ON iserial.BinId = bin.BinId
                                    INNER JOIN a_zone zone
	                                    ON bin.ZoneId = zone.ZoneId
                                    INNER JOIN a_warehouse warehouse
                                        ON zone.WarehouseId = warehouse.WarehouseId
                                    WHERE iserial.ItemSerialId >= @StartSerialId AND iserial.ItemSerialId <= @EndSerialId AND iserial.IsActive
                ";

                // Each row is split at ItemSerialId into a SKU and one serial, with the status
                // flags and location ids landing on the serial. The same one-serial list is relied
                // on by the grouping below.
                var serialDetails = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sqlCommand, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);

                    return orderDetail;
                },
                 new
                 {
                     StartSerialId = startSerialId,
                     EndSerialId = endSerialId
                 }, transaction: null, buffered: true, splitOn: "ItemSerialId", commandTimeout: null, commandType: null).ConfigureAwait(false);

                // Window rows are merged per item and UOM pair, keeping the first row's SKU fields
                // and collecting every serial in that group.
                orderDetails = serialDetails.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                    .Select(detailGroup =>
                    {
                        var orderDetail = detailGroup.First();
                        orderDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                        return orderDetail;
                    }).ToList();
            }

            return orderDetails;
        }
    }
}
