/*
 * Computes current stock counts for item master summaries. Incoming transaction summaries are
 * grouped into distinct item and unit-of-measure pairs. Active warehouse summary counts are then
 * summed per pair, and existing item master summaries are loaded together with their latest active
 * log. Each summary's count is set, and a dated log entry is created or updated, with the previous
 * log carried forward. The resulting entities are returned without being written back. A second
 * method records one item master history row through its own entity context.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {

        public static async Task<List<a_item_master_summary>> GetItemMasterSummaryFromWarehouseSummary(IEnumerable<SummaryModelSimple> transactionSummaries,
            int compId, DbConnection connection)
        {
            List<a_item_master_summary> summaryList = new List<a_item_master_summary>();

            // An empty input returns an empty list before any query runs.
            if (!transactionSummaries.Any())
                return summaryList;

            // This is a date-only value, so a log counts as today's only if its Date equals
            // midnight of the current day.
            DateTime cur_date = DateTime.Today;
            // Duplicates collapse into one row per pair, with quantities summed; for example, rows
            // (item 5, uom 2, qty 3) and (item 5, uom 2, qty 4) become one row (5, 2, 7).
            List<SummaryModelSimple> itemMasterTranSummaries = transactionSummaries.GroupBy(x => new
            {
                x.ItemMasterId,
                x.ItemUomId
            })
                .Select(f => new SummaryModelSimple
                {
                    ItemMasterId = f.FirstOrDefault().ItemMasterId,
                    ItemUomId = f.FirstOrDefault().ItemUomId,
                    TotalQty = f.Sum(x => x.TotalQty)
                })
                .ToList();

            IEnumerable<int> tranItemMasterIdList = itemMasterTranSummaries.Select(x => x.ItemMasterId);
            IEnumerable<int> tranItemUomIdList = itemMasterTranSummaries.Select(x => x.ItemUomId);

            // The two IN filters apply independently, so a row whose item and unit come from
            // different input pairs can also be summed; only exact pairs are matched later in the
            // loop.
            var serialCountQry = @"
                                        SELECT 
                                            ItemMasterId AS ItemMasterId,
                                            ItemUomId AS ItemUomId,
                                            SUM(Count) AS TotalQty
                                        FROM a_warehouse_summary
                                        WHERE ItemMasterId IN @ItemMasterIds AND ItemUomId IN @ItemUomIds AND IsActive
                                        GROUP BY ItemMasterId, ItemUomId
            ";
            // Dapper expands each IEnumerable parameter into a list of values for its IN clause.
            IEnumerable<InventorySummaryModel> serialCountList = await connection.QueryAsync<InventorySummaryModel>(serialCountQry, new
            {
                ItemMasterIds = tranItemMasterIdList,
                ItemUomIds = tranItemUomIdList
            }).ConfigureAwait(false);

            // For each active summary, the subquery keeps only its highest active log id, so each
            // summary is joined to a single most recent log row.
            var summaryQry = @"
                                    SELECT 
	                                    *
                                    FROM a_item_master_summary isum
                                    INNER JOIN a_item_master_summary_log ilog
	                                    ON isum.ItemMasterSummaryId = ilog.ItemMasterSummaryId
                                    WHERE ilog.ItemMasterSummaryLogId IN 
                                    (
	                                    SELECT
		                                    MAX(ilog.ItemMasterSummaryLogId)
	                                    FROM a_item_master_summary isum
	                                    INNER JOIN a_item_master_summary_log ilog
		                                    ON isum.ItemMasterSummaryId = ilog.ItemMasterSummaryId
	                                    WHERE isum.ItemMasterId IN @ItemMasterIds AND isum.ItemUomId IN @ItemUomIds 
		                                    AND isum.IsActive AND ilog.IsActive
	                                    GROUP BY ilog.ItemMasterSummaryId
                                    ) AND isum.ItemMasterId IN @ItemMasterIds AND isum.ItemUomId IN @ItemUomIds 
                                        AND isum.IsActive
            ";

            // Columns from ItemMasterSummaryLogId onward map to the log; each row's summary gets a
            // fresh list holding just that one log.
            IEnumerable<a_item_master_summary> existingSummary = await connection.QueryAsync<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>(summaryQry,
                (summary, summary_log) =>
                {
                    summary.a_item_master_summary_log = new List<a_item_master_summary_log>();
                    summary.a_item_master_summary_log.Add(summary_log);
                    return summary;
                }, new
                {
                    ItemMasterIds = tranItemMasterIdList,
                    ItemUomIds = tranItemUomIdList
                }, splitOn: "ItemMasterSummaryLogId").ConfigureAwait(false);


            foreach (var model in itemMasterTranSummaries)
            {
                // Both lookups match on the exact item and unit pair; a null result means that
                // pair has no existing summary or no warehouse rows.
                var s = existingSummary.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId);
                var serialCnt = serialCountList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId);

                if (s != null)
                {
                    // An existing summary is always kept, and its count falls to 0 when no
                    // warehouse rows matched.
                    s.Count = serialCnt == null ? 0 : serialCnt.TotalQty;
                    s.UpdatedDate = DateTime.Now;
                }
                else
                {
                    // A new summary is created only for a positive warehouse total; a pair with no
                    // summary and zero or no stock is skipped entirely.
                    if (serialCnt != null && serialCnt.TotalQty > 0)
                    {
                        s = new a_item_master_summary()
                        {
                            CompanyId = compId,
                            ItemMasterId = model.ItemMasterId,
                            ItemUomId = model.ItemUomId,
                            Count = serialCnt.TotalQty,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        };
                    }
                }

                if (s != null)
                {
                    // log summary
                    var cur_log_date = s.a_item_master_summary_log.FirstOrDefault(l => l.Date == cur_date && l.IsActive);

                    // If today's active log is already loaded, it is overwritten, so repeated runs
                    // on the same day keep a single log per summary.
                    if (cur_log_date != null)
                    {
                        cur_log_date.Count = serialCnt == null ? 0 : serialCnt.TotalQty;   // update
                        cur_log_date.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // For an existing summary this is the latest loaded log, which becomes the
                        // brought-forward source; for example, a log dated yesterday with Count
                        // 10, followed by a count of 12 today, gives a new log with Count 12,
                        // BFCount 10 and BFFromDate set to yesterday.
                        var log_bf = s.a_item_master_summary_log.Any() ? s.a_item_master_summary_log.FirstOrDefault() : null;

                        // The two branches differ only in Count: the warehouse total when it is
                        // positive, otherwise 0.
                        if (serialCnt != null && serialCnt.TotalQty > 0)
                        {
                            a_item_master_summary_log log_new = new a_item_master_summary_log
                            {
                                Date = cur_date,
                                Count = serialCnt.TotalQty,
                                BFFromDate = log_bf?.Date,
                                BFCount = log_bf != null ? log_bf.Count : 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            s.a_item_master_summary_log.Add(log_new);
                        }
                        else
                        {
                            a_item_master_summary_log log_new = new a_item_master_summary_log
                            {
                                Date = cur_date,
                                Count = 0,
                                BFFromDate = log_bf?.Date,
                                BFCount = log_bf != null ? log_bf.Count : 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            s.a_item_master_summary_log.Add(log_new);
                        }
                    }

                    // Both updated and newly created summaries are collected here, and persisting
                    // them is left to the caller.
                    summaryList.Add(s);
                }
            }

            return summaryList;
        }
        /// <summary>
        /// Adds one history row for an item master, stamped with the current local time, using a
        /// context created inside this call.
        /// </summary>
        public static void UpdateItemMasterTransaction(int ItemMasterId, string TranType, string Descrption, string Remark, int UserId)
        {
            CyrivelDataEntities context = new CyrivelDataEntities();
            try
            {
                a_item_master_history imh = new a_item_master_history
                {
                    ItemMasterId = ItemMasterId,
                    TranType = TranType,
                    Description = Descrption,
                    Remark = Remark,                    
                    CreatedBy = UserId,
                    CreatedDate = DateTime.Now
                };

                context.a_item_master_history.Add(imh);
                // SaveChanges writes the row immediately, independent of any connection used by
                // the method above.
                context.SaveChanges();
            }
            catch (Exception)
            {
            }
        }
    }
}
