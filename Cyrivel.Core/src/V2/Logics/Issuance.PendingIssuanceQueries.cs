/*
 * Runs three read-only Dapper queries that feed issuance screens on a handheld. The first lists
 * delivery orders still open for issuing in one warehouse. The second returns one delivery order's
 * lines, each with its picked-but-unissued serials. The third looks up scanned EPCs and returns
 * their stock and order state. The second and third queries return one flat row per serial, split
 * it into a SKU part and a serial part, and then regroup the rows in memory so each SKU carries
 * its list of serials.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        public static async Task<JsonOrdersResponse> GetPendingIssuanceOrders(int warehouseId)
        {
            var resp = new JsonOrdersResponse();

            // Each method takes the connection from a fresh data context, and the using block
            // disposes it at the end; Dapper opens the closed connection for the call and closes
            // it again.
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                // A delivery order is listed only when both it and its parent order are active and
                // not issued, closed or cancelled. The aliases match JsonOrder property names so
                // Dapper can map the columns.
                const string query = @"
                                SELECT
                                    dord.DeliveryOrderId AS OrderId,
                                    dord.DeliveryRefNo AS OrderNo,
                                    ord.RefNo AS Remark
                                FROM a_delivery_order dord
                                INNER JOIN a_order ord
                                    ON dord.OrderId = ord.OrderId
                                WHERE dord.IsActive AND NOT dord.IsIssued AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                    AND ord.WarehouseId = @WarehouseId AND ord.IsActive AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                ";

                // No match gives an empty list, and Success is still set to true.
                resp.Orders = (await db.QueryAsync<JsonOrder>(query, new
                {
                    WarehouseId = warehouseId
                }).ConfigureAwait(false)).ToList();


                resp.Success = true;
            }

            return resp;
        }

        public static async Task<JsonSkuResponse> GetPendingIssuanceDetails(ulong orderId)
        {
            var resp = new JsonSkuResponse();

            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                // Returns one row per serial that is ready to issue. The delivery line must have
                // Qty above zero, and the order line must still owe stock: IssuedDOQty 10 with
                // IssuedQty 4 gives 6 and the line is kept, while 10 and 10 gives 0 and it is
                // dropped. The picking serial must be picked and on the delivery order but not
                // issued. The item serial must be received and picked, and be neither issued nor
                // in transfer transit.
                const string q = @"
                                SELECT
	                                dord.DeliveryOrderId AS OrderId,
                                    dord.DeliveryRefNo AS OrderNo,
                                    ddtl.DeliveryOrderDetailId AS DetailId,
	                                odtl.ItemMasterId AS ItemMasterId,
                                    sku.Code AS ItemMasterCode,
                                    sku.Description AS ItemMasterDesc,
                                    odtl.ItemUomId AS ItemUomId,
                                    uom.Code AS ItemUomCode,
                                    iserial.ItemSerialId AS ItemSerialId,
                                    dserial.DeliveryOrderSerialId AS OrderSerialId,
                                    iserial.Serial AS Serial,
                                    iserial.EncodedEPC AS EPC,
                                    iserial.Qty AS BaseQty
                                FROM a_delivery_order dord
                                INNER JOIN a_delivery_order_detail ddtl
	                                ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                INNER JOIN a_order ord
	                                ON dord.OrderId = ord.OrderId
                                INNER JOIN a_order_detail odtl
	                                ON ord.OrderId = odtl.OrderId
	                                AND ddtl.ItemMasterId = odtl.ItemMasterId
                                INNER JOIN a_item_master sku
	                                ON odtl.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom
	                                ON odtl.ItemUomId = uom.ItemUomId
                                INNER JOIN a_delivery_order_serial dserial
	                                ON ddtl.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                INNER JOIN a_picking_serial pserial
	                                ON dserial.PickingSerialid = pserial.PickingSerialid
                                INNER JOIN a_item_serial iserial
	                                ON pserial.ItemSerialId = iserial.ItemSerialId
                                WHERE dord.DeliveryOrderId = @OrderId AND dord.IsActive AND NOT dord.IsIssued AND NOT dord.IsClosed AND NOT dord.IsCancelled 
	                                AND ddtl.Qty > 0 AND ord.IsActive AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                    AND odtl.IsActive AND (odtl.IssuedDOQty - odtl.IssuedQty) > 0
                                    AND pserial.IsActive AND pserial.IsPicked AND pserial.IsIssuedDO AND NOT pserial.IsIssued
                                    AND iserial.IsActive AND iserial.IsReceived AND iserial.IsPicked AND NOT iserial.IsIssued AND NOT iserial.IsTransferTransit
                ";

                // splitOn at ItemSerialId sends OrderId through ItemUomCode to the JsonSKU and
                // ItemSerialId through BaseQty to the JsonOrderSerial, so ItemSerialId must stay
                // the first serial column in the SELECT.
                var list = await db.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(q,
                    (orderDetail, orderSerial) =>
                    {
                        // Each mapped row gets a new JsonSKU, so each one carries a list with
                        // exactly one serial; the Single() call in the grouping below relies on
                        // this.
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    },
                    new
                    {
                        OrderId = orderId
                    },
                    splitOn: "ItemSerialId"
                    ).ConfigureAwait(false);

                // Rows are grouped by delivery detail and the first row's object stands for the
                // line. For example, three rows with DetailId 7 become one detail whose list holds
                // all three serials.
                resp.Details = list.GroupBy(detail => detail.DetailId)
                    .Select(detailGroup =>
                    {
                        var detail = detailGroup.First();

                        detail.OrderSerialList = detailGroup
                            .Select(itemDetail => itemDetail.OrderSerialList.Single())
                            .ToList();

                        // PendingQty counts serials and does not add up BaseQty. Three serials
                        // with BaseQty 5 each give PendingQty 3, not 15.
                        detail.PendingQty = (uint)detail.OrderSerialList.Count;
                        return detail;
                    }).ToList();

                // An empty result covers every case in which no serial passed the filters,
                // including an id that matches no delivery order, so the caller gets the same
                // message for all of them.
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
        /// Looks up each scanned EPC whatever its state. The stock flags and the order number are
        /// returned so the caller can decide what the scan means.
        /// </summary>
        public static async Task<JsonSkuResponse> CheckIssuanceEpc(List<string> epcList)
        {
            var resp = new JsonSkuResponse();

            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                // The item and UOM are left joined, but bin, zone and warehouse are inner joined,
                // so a serial without a bin in a warehouse zone is left out. Only active picking
                // serials are joined. When a delivery order is inactive, closed or cancelled, its
                // row stays but OrderNo is null. An EPC with more than one active picking serial
                // comes back as several rows. Dapper expands IN @Epc into one parameter per list
                // element.
                const string query = @"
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
	                                iserial.IsPallet AS IsPallet,
	                                zone.WarehouseId AS WarehouseId,
	                                warehouse.Code AS WarehouseCode,
	                                warehouse.EntityId AS EntityId,
                                    dord.DeliveryRefNo AS OrderNo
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
                                LEFT JOIN a_delivery_order_serial dserial
	                                ON pserial.PickingSerialId = dserial.PickingSerialid
                                LEFT JOIN a_delivery_order_detail ddtl
	                                ON dserial.DeliveryOrderDetailId = ddtl.DeliveryOrderDetailId 
                                LEFT JOIN a_delivery_order dord
	                                ON ddtl.DeliveryOrderId = dord.DeliveryOrderId
                                    AND dord.IsActive AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive
                ";

                // ItemMasterId through Multiplier go to the JsonSKU. Every column from
                // ItemSerialId onward goes to the serial object, including the warehouse columns
                // and OrderNo, which keeps them per serial.
                var list = await db.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(query,
                    (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    },
                    new
                    {
                        Epc = epcList
                    },
                    splitOn: "ItemSerialId"
                    ).ConfigureAwait(false);

                // Groups by item and UOM instead of by order line, so scans of one SKU in one UOM
                // merge. For example, four EPCs of item 12 in UOM 3 become one entry with four
                // serials, even if those serials sit on different orders.
                resp.Details = list.GroupBy(detail => new {detail.ItemMasterId, detail.ItemUomId})
                    .Select(detailGroup =>
                    {
                        var detail = detailGroup.First();

                        detail.OrderSerialList = detailGroup
                            .Select(itemDetail => itemDetail.OrderSerialList.Single())
                            .ToList();

                        return detail;
                    }).ToList();

                // Success is true even when no EPC matched, in which case Details is empty.
                resp.Success = true;
            }

            return resp;
        }
    }
}
