/*
 * Computes warehouse KPI figures from order, receiving, picking and delivery records, and loads
 * write-off and inventory-log data through Dapper. Each counting method sorts records into
 * completed, pending or overdue, or into backorder and fulfilled totals. It does this by comparing
 * working time from GetTotalDuration, usually measured up to DateTime.Now, with an hours
 * threshold, so results change as time passes. GetTotalDuration first moves both ends into the
 * company's opening hours. It then adds partial first and last days to whole days that are reduced
 * by calendar dates.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
    public partial class AnalyticService
    {
        /// <summary>
        /// Returns active, approved, uncancelled rows from a_write_off whose ApprovedDate lies in
        /// the inclusive range start to end. Each row gets its adjustment serials attached, and
        /// each serial carries its item serial and item master.
        /// </summary>
        private static async Task<IEnumerable<a_adjustment>> GetWarehouseAdjustments(System.Data.Common.DbConnection connection, int warehouseId, DateTime start, DateTime end)
        {
            // Dapper buffers the rows by default, so the objects changed later in the loop are the
            // same ones that are returned.
            var warehouseAdjustments = await connection.QueryAsync<a_adjustment>(@"
                    SELECT * FROM a_write_off
                    WHERE IsActive AND IsApproved AND !IsCancelled AND WarehouseId = @warehouseId AND ApprovedDate >= @start AND ApprovedDate <= @end", new { warehouseId, start, end });

            // Ids are sent in chunks so no single IN list grows too large. For example, 2500 ids
            // give three queries of 1000, 1000 and 500. With no adjustments the loop never runs
            // and no serial query is issued.
            var batchSize = 1000;
            List<a_adjustment_serial> adjustmentSerialList = new List<a_adjustment_serial>();
            var adjustmentIds = warehouseAdjustments.Select(s => s.AdjustmentId).ToArray();
            for (int i = 0; i < adjustmentIds.Length; i += batchSize)
            {
                var batch = adjustmentIds.Skip(i).Take(batchSize).ToArray();

                // The splitOn columns mark where the a_item_serial and a_item_master columns begin
                // in the SELECT * result. Changing the join order or the table columns shifts the
                // mapping.
                var adjustmentSerials = await connection.QueryAsync<a_adjustment_serial, a_item_serial, a_item_master, a_adjustment_serial>(@"
                        SELECT * FROM a_adjustment_serial ads
                        INNER JOIN a_item_serial s ON s.ItemSerialId = ads.ItemSerialId
                        INNER JOIN a_item_master im ON im.ItemMasterId = s.ItemMasterId
                        WHERE ads.AdjustmentId IN @ids",
                (ads, s, im) =>
                {
                    // Links each row's objects into one graph: the serial holds its item master,
                    // and the adjustment serial holds the serial.
                    s.a_item_master = im;
                    ads.a_item_serial = s;

                    return ads;
                }, new { ids = batch }, null, true, "ItemSerialId,ItemMasterId");

                adjustmentSerialList.AddRange(adjustmentSerials);
            }

            // Grouping by AdjustmentId lets each adjustment find its serials with one dictionary
            // lookup instead of rescanning the list.
            var adjustmentDict = adjustmentSerialList
            .GroupBy(s => s.AdjustmentId)
            .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var adjustment in warehouseAdjustments)
            {
                // Adjustments with no matching serial rows keep whatever a_adjustment_serial value
                // the entity already had.
                if (adjustmentDict.TryGetValue(adjustment.AdjustmentId, out var adjustmentSerials))
                {
                    adjustment.a_adjustment_serial = adjustmentSerials;
                }
            }

            return warehouseAdjustments;
        }

        /// <summary>
        /// For each item master in the warehouse, sums StartQty and EndQty over its summary rows.
        /// Each summary uses its latest log dated on or before start, and its latest log dated on
        /// or before end. With no such log, the CASE falls to 0.
        /// </summary>
        private static async Task<IEnumerable<AverageInventoryDetail>> GetWarehouseAverageInventories(System.Data.Common.DbConnection connection, int warehouseId, DateTime start, DateTime end)
        {
            var warehouseSummaryList = await connection.QueryAsync<AverageInventoryDetail>(@"
                    WITH cte AS (
                        SELECT
                            ws.itemmasterid,
                            (CASE
                                WHEN wsl.Date = @start THEN wsl.BFCount
                                WHEN wsl.Date < @start THEN wsl.COUNT
                                ELSE 0
                            END) AS StartQty,
                            (CASE
                                WHEN wsl2.Date <= @end THEN wsl2.Count
                                ELSE 0
                            END) AS EndQty
                        FROM
                            a_warehouse_summary ws
                            LEFT JOIN a_warehouse_summary_log wsl
                                ON wsl.WarehouseSummaryId = ws.WarehouseSummaryId
                                AND wsl.Date = (
                                    SELECT
                                        wsl_inner.Date
                                    FROM
                                        a_warehouse_summary_log wsl_inner
                                    WHERE
                                        wsl_inner.WarehouseSummaryId = ws.WarehouseSummaryId
                                        AND wsl_inner.Date <= @start
                                    ORDER BY wsl_inner.Date DESC
                                    LIMIT 1
                                )
                            LEFT JOIN a_warehouse_summary_log wsl2
                                ON wsl2.WarehouseSummaryId = ws.WarehouseSummaryId
                                AND wsl2.Date = (
                                    SELECT
                                        wsl_inner.Date
                                    FROM
                                        a_warehouse_summary_log wsl_inner
                                    WHERE
                                        wsl_inner.WarehouseSummaryId = ws.WarehouseSummaryId
                                        AND wsl_inner.Date <= @end
                                    ORDER BY wsl_inner.Date DESC
                                    LIMIT 1
                                )
                        WHERE
                            ws.WarehouseId = @warehouseId
                    )

                    SELECT
                        ItemMasterId,
                        SUM(StartQty) AS StartQty,
                        SUM(EndQty) AS EndQty
                    FROM
                        cte
                    GROUP BY
                        ItemMasterId;", new { warehouseId, start, end });

            // Example: logs on the 1st (Count 10) and the 5th (BFCount 8, Count 12). With start on
            // the 5th and end on the 10th, StartQty is 8 and EndQty is 12. With start on the 6th,
            // StartQty is 12.
            return warehouseSummaryList;
        }

        /// <summary>
        /// The three counts split all receivings: received ones are completed, and unreceived ones
        /// are overdue or pending. Example: 10 receivings with 6 received and 1 of the other 4 past
        /// kpiHours since CreatedDate gives 6 completed, 3 pending and 1 overdue.
        /// </summary>
        private KpiDetail CalculateReceivingKpi(IEnumerable<a_receiving> receivings, decimal kpiHours, a_company company, IEnumerable<a_calendar> calendar)
        {
            var completedOrdersQty = receivings.Count(s => s.IsReceived);
            var overdueOrdersQty = receivings.Count(s => !s.IsReceived && (GetTotalDuration(s.CreatedDate, DateTime.Now, company, calendar).TotalHours >= (double)kpiHours));
            var pendingOrdersQty = receivings.Count(s => !s.IsReceived) - overdueOrdersQty;

            return new KpiDetail
            {
                CompletedOrdersQty = completedOrdersQty,
                PendingOrdersQty = pendingOrdersQty,
                OverdueOrdersQty = overdueOrdersQty,
            };
        }

        /// <summary>
        /// Rows not yet received fall into none of the counts. Overdue time runs from ReceivedDate,
        /// so a received, not-put-away row with a null ReceivedDate throws
        /// InvalidOperationException.
        /// </summary>
        private KpiDetail CalculatePutawayKpi(IEnumerable<a_receiving> receivings, decimal kpiHours, a_company company, IEnumerable<a_calendar> calendar)
        {
            var completedOrdersQty = receivings.Count(s => s.IsReceived && s.IsPutaway);
            var overdueOrdersQty = receivings.Count(s => s.IsReceived && !s.IsPutaway && GetTotalDuration(s.ReceivedDate.Value, DateTime.Now, company, calendar).TotalHours >= (double)kpiHours);
            var pendingOrdersQty = receivings.Count(s => s.IsReceived && !s.IsPutaway) - overdueOrdersQty;

            return new KpiDetail
            {
                CompletedOrdersQty = completedOrdersQty,
                PendingOrdersQty = pendingOrdersQty,
                OverdueOrdersQty = overdueOrdersQty,
            };
        }

        /// <summary>
        /// Picked rows count as completed. Unpicked rows that are closed count as completed only if
        /// some active detail has PickedQty above zero; otherwise they are left out of every count.
        /// Open unpicked rows are split into overdue or pending by working hours since CreatedDate.
        /// </summary>
        private KpiDetail CalculatePickingKpi(IEnumerable<a_picking> pickings, decimal kpiHours, a_company company, IEnumerable<a_calendar> calendar)
        {
            var completedOrdersQty = pickings.Count(s => s.IsPicked);
            var pendingOrdersQty = 0;
            var overdueOrdersQty = 0;

            foreach (var picking in pickings.Where(s => !s.IsPicked))
            {
                if (picking.IsClosed)
                {
                    // Needs a_picking_detail loaded on closed pickings, because Any is called on
                    // it directly.
                    if (picking.a_picking_detail.Any(s => s.PickedQty > 0 && s.IsActive))
                    {
                        completedOrdersQty++;
                    }
                    continue;
                }

                if (GetTotalDuration(picking.CreatedDate, DateTime.Now, company, calendar).TotalHours >= (double)kpiHours)
                {
                    overdueOrdersQty++;
                }
                else
                {
                    pendingOrdersQty++;
                }
            }

            return new KpiDetail
            {
                CompletedOrdersQty = completedOrdersQty,
                PendingOrdersQty = pendingOrdersQty,
                OverdueOrdersQty = overdueOrdersQty,
            };
        }

        /// <summary>
        /// Works like the receiving KPI but keys on IsIssued. Pending is the unissued count minus
        /// the overdue count.
        /// </summary>
        private KpiDetail CalculateIssuanceKpi(IEnumerable<a_delivery_order> deliveries, decimal kpiHours, a_company company, IEnumerable<a_calendar> calendar)
        {
            var completedOrdersQty = deliveries.Count(s => s.IsIssued);
            var overdueOrdersQty = deliveries.Count(s => !s.IsIssued && (GetTotalDuration(s.CreatedDate, DateTime.Now, company, calendar).TotalHours >= (double)kpiHours));
            var pendingOrdersQty = deliveries.Count(s => !s.IsIssued) - overdueOrdersQty;

            return new KpiDetail
            {
                CompletedOrdersQty = completedOrdersQty,
                PendingOrdersQty = pendingOrdersQty,
                OverdueOrdersQty = overdueOrdersQty,
            };
        }

        /// <summary>
        /// A backorder is an unissued order whose working time since CreatedDate is strictly
        /// greater than the lead time. The KPI methods above use greater-or-equal instead.
        /// TotalOrder counts every order passed in.
        /// </summary>
        private BackorderDetail CalculateBackorder(IEnumerable<a_order> orders, decimal orderLeadTimeHours, a_company company, IEnumerable<a_calendar> calendar)
        {
            var totalOrder = orders.Count();
            var totalBackOrder = orders.Count(s => !s.IsIssued && (GetTotalDuration(s.CreatedDate, DateTime.Now, company, calendar).TotalHours > (double)orderLeadTimeHours));

            return new BackorderDetail
            {
                TotalBackorder = totalBackOrder,
                TotalOrder = totalOrder,
            };
        }

        /// <summary>
        /// Counts issued orders whose working time from CreatedDate to IssuedDate is at most the
        /// lead time. An issued order with a null IssuedDate throws InvalidOperationException.
        /// </summary>
        private FulfillmentDetail CalculateFulfillment(IEnumerable<a_order> orders, decimal orderLeadTimeHours, a_company company, IEnumerable<a_calendar> calendar)
        {
            var totalOrder = orders.Count();
            var totalFinisehdOrder = orders.Count(s => s.IsIssued && (GetTotalDuration(s.CreatedDate, s.IssuedDate.Value, company, calendar).TotalHours <= (double)orderLeadTimeHours));

            return new FulfillmentDetail
            {
                TotalFulfilledOrder = totalFinisehdOrder,
                TotalOrder = totalOrder,
            };
        }

        /// <summary>
        /// The count includes every issued order, but the sum only covers issued orders that have
        /// an IssuedDate. The sum is in working hours and is stored as-is in TotalFulfillmentDays.
        /// </summary>
        private OrderCycleTimeDetail CalculateOrderCycleTime(IEnumerable<a_order> orders, a_company company, IEnumerable<a_calendar> calendar)
        {
            var totalFullfilledOrder = orders.Count(s => s.IsIssued);
            var totalFullfilledOrderCycleTime = orders.Where(s => s.IsIssued && s.IssuedDate.HasValue).Sum(s => GetTotalDuration(s.CreatedDate, s.IssuedDate.Value, company, calendar).TotalHours);

            return new OrderCycleTimeDetail
            {
                TotalFulfillmentDays = (decimal)totalFullfilledOrderCycleTime,
                TotalFulfilledOrder = totalFullfilledOrder,
            };
        }

        /// <summary>
        /// Returns working time between two moments as a TimeSpan in minutes. Example with hours
        /// 08:00–17:00: start Mon 18:30 becomes Tue 08:00, and end Wed 10:00 is unchanged. Partial
        /// days give 9h + 2h = 11h. The whole-day span of 1d2h loses one day, leaving 0 days, so
        /// the result is 660 minutes.
        /// </summary>
        private static TimeSpan GetTotalDuration(DateTime start, DateTime end, a_company company, IEnumerable<a_calendar> calander)
        {
            // The opening time is built on start's date and the closing time on end's date, with
            // seconds set to zero. Both are used when clamping below.
            var companyOpeningTime = new DateTime(start.Year, start.Month, start.Day, company.StartTime.Hours, company.StartTime.Minutes, 0, DateTimeKind.Local);
            var companyClosingTime = new DateTime(end.Year, end.Month, end.Day, company.EndTime.Hours, company.EndTime.Minutes, 0, DateTimeKind.Local);

            //1. set start or end target within company opening and closing time
            if (start.Hour < company.StartTime.Hours)
            {
                // Only the hour is compared. A start inside the opening hour but before its
                // minutes, such as 08:10 with opening at 08:30, is left unchanged.
                TimeSpan diff = companyOpeningTime - start;
                start = start.Add(diff);
            }
            else if (start.Hour >= company.EndTime.Hours)
            {
                // A start at or after the closing hour moves to the opening time on the next
                // calendar day.
                companyOpeningTime = companyOpeningTime.AddDays(1);
                TimeSpan diff = companyOpeningTime - start;
                start = start.Add(diff);
            }

            if (end.Hour >= company.EndTime.Hours)
            {
                // An end at or after the closing hour is pulled back to closing time on the same
                // day.
                TimeSpan diff = end - companyClosingTime;
                end = end.Subtract(diff);
            }
            else if (end.Hour < company.StartTime.Hours)
            {
                // An end before the opening hour moves back to the closing time of the previous
                // calendar day.
                companyClosingTime = companyClosingTime.AddDays(-1);
                TimeSpan diff = end - companyClosingTime;
                end = end.Subtract(diff);
            }

            var total = (double)0;
            // If clamping leaves end at or before start, for example when both fall outside hours
            // on the same evening, the duration is zero.
            if (end > start)
            {
                TimeSpan actualHours;
                // Only day and month are compared for the same-day test. The year is not compared.
                if (start.Date.Day == end.Date.Day && start.Date.Month == end.Date.Month)
                {
                    actualHours = end - start;
                }
                else
                {
                    // For spans over several days, actualHours covers start to closing on the
                    // first day plus opening to end on the last day. The days in between are added
                    // later as whole days.
                    TimeSpan firstDayDiff = new DateTime(start.Year, start.Month, start.Day, company.EndTime.Hours, company.EndTime.Minutes, 0, DateTimeKind.Local) - start;
                    TimeSpan lastDayDiff = end - new DateTime(end.Year, end.Month, end.Day, company.StartTime.Hours, company.StartTime.Minutes, 0, DateTimeKind.Local);
                    actualHours = firstDayDiff + lastDayDiff;
                }

                TimeSpan totalDays = end - start;

                // When end's time of day is not earlier than start's, one day is removed from the
                // elapsed span. This stops the first and last days, already in actualHours, from
                // also adding a whole day.
                if (end.TimeOfDay >= start.TimeOfDay) totalDays = totalDays.Subtract(new TimeSpan(1, 0, 0, 0));
                if (start.Month == end.Month && start.Year == end.Year)
                {
                    // Calendar dates are matched by comparing year, month and day separately, each
                    // against the bounds.
                    var diffCal = calander.Count(s => s.Date.Year >= start.Year && s.Date.Month >= start.Month && s.Date.Day >= start.Day && s.Date.Year <= end.Year && s.Date.Month <= end.Month && s.Date.Day <= end.Day);
                    if (diffCal > 0)
                    {
                        // Calendar hits are subtracted from the whole days. If there are more hits
                        // than whole days, only the whole days are removed, so the day count never
                        // goes below zero.
                        if (totalDays.Days >= diffCal)
                            totalDays = totalDays.Subtract(new TimeSpan(diffCal, 0, 0, 0));
                        else
                            totalDays = totalDays.Subtract(new TimeSpan(totalDays.Days, 0, 0, 0));
                    }
                }
                else if (start.Month != end.Month && start.Year == end.Year)
                {
                    // The two counts together cover start.Date through end.Date, split at the
                    // first day of end's month.
                    var diffCal = calander.Count(s => s.Date.Date >= start.Date && s.Date.Date < new DateTime(end.Year, end.Month, 1));
                    diffCal += calander.Count(s => s.Date.Date >= new DateTime(end.Year, end.Month, 1) && s.Date.Date <= end.Date);
                    if (diffCal > 0)
                    {
                        if (totalDays.Days >= diffCal)
                            totalDays = totalDays.Subtract(new TimeSpan(diffCal, 0, 0, 0));
                        else
                            totalDays = totalDays.Subtract(new TimeSpan(totalDays.Days, 0, 0, 0));
                    }
                }
                else
                {
                    // For spans across years, the split is at January 1 of end's year. The counts
                    // again cover start.Date through end.Date.
                    var diffCal = calander.Count(s => s.Date.Date >= start.Date && s.Date.Date < new DateTime(end.Year, 1, 1));
                    diffCal += calander.Count(s => s.Date.Date >= new DateTime(end.Year, 1, 1) && s.Date.Date <= end.Date);
                    if (diffCal > 0)
                    {
                        if (totalDays.Days >= diffCal)
                            totalDays = totalDays.Subtract(new TimeSpan(diffCal, 0, 0, 0));
                        else
                            totalDays = totalDays.Subtract(new TimeSpan(totalDays.Days, 0, 0, 0));
                    }
                }

                // Only the whole-day part of totalDays is used, and each day adds 540 minutes. Any
                // leftover hours in totalDays are dropped.
                total = (totalDays.Days * 540) + actualHours.TotalMinutes;
            }
            else
            {
                total = 0;
            }

            // The result is returned in minutes. Callers read it through TotalHours.
            return TimeSpan.FromMinutes(total);
        }
    }


}
