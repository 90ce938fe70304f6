/*
 * Rebuilds stock summaries and their daily log entries for each zone, item master and unit touched
 * by a set of transaction summaries. The count comes either from live serial records or from
 * existing bin summaries, depending on the method called. Both methods follow the same path: group
 * the input by item master, unit and zone, read the current totals for those keys, read each
 * matching active zone summary with only its newest active log, then reconcile the two in memory.
 * Summaries and logs are changed or created only on the returned objects, and the methods make no
 * database writes of their own.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using Dapper;
using System;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Returns zone summaries whose Count is the summed Qty of serial records in the zone that
        /// are active and received and are not issued, sold, disposed, written off or pallets. A
        /// summary already stored is always returned, even when its count drops to zero, but a new
        /// summary is created only for a positive count. When no log for today exists, a new log is
        /// added only when the count is positive.
        /// </summary>
        public static async Task<List<a_zone_summary>> GetZoneSummarySerialCount
            (IEnumerable<SummaryModelSimple> transactionSummaries, DbConnection connection)
        {
            // The result is returned empty, not null, when there is no input.
            var summaryList = new List<a_zone_summary>();

            // Because of this early return, every IN list passed to the queries below holds at
            // least one value.
            if (!transactionSummaries.Any())
            {
                return summaryList;
            }

            // This is midnight of the local current day, and log dates are compared against this
            // exact value, so a stored log Date matches only if it has no time part.
            var cur_date = DateTime.Today;
            // This collapses the transactions to one entry per item master, unit and zone, so two
            // lines for the same item in different bins of one zone are handled once. BinDetail is
            // taken from the first line of each group, so only its ZoneId holds for the whole
            // group.
            var zoneTranSummaries = transactionSummaries
                    .GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.BinDetail.ZoneId })
                    .Select(f => new SummaryModelSimple
                    {
                        BinDetail = f.FirstOrDefault().BinDetail,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId,
                        ItemUomId = f.FirstOrDefault().ItemUomId,
                        TotalQty = f.Sum(x => x.TotalQty)
                    }).ToList();

            // These are deferred projections over the grouped list, and Dapper expands each one
            // into a parameter list for its IN clause when the query runs. The three IN filters
            // are independent, so the queries can return key combinations that match no group, and
            // the loop below picks out exact matches.
            var tranItemMasterIdList = zoneTranSummaries.Select(x => x.ItemMasterId);
            var tranItemUomIdList = zoneTranSummaries.Select(x => x.ItemUomId);
            var tranZoneIdList = zoneTranSummaries.Select(x => x.BinDetail.ZoneId);

            // get serial qty in bin and zone
            var selSerialQuery = $@"
                                        SELECT 
	                                        bin.ZoneId AS ZoneId,
                                            iserial.ItemMasterId AS ItemMasterId,
                                            iserial.ItemUomId AS ItemUomId,
                                            SUM(iserial.Qty) AS TotalQty
                                        FROM a_item_serial iserial
                                        INNER JOIN a_bin bin
	                                        ON iserial.BinId = bin.BinId
                                        WHERE iserial.ItemMasterId IN @ItemMasterIds AND iserial.ItemUomId IN @ItemUomIds AND bin.ZoneId IN @ZoneIds
	                                        AND iserial.IsActive AND iserial.IsReceived AND NOT iserial.IsIssued 
                                            AND NOT iserial.IsSold AND NOT iserial.IsDisposed AND NOT iserial.IsWriteOff 
                                            AND NOT iserial.IsPallet
                                        GROUP BY bin.ZoneId, iserial.ItemMasterId, iserial.ItemUomId
            ";

            // The query returns one row per zone, item master and unit with the summed serial Qty,
            // and a key with no qualifying serials produces no row at all.
            var serialCountList = await connection.QueryAsync<InventorySummaryModel>(selSerialQuery, new { ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList, ZoneIds = tranZoneIdList }).ConfigureAwait(false);

            // get latest summary in zone and bin
            var zoneSummarySql = $@"
                                    SELECT 
	                                    *
                                    FROM a_zone_summary zsum
                                    INNER JOIN a_zone_summary_log zlog
	                                    ON zsum.ZoneSummaryId = zlog.ZoneSummaryId
                                    WHERE zlog.ZoneSummaryLogId IN 
                                    (
	                                    SELECT
		                                    MAX(zlog.ZoneSummaryLogId)
	                                    FROM a_zone_summary zsum
	                                    INNER JOIN a_zone_summary_log zlog
		                                    ON zsum.ZoneSummaryId = zlog.ZoneSummaryId
	                                    WHERE zsum.ZoneId IN @ZoneIds AND zsum.ItemMasterId IN @ItemMasterIds AND zsum.ItemUomId IN @ItemUomIds 
		                                    AND zsum.IsActive AND zlog.IsActive
	                                    GROUP BY zlog.ZoneSummaryId
                                    ) AND zsum.ZoneId IN @ZoneIds AND zsum.ItemMasterId IN @ItemMasterIds AND zsum.ItemUomId IN @ItemUomIds 
		                                AND zsum.IsActive
            ";

            // Dapper splits each row at ZoneSummaryLogId, filling the summary from the columns
            // before it and the log from the rest. The subquery keeps only the highest active log
            // ID per summary, so each summary comes back once, carrying a fresh list that holds
            // just its newest log.
            var zoneLatestSummaries = await connection.QueryAsync<a_zone_summary, a_zone_summary_log, a_zone_summary>(
                zoneSummarySql,
                (zsum, zlog) => { zsum.a_zone_summary_log = new List<a_zone_summary_log>(); zsum.a_zone_summary_log.Add(zlog); return zsum; },
                new { ZoneIds = tranZoneIdList, ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList }
                , splitOn: "ZoneSummaryLogId").ConfigureAwait(false);

            // There is transaction in target bin or zone
            foreach (var model in zoneTranSummaries)
            {
                // All three keys are matched here because the query results may include
                // combinations that were not in the input.
                var zoneSummary = zoneLatestSummaries.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId
                && x.ItemUomId == model.ItemUomId && x.ZoneId == model.BinDetail.ZoneId);

                var serialCountModel = serialCountList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId
                    && x.ItemUomId == model.ItemUomId && x.ZoneId == model.BinDetail.ZoneId);


                // Zone summary found in db (Zone/ItemMaster found in DB)
                if (zoneSummary != null)
                {
                    // A stored summary is reset to zero when no qualifying serials remain, rather
                    // than keeping its old count.
                    zoneSummary.Count = serialCountModel == null ? 0 : serialCountModel.TotalQty;

                    // UpdatedDate uses the local time including time of day, unlike the date-only
                    // cur_date used for log dates.
                    zoneSummary.UpdatedDate = DateTime.Now;
                }
                // New zone/itemMaster summary not found in DB
                else if (serialCountModel != null && serialCountModel.TotalQty > 0)
                {
                    // With no stored summary and no positive count, zoneSummary stays null and the
                    // key is left out of the result.
                    zoneSummary = new a_zone_summary
                    {
                        ZoneId = model.BinDetail.ZoneId,
                        ItemMasterId = model.ItemMasterId,
                        ItemUomId = model.ItemUomId,
                        Count = serialCountModel.TotalQty,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };
                }

                // after post or undo post there might have some changes in bin summary
                // process sumary only when there is an update in zone/itemMaster summary
                if (zoneSummary != null)
                {


                    // Loaded summaries carry only their newest active log, so this finds today's
                    // log only when that newest log is dated today.
                    var zoneLog = zoneSummary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);


                    // Sumamry log found in db (ie. Date = Today) , just update log
                    if (zoneLog != null)
                    {
                        // Today's log follows the summary and is set to the current count,
                        // including zero.
                        zoneLog.Count = serialCountModel == null ? 0 : serialCountModel.TotalQty;

                        zoneLog.UpdatedDate = DateTime.Now;
                        
                    }
                    // No summary log for today is found, add new log
                    else
                    {
                        // For a loaded summary this is its newest log, and its date and count
                        // become the brought-forward values of the new entry.
                        var prevZoneLog = !zoneSummary.a_zone_summary_log.Any() ? null : zoneSummary.a_zone_summary_log.FirstOrDefault();

                        // When the count is zero or there is no serial row, no log is added for
                        // today, but the summary is still returned with Count zero.
                        if(serialCountModel != null && serialCountModel.TotalQty > 0)
                        {
                                // Example: if the newest log is dated three days ago with Count 12
                                // and the zone now holds 9 serials, the new log has Date today,
                                // Count 9, BFFromDate three days ago and BFCount 12. With no
                                // previous log, BFFromDate is null and BFCount is 0.
                                zoneLog = new a_zone_summary_log
                            {
                                Date = cur_date,
                                Count = serialCountModel.TotalQty,
                                BFFromDate = prevZoneLog?.Date, // previous balance date
                                BFCount = prevZoneLog == null ? 0 : prevZoneLog.Count, // previous balance count
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };


                            zoneSummary.a_zone_summary_log.Add(zoneLog);
                        }


                    }

                    // Every stored or newly created summary reaches the result, whether or not a
                    // log was added or updated.
                    summaryList.Add(zoneSummary);
                }
            }

            // The result holds at most one summary per grouped key, in grouping order.
            return summaryList;
        }

        /// <summary>
        /// Does the same reconciliation as GetZoneSummarySerialCount, but the zone count is the sum
        /// of Count over active bin summaries in the zone's bins. When no log for today is found,
        /// this method always adds one, with Count zero if the bins hold nothing.
        /// </summary>
        public static async Task<List<a_zone_summary>> GetZoneSumaryFromBinSummary
            (IEnumerable<SummaryModelSimple> transactionSummaries, DbConnection connection)
        {
            var summaryList = new List<a_zone_summary>();

            // This early return keeps the IN lists below from being empty.
            if (!transactionSummaries.Any())
            {
                return summaryList;
            }

            var cur_date = DateTime.Today;
            // The input is grouped per item master, unit and zone, and each group keeps the
            // BinDetail of its first line for the ZoneId.
            var zoneTranSummaries = transactionSummaries
                    .GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.BinDetail.ZoneId })
                    .Select(f => new SummaryModelSimple
                    {
                        BinDetail = f.FirstOrDefault().BinDetail,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId,
                        ItemUomId = f.FirstOrDefault().ItemUomId,
                        TotalQty = f.Sum(x => x.TotalQty)
                    }).ToList();

            var tranItemMasterIdList = zoneTranSummaries.Select(x => x.ItemMasterId);
            var tranItemUomIdList = zoneTranSummaries.Select(x => x.ItemUomId);
            var tranZoneIdList = zoneTranSummaries.Select(x => x.BinDetail.ZoneId);

            // get bin summary qty in zone
            var selSerialQuery = $@"
                                        SELECT 
	                                        bin.ZoneId AS ZoneId,
                                            bsummary.ItemMasterId AS ItemMasterId,
                                            bsummary.ItemUomId AS ItemUomId,
                                            SUM(bsummary.Count) AS TotalQty
                                        FROM a_bin_summary bsummary
                                        INNER JOIN a_bin bin
	                                        ON bsummary.BinId = bin.BinId
                                        WHERE bsummary.ItemMasterId IN @ItemMasterIds AND bsummary.ItemUomId IN @ItemUomIds AND bin.ZoneId IN @ZoneIds
	                                        AND bsummary.IsActive
                                        GROUP BY bin.ZoneId, bsummary.ItemMasterId, bsummary.ItemUomId
            ";

            // Despite its name, serialCountList here holds bin summary totals per zone, item
            // master and unit, and a key with no active bin summaries has no row.
            var serialCountList = await connection.QueryAsync<InventorySummaryModel>(selSerialQuery, new { ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList, ZoneIds = tranZoneIdList }).ConfigureAwait(false);

            // get latest summary in zone and bin
            var zoneSummarySql = $@"
                                    SELECT 
	                                    zsum.*, zlog.*
                                    FROM a_zone_summary zsum
                                    INNER JOIN a_zone_summary_log zlog
	                                    ON zsum.ZoneSummaryId = zlog.ZoneSummaryId
                                    INNER JOIN 
                                    (
	                                    SELECT
		                                    MAX(zlog.ZoneSummaryLogId) AS ZoneSummaryLogId
	                                    FROM a_zone_summary zsum
	                                    INNER JOIN a_zone_summary_log zlog
		                                    ON zsum.ZoneSummaryId = zlog.ZoneSummaryId
	                                    WHERE zsum.ZoneId IN @ZoneIds AND zsum.ItemMasterId IN @ItemMasterIds AND zsum.ItemUomId IN @ItemUomIds 
		                                    AND zsum.IsActive AND zlog.IsActive
	                                    GROUP BY zlog.ZoneSummaryId
                                    ) AS temp
	                                    ON zlog.ZoneSummaryLogId = temp.ZoneSummaryLogId
                                    WHERE zsum.ZoneId IN @ZoneIds AND zsum.ItemMasterId IN @ItemMasterIds AND zsum.ItemUomId IN @ItemUomIds 
	                                    AND zsum.IsActive
            ";

            // The newest log per summary is chosen by joining a derived table of maximum log IDs.
            // Listing zsum.* before zlog.* keeps the summary columns ahead of the ZoneSummaryLogId
            // split point, so the mapping gives each summary a one-item list holding that log.
            var zoneLatestSummaries = await connection.QueryAsync<a_zone_summary, a_zone_summary_log, a_zone_summary>(
                zoneSummarySql,
                (zsum, zlog) => { zsum.a_zone_summary_log = new List<a_zone_summary_log>(); zsum.a_zone_summary_log.Add(zlog); return zsum; },
                new { ZoneIds = tranZoneIdList, ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList }
                , splitOn: "ZoneSummaryLogId").ConfigureAwait(false);

            // There is transaction in target bin or zone
            foreach (var model in zoneTranSummaries)
            {
                // All three keys are matched because the independent IN filters can return
                // combinations that were not in the input.
                var zoneSummary = zoneLatestSummaries.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId
                && x.ItemUomId == model.ItemUomId && x.ZoneId == model.BinDetail.ZoneId);

                var serialCountModel = serialCountList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId
                    && x.ItemUomId == model.ItemUomId && x.ZoneId == model.BinDetail.ZoneId);


                // Zone summary found in db (Zone/ItemMaster found in DB)
                if (zoneSummary != null)
                {
                    // When no bin totals are found, a stored summary is reset to zero.
                    zoneSummary.Count = serialCountModel == null ? 0 : serialCountModel.TotalQty;

                    zoneSummary.UpdatedDate = DateTime.Now;
                }
                // New zone/itemMaster summary not found in DB
                else if (serialCountModel != null && serialCountModel.TotalQty > 0)
                {
                    // A new summary is created only for a positive bin total, so an empty zone
                    // with no stored summary is skipped.
                    zoneSummary = new a_zone_summary
                    {
                        ZoneId = model.BinDetail.ZoneId,
                        ItemMasterId = model.ItemMasterId,
                        ItemUomId = model.ItemUomId,
                        Count = serialCountModel.TotalQty,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };
                }

                // after post or undo post there might have some changes in bin summary
                // process sumary only when there is an update in zone/itemMaster summary
                if (zoneSummary != null)
                {


                    // This finds today's log only when the newest active log loaded for the
                    // summary is dated today.
                    var zoneLog = zoneSummary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);


                    // Sumamry log found in db (ie. Date = Today) , just update log
                    if (zoneLog != null)
                    {
                        // An existing log for today is overwritten with the current total,
                        // including zero.
                        zoneLog.Count = serialCountModel == null ? 0 : serialCountModel.TotalQty;

                        zoneLog.UpdatedDate = DateTime.Now;
                        
                    }
                    // No summary log for today is found, add new log
                    else
                    {
                        // The newest log, when there is one, supplies the brought-forward date and
                        // count.
                        var prevZoneLog = !zoneSummary.a_zone_summary_log.Any() ? null : zoneSummary.a_zone_summary_log.FirstOrDefault();

                        // A positive total gives a log with that count.
                        if(serialCountModel != null && serialCountModel.TotalQty > 0)
                        {
                                zoneLog = new a_zone_summary_log
                            {
                                Date = cur_date,
                                Count = serialCountModel.TotalQty,
                                BFFromDate = prevZoneLog?.Date, // previous balance date
                                BFCount = prevZoneLog == null ? 0 : prevZoneLog.Count, // previous balance count
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };


                            zoneSummary.a_zone_summary_log.Add(zoneLog);
                        }
                        else
                        {
                            // Here a zero or missing total still produces today's log. Example: if
                            // the newest log has Count 5 and the bins are now empty, the new log
                            // gets Count 0, BFCount 5 and that log's date as BFFromDate.
                            zoneLog = new a_zone_summary_log
                            {
                                Date = cur_date,
                                Count = 0,
                                BFFromDate = prevZoneLog?.Date, // previous balance date
                                BFCount = prevZoneLog == null ? 0 : prevZoneLog.Count, // previous balance count
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };


                            zoneSummary.a_zone_summary_log.Add(zoneLog);
                        }


                    }

                    // The summary is returned whichever branch ran, now holding its newest loaded
                    // log plus any log added for today.
                    summaryList.Add(zoneSummary);
                }
            }

            // An empty list is returned only when no group had a stored summary or a positive
            // total.
            return summaryList;
        }
    }
}
