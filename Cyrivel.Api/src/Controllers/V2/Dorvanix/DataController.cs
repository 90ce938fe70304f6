/*
 * Provides internal maintenance endpoints under api/v2/dorvanix/data, hidden from the API
 * explorer. PatchSummary removes duplicate item/UOM/bin entries, splits the rest into fixed-size
 * batches and, for each batch, gets bin, zone and warehouse summaries from InventoryHelper and
 * bulk-merges each level with its log rows through Dapper Plus, holding _patchSummarySemaphore for
 * the whole run. CheckDuplicateEpc walks a_item_serial in ID windows and logs how many serials
 * repeat in each window. InventoryCalculate loads every serial with its bin and zone, groups them
 * by item and bin, and passes the groups to InventoryHelper.UpdateSummary2. Each action takes the
 * caller's username from IUserService for its log entries.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    [Route("api/v2/dorvanix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class DataController : ControllerBase
    {

        #region --Field--

        /// <summary>
        /// Supplies the caller's username for log entries and, in InventoryCalculate, the company
        /// id passed to the summary update.
        /// </summary>
        private readonly IUserService _userService;

        #endregion

        #region --Constructor--
        public DataController(IUserService userService)
        {
            _userService = userService;
        }

        #endregion

        /// <summary>
        /// Returns Success true once every batch has merged. A validation failure sets status 400
        /// and a message, and an exception is rethrown after the semaphore is released.
        /// </summary>
        [Route("PatchSummary")]
        [ApiKeyOrTokenAuthorize]
        [HttpPost]
        public async Task<JsonResult> PatchSummary(PatchSummaryModel requestBody)
        {
            var resp = new JsonResponse();
            // A Unix-seconds timestamp that tags every log line of this run, so the run's entries
            // can be matched.
            resp.Serial = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            LogHelper Logger = new LogHelper() { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "PatchSummary" };

            // Awaited before validation, so even a rejected request waits for the semaphore. The
            // finally block releases it on each exit path from the try.
            await _patchSummarySemaphore.WaitAsync();
            try
            {
                uint minBatchSize = 5;
                uint maxBatchSize = 2000;

                // BatchSize is compared with uint bounds, so both sides are widened to a common
                // type and a negative size fails the lower check instead of wrapping. Any failed
                // condition falls to the else-if chain below.
                if (requestBody.Details.Any() && requestBody.BatchSize >= minBatchSize && requestBody.BatchSize <= maxBatchSize)
                {
                    Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - Start (Batch Size {requestBody.BatchSize})");

                    int companyId = _userService.GetUserCompanyId();
                    int summaryCount = requestBody.Details.Count;
                    int batchSize = requestBody.BatchSize;
                    int batchCount = 1;

                    Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - Non-Unique Record Count: {summaryCount}");

                    //Check row has duplicate and remove
                    Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - Checking and Removing Duplicated Records...");
                    // Keeps one entry per ItemMasterId, ItemUomId and BinDetail.BinId, taking the
                    // BinDetail of the first occurrence. For example, 12 posted rows with 3
                    // repeats leave 9, and summaryCount is then recounted so batching uses the
                    // unique count.
                    requestBody.Details = requestBody.Details
                        .GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.BinDetail.BinId }).Select(y => new SummaryModelSimple
                        {
                            BinDetail = y.FirstOrDefault().BinDetail,
                            ItemMasterId = y.FirstOrDefault().ItemMasterId,
                            ItemUomId = y.FirstOrDefault().ItemUomId
                        })
                        .ToList();

                    summaryCount = requestBody.Details.Count;

                    Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - Unique Record Count: {summaryCount}");

                    // The Entity Framework context only supplies its connection, which the Dapper
                    // Plus context and the InventoryHelper queries both use.
                    using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                    {
                        using (var context = new DapperPlusContext(connection))
                        {
                            #region --Dapper Plus Entities--

                            // Each summary table is mapped with its identity column and its log
                            // collection ignored, so a parent merge writes only the summary row.
                            context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                            // After an insert or merge, the WarehouseSummaryId produced by the
                            // merge is copied into each child log row, so the chained
                            // AlsoBulkMerge writes the logs with the right parent id.
                            context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });

                            context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                            // Same pattern for zones: ZoneSummaryId is stamped on the zone log
                            // rows before they are merged.
                            context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });

                            context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                            // Same pattern for bins: BinSummaryId is stamped on the bin log rows
                            // before they are merged.
                            context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });

                            #endregion

                            // Processes full batches while more items remain beyond the current
                            // one. For 12 items and batch size 5, batchCount 1 gives 7 and takes
                            // 0–4, batchCount 2 gives 2 and takes 5–9, and batchCount 3 gives -3
                            // and exits. With exactly 10 items, the loop takes only 0–4 and the
                            // tail block takes 5–9.
                            while (summaryCount - (batchSize * batchCount) > 0)
                            {
                                // GetRange with a full batchSize is valid here because the loop
                                // condition ensures that more than batchSize items lie from this
                                // start index onward.
                                var batchSummaries = requestBody.Details.GetRange(batchSize * (batchCount - 1), batchSize);

                                InventorySummary tempSummary = new InventorySummary();

                                // The levels run in the order bin, zone, warehouse, and each
                                // helper is called only after the previous level's merge has run
                                // on the same connection.
                                tempSummary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(batchSummaries, connection).ConfigureAwait(false);

                                if (tempSummary.BinSummaryList.Any())
                                {
                                    // Merges the bin summaries, then their logs, which AfterAction
                                    // has already stamped with parent ids.
                                    context.BulkMerge(tempSummary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }

                                tempSummary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(batchSummaries, connection).ConfigureAwait(false);

                                if (tempSummary.ZoneSummaryList.Any())
                                {
                                    context.BulkMerge(tempSummary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }

                                tempSummary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(batchSummaries, connection).ConfigureAwait(false);

                                if (tempSummary.WarehouseSummaryList.Any())
                                {
                                    context.BulkMerge(tempSummary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                }

                                // Reports the count reached after this batch, for example 10 / 12.
                                Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - Progress: {batchSize * batchCount} / {summaryCount}");

                                batchCount++;
                            }

                            // Tail batch. With 12 items, batchCount is now 3, so the remainder is
                            // 12 - 10 = 2, taken from index 10.
                            if (summaryCount - (batchSize * (batchCount - 1)) > 0)
                            {
                                var batchSummaries = requestBody.Details.GetRange(batchSize * (batchCount - 1), summaryCount - (batchSize * (batchCount - 1)));

                                InventorySummary tempSummary = new InventorySummary();

                                // Repeats the bin, zone, warehouse sequence of the loop body for
                                // the tail slice, so a change to one block needs the same change
                                // in the other.
                                tempSummary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(batchSummaries, connection).ConfigureAwait(false);

                                if (tempSummary.BinSummaryList.Any())
                                {
                                    context.BulkMerge(tempSummary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }

                                tempSummary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(batchSummaries, connection).ConfigureAwait(false);

                                if (tempSummary.ZoneSummaryList.Any())
                                {
                                    context.BulkMerge(tempSummary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }

                                tempSummary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(batchSummaries, connection).ConfigureAwait(false);

                                if (tempSummary.WarehouseSummaryList.Any())
                                {
                                    context.BulkMerge(tempSummary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                }

                                Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - Progress: {summaryCount} / {summaryCount}");
                            }

                            // Set only after all batches have merged. An exception skips it and
                            // propagates through the catch.
                            resp.Success = true;
                            resp.Message = "Patch Summary Completed Successfully";
                        }
                    }
                }
                else if (!requestBody.Details.Any())
                {
                    resp.Success = false;
                    resp.Message = "Detail is empty";
                    Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - {resp.Message}");
                }
                else if (requestBody.BatchSize < minBatchSize)
                {
                    resp.Success = false;
                    resp.Message = $"Batch size must be greater or equal to {minBatchSize}";
                    Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - {resp.Message}");
                }
                else if (requestBody.BatchSize > maxBatchSize)
                {
                    resp.Success = false;
                    resp.Message = $"Batch size must be lesser or equal to {maxBatchSize}";
                    Logger.Log("PatchSummary", $"PatchSummary #{resp.Serial} - {resp.Message}");
                }

                // Each failure branch sets Success false, so it leads to 400 while the body still
                // carries the message.
                if (!resp.Success)
                {
                    Response.StatusCode = 400;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on success, on validation failure and when an exception is rethrown, so a
                // failed run does not leave the semaphore held.
                _patchSummarySemaphore.Release();
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Only logs results. The response reports success without the duplicate serials or their
        /// counts.
        /// </summary>
        [Route("CheckDuplicateEpc")]
        [ApiKeyOrTokenAuthorize]
        [HttpPost]
        public async Task<JsonResult> CheckDuplicateEpc(int StartSerialId = 0)
        {
            JsonSimpleResponse resp = new JsonSimpleResponse();

            LogHelper Logger = new LogHelper() { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "CheckDuplicateEpc" };

            // Negative starts are clamped to 0 so the cast to ulong below cannot wrap.
            if (StartSerialId < 0)
            {
                StartSerialId = 0;
            }

            // The width of the ItemSerialId window that each duplicate query scans.
            uint batchSize = 1000000;

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                ulong startSerialId = (ulong)(StartSerialId);
                string sqlStmt = $"SELECT MAX(ItemSerialId) FROM a_item_serial";

                // The highest ItemSerialId bounds the scan, and windows stop once the start
                // reaches it.
                ulong lastSerialId = await connection.QueryFirstOrDefaultAsync<ulong>(sqlStmt).ConfigureAwait(false);

                Logger.Log("CheckDuplicateEpc", $"CheckDuplicateEpc - Start: {startSerialId}, End: {lastSerialId}");

                // Scans half-open windows [start, start + 1,000,000). Starting from 0 with a
                // maximum of 2,500,000, windows start at 0, 1,000,000 and 2,000,000, and then a
                // start of 3,000,000 ends the loop.
                while (lastSerialId > startSerialId)
                {
                    // Grouping is per window, so a serial is counted when it occurs more than once
                    // among that window's active rows that have an ItemMasterId.
                    sqlStmt = "SELECT Serial FROM a_item_serial WHERE IsActive AND ItemMasterId IS NOT NULL AND ItemSerialId >= @StartSerialId AND ItemSerialId < @EndSerialId GROUP BY Serial HAVING COUNT(*) > 1";
                    var duplicatedSerials = await connection.QueryAsync<string>(sqlStmt, new { StartSerialId = startSerialId, EndSerialId = (startSerialId + batchSize) }).ConfigureAwait(false);

                    Logger.Log("CheckDuplicateEpc", $"CheckDuplicateEpc - Batch Start: {startSerialId}, Batch End: {startSerialId + batchSize}, Duplicate Count: {duplicatedSerials.Count()}");

                    startSerialId += batchSize;
                }

                resp.success = true;
                resp.message = "Operation Completed Successfully";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Loads every item serial without a company filter and rebuilds summaries for all item/bin
        /// pairs found.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("InventoryCalculate")]
        [HttpPost]
        public async Task<JsonResult> InventoryCalculate()
        {

            JsonBatchResponse resp = new JsonBatchResponse();

            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper() { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "InventoryCalculateTest" };

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                using (var context = new CyrivelDataEntities())
                {
                    // The inner joins drop serials without a bin and bins without a zone. The map
                    // links each bin to its serial and each zone to its bin, so each summary's Bin
                    // carries its zone.
                    var data = connection.Query<a_item_serial, a_bin, a_zone, a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId"
                        , map: (header, bin, zone) =>
                        {
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            return header;
                        }, splitOn: "BinId, ZoneId");
                    // Builds one SummaryModel per ItemMasterId and BinId using the first row's
                    // bin. For example, three serials of one item in one bin give one entry.
                    var summaries = data.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(y => new SummaryModel
                    {
                        Bin = y.FirstOrDefault().a_bin,
                        ItemMasterId = y.FirstOrDefault().ItemMasterId

                    }).ToList();

                    // Uses the caller's company id. Success is set once the call returns without
                    // throwing.
                    InventoryHelper.UpdateSummary2(summaries, _userService.GetUserCompanyId());
                    resp.Success = true;
                    resp.Message = "Updated";
                }


            }





            // Returns the batch response, while exceptions from the query or the update propagate
            // to the caller.
            return new JsonResult(resp);
        }







    }



}
