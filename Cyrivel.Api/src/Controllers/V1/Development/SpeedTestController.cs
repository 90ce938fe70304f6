/*
 * Exposes three development-only POST endpoints that time bulk writes to the database and report
 * the durations as text in a JsonDefaultResponse. Each endpoint runs only for the user name
 * devtester and a positive totalrecords. It times a select against a_item_serial, then builds rows
 * in memory and writes them with Dapper Plus BulkInsert on a connection from CyrivelDataEntities.
 * ParallelInsertionTest splits the count into batches and hands each to Insertion on the thread
 * pool, where every batch opens its own connection; the other two endpoints build one list and
 * insert it in a single call. Any exception is caught and turned into an unsuccessful response
 * carrying its message.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.Development
{
    [Route("api/v1/development/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    [Middleware.SwaggerTag(2)]
    public partial class SpeedTestController : Controller
    {
        /// <summary>
        /// Injected service whose GetUsername result gates every endpoint in this controller.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives IUserService through ASP.NET Core dependency injection.
        /// </summary>
        public SpeedTestController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Times a parallel, batched bulk insert of totalrecords a_item_serial rows, returning
        /// Success and a Message listing the query and write durations.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Parallel insertion test")]
        [Route("ParallelInsertionTest")]
        [HttpPost]
        public async Task<JsonResult> ParallelInsertionTest(int totalrecords)
        {
            var result = new JsonDefaultResponse();

            try
            {
                var username = _userService.GetUsername();

                // Only the exact, case-sensitive user name devtester passes, since string ==
                // compares ordinally; anyone else gets Success false with "Not authenticated!" and
                // no database work.
                if (username == "devtester")
                {
                    // A missing totalrecords binds as 0, so zero and negative values both return
                    // here before any connection is created.
                    if (totalrecords <= 0)
                    {
                        result.Success = false;
                        result.Message = "Please insert a value for totalrecords!";
                        return new JsonResult(result);
                    }

                    List<a_item_serial> list = new List<a_item_serial>();

                    Stopwatch QueryTimer = new Stopwatch();
                    Stopwatch LoopTimer = new Stopwatch();
                    Stopwatch WriteTimer = new Stopwatch();

                    // The connection is disposed when this block ends, which is after every
                    // parallel batch has returned.
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        QueryTimer.Start();
                        // Reads at most totalrecords ids; only the time this select takes is
                        // reported.
                        List<long> item_serial_id = connection.Query<long>("select itemserialid from a_item_serial limit @totalrecords", new { totalrecords }).ToList();
                        QueryTimer.Stop();

                        TimeSpan ts = QueryTimer.Elapsed;
                        // Formats as hours:minutes:seconds:hundredths, since Milliseconds / 10
                        // maps 0-999 to 0-99; an elapsed 1.234 s gives 00:00:01:23.
                        string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);

                        // The message is appended to with +=, so the write duration added later
                        // follows this text in the same string.
                        result.Message += "Result for " + totalrecords + " records [Query duration: " + elapsedTime + " ";

                        List<int> batches = new List<int>();
                        int full_batches = totalrecords / 20000;

                        // The loop adds full_batches entries of 20000, and any remainder becomes
                        // one smaller batch. For 45000 that makes 20000, 20000 and 5000. For 100
                        // it makes one batch of 100.
                        for (int i = 0; i < full_batches; i++)
                            batches.Add(20000);
                        if (totalrecords % 20000 > 0)
                            batches.Add(totalrecords % 20000);

                        WriteTimer.Start();

                        // Parallel.ForEach returns only once every batch has finished, so the
                        // write timer measures wall-clock time until the slowest batch completes
                        // while the batches run concurrently.
                        Parallel.ForEach(
                            batches,
                            (int batch) =>
                            {
                                Insertion(batch, connection);
                            }
                        );

                        WriteTimer.Stop();

                        ts = WriteTimer.Elapsed;
                        elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);

                        result.Message += "Write duration: " + elapsedTime + " ";
                    }

                    // Success is set only after the whole using block has completed without
                    // throwing.
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    result.Message = "Not authenticated!";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Assignment replaces any timing text already appended with the exception message.
                result.Message = LogHelper.GetExceptionMessage(ex);
            }

            return new JsonResult(result);
        }

        /// <summary>
        /// Builds batch_count a_item_serial rows in memory and writes them with one BulkInsert call
        /// through a connection it creates itself. Serial and EncodedEPC count from 1 within each
        /// batch, so batches of 20000, 20000 and 5000 give serials 1 to 20000 twice and 1 to 5000
        /// once.
        /// </summary>
        static bool Insertion(int batch_count, DbConnection connection)
        {
            var retval = true;

            // The using declaration disposes this connection when the method returns, so each
            // parallel call holds a separate connection for its own batch.
            using var db_conn = new CyrivelDataEntities().Database.Connection;

            long item_serial_id = 0;
            // Generated once per call, so every row of this batch carries the same Remark, which
            // tells the batches apart in the table.
            string remark = Guid.NewGuid().ToString();
            
            List<a_item_serial> list = new List<a_item_serial>();
           
            try
            {
                for (int i = 1; i <= batch_count; i++)
                {
                    // The counter starts at 0 and is incremented first, so the first row gets
                    // Serial "1".
                    item_serial_id++;

                    a_item_serial new_item_serial = new a_item_serial
                    {
                        BinId = 1,
                        ItemMasterId = 1,
                        ItemUomId = 1,
                        Remark = remark,
                        Serial = item_serial_id.ToString(),
                        EncodedEPC = item_serial_id.ToString(),
                        CreatedDate = DateTime.Now,
                        CreatedBy = 1,
                    };

                    list.Add(new_item_serial);
                }

                // Every row of the batch goes to the database in this one call.
                db_conn.BulkInsert(list);
            }
            catch (Exception ex)
            {
                string exceptionErrorMessage = LogHelper.GetExceptionMessage(ex);
            }

            return retval;
        }

        /// <summary>
        /// Times building totalrecords a_item_serial rows in a single list and writing them with
        /// one BulkInsert, reporting query, loop and write durations.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Item serial table stress test")]
        [Route("ItemSerialStressTest")]
        [HttpPost]
        public async Task<JsonResult> ItemSerialStressTest(int totalrecords)
        {
            var result = new JsonDefaultResponse();

            try
            {
                var username = _userService.GetUsername();

                // Same devtester gate as the parallel test; other users get "Not authenticated!".
                if (username == "devtester")
                {
                    if (totalrecords <= 0)
                    {
                        result.Success = false;
                        result.Message = "Please insert a value for totalrecords!";
                        return new JsonResult(result);
                    }

                    List<a_item_serial> list = new List<a_item_serial>();

                    Stopwatch QueryTimer = new Stopwatch();
                    Stopwatch LoopTimer = new Stopwatch();
                    Stopwatch WriteTimer = new Stopwatch();

                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        QueryTimer.Start();

                        List<long> item_serial_ids = connection.Query<long>("select itemserialid from a_item_serial limit @totalrecords", new { totalrecords }).ToList();

                        QueryTimer.Stop();

                        TimeSpan ts = QueryTimer.Elapsed;
                        string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);

                        result.Message += "Result for " + totalrecords + " records [Query duration: " + elapsedTime + " ";

                        WriteTimer.Start();
                        LoopTimer.Start();

                        long item_serial_id = 0;

                        // Serials run from 1 to totalrecords in one sequence; Remark is not set
                        // here, unlike in Insertion.
                        for (int i = 1; i <= totalrecords; i++)
                        {
                            item_serial_id++;

                            a_item_serial new_item_serial = new a_item_serial
                            {
                                BinId = 1,
                                ItemMasterId = 1,
                                ItemUomId = 1,
                                Serial = item_serial_id.ToString(),
                                EncodedEPC = item_serial_id.ToString(),
                                CreatedDate = DateTime.Now,
                                CreatedBy = 1,
                            };

                            list.Add(new_item_serial);
                        }

                        // The loop timer covers only creating the objects and adding them to the
                        // list, with no database work.
                        LoopTimer.Stop();

                        ts = LoopTimer.Elapsed;
                        elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);

                        result.Message += "Loop duration: " + elapsedTime + " ";

                        WriteTimer.Start();

                        // The whole list is written in one BulkInsert on the request's connection,
                        // with no batching, so 45000 records go in a single call.
                        connection.BulkInsert(list);

                        WriteTimer.Stop();

                        ts = WriteTimer.Elapsed;
                        elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);

                        // The closing bracket ends the text opened by the "Result for" line.
                        result.Message += "Write duration: " + elapsedTime + "]";
                    }

                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    result.Message = "Not authenticated!";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Assignment replaces any timing text already appended with the exception message.
                result.Message = LogHelper.GetExceptionMessage(ex);
            }

            return new JsonResult(result);
        }

        /// <summary>
        /// Times building totalrecords placeholder a_api_queue rows and writing them with one
        /// BulkInsert, reporting durations in the same format as ItemSerialStressTest.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API Queue table stress test")]
        [Route("ApiQueueStressTest")]
        [HttpPost]
        public async Task<JsonResult> ApiQueueStressTest(int totalrecords)
        {
            var result = new JsonDefaultResponse();

            try
            {
                var username = _userService.GetUsername();

                // Same devtester gate as the other endpoints.
                if (username == "devtester")
                {
                    if (totalrecords <= 0)
                    {
                        result.Success = false;
                        result.Message = "Please insert a value for totalrecords!";
                        return new JsonResult(result);
                    }

                    List<a_api_queue> list = new List<a_api_queue>();

                    Stopwatch QueryTimer = new Stopwatch();
                    Stopwatch LoopTimer = new Stopwatch();
                    Stopwatch WriteTimer = new Stopwatch();

                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        QueryTimer.Start();

                        List<long> item_serial_ids = connection.Query<long>("select itemserialid from a_item_serial limit @totalrecords", new { totalrecords }).ToList();

                        QueryTimer.Stop();

                        TimeSpan ts = QueryTimer.Elapsed;
                        string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);

                        result.Message += "Result for " + totalrecords + " records [Query duration: " + elapsedTime + " ";

                        WriteTimer.Start();
                        LoopTimer.Start();

                        long item_serial_id = 0;

                        for (int i = 1; i <= totalrecords; i++)
                        {
                            item_serial_id++;

                            // Every row has the same "-" text in Name, Path, Method and Data, so
                            // only the row count varies with totalrecords.
                            var new_api_queue = new a_api_queue
                            {
                                Name = "-",
                                Path = "-",
                                Method = "-",
                                Data = "-",
                                CreatedDate = DateTime.Now,
                                CreatedBy = 1,
                            };

                            list.Add(new_api_queue);
                        }

                        LoopTimer.Stop();

                        ts = LoopTimer.Elapsed;
                        elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);

                        result.Message += "Loop duration: " + elapsedTime + " ";

                        WriteTimer.Start();

                        // All rows go to the database in one BulkInsert call on the request's
                        // connection.
                        connection.BulkInsert(list);

                        WriteTimer.Stop();

                        ts = WriteTimer.Elapsed;
                        elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}",
                            ts.Hours, ts.Minutes, ts.Seconds,
                            ts.Milliseconds / 10);

                        result.Message += "Write duration: " + elapsedTime + "]";
                    }

                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    result.Message = "Not authenticated!";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Assignment replaces any timing text already appended with the exception message.
                result.Message = LogHelper.GetExceptionMessage(ex);
            }

            return new JsonResult(result);
        }
    }
}
