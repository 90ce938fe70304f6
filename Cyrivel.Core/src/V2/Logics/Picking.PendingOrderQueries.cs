/*
 * Reads picking work for the handheld screens straight from the database with Dapper, in two
 * pairs: order lists and the detail lines of one order. GetPendingPickingOrders and
 * GetUnpickOrders return one OrderId/OrderNo entry per picking document in a warehouse, optionally
 * filtered by DocType. GetPendingPickingDetails and GetPendingUnpickDetails take one of those
 * OrderIds, which is a PickingId, and return its item lines with their picking serials. The
 * pending pair selects lines where Qty exceeds PickedQty, and the unpick pair selects lines where
 * PickedQty exceeds Qty. Each method opens its own connection, and no state is kept between calls.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        #region ----------HHT----------
        /// <summary>
        /// Lists the warehouse's picking documents that still have something to pick. The picking
        /// and its order must both be active and not picked, issued, closed or cancelled, and at
        /// least one active detail line must have Qty above PickedQty. A null or empty type returns
        /// every DocType; otherwise only pickings whose DocType equals type are returned.
        /// </summary>
        public static async Task<JsonOrdersResponse> GetPendingPickingOrders(ulong warehouseId, string type)
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();
            // The connection comes from the entity context. Dapper opens it for the query when it
            // is closed and closes it again afterwards, and the using block disposes it.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Both null and "" take the else branch, which omits the DocType condition
                // entirely.
                if (!string.IsNullOrEmpty(type))
                {
                    // The joins yield one row per matching detail line, so GROUP BY PickingId
                    // collapses a picking with, say, three open lines into a single entry.
                    resp.Orders = (await connection.QueryAsync<JsonOrder>(@"
                                    SELECT 
                                        pck.PickingId AS OrderId, 
                                        pck.RefNo AS OrderNo
                                    FROM a_picking pck
                                    INNER JOIN a_picking_detail pckdetail 
                                        ON pckdetail.PickingId = pck.PickingId
                                    INNER JOIN a_order rsv 
                                        ON rsv.OrderId = pck.OrderId
                                    WHERE 
                                        pck.WarehouseId = @Warehouse
                                        AND pck.IsActive AND NOT pck.IsPicked AND NOT pck.IsClosed AND NOT pck.IsIssued AND NOT pck.IsCancelled 
                                        AND pckdetail.IsActive AND pckdetail.Qty > 0 AND pckdetail.Qty > pckdetail.PickedQty
                                        AND rsv.IsActive AND NOT rsv.IsPicked AND NOT rsv.IsIssuedDO AND NOT rsv.IsIssued AND NOT rsv.IsClosed AND NOT rsv.IsCancelled 
                                        AND pck.DocType = @Type
                                    GROUP BY pck.PickingId
                    ", new { Warehouse = warehouseId, Type = type }).ConfigureAwait(false)).ToList(); 
                }
                else
                {
                    resp.Orders = (await connection.QueryAsync<JsonOrder>(@"
                                    SELECT 
                                        pck.PickingId AS OrderId, 
                                        pck.RefNo AS OrderNo
                                    FROM a_picking pck
                                    INNER JOIN a_picking_detail pckdetail 
                                        ON pckdetail.PickingId = pck.PickingId
                                    INNER JOIN a_order rsv 
                                        ON rsv.OrderId = pck.OrderId
                                    WHERE 
                                        pck.WarehouseId = @Warehouse
                                        AND pck.IsActive AND NOT pck.IsPicked AND NOT pck.IsClosed AND NOT pck.IsIssued AND NOT pck.IsCancelled 
                                        AND pckdetail.IsActive AND pckdetail.Qty > 0 AND pckdetail.Qty > pckdetail.PickedQty
                                        AND rsv.IsActive AND NOT rsv.IsPicked AND NOT rsv.IsIssuedDO AND NOT rsv.IsIssued AND NOT rsv.IsClosed AND NOT rsv.IsCancelled 
                                    GROUP BY pck.PickingId
                    ", new { Warehouse = warehouseId }).ConfigureAwait(false)).ToList();
                }
                // Success is set only after the query returns, so an exception from the query
                // propagates instead of producing a response. An empty list still counts as
                // success.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Same shape as GetPendingPickingOrders, but it selects pickings holding an active line
        /// whose PickedQty is greater than Qty, e.g. Qty 5 with PickedQty 7. The picking and its
        /// order must not be issued (including IsIssuedDO), closed or cancelled. IsPicked is not
        /// checked on either table here.
        /// </summary>
        public static async Task<JsonOrdersResponse> GetUnpickOrders(ulong warehouseId, string type)
        {
            JsonOrdersResponse resp = new JsonOrdersResponse();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // As in the pending query, a null or empty type skips the DocType filter.
                if (!string.IsNullOrEmpty(type))
                {
                    resp.Orders = (await connection.QueryAsync<JsonOrder>(@"
                                    SELECT 
                                        pck.PickingId AS OrderId, 
                                        pck.RefNo AS OrderNo
                                    FROM a_picking pck
                                    INNER JOIN a_picking_detail pckdetail 
                                        ON pckdetail.PickingId = pck.PickingId
                                    INNER JOIN a_order rsv 
                                        ON rsv.OrderId = pck.OrderId
                                    WHERE 
                                        pck.WarehouseId = @Warehouse
                                        AND pck.IsActive AND NOT pck.IsIssuedDO AND NOT pck.IsIssued AND NOT pck.IsClosed AND NOT pck.IsIssued AND NOT pck.IsCancelled 
                                        AND pckdetail.IsActive AND pckdetail.Qty > 0 AND pckdetail.PickedQty > pckdetail.Qty
                                        AND rsv.IsActive AND NOT rsv.IsIssuedDO AND NOT rsv.IsIssued AND NOT rsv.IsClosed AND NOT rsv.IsCancelled 
                                        AND pck.DocType = @Type
                                    GROUP BY pck.PickingId
                    ", new { Warehouse = warehouseId, Type = type }).ConfigureAwait(false)).ToList();
                }
                else
                {
                    resp.Orders = (await connection.QueryAsync<JsonOrder>(@"
                                    SELECT 
                                        pck.PickingId AS OrderId, 
                                        pck.RefNo AS OrderNo
                                    FROM a_picking pck
                                    INNER JOIN a_picking_detail pckdetail 
                                        ON pckdetail.PickingId = pck.PickingId
                                    INNER JOIN a_order rsv 
                                        ON rsv.OrderId = pck.OrderId
                                    WHERE 
                                        pck.WarehouseId = @Warehouse
                                        AND pck.IsActive AND NOT pck.IsIssuedDO AND NOT pck.IsIssued AND NOT pck.IsClosed AND NOT pck.IsIssued AND NOT pck.IsCancelled 
                                        AND pckdetail.IsActive AND pckdetail.Qty > 0 AND pckdetail.PickedQty > pckdetail.Qty
                                        AND rsv.IsActive AND NOT rsv.IsIssuedDO AND NOT rsv.IsIssued AND NOT rsv.IsClosed AND NOT rsv.IsCancelled 
                                    GROUP BY pck.PickingId
                    ", new { Warehouse = warehouseId }).ConfigureAwait(false)).ToList(); 
                }
                // An empty list is still returned with Success true; callers must check the count
                // themselves.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Returns the open lines of one picking, each with the serials assigned to it that are not
        /// yet picked. orderId is a PickingId, as returned in OrderId by GetPendingPickingOrders.
        /// Only the picking's closed and cancelled flags are checked here, not its picked or issued
        /// flags.
        /// </summary>
        public static async Task<JsonSkuResponse> GetPendingPickingDetails(ulong orderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Multi-mapping splits each row at ItemSerialId: earlier columns fill JsonSKU and
                // later ones fill JsonOrderSerial. Each serial and each barcode mapping multiplies
                // the rows, so a line with 2 barcodes and 3 open serials arrives as 6 rows.
                // PendingQty is Qty minus PickedQty, e.g. 10 - 4 = 6. BinCode is always '-' and
                // IsReserved is always true on this path.
                IEnumerable<JsonSKU> rsvDetails = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(@"
                                SELECT 
                                    pck.PickingId AS OrderId,
                                    pckdetail.PickingDetailId AS DetailId,
	                                sku.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                sku.Description AS ItemMasterDesc,
	                                uom.ItemUomId AS ItemUomId, 
	                                uom.Code AS ItemUomCode, 
                                    smap.Barcode AS Barcode,
	                                (pckdetail.Qty - pckdetail.PickedQty) AS PendingQty,
                                    pck.WarehouseId AS WarehouseId,
                                    '-' AS BinCode,
                                    pck.Remark AS Remark,
                                    iserial.ItemSerialId AS ItemSerialId, 
                                    pserial.PickingSerialId AS OrderSerialId,
                                    iserial.Serial AS Serial, 
                                    iserial.EncodedEPC AS EPC,
                                    true AS IsReserved,
                                    iserial.Qty AS BaseQty
                                FROM a_picking pck
                                INNER JOIN a_picking_detail pckdetail 
                                    ON pck.PickingId = pckdetail.PickingId
                                INNER JOIN a_order rsv
                                    ON pck.OrderId = rsv.OrderId
                                INNER JOIN a_order_detail rsvdetail 
	                                ON rsvdetail.OrderDetailId = pckdetail.OrderDetailId
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = rsvdetail.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON uom.ItemUomId = rsvdetail.ItemUomId
                                LEFT JOIN a_sku_barcode_map smap
	                                ON sku.ItemMasterId = smap.ItemMasterId AND uom.ItemUomId = smap.ItemUomId
                                LEFT JOIN a_picking_serial  pserial
                                    ON pckdetail.PickingDetailId = pserial.PickingDetailId
                                    AND pserial.IsActive AND NOT pserial.IsPicked
                                LEFT JOIN a_item_serial iserial
                                    ON pserial.ItemSerialId = iserial.ItemSerialId
                                WHERE 
                                    pck.PickingId = @OrderId
                                    AND NOT pck.IsClosed AND NOT pck.IsCancelled
	                                AND pckdetail.IsActive AND pckdetail.Qty > 0 AND pckdetail.Qty > pckdetail.PickedQty
	                                AND rsvdetail.IsActive 
                                ORDER BY sku.Code
                ", (orderDetail, orderSerial) =>
                {
                    // Each row gets a fresh list holding at most its own serial, and the grouping
                    // below merges those lists. When the left joins find no serial, the serial
                    // part comes back null and the list stays empty.
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    if (orderSerial != null)
                    {
                        orderDetail.OrderSerialList.Add(orderSerial);
                    }

                    return orderDetail;
                }, new { OrderId = orderId }, splitOn: "ItemSerialId").ConfigureAwait(false);

                // Rows are folded per DetailId. The first row's JsonSKU supplies the line fields,
                // which match across that line's rows except for Barcode, so the Barcode kept is
                // whichever barcode row came first.
                resp.Details = rsvDetails.GroupBy(detail => detail.DetailId).Select(detailGroup =>
                {
                    JsonSKU rsvDetail = detailGroup.First();
                    List<JsonOrderSerial> serials = new List<JsonOrderSerial>();
                    // Null serials are dropped, and duplicates caused by extra barcode rows are
                    // removed by OrderSerialId, so the 6 rows in the example above give 3 serials.
                    serials = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.FirstOrDefault())
                                         .Where(orderSerial => orderSerial != null)
                                         .GroupBy(orderSerial => orderSerial.OrderSerialId)
                                         .Select(serialGroup => serialGroup.First())
                                         .ToList();
                    // When a line has no open serials, the empty list from its first row is kept
                    // and ReservedQty is left unset.
                    if (serials.Any())
                    {
                        rsvDetail.OrderSerialList = serials;
                        // ReservedQty counts serial records, not their BaseQty. For example, 3
                        // serials give 3 whatever quantity each serial holds.
                        rsvDetail.ReservedQty = (uint)serials.Count();
                    }

                    return rsvDetail;
                }).ToList();

                // No rows means the picking id does not exist or has no open line left. That case
                // is reported through Success false and this message, not through an exception.
                if (resp.Details.Any())
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "This order has been completed, cancelled or closed, please select another order";
                }
            }

            return resp;
        }

        /// <summary>
        /// Unpick counterpart of GetPendingPickingDetails. It returns the lines of one picking
        /// whose PickedQty exceeds Qty, each with the serials already picked against it. The
        /// picking must not be issued, closed or cancelled. Serials are inner-joined, so a line
        /// with no active picked serial is left out even when its quantities qualify.
        /// </summary>
        public static async Task<JsonSkuResponse> GetPendingUnpickDetails(ulong orderId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // PendingQty here is PickedQty minus Qty, e.g. 7 - 5 = 2. IsReserved is read from
                // the item serial row rather than fixed, and no BinCode column is selected.
                IEnumerable<JsonSKU> rsvDetails = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(@"
                                SELECT 
                                    pck.PickingId AS OrderId,
                                    pckdetail.PickingDetailId AS DetailId,
	                                sku.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                sku.Description AS ItemMasterDesc,
	                                uom.ItemUomId AS ItemUomId, 
	                                uom.Code AS ItemUomCode, 
                                    smap.Barcode AS Barcode,
	                                (pckdetail.PickedQty - pckdetail.Qty) AS PendingQty,
                                    pck.WarehouseId AS WarehouseId,
                                    pck.Remark AS Remark,
                                    iserial.ItemSerialId AS ItemSerialId, 
                                    pserial.PickingSerialId AS OrderSerialId,
                                    iserial.Serial AS Serial, 
                                    iserial.EncodedEPC AS EPC,
                                    iserial.IsReserved AS IsReserved,
                                    iserial.Qty AS BaseQty
                                FROM a_picking pck
                                INNER JOIN a_picking_detail pckdetail 
                                    ON pck.PickingId = pckdetail.PickingId
                                INNER JOIN a_order rsv
                                    ON pck.OrderId = rsv.OrderId
                                INNER JOIN a_order_detail rsvdetail 
	                                ON rsvdetail.OrderDetailId = pckdetail.OrderDetailId
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = rsvdetail.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON uom.ItemUomId = rsvdetail.ItemUomId
                                LEFT JOIN a_sku_barcode_map smap
	                                ON sku.ItemMasterId = smap.ItemMasterId AND uom.ItemUomId = smap.ItemUomId
                                INNER JOIN a_picking_serial  pserial
                                    ON pckdetail.PickingDetailId = pserial.PickingDetailId
                                    AND pserial.IsActive AND pserial.IsPicked
                                INNER JOIN a_item_serial iserial
                                    ON pserial.ItemSerialId = iserial.ItemSerialId
                                WHERE 
                                    pck.PickingId = @OrderId
                                    AND NOT pck.IsIssuedDO AND NOT pck.IsIssued AND NOT pck.IsClosed AND NOT pck.IsCancelled
	                                AND pckdetail.IsActive AND pckdetail.Qty > 0 AND pckdetail.PickedQty > pckdetail.Qty
	                                AND rsvdetail.IsActive 
                                ORDER BY sku.Code
                ", (orderDetail, orderSerial) =>
                {
                    // The list gets exactly one entry per row, with no null check, which the
                    // Single call below relies on.
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);

                    return orderDetail;
                }, new { OrderId = orderId }, splitOn: "ItemSerialId").ConfigureAwait(false);

                resp.Details = rsvDetails.GroupBy(detail => detail.DetailId).Select(detailGroup =>
                {
                    JsonSKU rsvDetail = detailGroup.First();
                    // Single takes each row's one serial, and duplicates caused by barcode rows
                    // are removed by OrderSerialId. ReservedQty is not set on this path.
                    rsvDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single())
                        .GroupBy(orderSerial => orderSerial.OrderSerialId).Select(serialGroup => serialGroup.First()).ToList();
                    return rsvDetail;
                }).ToList();

                // An empty result means no line of this picking currently has picked serials with
                // PickedQty above Qty. The same message as the pending path is returned with
                // Success false.
                if (resp.Details.Any())
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "This order has been completed, cancelled or closed, please select another order";
                }
            }

            return resp;
        }
        #endregion
    }
}
