/*
 * Summarizes stock that is in transfer transit, that is, serials that are active, flagged as in
 * transit and not yet received. One SQL query collects, for each such serial, its item, its batch,
 * the warehouse of its current bin and the warehouses of any open delivery order it was picked
 * for. It then sums quantities per item and warehouse grouping. The rows come back as dynamic
 * Dapper objects, and the method maps them to summary records, choosing which warehouse to report.
 */
using Dapper;
using JsonDataClass.Standard;
using System.Data.Common;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
    public partial class AnalyticService
    {
        /// <summary>
        /// Needs an open connection from the caller and uses no instance state, so other members of
        /// the partial class can call it with any connection they hold.
        /// </summary>
        private static async Task<IEnumerable<TransitItemSummaryDetail>> GetTransitItemSummaries(DbConnection connection)
        {
            // BatchNo is the carton number from the serial's active receiving record. The two
            // picking subqueries each pick one row with LIMIT 1, looking only at delivery orders
            // that are neither cancelled nor closed. A serial with no such order gets NULL in both
            // picking columns. NULL picking columns group together, so those serials are summed
            // per bin warehouse.
            var itemResult = await connection.QueryAsync(@"
				    WITH cte AS (
                         SELECT
	                        s.ItemSerialId AS ItemSerialId,
                            s.ItemMasterId,
	                        s.Serial AS Serial,
                            s.Qty,
	                        im.Code,
	                        im.Description,
	                        (
		                        SELECT rd.CtnNumber
		                        FROM a_receiving_serial rs
                                INNER JOIN a_receiving_detail rd ON rs.ReceivingDetailId = rd.ReceivingDetailId
                                WHERE rs.ItemSerialId = s.ItemSerialId AND rs.IsActive
	                        ) AS BatchNo,
	                        (
		                        SELECT ow.Code
                                FROM a_picking_serial ps
		                        LEFT JOIN a_delivery_order_serial dos ON dos.PickingSerialId = ps.PickingSerialId
                                INNER JOIN a_delivery_order_detail dod ON dos.DeliveryOrderDetailId = dod.DeliveryOrderDetailId
                                INNER JOIN a_delivery_order deo ON dod.DeliveryOrderId = deo.DeliveryOrderId
                                INNER JOIN a_order o ON deo.OrderId = o.OrderId
                                LEFT JOIN a_warehouse ow ON o.WarehouseId = ow.WarehouseId
                                WHERE ps.ItemSerialId = s.ItemSerialId AND !deo.IsCancelled AND !deo.IsClosed
                                LIMIT 1
	                        ) AS PickingOriginalWarehouse,
                            (
		                        SELECT dw.Code
                                FROM a_picking_serial ps
		                        LEFT JOIN a_delivery_order_serial dos ON dos.PickingSerialId = ps.PickingSerialId
                                INNER JOIN a_delivery_order_detail dod ON dos.DeliveryOrderDetailId = dod.DeliveryOrderDetailId
                                INNER JOIN a_delivery_order deo ON dod.DeliveryOrderId = deo.DeliveryOrderId
                                INNER JOIN a_order o ON deo.OrderId = o.OrderId
                                LEFT JOIN a_warehouse dw ON o.DestinationWarehouseId = dw.WarehouseId
                                WHERE ps.ItemSerialId = s.ItemSerialId AND !deo.IsCancelled AND !deo.IsClosed
                                LIMIT 1
	                        ) AS PickingDestinationWarehouse,
	                        w.Code AS OriginalWarehouse
                        FROM a_item_serial s
                        INNER JOIN a_item_master im ON s.ItemMasterId = im.ItemMasterId
                        INNER JOIN a_bin b ON s.BinId = b.BinId
                        INNER JOIN a_zone z ON b.ZoneId = z.ZoneId
                        INNER JOIN a_warehouse w ON z.WarehouseId = w.WarehouseId
                        WHERE s.IsActive AND s.IsTransferTransit AND !s.IsReceived)

                        SELECT ItemMasterId, SUM(Qty) AS Qty, Code, Description, BatchNo, PickingOriginalWarehouse, PickingDestinationWarehouse, OriginalWarehouse
                        FROM cte
                        GROUP BY ItemMasterId, BatchNo, PickingOriginalWarehouse, PickingDestinationWarehouse, OriginalWarehouse;");

            // The bin warehouse is reported only when both picking warehouses are null. For
            // example, nulls in both with bin warehouse W1 give origin W1 and destination "". If
            // only the destination is W2, the origin stays null and the destination is W2. The
            // projection is deferred, so each enumeration builds new objects.
            return itemResult.Select(s => new TransitItemSummaryDetail()
            {
                ItemMasterId = s.ItemMasterId,
                Qty = s.Qty,
                Code = s.Code,
                Description = s.Description,
                BatchNo = s.BatchNo,
                OriginalWarehouse = s.PickingOriginalWarehouse == null && s.PickingDestinationWarehouse == null ? s.OriginalWarehouse : s.PickingOriginalWarehouse,
                DestinationWarehouse = s.PickingDestinationWarehouse == null ? "" : s.PickingDestinationWarehouse,
            });
        }
    }
}
