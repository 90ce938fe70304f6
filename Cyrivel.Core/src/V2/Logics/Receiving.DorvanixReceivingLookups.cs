/*
 * Read-only receiving lookups: each method takes the connection of a new CyrivelDataEntities
 * context, runs one SQL query through Dapper with an anonymous parameter object, and returns the
 * rows as JSON transfer objects. The id passed in points to a different table depending on the
 * method or type: a receiving order, a delivery order, a receiving detail line or a misc order.
 * The methods share no state and none writes to the database, so callers can use them in any
 * order. GetDorvanixReceivingDetails chooses its query by a type string. For delivery-based types
 * it folds the per-serial rows into one SKU entry with a serial list.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using Microsoft.AspNet.SignalR.Client;
using Cyrivel.Data;
using Polly;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        #region Option 02 - Receiving

        /// <summary>
        /// Returns the lines still to be received for an order, with the source tables chosen by
        /// type. "Pairing" and the ASN/PO/manual types read a_receiving by ReceivingId, while "GI",
        /// "RETURN" and "STO" read a_delivery_order by DeliveryOrderId. Matching is exact and
        /// case-sensitive.
        /// </summary>
        public async static Task<List<JsonSKU>> GetDorvanixReceivingDetails(ulong orderId, string type)
        {
            // Stays null only when type matches no case, including a null type; every branch
            // replaces it with a list, which may be empty.
            List<JsonSKU> skus = null;

            // Each call takes the connection of a fresh context; Dapper opens it for the query
            // when it is closed, and the using block disposes it when the method leaves.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                string query = string.Empty;

                switch (type)
                {
                    case "Pairing":
                        // One row per active receiving detail line with a positive quantity, not
                        // grouped, so each row keeps its own DetailId and Batch. PendingQty here
                        // is the line's GeneratedQty, not an outstanding balance. CONCAT_WS skips
                        // NULL arguments, so a SKU without a color gives e.g. "Tee - M" with no
                        // dangling separator.
                        query = @"
                                    SELECT
                                        rdtl.ItemMasterId AS ItemMasterId,
                                        sku.Code AS ItemMasterCode,
                                        CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                        rdtl.ItemUomId AS ItemUomId,
                                        uom.Code AS ItemUomCode,
                                        rdtl.Batch AS Batch,
                                        rdtl.Qty AS OrderQty,
                                        rdtl.GeneratedQty AS PendingQty,
                                        rdtl.ReceivingDetailId AS DetailId
                                    FROM a_receiving rcv
                                    INNER JOIN a_receiving_detail rdtl
                                        ON rcv.ReceivingId = rdtl.ReceivingId
                                    INNER JOIN a_item_master sku
                                        ON rdtl.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom
                                        ON rdtl.ItemUomId = uom.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    WHERE rcv.ReceivingId = @OrderId
                                        AND rdtl.IsActive AND rdtl.Qty > 0
                                    ORDER BY ItemMasterCode
                        ";

                        skus = (await conn.QueryAsync<JsonSKU>(query, new { OrderId = orderId }).ConfigureAwait(false)).ToList();

                        break;

                    case "ASN": case "PO": case "MANUAL-ASN": case "MANUAL-GI":
                        query = @"
                                    SELECT
                                        MAX(rdtl.LineNo) AS LineNo,
                                        rdtl.ItemMasterId AS ItemMasterId,
                                        sku.Code AS ItemMasterCode,
                                        CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                        rdtl.ItemUomId AS ItemUomId,
                                        uom.Code AS ItemUomCode,
                                        SUM(rdtl.Qty - rdtl.ReceivedQty) AS PendingQty
                                    FROM a_receiving rcv
                                    INNER JOIN a_receiving_detail rdtl
                                        ON rcv.ReceivingId = rdtl.ReceivingId
                                    INNER JOIN a_item_master sku
                                        ON rdtl.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom
                                        ON rdtl.ItemUomId = uom.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    WHERE rcv.ReceivingId = @OrderId
                                        AND rdtl.IsActive AND rdtl.Qty > 0 AND (rdtl.Qty - rdtl.ReceivedQty) > 0
                                    GROUP BY ItemMasterId, ItemUomId
                                    ORDER BY ItemMasterCode
                        ";

                        skus = (await conn.QueryAsync<JsonSKU>(query, new { OrderId = orderId }).ConfigureAwait(false)).ToList();

                        break;

                    case "GI": case "RETURN": case "STO":
                        // Here orderId is a DeliveryOrderId. Serials come through LEFT JOINs, so a
                        // detail line with no picked serials still yields one row with NULL serial
                        // columns. Grouping by detail line and item serial gives one row per
                        // serial per line, and MIN collapses the repeated values the order joins
                        // produce. Only active picking serials are joined, and an item serial only
                        // when it belongs to the same SKU. Lines already fully received are
                        // excluded by Qty > ReceivedQty.
                        query = @"
                                    SELECT
                                        ddtl.DeliveryOrderDetailId AS DetailId,
                                        MIN(sku.ItemMasterId) AS ItemMasterId,
	                                    MIN(sku.Code) AS ItemMasterCode,
	                                    MIN(CONCAT_WS(' - ', sku.Description, color.Code, size.Code)) AS ItemMasterDesc,
	                                    MIN(uom.ItemUomId) AS ItemUomId,
	                                    MIN(uom.Code) AS ItemUomCode,
	                                    MIN(ddtl.Qty - ddtl.ReceivedQty) AS PendingQty,
	                                    iserial.ItemSerialId AS ItemSerialId,
	                                    MIN(dserial.DeliveryOrderSerialId) AS OrderSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
	                                    iserial.Qty AS BaseQty,
	                                    MIN(pserial.Container) AS Container,
	                                    MIN(pserial.ReceivingContainer) AS Remark2,
	                                    MIN(pserial.PickingSerialId) AS PickingSerialId,
	                                    MIN(dserial.IsReceived) AS IsReceived
                                    FROM a_delivery_order dord
                                    INNER JOIN a_order ord
                                        ON dord.OrderId = ord.OrderId
                                    INNER JOIN a_order_detail odtl
                                        ON ord.OrderId = odtl.OrderId
                                    INNER JOIN a_delivery_order_detail ddtl
                                        ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                    INNER JOIN a_item_master sku
                                        ON odtl.ItemMasterId = sku.ItemMasterId AND ddtl.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom
                                        ON odtl.ItemUomId = uom.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    LEFT JOIN a_delivery_order_serial dserial
                                        ON ddtl.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                    LEFT JOIN a_picking_serial pserial
                                        ON dserial.PickingSerialId = pserial.PickingSerialId AND pserial.IsActive
                                    LEFT JOIN a_item_serial iserial
                                        ON (pserial.ItemSerialId = iserial.ItemSerialId) AND (sku.ItemMasterId = iserial.ItemMasterId)
                                    WHERE dord.DeliveryOrderId = @OrderId
	                                    AND odtl.IsActive
                                        AND ddtl.Qty > ddtl.ReceivedQty
                                    GROUP BY ddtl.DeliveryOrderDetailId, iserial.ItemSerialId
                                    ORDER BY ItemMasterCode
                        ";

                        // Dapper splits each row at the ItemSerialId column. Columns before it
                        // fill the JsonSKU, and that column and the ones after it fill the
                        // JsonOrderSerial, so the serial columns must stay after the SKU columns
                        // in the SELECT.
                        skus = (await conn.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(query, (orderDetail, orderSerial) =>
                        {
                            // Every mapped row gets its own list holding at most one serial; the
                            // grouping below relies on this list never being null.
                            orderDetail.OrderSerialList = new List<JsonOrderSerial>();

                            // A row without a joined serial has a NULL ItemSerialId, and Dapper
                            // then passes null for the second object, so the list stays empty.
                            if (orderSerial != null)
                            {
                                orderDetail.OrderSerialList.Add(orderSerial);
                            }

                            return orderDetail;
                        }, new { OrderId = orderId }, splitOn: "ItemSerialId")
                        .ConfigureAwait(false))
                        .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                        .Select(detailGroup => {
                            // The merged entry keeps the scalar values of the first row, such as
                            // DetailId, PendingQty and Container; these values on the other rows
                            // of the group are not carried over.
                            var detail = detailGroup.First();

                            // Collects the single serial of each row that has one. Example: three
                            // rows for item 10 and UOM 2, carrying serial A, serial B and no
                            // serial, give one entry whose list is [A, B].
                            detail.OrderSerialList = detailGroup.Where(x => x.OrderSerialList.Any()).Select(itemDetail => itemDetail.OrderSerialList.FirstOrDefault()).ToList();

                            return detail;
                        }).ToList();

                        break;
                }
            }

            return skus;
        }

        /// <summary>
        /// Lists the detail lines of an open receiving order, meaning the header is active, not
        /// closed and not cancelled, with their batch and quantities. PendingQty is GeneratedQty,
        /// as in the "Pairing" branch, but zero-quantity lines are kept and no UOM columns are
        /// read. The query has no ORDER BY, so the database decides row order. An inactive, closed
        /// or cancelled order gives an empty list.
        /// </summary>
        public async static Task<List<JsonSKU>> GetDorvanixPairedDetails(ulong orderId)
        {
            List<JsonSKU> details = null;

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                SELECT 
	                                sku.ItemMasterId AS ItemMasterId,
	                                sku.Code AS ItemMasterCode,
	                                CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                    rdtl.Batch AS Batch,
                                    rdtl.Qty AS OrderQty,
                                    rdtl.GeneratedQty AS PendingQty,
                                    rdtl.ReceivingDetailId AS DetailId
                                FROM a_receiving rcv
                                INNER JOIN a_receiving_detail rdtl
	                                ON rcv.ReceivingId = rdtl.ReceivingId
                                INNER JOIN a_item_master sku
	                                ON rdtl.ItemMasterId = sku.ItemMasterId
                                LEFT JOIN a_item_color color
	                                ON sku.ItemColorId = color.ItemColorId
                                LEFT JOIN a_item_size size
	                                ON sku.ItemSizeId = size.ItemSizeId
                                WHERE rcv.ReceivingId = @OrderId AND rcv.IsActive AND NOT rcv.IsClosed AND NOT rcv.IsCancelled
                                    AND rdtl.IsActive
                ";

                details = (await conn.QueryAsync<JsonSKU>(query, new { OrderId = orderId }).ConfigureAwait(false)).ToList();
            }

            return details;
        }

        /// <summary>
        /// Returns one entry per active, unclosed misc order in the warehouse that has at least one
        /// detail line picked less than its quantity. The join yields a row per such line, and
        /// GROUP BY MiscId folds them into one order. OrderId carries MiscId and OrderNo carries
        /// RefNo.
        /// </summary>
        public async static Task<List<JsonOrder>> GetDorvanixReverseSortingOrders(int warehouseId)
        {
            var orders = new List<JsonOrder>();

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                SELECT
                                   misc.MiscId AS OrderId,
                                    RefNo AS OrderNo
                                FROM a_misc misc
                                INNER JOIN a_misc_detail miscdtl
                                    ON misc.MiscId = miscdtl.MiscId
                                WHERE misc.IsActive
									AND miscdtl.PickedQty < miscdtl.Qty
                                    AND !IsClosed
                                    AND WarehouseId = @Warehouse
								GROUP BY misc.MiscId
                            ";

                orders = (await conn.QueryAsync<JsonOrder>(query, new { Warehouse = warehouseId }).ConfigureAwait(false)).ToList();
            }

            return orders;
        }

        /// <summary>
        /// Returns the distinct Remark values of a misc order's active lines that are not fully
        /// picked. These values are the container keys that
        /// GetDorvanixReverseSortingDetailsByContainer matches against detail.Remark. An order with
        /// nothing left gives an empty list, and the order of the values is not fixed.
        /// </summary>
        public async static Task<List<string>> GetDorvanixReverseSortingContainersByOrder(long orderId)
        {
            var containers = new List<string>();

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                SELECT
                                    Remark
                                FROM a_misc_detail
                                WHERE IsActive 
                                    AND MiscId = @Order
                                    AND PickedQty < Qty
                                GROUP BY Remark
                            ";

                containers = (await conn.QueryAsync<string>(query, new { Order = orderId }).ConfigureAwait(false)).ToList();
            }

            return containers;
        }

        /// <summary>
        /// Lists the unpicked lines of one container within a misc order, each with its
        /// MiscDetailId as DetailId and its brand id. PendingQty is Qty minus PickedQty, so 12
        /// ordered and 5 picked gives 7. Because fully picked lines are filtered out, PendingQty is
        /// always positive.
        /// </summary>
        public async static Task<List<JsonSKU>> GetDorvanixReverseSortingDetailsByContainer(string container, long orderId)
        {
            List<JsonSKU> details = null;

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                SELECT 
	                                detail.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                    sku.ItemBrandId AS ItemBrandId,
	                                detail.ItemUomId AS ItemUomId, 
	                                uom.Code AS ItemUomCode, 
	                                detail.Qty - detail.PickedQty AS PendingQty,
	                                detail.MiscDetailId AS DetailId
                                FROM a_misc_detail detail 
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = detail.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON uom.ItemUomId = detail.ItemUomId
                                LEFT JOIN a_item_color color
	                                ON sku.ItemColorId = color.ItemColorId
                                LEFT JOIN a_item_size size
	                                ON sku.ItemSizeId = size.ItemSizeId
                                WHERE 
	                                detail.IsActive 
                                    AND detail.Remark = @Container
                                    AND detail.MiscId = @Order
                                    AND detail.PickedQty < detail.Qty
                                ORDER BY ItemMasterCode
                ";

                details = (await conn.QueryAsync<JsonSKU>(query, new { Container = container, Order = orderId }).ConfigureAwait(false)).ToList();
            }

            return details;
        }

        /// <summary>
        /// Returns the active item serials recorded against one receiving detail line. EncodedEPC
        /// is selected twice, as EPC and as Remark, so both properties carry the same value.
        /// </summary>
        public async static Task<JsonSerialResponse> GetDorvanixPairedSerials(UInt64 rcvDetailId)
        {
            JsonSerialResponse resp = new JsonSerialResponse();

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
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
                                WHERE rdtl.ReceivingDetailId = @RcvDetailId AND rserial.IsActive AND iserial.IsActive
                ";

                resp.Serials = (await conn.QueryAsync<JsonOrderSerial>(query, new { RcvDetailId = rcvDetailId }).ConfigureAwait(false)).ToList();
                // Success is set only after the query returns, so a database error leaves as an
                // exception rather than as a response with Success false. An id with no serials
                // still gives Success true with an empty list.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Summarises what has been received per carton, counting only active serials marked as
        /// received; the inner join drops items that have none. Rows are grouped by carton label,
        /// item code and UOM code, and ScannedQty counts the serials in each group. For example,
        /// four received serials of one item in carton "7" give one row "CTN 7" with ScannedQty 4.
        /// Results are sorted by carton, then item code.
        /// </summary>
        public async static Task<List<JsonSKU>> GetDorvanixReceivedDetails(ulong orderId)
        {
            List<JsonSKU> skus = null;

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                SELECT 
                                    CONCAT('CTN ', rserial.Remarks) AS Remark,
                                    sku.Code AS ItemMasterCode,
                                    CONCAT_WS(' - ', MIN(sku.Description), MIN(color.Code), MIN(size.Code)) AS ItemMasterDesc,
                                    uom.Code AS ItemUomCode, 
                                    count(rserial.ItemSerialId) AS ScannedQty 
                                FROM a_receiving rcv
                                INNER JOIN a_receiving_detail rdtl 
                                    ON rcv.ReceivingId = rdtl.ReceivingId
                                INNER JOIN a_item_master sku 
                                    ON rdtl.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom 
                                    ON rdtl.ItemUomId = uom.ItemUomId
                                LEFT JOIN a_item_color color
	                                ON sku.ItemColorId = color.ItemColorId
                                LEFT JOIN a_item_size size
	                                ON sku.ItemSizeId = size.ItemSizeId
                                INNER JOIN a_receiving_serial rserial 
                                    ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                WHERE rcv.ReceivingId = @OrderId AND rserial.IsActive AND rserial.IsReceived
                                GROUP BY ItemMasterCode, ItemUomCode, Remark
                                ORDER BY Remark, ItemMasterCode;
                ";

                skus = (await conn.QueryAsync<JsonSKU>(query, new { OrderId = orderId })
                    .ConfigureAwait(false))
                    .ToList();
            }

            return skus;
        }

        /// <summary>
        /// For a delivery order, lists each detail line that has received anything, with ScannedQty
        /// taken straight from the line's ReceivedQty rather than counted from serials. The SKU
        /// must match both the order detail and the delivery detail, and the UOM comes from the
        /// order detail. With no ORDER BY, rows come back in whatever order the database returns.
        /// </summary>
        public async static Task<List<JsonSKU>> GetDorvanixTransferReceivedDetails(ulong orderId)
        {
            List<JsonSKU> skus = null;

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                SELECT 
	                                sku.Code AS ItemMasterCode,
                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                    uom.Code AS ItemUomCode,
                                    ddtl.ReceivedQty AS ScannedQty
                                FROM a_delivery_order dord
                                INNER JOIN a_delivery_order_detail ddtl 
	                                ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                INNER JOIN a_order ord
	                                ON dord.OrderId = ord.OrderId
                                INNER JOIN a_order_detail odtl
	                                ON ord.OrderId = odtl.OrderId
                                INNER JOIN a_item_master sku
	                                ON odtl.ItemMasterId = sku.ItemMasterId AND ddtl.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON odtl.ItemUomId = uom.ItemUomId
                                LEFT JOIN a_item_color color
	                                ON sku.ItemColorId = color.ItemColorId
                                LEFT JOIN a_item_size size
	                                ON sku.ItemSizeId = size.ItemSizeId
                                WHERE dord.DeliveryOrderId = @OrderId
	                                AND ddtl.ReceivedQty > 0
                ";

                skus = (await conn.QueryAsync<JsonSKU>(query, new { OrderId = orderId })
                    .ConfigureAwait(false))
                    .ToList();
            }

            return skus;
        }

        #endregion
    }
}
