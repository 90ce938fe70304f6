/*
 * Times how fast a number of rows can be read from a_item_serial using one of five strategies, for
 * a single test account. The strategies are Entity Framework with `Take`, Dapper with `LIMIT`, an
 * Entity Framework per-record lookup loop, a Dapper per-record lookup loop, and one Dapper `IN`
 * query on a profiled connection. Two stopwatches run during the read. The method returns a JSON
 * message with both timings and logs it when the company has debug mode on.
 */
using System;
using System.Threading.Tasks;
using JsonDataClass;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;
using MiniProfiler.Integrations;
using StackExchange.Profiling;
using StackExchange.Profiling.Data;
using System.Diagnostics;
using System.Data;
using Dapper;
using System.Linq;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Linq.Expressions;

namespace Cyrivel.Api.Controllers.V1.Development
{
    public partial class SpeedTestController : Controller
    {
        /// <summary>
        /// Takes `totalrecords` as the row limit and `mode` as the strategy, and reports every
        /// outcome, including failures, as a `JsonDefaultResponse` rather than an HTTP error code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Record insertion test")]
        [Route("Dev_RecordQueryTest")]
        [HttpPost]
        public async Task<JsonResult> Dev_RecordQueryTest(int totalrecords, int mode)
        {
            JsonDefaultResponse result = new();

            // The logger is built before the try block so that the success, denial and exception
            // paths can all write to it.
            LogHelper log = new()
            {
                Controller = "Dev_RecordQueryTest",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = ActionType.Query.ToString()
            };

            try
            {
                // Only the user named devtester gets through, and only if `AclHelper` also grants
                // Query access on SpeedTest for this company and client IP.
                if (_userService.GetUsername() == "devtester" && AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Query.ToString(), ControllerType.SpeedTest.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Zero or negative values are rejected before any database work is done.
                    if (totalrecords <= 0)
                    {
                        result.Success = false;
                        result.Message = "Please insert a value for totalrecords!";
                        return new JsonResult(result);
                    }

                    // A positive mode with no matching branch below runs no query, so both timers
                    // report close to zero.
                    if (mode <= 0)
                    {
                        result.Success = false;
                        result.Message = "Please insert a value for mode! (1 to 6)";
                        return new JsonResult(result);
                    }

                    List<a_item_serial> _records = new();

                    // `sw` measures the whole chosen mode, including the first load. `sw_io`
                    // measures only the lookup phase of modes 3 to 5, so it stays at zero in modes
                    // 1 and 2.
                    Stopwatch sw = new();
                    Stopwatch sw_io = new();

                    sw.Start();

                    if (mode == 1)
                    {
                        using CyrivelDataEntities _ctx = new();
                        // Lazy loading is off while the `Take` query materializes the rows and is
                        // switched back on before the context is disposed.
                        _ctx.Configuration.LazyLoadingEnabled = false;

                        _records = _ctx.a_item_serial.Take(totalrecords).ToList();

                        _ctx.Configuration.LazyLoadingEnabled = true;
                    }
                    else if (mode == 2)
                    {
                        using IDbConnection _ctx = GetConnection();

                        // Dapper binds `@totalrecords` from the anonymous object, so the limit is
                        // sent as a parameter.
                        _records = _ctx.Query<a_item_serial>("select * from a_item_serial limit @totalrecords", new { totalrecords }).ToList();
                    }
                    else if (mode == 3)
                    {
                        using CyrivelDataEntities _ctx = new();

                        // The first load is timed only by `sw`. The loop that follows is what
                        // `sw_io` measures.
                        _records = _ctx.a_item_serial.Take(totalrecords).ToList();

                        sw_io.Start();

                        foreach (a_item_serial r in _records)
                        {
                            // Issues one query per loaded row, matching by Serial and filtering
                            // through the a_bin and a_zone navigation properties to warehouse 1.
                            // The result is discarded, so only query time counts.
                            var result_ = _ctx.a_item_serial.Where(s => s.Serial == r.Serial && s.IsReceived == false && s.IsActive == true && s.a_bin.a_zone.WarehouseId == 1).FirstOrDefault();
                        }

                        sw_io.Stop();
                    }
                    else if (mode == 4)
                    {
                        using IDbConnection _ctx = GetConnection();

                        // Only the ids are fetched here. Each id then drives its own joined query
                        // in the loop.
                        var serialIds = _ctx.Query<long>("select ItemSerialId from a_item_serial limit @totalrecords", new { totalrecords }).ToList();

                        sw_io.Start();

                        List<a_item_serial> _fetched = new();

                        foreach (var r in serialIds)
                        {
                            // `QueryFirstOrDefault` yields null when the filters exclude the row,
                            // so `_fetched` can hold null entries.
                            var _serial = _ctx.QueryFirstOrDefault<a_item_serial>("SELECT * FROM a_item_serial a INNER JOIN a_bin b ON a.BinId = b.BinId INNER JOIN a_zone c on b.ZoneId = c.ZoneId WHERE ItemSerialId = @ItemSerialId AND IsReceived AND a.IsActive AND c.WarehouseId = 1", new { ItemSerialId = r });

                            _fetched.Add(_serial);
                        }

                        sw_io.Stop();
                    }
                    else if (mode == 5)
                    {
                        // Wrapping the second connection with the current profiler lets this
                        // mode's queries be captured by MiniProfiler.
                        var profiler = CustomDbProfiler.Current;

                        using (var _ctx = ProfiledDbConnectionFactory.New(GetConnection2(), profiler))
                        {
                            var serialIds = _ctx.Query<long>("select ItemSerialId from a_item_serial limit @totalrecords", new { totalrecords }).ToList();

                            sw_io.Start();

                            // Dapper expands the id list into the `IN` clause, replacing the
                            // per-id round trips of mode 4 with one query.
                            var _fetched_v2 = _ctx.Query<a_item_serial>("select * from a_item_serial a INNER JOIN a_bin b ON a.BinId = b.BinId INNER JOIN a_zone c on b.ZoneId = c.ZoneId where ItemSerialId in @ItemSerialId AND IsReceived AND a.IsActive AND c.WarehouseId = 1", new { ItemSerialId = serialIds }).ToList();

                            sw_io.Stop();
                        }
                    }

                    sw.Stop();

                    TimeSpan ts = sw.Elapsed;
                    TimeSpan ts_io = sw_io.Elapsed;

                    // Format and display the TimeSpan value.
                    string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}:{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                    // Milliseconds are divided by 10 to show hundredths. For example, 1 minute
                    // 2.345 seconds formats as 00:01:02:34.
                    string elapsedTime_io = String.Format("{0:00}:{1:00}:{2:00}:{3:00}", ts_io.Hours, ts_io.Minutes, ts_io.Seconds, ts_io.Milliseconds / 10);

                    result.Success = true;
                    result.Message = $"Mode {mode}: {totalrecords} queried under {elapsedTime} while looping took {elapsedTime_io}";

                    // Results are logged only when the user's company has debug mode enabled.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        log.Log(_userService.GetUserCompanyId(), nameof(Dev_RecordQueryTest), result.Message);
                    }
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        log.Log(_userService.GetUserCompanyId(), nameof(Dev_RecordQueryTest), $"Error: [{result.Message}]");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text is returned to the caller as the message, with Success set to
                // false.
                result.Success = false;
                result.Message = LogHelper.GetExceptionMessage(ex);

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    log.Log(_userService.GetUserCompanyId(), "Dev_RecordInsertionTest", $"Error: [{result.Message}]");
                }
            }

            return new JsonResult(result);
        }
    }
}
