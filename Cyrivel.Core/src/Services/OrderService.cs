/*
 * Loads orders with Dapper over the connection of a new entity context, optionally attaching each
 * order's customer and always attaching its detail lines with item master and unit of measure. The
 * by-ID lookups go through the batch loader, which runs one query per table for the whole batch
 * and joins the results in memory through dictionaries keyed by ID. The reference-number lookup
 * reads a single row but reuses the same detail loader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Dapper;

namespace Cyrivel.Core.Services
{
    public class OrderService
    {
        /// <summary>
        /// Wraps the one ID in an array and reuses the batch loader; the filter yields null when no
        /// order has that ID.
        /// </summary>
        public static async Task<a_order> GetOrderByOrderIdAsync(long orderId, bool isIncludeCustomer = false)
        {
            var orders = await GetOrderListByOrderIdsAsync(new[] { orderId }, isIncludeCustomer);

            // Use FirstOrDefault with a filter to select the specific order by ID
            return orders.FirstOrDefault(s => s.OrderId == orderId);
        }

        /// <summary>
        /// Returns an empty sequence rather than null when no ID matches, so callers can enumerate
        /// the result without a null check.
        /// </summary>
        public static async Task<IEnumerable<a_order>> GetOrderListByOrderIdsAsync(IEnumerable<long> orderIds, bool isIncludeCustomer = false)
        {
            var dbContext = new CyrivelDataEntities();
            using DbConnection connection = dbContext.Database.Connection;
            IEnumerable<a_order> orders = await connection.QueryAsync<a_order>(
                "SELECT * FROM a_order WHERE OrderId IN @Ids;", new { Ids = orderIds });
            if (!orders.Any())
            {
                return Enumerable.Empty<a_order>();
            }
            if (isIncludeCustomer)
            {
                // Orders without a CustomerId are skipped and the set drops repeats, so orders 5
                // and 7 with customer 3 plus order 8 with none give the single lookup ID 3.
                HashSet<int> customerIdList = orders.Where(s => s.CustomerId.HasValue).Select(s => s.CustomerId.Value).ToHashSet();
                Dictionary<int, a_customer> customerDict = (
                    await connection.QueryAsync<a_customer>(
                        "SELECT * FROM a_customer WHERE CustomerId IN @Ids;",
                        new { Ids = customerIdList })
                ).ToDictionary(s => s.CustomerId);
                // An order whose customer row was not found keeps its a_customer unchanged.
                foreach (a_order order in orders)
                {
                    if (order.CustomerId.HasValue && customerDict.TryGetValue(order.CustomerId.Value, out a_customer customer))
                    {
                        order.a_customer = customer;
                    }
                }
            }
            // Awaited before returning because the using declaration disposes the shared
            // connection when this method exits.
            await PopulateOrderDetailsAsync(connection, orders);
            return orders;
        }

        public static async Task<a_order> GetOrderByRefNoAsync(string refNo, bool isIncludeCustomer = false)
        {
            var dbContext = new CyrivelDataEntities();
            using DbConnection connection = dbContext.Database.Connection;
            // If several orders share the reference number, only the first row returned is used.
            a_order order = await connection.QueryFirstOrDefaultAsync<a_order>(
                "SELECT * FROM a_order WHERE RefNo = @RefNo;", new { RefNo = refNo });
            if (order == null)
            {
                return null;
            }
            if (isIncludeCustomer && order.CustomerId != null)
            {
                a_customer customer = await connection.QueryFirstOrDefaultAsync<a_customer>(
                    "SELECT * FROM a_customer WHERE CustomerId = @Id;",
                    new { Id = order.CustomerId.Value });
                order.a_customer = customer;
            }
            // Wrapped in a list so the single order goes through the same batch detail loader.
            await PopulateOrderDetailsAsync(connection, new List<a_order> { order });
            return order;
        }

        private static async Task PopulateOrderDetailsAsync(IDbConnection connection, IEnumerable<a_order> orders)
        {
            HashSet<long> orderIdList = orders.Select(s => s.OrderId).ToHashSet();
            // Each joined row is split at the columns named in splitOn into an order detail, its
            // item master and its item UOM, which are linked before the detail is returned.
            var orderDetailQuery = (await connection.QueryAsync<a_order_detail, a_item_master, a_item_uom, a_order_detail>(@"
                    SELECT * FROM a_order_detail od
                    INNER JOIN a_item_master im ON im.ItemMasterId = od.ItemMasterId
                    INNER JOIN a_item_uom iu ON iu.ItemUomId = od.ItemUomId
                    WHERE od.OrderId IN @Ids;", (orderDetail, itemMaster, itemUom) =>
            {
                orderDetail.a_item_master = itemMaster;
                orderDetail.a_item_uom = itemUom;

                return orderDetail;
            },
            new { Ids = orderIdList },
            splitOn: "ItemMasterId, ItemUomId")).AsList();
            // Rows for orders 5, 5 and 7 group into {5: two lines, 7: one line}; orders with no
            // rows keep their existing a_order_detail.
            Dictionary<long, List<a_order_detail>> orderDetailGroupDict = orderDetailQuery.GroupBy(s => s.OrderId).ToDictionary(g => g.Key, g => g.ToList());
            foreach (a_order order in orders)
            {
                if (orderDetailGroupDict.TryGetValue(order.OrderId, out List<a_order_detail> orderDetailList))
                {
                    order.a_order_detail = orderDetailList;
                }
            }
        }
    }
}
