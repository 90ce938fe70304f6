/*
 * Read-only Dapper queries that serve handheld picking screens and an APS order list. Each method
 * opens a connection from a new CyrivelDataEntities context, runs one or two SQL statements, maps
 * the rows into JsonOrder or JsonSKU objects and sets Success once the queries finish. The OrderId
 * returned by the order-list methods is a PickingId, and the detail methods take that same value
 * as their orderId argument. Picking lists and details cover lines still short of their quantity
 * (Qty > PickedQty), while unpick lists and details cover over-picked lines (PickedQty > Qty).
 * CheckPickingEpcHHT resolves scanned EPC tags to serials grouped per item and UOM. No try/catch
 * is present, so a database error reaches the caller as an exception, not as a response with
 * Success false.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.APS;
using JsonDataClass.HHT;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Lists pickings in one warehouse that are open (active, not picked, closed, issued or
        /// cancelled) and have at least one active detail line with quantity left to pick, where
        /// the linked order is also open. OrderNo joins the picking RefNo and order PORefNo with "
        /// - ", so "P1" and "X" give "P1 - X"; CONCAT_WS skips NULL, so a missing PORefNo gives
        /// "P1". Remark is the order's delivery date, or '-' when it is NULL.
        /// </summary>
        public static async Task<JsonOrdersResponse> GetPickingOrdersHHT(ulong warehouseId, string type)
        {
            var resp = new JsonOrdersResponse();

            // The using block disposes the connection when the method ends; Dapper opens a closed
            // connection for the call and closes it again afterwards.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Both null and empty type skip the DocType filter, so an empty string lists every
                // document type.
                if (!string.IsNullOrEmpty(type))
                {
                    // The detail join yields one row per qualifying detail line, so GROUP BY
                    // PickingId is what reduces the result to one row per picking.
                    string sql = @"
                                    SELECT 
                                        pck.PickingId AS OrderId, 
                                        CONCAT_WS(' - ', pck.RefNo, rsv.PORefNo) AS OrderNo,
                                        IFNULL(DATE(rsv.DeliveryDate), '-') AS Remark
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
                    ";

                    // ConfigureAwait(false) lets the continuation run without the caller's
                    // synchronization context; nothing after the await depends on it.
                    resp.Orders = (await connection.QueryAsync<JsonOrder>(sql, new
                    {
                        Warehouse = warehouseId,
                        Type = type
                    }).ConfigureAwait(false)).ToList();
                }
                else
                {
                    // Same query as the typed branch, minus the DocType condition.
                    string sql = @"
                                    SELECT 
                                        pck.PickingId AS OrderId, 
                                        CONCAT_WS(' - ', pck.RefNo, rsv.PORefNo) AS OrderNo,
                                        IFNULL(DATE(rsv.DeliveryDate), '-') AS Remark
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
                    ";

                    resp.Orders = (await connection.QueryAsync<JsonOrder>(sql, new
                    {
                        Warehouse = warehouseId
                    }).ConfigureAwait(false)).ToList();
                }

                // Reached only after the query completes; a failed query throws before Success is
                // set.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Lists pickings that have at least one active detail line where PickedQty exceeds Qty,
        /// meaning stock has been picked beyond the required amount. Unlike the picking list, the
        /// IsPicked flags on the picking and the order are not checked, so pickings and orders
        /// already marked picked still appear. No Remark column is selected, so Remark keeps
        /// whatever default JsonOrder gives it.
        /// </summary>
        public static async Task<JsonOrdersResponse> GetUnpickOrdersHHT(ulong warehouseId)
        {
            var resp = new JsonOrdersResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // A line with Qty 5 and PickedQty 7 qualifies; a line with Qty 0 is excluded by
                // the Qty > 0 condition even if something was picked against it.
                string sql = @"
                                SELECT 
                                    pck.PickingId AS OrderId, 
                                    CONCAT_WS(' - ', pck.RefNo, rsv.PORefNo) AS OrderNo 
                                FROM a_picking pck
                                INNER JOIN a_picking_detail pckdetail 
                                    ON pckdetail.PickingId = pck.PickingId
                                INNER JOIN a_order rsv 
                                    ON rsv.OrderId = pck.OrderId
                                WHERE 
                                    pck.WarehouseId = @Warehouse
                                    AND pck.IsActive AND NOT pck.IsClosed AND NOT pck.IsIssued AND NOT pck.IsCancelled 
                                    AND pckdetail.IsActive AND pckdetail.Qty > 0 AND pckdetail.PickedQty > pckdetail.Qty
                                    AND rsv.IsActive AND NOT rsv.IsIssuedDO AND NOT rsv.IsIssued AND NOT rsv.IsClosed AND NOT rsv.IsCancelled 
                                GROUP BY pck.PickingId
                ";

                resp.Orders = (await connection.QueryAsync<JsonOrder>(sql, new
                {
                    Warehouse = warehouseId
                }).ConfigureAwait(false)).ToList();

                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Returns one JsonSKU per outstanding detail line of the picking whose PickingId is passed
        /// as orderId. When enablePickingbinSuggestion is true and lines exist, a second query
        /// fills BinId, BinCode and ZoneCode from a suggested bin; otherwise BinCode stays '-'.
        /// </summary>
        public static async Task<JsonSkuResponse> GetPickingDetailsHHT(ulong orderId, bool enablePickingbinSuggestion = false)
        {
            var resp = new JsonSkuResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Item and UOM come from the order detail linked to each picking line. PendingQty
                // is what is still to pick, so Qty 10 and PickedQty 4 give 6. The picking header's
                // own status flags are not checked here, only the IsActive flags of the two detail
                // rows.
                string sql = @"
                                SELECT 
	                                rsvdetail.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                sku.Description AS ItemMasterDesc,
	                                rsvdetail.ItemUomId AS ItemUomId, 
	                                uom.Code AS ItemUomCode, 
	                                pckdetail.Qty - pckdetail.PickedQty AS PendingQty,
	                                pckdetail.PickingDetailId AS DetailId,
                                    pck.WarehouseId AS WarehouseId,
                                    '-' AS BinCode,
                                    rsv.Remark AS Remark
                                FROM a_picking_detail pckdetail 
                                INNER JOIN a_picking pck
                                    ON pckdetail.PickingId = pck.PickingId
                                INNER JOIN a_order rsv
                                    ON pck.OrderId = rsv.OrderId
                                INNER JOIN a_order_detail rsvdetail 
	                                ON rsvdetail.OrderDetailId = pckdetail.OrderDetailId
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = rsvdetail.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON uom.ItemUomId = rsvdetail.ItemUomId
                                WHERE 
	                                pckdetail.IsActive 
                                    AND pckdetail.Qty > 0
                                    AND pckdetail.Qty > pckdetail.PickedQty
	                                AND rsvdetail.IsActive 
                                    AND pckdetail.PickingId = @OrderId
                                ORDER BY ItemMasterId, ItemUomId
                ";

                resp.Details = (await connection.QueryAsync<JsonSKU>(sql, new
                {
                    OrderId = orderId
                }).ConfigureAwait(false)).ToList();

                // The Any() check skips the bin query when there are no lines, which also keeps
                // First() below from throwing on an empty list.
                if (enablePickingbinSuggestion && resp.Details.Any())
                {
                    // Suggests bins that hold the oldest batch, taken as MIN(Batch) under the
                    // column's ordering, for each item/UOM in this warehouse. Staging bins are
                    // left out, and only bins of types DEFAULT, SHORTSL and EXPIRING are offered.
                    // The inner query returns the minimum batch per item/UOM among eligible bins, and
                    // a bin qualifies when its item, UOM and batch match one of those rows.
                    string sql2 = @"
                                            SELECT
	                                            bsummary.ItemMasterId AS ItemMasterId,
                                                bsummary.ItemUomId AS ItemUomId,
	                                            bsummary.BinId AS BinId,
                                                bin.Code AS BinCode,
                                                zone.Code AS ZoneCode
                                            FROM a_bin_summary bsummary
                                            INNER JOIN a_bin bin
	                                            ON bsummary.BinId = bin.BinId
                                            INNER JOIN a_bin_type btype
	                                            ON bin.BinTypeId = btype.BinTypeId
                                            INNER JOIN a_zone zone
	                                            ON bin.ZoneId = zone.ZoneId
                                            WHERE bsummary.IsActive AND bsummary.Count > 0
	                                            AND bsummary.ItemMasterId IN @ItemMasterId 
                                                AND bsummary.ItemUomId IN @ItemUomId 
                                                AND (bsummary.ItemMasterId, bsummary.ItemUomId, bsummary.Batch) IN 
                                                (
		                                            SELECT 
			                                            bsummary.ItemMasterId, bsummary.ItemUomId, MIN(bsummary.Batch) AS MinBatch
		                                            FROM a_bin_summary bsummary
		                                            INNER JOIN a_bin bin
			                                            ON bsummary.BinId = bin.BinId
		                                            INNER JOIN a_bin_type btype
			                                            ON bin.BinTypeId = btype.BinTypeId
		                                            INNER JOIN a_zone zone
			                                            ON bin.ZoneId = zone.ZoneId
		                                            WHERE bsummary.IsActive 
			                                            AND bsummary.Count > 0
                                                        AND bsummary.ItemMasterId IN @ItemMasterId
			                                            AND bsummary.ItemUomId IN @ItemUomId 
			                                            AND bsummary.Batch IS NOT NULL
                                                        AND bin.IsActive AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
                                                        AND btype.Code IN ('DEFAULT', 'SHORTSL', 'EXPIRING')
			                                            AND zone.WarehouseId = @WarehouseId 
		                                            GROUP BY bsummary.ItemMasterId, bsummary.ItemUomId
                                                )
	                                            AND bin.IsActive AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
	                                            AND btype.Code IN ('DEFAULT', 'SHORTSL', 'EXPIRING')
                                                AND zone.WarehouseId = @WarehouseId 
                                            ORDER BY bsummary.Batch
                    ";

                    // Dapper expands each id sequence into an IN list. Items and UOMs are filtered
                    // as separate lists, so rows may come back for item/UOM pairs that no line
                    // uses; the pair match below ignores them. The warehouse comes from the first
                    // line, since every line is selected from the same picking and carries that
                    // picking's WarehouseId.
                    var pickingBinList = (await connection.QueryAsync<JsonSKU>(sql2, new
                    {
                        ItemMasterId = resp.Details.Select(x => x.ItemMasterId),
                        ItemUomId = resp.Details.Select(x => x.ItemUomId),
                        WarehouseId = resp.Details.First().WarehouseId
                    }).ConfigureAwait(false));

                    // Each JsonSKU in resp.Details is updated in place, so the response carries
                    // the suggestions without building a new list.
                    foreach (var detail in resp.Details)
                    {
                        // Every row for a given pair carries that pair's minimum batch, so when
                        // several bins hold it, ORDER BY Batch does not decide among them and the
                        // bin taken is whichever the database returns first.
                        var pickingBin = pickingBinList.FirstOrDefault(x => x.ItemMasterId == detail.ItemMasterId && x.ItemUomId == detail.ItemUomId);

                        // Lines with no eligible bin keep BinCode '-' and leave BinId and ZoneCode
                        // at their defaults.
                        if (pickingBin != null)
                        {
                            detail.BinId = pickingBin.BinId;
                            detail.BinCode = pickingBin.BinCode;
                            detail.ZoneCode = pickingBin.ZoneCode;
                        }
                    }
                }

                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Returns the over-picked lines of one picking (orderId is a PickingId), with PendingQty
        /// as the excess to give back, so Qty 3 and PickedQty 5 give 2. The order header is not
        /// joined, so unlike the picking details WarehouseId, BinCode and Remark are not filled.
        /// </summary>
        public static async Task<JsonSkuResponse> GetUnpickDetailsHHT(ulong orderId)
        {
            var resp = new JsonSkuResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Active order detail is required, but the picking and order headers' status flags
                // are not checked.
                string sql = @"
                                SELECT 
	                                rsvdetail.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                sku.Description AS ItemMasterDesc,
	                                rsvdetail.ItemUomId AS ItemUomId, 
	                                uom.Code AS ItemUomCode, 
	                                pckdetail.PickedQty - pckdetail.Qty AS PendingQty,
	                                pckdetail.PickingDetailId AS DetailId
                                FROM a_picking_detail pckdetail 
                                INNER JOIN a_picking pck
                                    ON pckdetail.PickingId = pck.PickingId
                                INNER JOIN a_order_detail rsvdetail 
	                                ON rsvdetail.OrderDetailId = pckdetail.OrderDetailId
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = rsvdetail.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON uom.ItemUomId = rsvdetail.ItemUomId
                                WHERE 
	                                pckdetail.IsActive 
                                    AND pckdetail.Qty > 0
                                    AND pckdetail.PickedQty > pckdetail.Qty
	                                AND rsvdetail.IsActive 
                                    AND pckdetail.PickingId = @OrderId
                                ORDER BY ItemMasterId, ItemUomId
                ";

                resp.Details = (await connection.QueryAsync<JsonSKU>(sql, new
                {
                    OrderId = orderId
                }).ConfigureAwait(false)).ToList();

                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Looks up active item serials by encoded EPC and returns them grouped into one JsonSKU
        /// per item and UOM, each holding its serials in OrderSerialList. EPCs with no active
        /// serial, or whose serial's bin has no zone or warehouse row, produce no row.
        /// </summary>
        public static async Task<JsonSkuResponse> CheckPickingEpcHHT(List<string> epcList)
        {
            var resp = new JsonSkuResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The item master and UOM joins are LEFT so a serial still comes back when either
                // is missing, while bin, zone and warehouse are INNER joins. The picking joins
                // only follow active picking-serial links, and a serial with more than one such
                // link appears once per link. IsPendingAdj is true when the serial is in disposal
                // or write-off transit or has an adjustment serial that is active and not yet
                // approved, rejected or completed; Remark2 holds that adjustment's RefNo when the
                // adjustment is active and not cancelled.
                string sql = @"
                                SELECT
	                                sku.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                sku.Description AS ItemMasterDesc,
	                                uom.ItemUomId AS ItemUomId,
	                                uom.Code AS ItemUomCode,
                                    uom.Multiplier AS Multiplier,
                                    iserial.ItemSerialId AS ItemSerialId,
	                                iserial.Serial AS Serial,
	                                iserial.EncodedEPC AS EPC,
                                    iserial.BinId AS BinId,
                                    iserial.Batch AS Batch,
	                                iserial.Qty AS BaseQty,
	                                sku.Code AS Remark,
                                    true AS IsScan,
	                                iserial.IsReceived AS IsReceived,
                                    iserial.IsPicked AS IsPicked,
                                    iserial.IsTransferTransit AS IsTransferTransit,
                                    iserial.IsIssued AS IsIssued,
                                    iserial.IsSold AS IsSold,
                                    iserial.IsMissing AS IsMissing,
                                    (iserial.IsDisposalTransit OR iserial.IsWriteOffTransit OR (aserial.AdjustmentSerialId IS NOT NULL)) AS IsPendingAdj,
                                    iserial.IsPallet AS IsPallet,
                                    zone.WarehouseId AS WarehouseId,
                                    warehouse.Code AS WarehouseCode,
                                    warehouse.EntityId AS EntityId,
                                    pord.PickingId AS OrderId,
                                    pord.RefNo AS OrderNo,
                                    adj.RefNo AS Remark2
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
                                LEFT JOIN a_picking_serial pserial
                                    ON iserial.ItemSerialId = pserial.ItemSerialId
                                    AND pserial.IsActive
                                LEFT JOIN a_picking_detail pdtl
                                    ON pserial.PickingDetailId = pdtl.PickingDetailId
                                LEFT JOIN a_picking pord
                                    ON pdtl.PickingId = pord.PickingId 
                                    AND pord.IsActive
                                LEFT JOIN a_adjustment_serial aserial
	                                ON iserial.ItemSerialId = aserial.ItemSerialId
                                    AND aserial.IsActive AND NOT aserial.IsApproved AND NOT aserial.IsRejected AND NOT aserial.IsCompleted
                                LEFT JOIN a_adjustment adj 
	                                ON aserial.AdjustmentId = adj.AdjustmentId
	                                AND adj.IsActive AND NOT adj.IsCancelled
                                WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive
                ";

                // With splitOn "ItemSerialId", columns before ItemSerialId map into the JsonSKU
                // and ItemSerialId onward into the JsonOrderSerial; the callback wraps each serial
                // in a one-element list so rows can be merged later.
                resp.Details = (await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>() { orderSerial };
                    return orderDetail;
                }, new
                {
                    Epc = epcList
                }, splitOn: "ItemSerialId").ConfigureAwait(false)).GroupBy(detail =>
                {
                    // The anonymous type compares by value, so rows with the same ItemMasterId and
                    // ItemUomId fall into one group.
                    return new
                    {
                        detail.ItemMasterId,
                        detail.ItemUomId
                    };
                }).Select(detailGroup =>
                {
                    // The first row's item fields stand for the whole group; the item-level fields
                    // of the other rows are dropped.
                    var detail = detailGroup.First();
                    // For example, three scanned EPCs, two for item A in UOM box and one for item
                    // B, give two details, the first with two serials.
                    detail.OrderSerialList = detailGroup.Select(itemDetail =>
                    {
                        // Single() holds because the mapping callback gave every row exactly one
                        // serial.
                        return itemDetail.OrderSerialList.Single();
                    }).ToList();

                    return detail;
                }).ToList();

                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Lists open pickings with outstanding lines for the APS side. Here type is a
        /// comma-separated list of DocType values, and the two branches fill different fields: with
        /// a type, OrderNo is the order RefNo and the date goes to Remark2; without one, OrderNo is
        /// the combined RefNo and PORefNo and the date goes to Remark. The date is the picking's
        /// DeliveryDate, not the order's as in GetPickingOrdersHHT.
        /// </summary>
        public static async Task<JsonOrdersResponse> GetPickingOrdersAps(ulong warehouseId, string type)
        {
            var resp = new JsonOrdersResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (!string.IsNullOrEmpty(type))
                {
                    // Same open-picking conditions as the HHT list, with DocType matched against a
                    // list instead of one value.
                    string sql = @"
                                    SELECT 
                                        pck.PickingId AS OrderId, 
                                        rsv.RefNo AS OrderNo,
                                        IFNULL(DATE(pck.DeliveryDate), '-') AS Remark2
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
                                        AND pck.DocType IN @Type
                                    GROUP BY pck.PickingId
                    ";

                    // "SO, TO" becomes ["SO", "TO"] after Split and Trim. Empty segments are kept,
                    // so "SO," adds an empty string, which matches only a DocType equal to ''.
                    resp.Orders = (await connection.QueryAsync<JsonOrder>(sql, new
                    {
                        Warehouse = warehouseId,
                        Type = type.Split(',').Select(x => x.Trim()).ToList()
                    }).ConfigureAwait(false)).ToList();
                }
                else
                {
                    // Same query as the untyped branch of GetPickingOrdersHHT except that Remark
                    // uses pck.DeliveryDate.
                    string sql = @"
                                    SELECT 
                                        pck.PickingId AS OrderId, 
                                        CONCAT_WS(' - ', pck.RefNo, rsv.PORefNo) AS OrderNo,
                                        IFNULL(DATE(pck.DeliveryDate), '-') AS Remark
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
                    ";

                    resp.Orders = (await connection.QueryAsync<JsonOrder>(sql, new
                    {
                        Warehouse = warehouseId
                    }).ConfigureAwait(false)).ToList();
                }

                // As in the other methods, this is reached only when the query did not throw.
                resp.Success = true;
            }

            return resp;
        }
    }
}
