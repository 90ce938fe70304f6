/*
 * Recomputes per-bin stock counts from serial records and folds them, in memory, into bin summary
 * objects that each carry a log entry for today. Each method first sums quantities over
 * a_item_serial. It then loads the matching bin summaries joined to their newest active log.
 * Finally it walks the input summaries to update or create a summary and today's log. Both methods
 * issue only SELECT queries, so the returned objects carry the changes for the caller. The second
 * method also keys everything by Batch, alongside bin, item and UOM.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Dapper;
using Cyrivel.Core.V2.Models;
using System.Transactions;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Keys each input by bin, item master and UOM, and ignores Batch when matching. A key gets
        /// a summary in the result when one already exists or when its serial total is positive, so
        /// a key with neither yields nothing.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<a_bin_summary>> GetBinSummarySerialCount(IEnumerable<SummaryModelSimple> transactionSummaries, DbConnection connection)
        {
            var summaryList = new List<a_bin_summary>();

            // Empty input returns an empty list before either query runs.
            if (!transactionSummaries.Any())
            {
                return summaryList;
            }

            // Read once, so every log matched or created in this call uses the same day even if
            // the loop runs past midnight.
            var cur_date = DateTime.Today;

            // These three lists feed separate IN filters, so the queries match any combination of
            // the ids, not only the given triples. The loop below narrows the results back to
            // exact triples.
            var tranItemMasterIdList = transactionSummaries.Select(x => x.ItemMasterId);
            var tranItemUomIdList = transactionSummaries.Select(x => x.ItemUomId);
            var tranBinIdList = transactionSummaries.Select(x => x.BinDetail.BinId);

            // Sums Qty per bin, item and UOM over serials that are active and received and are not
            // issued, sold, disposed, written off or pallets. For example, two such serials with
            // Qty 3 and 2 in one bin give TotalQty 5.
            var q = @" 
                                        SELECT 
	                                        BinId, 
                                            ItemMasterId,
                                            ItemUomId,
                                            SUM(Qty) AS TotalQty
                                        FROM a_item_serial 
                                        WHERE ItemMasterId IN @ItemMasterIds AND ItemUomId IN @ItemUomIds AND BinId IN @BinIds
	                                        AND IsActive AND IsReceived AND NOT IsIssued 
                                            AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff 
                                            AND NOT IsPallet
                                        GROUP BY BinId, ItemMasterId, ItemUomId
            ";

            var serialCountList = await connection.QueryAsync<InventorySummaryModel>(q, new {ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList, BinIds = tranBinIdList})
                                                  .ConfigureAwait(false);

            // The inner query takes the highest BinSummaryLogId among the active logs of each
            // active summary, and the outer join keeps only that log row. Each summary therefore
            // comes back once, with its latest log. A summary with no active log is dropped by the
            // inner joins.
            var stockSummaryQuery = @"
                                    SELECT 
	                                    bsum.*, blog.*
                                    FROM a_bin_summary bsum
                                    INNER JOIN a_bin_summary_log blog
	                                    ON bsum.BinSummaryId = blog.BinSummaryId
                                    INNER JOIN 
                                    (
	                                    SELECT
		                                    MAX(blog.BinSummaryLogId) AS BinSummaryLogId
	                                    FROM a_bin_summary bsum
	                                    INNER JOIN a_bin_summary_log blog
		                                    ON bsum.BinSummaryId = blog.BinSummaryId
	                                    WHERE bsum.BinId IN @BinIds AND bsum.ItemMasterId IN @ItemMasterIds AND bsum.ItemUomId IN @ItemUomIds 
		                                    AND bsum.IsActive AND blog.IsActive
	                                    GROUP BY blog.BinSummaryId
                                    ) AS temp
	                                    ON blog.BinSummaryLogId = temp.BinSummaryLogId
                                    WHERE bsum.BinId IN @BinIds AND bsum.ItemMasterId IN @ItemMasterIds AND bsum.ItemUomId IN @ItemUomIds 
	                                    AND bsum.IsActive
            ";

            // Dapper maps the columns before BinSummaryLogId to the summary and the rest to the
            // log. The lambda gives each summary a fresh list holding just that one log, which
            // later serves as the carry-forward source.
            var binSummary = await connection.QueryAsync<a_bin_summary, a_bin_summary_log, a_bin_summary>(stockSummaryQuery, (summary, summary_log) =>
            {
                summary.a_bin_summary_log = new List<a_bin_summary_log>();
                summary.a_bin_summary_log.Add(summary_log);
                return summary;
            },
            new { ItemMasterIds = tranItemMasterIdList, ItemUomIds=tranItemUomIdList, BinIds = tranBinIdList},
            splitOn: "BinSummaryLogId")
                                                   .ConfigureAwait(false);

            foreach (var model in transactionSummaries)
            {
                // Falls back to summaryList so that a key repeated in the input reuses a summary
                // created for it on an earlier pass. Because Batch is not matched, the first row
                // for the bin, item and UOM is taken whatever its Batch.
                var summary = binSummary.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId && x.BinId == model.BinDetail.BinId)
                    ?? summaryList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId && x.BinId == model.BinDetail.BinId);

                // No row here means no qualifying serials, and the code below treats that as a
                // count of zero.
                var count = serialCountList.FirstOrDefault(x =>
                    x.ItemMasterId == model.ItemMasterId &&
                    x.ItemUomId == model.ItemUomId &&
                    x.BinId == model.BinDetail.BinId);

                // An existing summary is always refreshed, dropping to 0 when no serials remain. A
                // new summary is created only for a positive total.
                if (summary != null)
                {
                    summary.Count = (count == null) ? 0 : count.TotalQty;
                    summary.UpdatedDate = DateTime.Now;
                }
                else if (count != null && count.TotalQty > 0)
                {
                    // Batch is copied from the input, although the total above was summed across
                    // all batches.
                    summary = new a_bin_summary()
                    {
                        BinId = model.BinDetail.BinId,
                        ItemMasterId = model.ItemMasterId,
                        ItemUomId = model.ItemUomId,
                        Batch = model.Batch,
                        Count = count.TotalQty,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };
                }

                if (summary != null)
                {
                    // Matches a log already dated today, so a second run on the same day updates
                    // that entry instead of adding another.
                    var log = summary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive == true);

                    if (log != null)
                    {
                        log.Count = (count == null) ? 0 : count.TotalQty;
                        log.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // For a summary loaded by the query, this is its latest active log, whose
                        // Date and Count become the brought-forward values.
                        var lastLog = summary.a_bin_summary_log.Any() ? summary.a_bin_summary_log.FirstOrDefault() : null;

                        // The two branches differ only in Count: the serial total when positive,
                        // otherwise 0. Example: a latest log dated yesterday with Count 12, plus
                        // today's total of 15, gives a log with Date today, Count 15, BFFromDate
                        // yesterday and BFCount 12.
                        if (count != null && count.TotalQty > 0)
                        {
                            log = new a_bin_summary_log()
                            {
                                Date = cur_date,
                                Count = count.TotalQty,
                                BFFromDate = lastLog?.Date,
                                BFCount = lastLog?.Count ?? 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            summary.a_bin_summary_log.Add(log);
                        }
                        else
                        {
                            // Reached only for a summary found by the lookup whose stock is no
                            // longer positive. It records a zero log with the previous count
                            // carried forward; with no earlier log, BFFromDate is null and BFCount
                            // is 0.
                            log = new a_bin_summary_log()
                            {
                                Date = cur_date,
                                Count = 0,
                                BFFromDate = lastLog?.Date,
                                BFCount = lastLog?.Count ?? 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            summary.a_bin_summary_log.Add(log);
                        }
                    }

                    // Added once per input, so the list follows the input order.
                    summaryList.Add(summary);
                }

            }

            // The summaries that came from the query are the same instances Dapper produced,
            // changed in place.
            return summaryList;
        }

        /// <summary>
        /// Follows the same flow as the method above, but Batch is part of every key. Serials are
        /// summed per batch, and summaries and counts match only on an equal Batch, so each batch
        /// of an item in a bin gets its own summary and log chain.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<a_bin_summary>> GetBinSummarySerialCountWithBatch(IEnumerable<SummaryModelSimple> transactionSummaries, DbConnection connection)
        {
            var summaryList = new List<a_bin_summary>();

            if (!transactionSummaries.Any())
            {
                return summaryList;
            }

            var cur_date = DateTime.Today;

            var tranItemMasterIdList = transactionSummaries.Select(x => x.ItemMasterId);
            var tranItemUomIdList = transactionSummaries.Select(x => x.ItemUomId);
            var tranBinIdList = transactionSummaries.Select(x => x.BinDetail.BinId);

            // Adding Batch to the grouping yields one total per batch. For example, Qty 3 in one
            // batch and 2 in another give two rows, of 3 and 2, rather than one row of 5.
            var q = @" 
                                        SELECT 
	                                        BinId, 
                                            ItemMasterId,
                                            ItemUomId,
                                            Batch,
                                            SUM(Qty) AS TotalQty
                                        FROM a_item_serial 
                                        WHERE ItemMasterId IN @ItemMasterIds AND ItemUomId IN @ItemUomIds AND BinId IN @BinIds
	                                        AND IsActive AND IsReceived AND NOT IsIssued 
                                            AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff 
                                            AND NOT IsPallet
                                        GROUP BY BinId, ItemMasterId, ItemUomId, Batch
            ";

            var serialCountList = await connection.QueryAsync<InventorySummaryModel>(q, new { ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList, BinIds = tranBinIdList })
                                                  .ConfigureAwait(false);

            // This query does not filter on Batch, so summaries for other batches of the same bin,
            // item and UOM are loaded too. The Batch comparison in the loop then leaves them out.
            var stockSummaryQuery = @"
                                    SELECT 
	                                    bsum.*, blog.*
                                    FROM a_bin_summary bsum
                                    INNER JOIN a_bin_summary_log blog
	                                    ON bsum.BinSummaryId = blog.BinSummaryId
                                    INNER JOIN 
                                    (
	                                    SELECT
		                                    MAX(blog.BinSummaryLogId) AS BinSummaryLogId
	                                    FROM a_bin_summary bsum
	                                    INNER JOIN a_bin_summary_log blog
		                                    ON bsum.BinSummaryId = blog.BinSummaryId
	                                    WHERE bsum.BinId IN @BinIds AND bsum.ItemMasterId IN @ItemMasterIds AND bsum.ItemUomId IN @ItemUomIds 
		                                    AND bsum.IsActive AND blog.IsActive
	                                    GROUP BY blog.BinSummaryId
                                    ) AS temp
	                                    ON blog.BinSummaryLogId = temp.BinSummaryLogId
                                    WHERE bsum.BinId IN @BinIds AND bsum.ItemMasterId IN @ItemMasterIds AND bsum.ItemUomId IN @ItemUomIds 
	                                    AND bsum.IsActive
            ";

            var binSummary = await connection.QueryAsync<a_bin_summary, a_bin_summary_log, a_bin_summary>(stockSummaryQuery, (summary, summary_log) =>
            {
                summary.a_bin_summary_log = new List<a_bin_summary_log>();
                summary.a_bin_summary_log.Add(summary_log);
                return summary;
            },
            new { ItemMasterIds = tranItemMasterIdList, ItemUomIds = tranItemUomIdList, BinIds = tranBinIdList },
            splitOn: "BinSummaryLogId")
                                                   .ConfigureAwait(false);

            foreach (var model in transactionSummaries)
            {
                // A summary for the same bin, item and UOM but a different Batch does not match. A
                // new batch therefore gets its own summary once its total is positive.
                var summary = binSummary.FirstOrDefault(x => 
                            x.ItemMasterId == model.ItemMasterId && 
                            x.ItemUomId == model.ItemUomId && 
                            x.BinId == model.BinDetail.BinId &&
                            x.Batch == model.Batch)
                    ?? summaryList.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ItemUomId == model.ItemUomId && x.BinId == model.BinDetail.BinId && x.Batch == model.Batch);

                // The count must share the Batch as well, so a summary whose batch has no
                // remaining serials is set to 0.
                var count = serialCountList.FirstOrDefault(x =>
                    x.ItemMasterId == model.ItemMasterId &&
                    x.ItemUomId == model.ItemUomId &&
                    x.BinId == model.BinDetail.BinId &&
                    x.Batch == model.Batch);

                if (summary != null)
                {
                    summary.Count = (count == null) ? 0 : count.TotalQty;
                    summary.UpdatedDate = DateTime.Now;
                }
                else if (count != null && count.TotalQty > 0)
                {
                    summary = new a_bin_summary()
                    {
                        BinId = model.BinDetail.BinId,
                        ItemMasterId = model.ItemMasterId,
                        ItemUomId = model.ItemUomId,
                        Batch = model.Batch,
                        Count = count.TotalQty,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };
                }

                // Only a summary matched or created for this exact batch reaches this point.
                // Today's log and its brought-forward values therefore stay within one batch.
                if (summary != null)
                {
                    var log = summary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive == true);

                    if (log != null)
                    {
                        log.Count = (count == null) ? 0 : count.TotalQty;
                        log.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // A loaded summary holds only its newest active log, so this is the
                        // previous entry for the same batch.
                        var lastLog = summary.a_bin_summary_log.Any() ? summary.a_bin_summary_log.FirstOrDefault() : null;

                        if (count != null && count.TotalQty > 0)
                        {
                            log = new a_bin_summary_log()
                            {
                                Date = cur_date,
                                Count = count.TotalQty,
                                BFFromDate = lastLog?.Date,
                                BFCount = lastLog?.Count ?? 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            summary.a_bin_summary_log.Add(log);
                        }
                        else
                        {
                            log = new a_bin_summary_log()
                            {
                                Date = cur_date,
                                Count = 0,
                                BFFromDate = lastLog?.Date,
                                BFCount = lastLog?.Count ?? 0,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            summary.a_bin_summary_log.Add(log);
                        }
                    }

                    summaryList.Add(summary);
                }

            }

            return summaryList;
        }
    }
}
