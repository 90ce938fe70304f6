/*
 * Recomputes per-warehouse stock summaries for the item, unit and warehouse combinations in a
 * batch of transaction summaries. Both methods follow the same path: they merge the input by those
 * three keys and query current totals from the database. They then load each matching active
 * summary joined to its highest-id active log row, and update or create the summary and a log row
 * for today in memory. The serial version takes quantity and value from individual serial records,
 * while the zone version takes only quantity from zone summaries. Nothing is written back here;
 * the caller receives the changed or new objects in the returned list.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Produces summaries whose Count and Value equal the in-stock serial totals for each
        /// requested combination, along with an updated or new log row for today.
        /// </summary>
        public static async Task<List<a_warehouse_summary>> GetWarehouseSummarySerialCount(IEnumerable<SummaryModelSimple> transactionSummaries, DbConnection connection)
        {
            List<a_warehouse_summary> summaryList = new List<a_warehouse_summary>();

            // An empty input returns an empty list before any query is built, so neither query
            // ever runs with empty IN lists.
            if (!transactionSummaries.Any())
                return summaryList;

            // Read once, so every item in the batch is compared against and stamped with the same
            // date.
            DateTime cur_date = DateTime.Today;

            // Collapses input rows that share item, unit and warehouse; for example, two rows for
            // item 5, unit 2, warehouse 1 with quantities 3 and 4 become one row with quantity 7,
            // keeping the first row's BinDetail.
            var warehouseTranSummaries = transactionSummaries.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.BinDetail.WarehouseId })
                .Select(f => new SummaryModelSimple
                {
                    BinDetail = f.FirstOrDefault().BinDetail,
                    ItemMasterId = f.FirstOrDefault().ItemMasterId,
                    ItemUomId = f.FirstOrDefault().ItemUomId,
                    TotalQty = f.Sum(x => x.TotalQty)
                }).ToList();

            // These three are deferred selections over the grouped list and are enumerated when
            // Dapper expands them into IN parameters; duplicates are harmless inside an IN list.
            var tranItemMasterIdList = warehouseTranSummaries.Select(x => x.ItemMasterId);
            var tranItemUomIdList = warehouseTranSummaries.Select(x => x.ItemUomId);
            var tranWarehouseIdList = warehouseTranSummaries.Select(x => x.BinDetail.WarehouseId);

            // Each IN filter is applied on its own, so the result can include combinations that
            // were never requested (item A in warehouse 2 when the input had A in 1 and B in 2);
            // the loop below matches on all three keys and ignores the extras.
            var serialCountQry = @"
                                        SELECT
	                                        zone.WarehouseId AS WarehouseId,
                                            iserial.ItemMasterId AS ItemMasterId,
                                            iserial.ItemUomId AS ItemUomId,
                                            SUM(iserial.Qty) AS TotalQty,
                                            SUM(iserial.UnitCost) AS TotalValue
                                        FROM a_item_serial iserial
                                        INNER JOIN a_bin bin
	                                        ON iserial.BinId = bin.BinId
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        WHERE iserial.ItemMasterId IN @ItemMasterIds AND iserial.ItemUomId IN @ItemUomIds AND zone.WarehouseId IN @WarehouseIds
	                                        AND iserial.IsActive AND iserial.IsReceived AND NOT iserial.IsIssued 
                                            AND NOT iserial.IsSold AND NOT iserial.IsDisposed AND NOT iserial.IsWriteOff 
                                            AND NOT iserial.IsPallet
                                        GROUP BY zone.WarehouseId, iserial.ItemMasterId, iserial.ItemUomId
            ";

            // Dapper expands each enumerable into a parameter list for its IN clause and maps the
            // columns by name onto InventorySummaryModel.
            var serialCountList = await connection.QueryAsync<InventorySummaryModel>(serialCountQry, new { ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList, WarehouseIds = tranWarehouseIdList }).ConfigureAwait(false);

            // The inner query picks the highest WarehouseSummaryLogId among active logs for each
            // summary, so each active summary comes back at most once, paired with that single log
            // row.
            var warehouseSummaryQry = @"
                                    SELECT 
	                                    *
                                    FROM a_warehouse_summary wsum
                                    INNER JOIN a_warehouse_summary_log wlog
	                                    ON wsum.WarehouseSummaryId = wlog.WarehouseSummaryId
                                    WHERE wlog.WarehouseSummaryLogId IN 
                                    (
	                                    SELECT
		                                    MAX(wlog.WarehouseSummaryLogId)
	                                    FROM a_warehouse_summary wsum
	                                    INNER JOIN a_warehouse_summary_log wlog
		                                    ON wsum.WarehouseSummaryId = wlog.WarehouseSummaryId
	                                    WHERE wsum.WarehouseId IN @WarehouseIds AND wsum.ItemMasterId IN @ItemMasterIds AND wsum.ItemUomId IN @ItemUomIds 
		                                    AND wsum.IsActive AND wlog.IsActive
	                                    GROUP BY wlog.WarehouseSummaryId
                                    ) AND wsum.WarehouseId IN @WarehouseIds AND wsum.ItemMasterId IN @ItemMasterIds AND wsum.ItemUomId IN @ItemUomIds 
                                        AND wsum.IsActive
            ";

            // SELECT * returns the summary columns before the log columns, and splitting at
            // WarehouseSummaryLogId hands the rest to the log object.
            var warehouseSummaryList = await connection.QueryAsync<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(warehouseSummaryQry, (summary, summary_log) =>
            {
                // A fresh list is built on every row, so the loaded log collection holds just the
                // one highest-id log, not the full history.
                summary.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                summary.a_warehouse_summary_log.Add(summary_log);
                return summary;
            }, new { WarehouseIds = tranWarehouseIdList, ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList }, splitOn: "WarehouseSummaryLogId").ConfigureAwait(false);

            foreach (var model in warehouseTranSummaries)
            {
                // All three keys must match, which filters out the cross-combination rows that the
                // independent IN filters can return.
                var warehouseSummary = warehouseSummaryList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId && x.WarehouseId == model.BinDetail.WarehouseId);
                var warehouseSummarySerialCount = serialCountList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId && x.WarehouseId == model.BinDetail.WarehouseId);

                // An existing summary is overwritten, not incremented, with the current serial
                // totals; when no serial rows match (for example, all serials were issued), Count
                // and Value drop to zero.
                if (warehouseSummary is object)
                {
                    warehouseSummary.Count = warehouseSummarySerialCount is null ? decimal.Zero : warehouseSummarySerialCount.TotalQty;
                    warehouseSummary.Value = warehouseSummarySerialCount is null ? decimal.Zero : warehouseSummarySerialCount.TotalValue;
                    warehouseSummary.UpdatedDate = DateTime.Now;
                }
                else
                {
                    // A summary is created only for a positive serial quantity, so no zero-stock
                    // summary rows are started.
                    if (warehouseSummarySerialCount is object && warehouseSummarySerialCount.TotalQty > decimal.Zero)
                    {
                        warehouseSummary = new a_warehouse_summary
                        {
                            WarehouseId = model.BinDetail.WarehouseId,
                            ItemMasterId = model.ItemMasterId,
                            ItemUomId = model.ItemUomId,
                            Count = warehouseSummarySerialCount.TotalQty,
                            Value = warehouseSummarySerialCount.TotalValue,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        };
                    }
                }

                // A combination with neither an existing summary nor a positive count gets nothing
                // and is left out of the result.
                if (warehouseSummary is object)
                {
                    // This finds today's log only if the single loaded log is active and dated
                    // today; otherwise a new log may be added below.
                    var date_summary = warehouseSummary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                    if (date_summary is object)
                    {
                        // Today's log is refreshed in place with the same totals as the summary,
                        // which can set it to zero.
                        date_summary.Count = warehouseSummarySerialCount is null ? decimal.Zero : warehouseSummarySerialCount.TotalQty;
                        date_summary.Value = warehouseSummarySerialCount is null ? decimal.Zero : warehouseSummarySerialCount.TotalValue;
                        date_summary.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // The only log present is the highest-id one loaded earlier, so its date,
                        // count and value become the BF fields of a new log.
                        var max_serial_date_summary = warehouseSummary.a_warehouse_summary_log.Any() ? warehouseSummary.a_warehouse_summary_log.FirstOrDefault() : null;

                        // With no positive serial quantity, no log is added for today, but the
                        // summary is still returned with its zeroed totals; for example, a summary
                        // whose last log reads 10 on an earlier date ends with Count 0 and no new
                        // log.
                        if (warehouseSummarySerialCount is object && warehouseSummarySerialCount.TotalQty > decimal.Zero)
                        {
                            date_summary = new a_warehouse_summary_log
                            {
                                Date = cur_date,
                                Count = warehouseSummarySerialCount.TotalQty,
                                Value = warehouseSummarySerialCount.TotalValue,
                                BFFromDate = max_serial_date_summary?.Date,
                                BFCount = max_serial_date_summary is object ? max_serial_date_summary.Count : 0,
                                BFValue = max_serial_date_summary is object ? max_serial_date_summary.Value : 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            warehouseSummary.a_warehouse_summary_log.Add(date_summary);
                        }
                    }
                    // Only summaries that were found or created reach this point, so every list
                    // entry carries the refreshed Count.
                    summaryList.Add(warehouseSummary);
                }
            }

            return summaryList;
        }

        /// <summary>
        /// Derives warehouse quantities by summing the active zone summaries for each combination.
        /// It updates only counts and always leaves a log for today on every summary it returns.
        /// </summary>
        public static async Task<List<a_warehouse_summary>> GetWarehouseSummaryFromZoneSummary(IEnumerable<SummaryModelSimple> transactionSummaries, DbConnection connection)
        {
            List<a_warehouse_summary> summaryList = new List<a_warehouse_summary>();

            if (!transactionSummaries.Any())
                return summaryList;

            DateTime cur_date = DateTime.Today;

            // The same merge by item, unit and warehouse as in the serial version, keeping the
            // first row's BinDetail.
            var warehouseTranSummaries = transactionSummaries.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.BinDetail.WarehouseId })
                .Select(f => new SummaryModelSimple
                {
                    BinDetail = f.FirstOrDefault().BinDetail,
                    ItemMasterId = f.FirstOrDefault().ItemMasterId,
                    ItemUomId = f.FirstOrDefault().ItemUomId,
                    TotalQty = f.Sum(x => x.TotalQty)
                }).ToList();

            var tranItemMasterIdList = warehouseTranSummaries.Select(x => x.ItemMasterId);
            var tranItemUomIdList = warehouseTranSummaries.Select(x => x.ItemUomId);
            var tranWarehouseIdList = warehouseTranSummaries.Select(x => x.BinDetail.WarehouseId);

            // Only a count is selected, so TotalValue is never populated, and this method never
            // reads or sets any Value field.
            var serialCountQry = @"
                                        SELECT 
	                                        zone.WarehouseId AS WarehouseId,
                                            zsummary.ItemMasterId AS ItemMasterId,
                                            zsummary.ItemUomId AS ItemUomId,
                                            SUM(zsummary.Count) AS TotalQty
                                        FROM a_zone_summary zsummary
                                        INNER JOIN a_zone zone
	                                        ON zsummary.ZoneId = zone.ZoneId
                                        WHERE zsummary.ItemMasterId IN @ItemMasterIds AND zsummary.ItemUomId IN @ItemUomIds AND zone.WarehouseId IN @WarehouseIds
	                                        AND zsummary.IsActive
                                        GROUP BY zone.WarehouseId, zsummary.ItemMasterId, zsummary.ItemUomId
            ";

            var serialCountList = await connection.QueryAsync<InventorySummaryModel>(serialCountQry, new { ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList, WarehouseIds = tranWarehouseIdList }).ConfigureAwait(false);

            // This joins a derived table of highest log ids instead of using IN, and it lists
            // wsum.* before wlog.* so that the split at WarehouseSummaryLogId separates the two
            // column sets.
            var warehouseSummaryQry = @"
                                    SELECT 
	                                    wsum.*, wlog.*
                                    FROM a_warehouse_summary wsum
                                    INNER JOIN a_warehouse_summary_log wlog
	                                    ON wsum.WarehouseSummaryId = wlog.WarehouseSummaryId
                                    INNER JOIN 
                                    (
	                                    SELECT
		                                    MAX(wlog.WarehouseSummaryLogId) AS WarehouseSummaryLogId
	                                    FROM a_warehouse_summary wsum
	                                    INNER JOIN a_warehouse_summary_log wlog
		                                    ON wsum.WarehouseSummaryId = wlog.WarehouseSummaryId
	                                    WHERE wsum.WarehouseId IN @WarehouseIds AND wsum.ItemMasterId IN @ItemMasterIds AND wsum.ItemUomId IN @ItemUomIds 
		                                    AND wsum.IsActive AND wlog.IsActive
	                                    GROUP BY wlog.WarehouseSummaryId
                                    ) AS temp
	                                    ON wlog.WarehouseSummaryLogId = temp.WarehouseSummaryLogId
                                    WHERE wsum.WarehouseId IN @WarehouseIds AND wsum.ItemMasterId IN @ItemMasterIds AND wsum.ItemUomId IN @ItemUomIds 
	                                    AND wsum.IsActive
            ";

            // Each summary again holds a new single-item log list containing only its highest-id
            // active log.
            var warehouseSummaryList = await connection.QueryAsync<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(warehouseSummaryQry, (summary, summary_log) =>
            {
                summary.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                summary.a_warehouse_summary_log.Add(summary_log);
                return summary;
            }, new { WarehouseIds = tranWarehouseIdList, ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList }, splitOn: "WarehouseSummaryLogId").ConfigureAwait(false);

            foreach (var model in warehouseTranSummaries)
            {
                var warehouseSummary = warehouseSummaryList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId && x.WarehouseId == model.BinDetail.WarehouseId);
                var warehouseSummarySerialCount = serialCountList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId && x.WarehouseId == model.BinDetail.WarehouseId);

                // An existing summary takes the summed zone count, or zero when no active zone
                // summary matched; its Value stays as loaded.
                if (warehouseSummary is object)
                {
                    warehouseSummary.Count = warehouseSummarySerialCount is null ? decimal.Zero : warehouseSummarySerialCount.TotalQty;
                    warehouseSummary.UpdatedDate = DateTime.Now;
                }
                else
                {
                    // As in the serial version, a new summary is started only when the zone total
                    // is positive.
                    if (warehouseSummarySerialCount is object && warehouseSummarySerialCount.TotalQty > decimal.Zero)
                    {
                        warehouseSummary = new a_warehouse_summary
                        {
                            WarehouseId = model.BinDetail.WarehouseId,
                            ItemMasterId = model.ItemMasterId,
                            ItemUomId = model.ItemUomId,
                            Count = warehouseSummarySerialCount.TotalQty,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        };
                    }
                }

                if (warehouseSummary is object)
                {
                    // This matches only when the one loaded log is active and dated today.
                    var date_summary = warehouseSummary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                    if (date_summary is object)
                    {
                        date_summary.Count = warehouseSummarySerialCount is null ? decimal.Zero : warehouseSummarySerialCount.TotalQty;
                        date_summary.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // Whatever the loaded log held is carried into the BF fields of today's
                        // new log.
                        var max_date_summary = warehouseSummary.a_warehouse_summary_log.Any() ? warehouseSummary.a_warehouse_summary_log.FirstOrDefault() : null;

                        // For a positive total, today's log records it along with the
                        // brought-forward count.
                        if (warehouseSummarySerialCount is object && warehouseSummarySerialCount.TotalQty > decimal.Zero)
                        {
                            date_summary = new a_warehouse_summary_log
                            {
                                Date = cur_date,
                                Count = warehouseSummarySerialCount.TotalQty,
                                BFFromDate = max_date_summary?.Date,
                                BFCount = max_date_summary is object ? max_date_summary.Count : 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            warehouseSummary.a_warehouse_summary_log.Add(date_summary);
                        }
                        else
                        {
                            // Unlike the serial version, a log for today is still added with Count
                            // 0; for example, a last log of 8 with a zone total now 0 yields a new
                            // log of Count 0 and BFCount 8.
                            date_summary = new a_warehouse_summary_log
                            {
                                Date = cur_date,
                                Count = 0,
                                BFFromDate = max_date_summary?.Date,
                                BFCount = max_date_summary is object ? max_date_summary.Count : 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            warehouseSummary.a_warehouse_summary_log.Add(date_summary);
                        }
                    }
                    // Every summary returned here has a log dated today, either refreshed or newly
                    // added.
                    summaryList.Add(warehouseSummary);
                }
            }

            return summaryList;
        }
    }
}
