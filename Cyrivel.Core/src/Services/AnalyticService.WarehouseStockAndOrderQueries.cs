/*
 * Builds warehouse analytics data from an open DbConnection using Dapper queries, and keeps no
 * state between calls. The aging helper sorts in-stock serials into day-age buckets per item. The
 * utilization helper totals stock against bin capacity. The delivery and order helpers load parent
 * rows, then fetch their child rows in batches of 1000 ids and attach them through dictionaries
 * keyed by parent id.
 */
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
    public partial class AnalyticService
    {
        /// <summary>
        /// Loads every qualifying serial in the warehouse, groups the rows by item master, SKU and
        /// description, and gives each group a total plus one quantity per age bucket. The result
        /// is a deferred LINQ query, so DateTime.Now is read, and the bucket filters run, each time
        /// the caller enumerates it. An empty warehouseItemMasterIds array means all items are
        /// returned; the array must not be null because Any() is called on it.
        /// </summary>
        private static async Task<IEnumerable<AgingItemSummaryDetail>> GetWarehouseAgingItemSummaries(DbConnection connection, int warehouseId, int[] warehouseItemMasterIds)
        {
            StringBuilder sb = new StringBuilder();
            DynamicParameters parameters = new DynamicParameters();
            sb.Append("SELECT its.ItemSerialId, its.ItemMasterId, its.Serial, its.Qty, its.ReceivedDate, im.Code AS SKU, im.Description AS Description FROM a_item_serial its INNER JOIN a_item_master im ON im.ItemMasterId = its.ItemMasterId INNER JOIN a_bin b ON b.BinId = its.BinId INNER JOIN a_zone z ON z.ZoneId = b.ZoneId INNER JOIN a_warehouse w ON w.WarehouseId = z.WarehouseId " +
            "WHERE its.IsActive AND its.Qty > 0 AND its.IsReceived AND its.ReceivedDate IS NOT NULL AND NOT its.IsMissing AND NOT its.IsDisposed AND NOT its.IsWriteOff AND NOT its.IsIssued AND w.WarehouseId = @WarehouseId;");
            parameters.Add("WarehouseId", warehouseId);

            // End = 0 marks the open-ended last bucket, and Start = 0 marks the first. Ages are
            // whole days because both dates are truncated with .Date, so the integer bounds 30/31,
            // 60/61 and so on leave no gaps.
            var periods = new List<Period>()
            { new Period() {Start = 0, End = 30 }, new Period() { Start = 31, End = 60 }, new Period() { Start = 61, End = 90 }, new Period() { Start = 91, End = 120 }, new Period() { Start = 121, End = 150 }, new Period() { Start = 151, End = 180 }, new Period() { Start = 181, End = 0 } };
            var periodNames = new List<PeriodName>();
            for (int i = 0; i < periods.Count; i++)
            {
                var period = periods[i];
                // The first bucket only tests the upper bound, so a ReceivedDate in the future
                // (negative age) also lands in "0-30 days".
                if (period.Start == 0)
                {
                    // Copying the bound into a local means the lambda captures a plain int for
                    // this bucket rather than the Period object.
                    int end = period.End;
                    periodNames.Add(new PeriodName()
                    {
                        Name = $"{period.Start}-{period.End} days",
                        DateRangeCondition = date => (DateTime.Now.Date - date.Date).TotalDays <= end
                    });
                }
                else if (period.End == 0)
                {
                    // The open-ended bucket only tests the lower bound, so for example an age of
                    // 400 days counts in "181+ days".
                    int start = period.Start;
                    periodNames.Add(new PeriodName
                    {
                        Name = $"{period.Start}+ days",
                        DateRangeCondition = date => (DateTime.Now.Date - date.Date).TotalDays >= start
                    });
                }
                else
                {
                    // Both bounds are inclusive. For example, an item received 45 days ago gives
                    // TotalDays = 45, which matches only "31-60 days".
                    int start = period.Start;
                    int end = period.End;
                    periodNames.Add(new PeriodName
                    {
                        Name = $"{period.Start}-{period.End} days",
                        DateRangeCondition = date => (DateTime.Now.Date - date.Date).TotalDays >= start &&
                                                (DateTime.Now.Date - date.Date).TotalDays <= end
                    });
                }
            }

            string query = sb.ToString();
            // Calling ToList runs the query once, so the grouping below and every later
            // enumeration work on the rows in memory and do not query the database again.
            var reports = (await connection.QueryAsync<InventoryAgingReport>(query, parameters)).ToList();
            // The buckets cover every integer age with no overlap, so each row falls in exactly
            // one bucket and the bucket quantities of a group add up to its TotalQty.
            var grouped = reports.GroupBy(s => new { s.ItemMasterId, s.SKU, s.Description })
             .Select(s => new AgingItemSummaryDetail()
             {
                 ItemMasterId = s.Key.ItemMasterId,
                 Code = s.Key.SKU,
                 Description = s.Key.Description,
                 TotalQty = s.Sum(d => d.Qty),
                 AgingPeriod = periodNames.Select(period => new AgingPeriod()
                 {
                     Name = period.Name,
                     Qty = s.Where(item => period.DateRangeCondition(item.ReceivedDate)).Sum(item => item.Qty)
                 }).ToList()
             });

            // This filter is applied in memory after grouping, so the SQL still reads every item
            // in the warehouse.
            if (warehouseItemMasterIds.Any())
            {
                grouped = grouped.Where(s => warehouseItemMasterIds.Contains(s.ItemMasterId));
            }
            return grouped;
        }

        /// <summary>
        /// Sums current stock, covering top-level serials only (ParentSerialId IS NULL), against
        /// the capacity of all active bins in the warehouse's zones.
        /// </summary>
        private static async Task<WarehouseUtilizationDetail> GetWarehouseUtilization(DbConnection connection, int warehouseId)
        {
            // Dapper splits each row at the ItemUomId column into a serial and its unit of
            // measure, and the mapper attaches the unit to the serial so the volume can be
            // calculated below.
            var activeWarehouseSerials = await connection.QueryAsync<a_item_serial, a_item_uom, a_item_serial>("\n                    SELECT s.*, iu.* FROM a_item_serial s\n                    INNER JOIN a_bin b ON b.BinId = s.BinId\n                    INNER JOIN a_zone z ON z.ZoneId = b.ZoneId\n                    INNER JOIN a_item_uom iu ON iu.ItemUomId = s.ItemUomId\n                    WHERE z.WarehouseId = @warehouseId AND s.IsActive AND s.IsReceived AND !s.IsIssued AND !s.IsDisposed AND !s.IsWriteOff AND s.ParentSerialId IS NULL;"
                , (s, iu) =>
                {
                    s.a_item_uom = iu;
                    return s;
                }, new
                {
                    warehouseId = warehouseId
                }, splitOn: "ItemUomId");
            // Each row is split at BinTypeId, and the bin type supplies the capacity limits and
            // dimensions of the bin.
            var bins = await connection.QueryAsync<a_bin, a_bin_type, a_bin>("\n                    SELECT * FROM a_bin b\n                    INNER JOIN a_bin_type bt ON bt.BinTypeId = b.BinTypeId\n                    INNER JOIN a_zone z ON z.ZoneId = b.ZoneId\n                    WHERE z.WarehouseId = @warehouseId AND b.IsActive;",
                (b, bt) =>
                {
                    b.a_bin_type = bt;
                    return b;
                }, new
                {
                    warehouseId = warehouseId
                }, splitOn: "BinTypeId");

            // Volumes are length × width × height divided by 1,000,000,000. For example, Qty 2
            // with a 1000 × 500 × 200 unit gives 2 × 100,000,000 / 1e9 = 0.2. LINQ Sum over
            // nullable values skips nulls and returns 0 for an empty sequence, so .Value gives 0
            // when there are no serials or bins.
            var overallUsagePercentage = new WarehouseUtilizationDetail()
            {
                TotalQty = activeWarehouseSerials.Sum(s => s.Qty),
                TotalSerial = activeWarehouseSerials.Count(s => !s.IsPallet),
                TotalPallet = activeWarehouseSerials.Count(s => s.IsPallet),
                TotalVolume = activeWarehouseSerials.Sum(s => ((s.Qty * s.a_item_uom.Length) * s.a_item_uom.Width) * s.a_item_uom.Height / 1000000000).Value,
                TotalMaxSerialQty = bins.Select(s => s.a_bin_type.MaxSerialQty).Sum().Value,
                TotalMaxPalletQty = bins.Select(s => s.a_bin_type.MaxPalletQty).Sum().Value,
                TotalMaxVolume = bins.Sum(s => ((s.a_bin_type.Length * s.a_bin_type.Width) * s.a_bin_type.Height) / 1000000000).Value,
            };
            return overallUsagePercentage;
        }

        /// <summary>
        /// type selects the date column for the inclusive start..end window: "Created" uses
        /// CreatedDate and "Issued" uses IssuedDate. Any other value leaves the sequence empty, so
        /// the loops below do nothing and an empty result is returned.
        /// </summary>
        private static async Task<IEnumerable<a_delivery_order>> GetWarehouseDeliveries(DbConnection connection, int warehouseId, DateTime start, DateTime end, string type)
        {
            IEnumerable<a_delivery_order> warehouseDeliveries = Enumerable.Empty<Cyrivel.Data.Model.a_delivery_order>();

            if (type == "Created")
            {
                warehouseDeliveries = await connection.QueryAsync<a_delivery_order>($@"
                    SELECT * FROM a_delivery_order d
                    INNER JOIN a_order o ON o.OrderId = d.OrderId
                    WHERE d.IsActive AND !d.IsCancelled AND o.WarehouseId = @warehouseId AND d.CreatedDate >= @start AND d.CreatedDate <= @end", new { warehouseId, start, end });
            }
            else if (type == "Issued")
            {
                warehouseDeliveries = await connection.QueryAsync<a_delivery_order>($@"
                    SELECT * FROM a_delivery_order d
                    INNER JOIN a_order o ON o.OrderId = d.OrderId
                    WHERE d.IsActive AND !d.IsCancelled AND o.WarehouseId = @warehouseId AND d.IssuedDate >= @start AND d.IssuedDate <= @end", new { warehouseId, start, end });
            }

            // Dapper expands an array parameter in "IN @ids" into one parameter per element, so
            // batching keeps each statement to at most 1000 parameters.
            int batchSize = 1000;
            #region Load a_delivery_order_detail
            List<a_delivery_order_detail> deliveryDetailList = new List<a_delivery_order_detail>();
            long[] deliveryIds = warehouseDeliveries.Select(s => s.DeliveryOrderId).ToArray();
            for (int i = 0; i < deliveryIds.Length; i += batchSize)
            {
                long[] batchIds = deliveryIds.Skip(i).Take(batchSize).ToArray();
                var deliveryDetail = await connection.QueryAsync<a_delivery_order_detail>(@"SELECT * FROM a_delivery_order_detail WHERE DeliveryOrderId IN @ids", new { ids = batchIds });
                deliveryDetailList.AddRange(deliveryDetail);
            }
            // Grouping by DeliveryOrderId lets each delivery pick up its details with one lookup
            // instead of scanning the whole list.
            var deliveryDetailsDict = deliveryDetailList.GroupBy(s => s.DeliveryOrderId).ToDictionary(g => g.Key, g => g.ToList());
            #endregion

            #region Load a_delivery_order_serial
            List<a_delivery_order_serial> deliverySerialList = new List<a_delivery_order_serial>();
            // Serial ids are taken from all loaded details, so serials are only fetched after
            // every batch of details has arrived.
            long[] deliveryDetailIds = deliveryDetailList.Select(s => s.DeliveryOrderDetailId).ToArray();
            for (int i = 0; i < deliveryDetailIds.Length; i += batchSize)
            {
                long[] batchIds = deliveryDetailIds.Skip(i).Take(batchSize).ToArray();
                var deliverySerials = await connection.QueryAsync<a_delivery_order_serial>(
                    @"SELECT * FROM a_delivery_order_serial WHERE DeliveryOrderDetailId IN @ids",
                    new { ids = batchIds }
                );
                deliverySerialList.AddRange(deliverySerials);
            }
            var deliverySerialsDict = deliverySerialList.GroupBy(s => s.DeliveryOrderDetailId).ToDictionary(g => g.Key, g => g.ToList());
            // A detail with no matching serials keeps whatever value its a_delivery_order_serial
            // property already had.
            foreach (var deliveryDetail in deliveryDetailList)
            {
                if (deliverySerialsDict.TryGetValue(deliveryDetail.DeliveryOrderDetailId, out var serials))
                {
                    deliveryDetail.a_delivery_order_serial = serials;
                }
            }
            #endregion

            // Dapper's QueryAsync buffers its results by default, so these assignments change the
            // same objects that are returned below.
            foreach (var delivery in warehouseDeliveries)
            {
                if (deliveryDetailsDict.TryGetValue(delivery.DeliveryOrderId, out var details))
                {
                    delivery.a_delivery_order_detail = details;
                }
            }
            return warehouseDeliveries;
        }



        /// <summary>
        /// Loads active, non-cancelled orders created within the inclusive start..end window. It
        /// then fetches their details in batches of 1000 order ids and attaches them in the same
        /// way as the delivery helper, but only one level deep.
        /// </summary>
        private static async Task<IEnumerable<a_order>> GetWarehouseOrders(DbConnection connection, int warehouseId, DateTime start, DateTime end)
        {
            var warehouseOrders = await connection.QueryAsync<a_order>($@"
                    SELECT * FROM a_order
                    WHERE IsActive AND !IsCancelled AND WarehouseId = @warehouseId AND CreatedDate >= @start AND CreatedDate <= @end", new { warehouseId, start, end });

            int batchSize = 1000;

            List<a_order_detail> orderDetailList = new List<a_order_detail>();
            long[] orderIds = warehouseOrders.Select(s => s.OrderId).ToArray();

            for (int i = 0; i < orderIds.Length; i += batchSize)
            {
                long[] batchIds = orderIds.Skip(i).Take(batchSize).ToArray();
                var orderDetail = await connection.QueryAsync<a_order_detail>(@"SELECT * FROM a_order_detail WHERE OrderId IN @ids", new { ids = batchIds });
                orderDetailList.AddRange(orderDetail);
            }

            var orderDetailsDict = orderDetailList.GroupBy(s => s.OrderId).ToDictionary(g => g.Key, g => g.ToList());

            // An order with no detail rows keeps the default value of its a_order_detail property.
            foreach (var order in warehouseOrders)
            {
                if (orderDetailsDict.TryGetValue(order.OrderId, out var details))
                {
                    order.a_order_detail = details;
                }
            }
            return warehouseOrders;
        }
    }
}
