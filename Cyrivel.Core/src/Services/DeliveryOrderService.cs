/*
 * Loads delivery orders by id or by reference number, along with their parent order, their detail
 * lines with item master data and, optionally, each detail's serials with picking and item serial
 * data. Each public method runs its main query on one connection, stops early when nothing
 * matches, and then passes the same connection and result list to the private populate helpers.
 * The helpers fetch related rows in one batched query per level and attach them to the objects
 * already loaded. Details are populated before serials, because the serial step works on the
 * detail objects that the detail step has just attached.
 */
using Cyrivel.Data.Model;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
    public class DeliveryOrderService
    {
        /// <summary>
        /// Get delivery order using delivery order id.
        /// </summary>
        /// <param name="isIncludeDeliveryOrderSerial">Whether to include the delivery order serials.</param>
        public static async Task<a_delivery_order> GetDeliveryOrderByDeliveryOrderIdAsync(long deliveryOrderId, bool isIncludeDeliveryOrderSerial = false)
        {
            // Delegates to the batch method with a one-element array; FirstOrDefault yields null
            // when no row matches the id.
            return (await GetDeliveryOrderListByDeliveryOrderIdsAsync(new long[] { deliveryOrderId }, isIncludeDeliveryOrderSerial)).FirstOrDefault(s => s.DeliveryOrderId == deliveryOrderId);
        }

        /// <summary>
        /// Get delivery order using delivery order ids.
        /// </summary>
        /// <param name="isIncludeDeliveryOrderSerial">Whether to include the delivery order serials.</param>
        public static async Task<IEnumerable<a_delivery_order>> GetDeliveryOrderListByDeliveryOrderIdsAsync(IEnumerable<long> deliveryOrderIds, bool isIncludeDeliveryOrderSerial = false)
        {
            using var connection = new CyrivelDataEntities().Database.Connection;
            // Dapper expands the enumerable bound to @Ids into a parameter list for the IN clause.
            var deliveryOrders = await connection.QueryAsync<a_delivery_order>("SELECT * FROM a_delivery_order WHERE DeliveryOrderId IN @Ids;", new { Ids = deliveryOrderIds });
            // Returning here skips the order and detail queries when no delivery order matched.
            if (deliveryOrders.Any() == false)
            {
                return Enumerable.Empty<a_delivery_order>();
            }

            // Both helpers reuse this open connection and mutate the objects in deliveryOrders in
            // place, so the list returned below is the populated one.
            await PopulateOrderAsync(connection, deliveryOrders);
            await PopulateDeliveryOrderDetailsAsync(connection, deliveryOrders, isIncludeDeliveryOrderSerial);

            return deliveryOrders;
        }

        /// <summary>
        /// Get delivery order using delivery reference no.
        /// </summary>
        /// <param name="isIncludeDeliveryOrderSerial">Whether to include the delivery order serials.</param>
        public static async Task<a_delivery_order> GetDeliveryOrderByRefNoAsync(string refNo, bool isIncludeDeliveryOrderSerial = false)
        {
            using var connection = new CyrivelDataEntities().Database.Connection;
            var deliveryOrder = await connection.QueryFirstOrDefaultAsync<a_delivery_order>("SELECT * FROM a_delivery_order WHERE DeliveryRefNo = @RefNo;", new { RefNo = refNo });
            if (deliveryOrder == null)
            {
                return null;
            }

            // The single result is wrapped in a list so that the batch helpers can be reused.
            await PopulateOrderAsync(connection, new List<a_delivery_order>() { deliveryOrder });
            await PopulateDeliveryOrderDetailsAsync(connection, new List<a_delivery_order>() { deliveryOrder }, isIncludeDeliveryOrderSerial);

            return deliveryOrder;
        }

        private static async Task PopulateOrderAsync(System.Data.IDbConnection connection, IEnumerable<a_delivery_order> deliveryOrders)
        {
            // A set removes duplicate order ids, e.g. three delivery orders of order 7 query order
            // 7 once.
            var orderIds = deliveryOrders.Select(s => s.OrderId).ToHashSet();
            var orders = (await connection.QueryAsync<a_order>("SELECT * FROM a_order WHERE OrderId IN @Ids;", new { Ids = orderIds })).ToDictionary(s => s.OrderId);

            foreach (var deliveryOrder in deliveryOrders)
            {
                // A delivery order whose order row was not returned keeps its existing a_order
                // value.
                if (orders.TryGetValue(deliveryOrder.OrderId, out var order))
                {
                    deliveryOrder.a_order = order;
                }
            }
        }

        /// <summary>
        /// Fetches every detail of the given delivery orders in one joined query, groups the
        /// details by DeliveryOrderId and attaches each group. When requested, it then loads
        /// serials for all of those details at once.
        /// </summary>
        private static async Task PopulateDeliveryOrderDetailsAsync(System.Data.IDbConnection connection, IEnumerable<a_delivery_order> deliveryOrders, bool isIncludeDeliveryOrderSerial = false)
        {
            var deliveryOrderIds = deliveryOrders.Select(s => s.DeliveryOrderId).ToHashSet();
            // The inner join drops any detail whose ItemMasterId has no item master row; splitOn
            // marks the column where the item master part of each row begins.
            var allDeliveryOrderDetails = (await connection.QueryAsync<a_delivery_order_detail, a_item_master, a_delivery_order_detail>(@"
                    SELECT * FROM a_delivery_order_detail dod
                    INNER JOIN a_item_master im ON im.ItemMasterId = dod.ItemMasterId
                    WHERE dod.DeliveryOrderId IN @Ids;",
                (deliveryOrderDetail, itemMaster) =>
                {
                    deliveryOrderDetail.a_item_master = itemMaster;
                    return deliveryOrderDetail;
                },
                new { Ids = deliveryOrderIds },
                splitOn: "ItemMasterId")).AsList();

            // For example, details 10 and 11 of order 1 and detail 12 of order 2 become {1: [10,
            // 11], 2: [12]}.
            var allDeliveryOrderDetailsDictionary = allDeliveryOrderDetails.GroupBy(s => s.DeliveryOrderId).ToDictionary(g => g.Key, g => g.ToList());

            foreach (var deliveryOrder in deliveryOrders)
            {
                // if delivery order detail id is not available, it will not through exception
                if (allDeliveryOrderDetailsDictionary.TryGetValue(deliveryOrder.DeliveryOrderId, out var localDeliveryOrderDetails))
                {
                    deliveryOrder.a_delivery_order_detail = localDeliveryOrderDetails;
                }
            }

            // allDeliveryOrderDetails holds the same objects just attached to the orders, so
            // serials set on them appear under each delivery order.
            if (isIncludeDeliveryOrderSerial)
            {
                await PopulateDeliveryOrderSerialsAsync(connection, allDeliveryOrderDetails);
            }
        }

        /// <summary>
        /// Loads the serials for all the given details in one three-table join and assigns each
        /// detail its group, keyed by DeliveryOrderDetailId.
        /// </summary>
        private static async Task PopulateDeliveryOrderSerialsAsync(System.Data.IDbConnection connection, IEnumerable<a_delivery_order_detail> deliveryOrderDetails)
        {
            var deliveryOrderDetailIds = deliveryOrderDetails.Select(s => s.DeliveryOrderDetailId).ToHashSet();
            // Each row maps to three objects: the item serial is attached to the picking serial,
            // which is attached to the delivery order serial; rows without a matching picking or
            // item serial are dropped by the inner joins.
            var allDeliveryOrderSerials = (await connection.QueryAsync<a_delivery_order_serial, a_picking_serial, a_item_serial, a_delivery_order_serial>(@"
                    SELECT * FROM a_delivery_order_serial dos
                    INNER JOIN a_picking_serial ps ON ps.PickingSerialId = dos.PickingSerialId
                    INNER JOIN a_Item_serial its ON its.ItemSerialId = ps.ItemSerialId
                    WHERE dos.DeliveryOrderDetailId IN @Ids;",
                (deliveryOrderSerial, pickingSerial, itemSerial) =>
                {
                    pickingSerial.a_item_serial = itemSerial;
                    deliveryOrderSerial.a_picking_serial = pickingSerial;
                    return deliveryOrderSerial;
                },
                new { Ids = deliveryOrderDetailIds },
                splitOn: "PickingSerialId, ItemSerialId")).GroupBy(s => s.DeliveryOrderDetailId).ToDictionary(g => g.Key, g => g.ToList());

            // A detail that has no serials keeps its existing a_delivery_order_serial value.
            foreach (var deliveryOrderDetail in deliveryOrderDetails)
            {
                if (allDeliveryOrderSerials.TryGetValue(deliveryOrderDetail.DeliveryOrderDetailId, out var localDeliveryOrderSerials))
                {
                    deliveryOrderDetail.a_delivery_order_serial = localDeliveryOrderSerials;
                }
            }
        }
    }
}
