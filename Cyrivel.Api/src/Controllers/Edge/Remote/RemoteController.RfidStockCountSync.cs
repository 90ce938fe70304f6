/*
 * Serves edge-client sync pulls for the RFID, receiving-serial and stock-count tables through
 * thirteen GET actions that share one shape. Each action passes lastSyncDate and fullSync
 * unchanged to a matching SyncDatabase fetch, copies a non-null, non-empty result into a typed
 * envelope and sets Success true. A null or empty result and any thrown exception both give
 * Success false with a Message, and the action still returns a JsonResult, so callers must check
 * Success. Errors are logged only when the caller's company has EnableDebugMode on. The
 * SyncDatabase.CompressedTransmission flag picks compressed or plain output for every action
 * alike.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using Cyrivel.Data.Sync;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Returns receiving serial rows for the caller's sync window. lastSyncDate and fullSync
        /// are not validated or combined here; they only reach SyncDatabase.GetReceivingSerials, so
        /// which rows count as changed is decided entirely there. Whether Swagger lists this action
        /// follows the class's IgnoreApi value.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetReceivingSerial(DateTime lastSyncDate, bool fullSync)
        {
            // The envelope starts with Success at its type default, and every branch below sets
            // Success explicitly, so that default never reaches the client.
            var resp = new JsonSyncReceivingSerial();
            // Logger is filled with the controller label, caller IP, username and action name
            // before any work starts, but it writes only from the catch block and only in debug
            // mode.
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetReceivingSerial" };

            // The catch covers only the fetch and the filling of the envelope. Compression and
            // JsonResult creation run after it, so a failure there is not turned into a Success
            // false envelope.
            try
            {
                // `is { } result` matches any non-null value, so a null from the fetch falls to
                // the else branch exactly like an empty list. Example: a window with 3 serials
                // gives Count 3, the list is sent and Success is true; a window with 0 serials
                // goes to the else branch.
                if (await SyncDatabase.GetReceivingSerials(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    // ToList materializes the result into a new list, so the envelope holds
                    // concrete rows rather than a lazy sequence when JsonResult serializes it
                    // later.
                    resp.ReceivingSerials = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    // An empty window is reported as Success false, the same flag a failure gets;
                    // only the Message text tells "nothing to sync" apart from an error.
                    resp.Success = false;
                    resp.Message = "No receiving serial found";
                }
            }
            catch (Exception e)
            {
                // The exception text goes back to the client as the Message. The action itself
                // does not rethrow, so the caller gets a JSON body rather than an unhandled error.
                resp.Success = false;
                resp.Message = e.Message;

                // The company is looked up again for the current user inside the catch. With
                // EnableDebugMode off, the error leaves no log entry and survives only as the
                // Message in the response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                // CompressJson receives the whole envelope, so Success and Message are compressed
                // along with the rows, and a client must decompress before it can read either of
                // them.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // Plain path: the envelope is serialized by JsonResult using the application's
                // configured JSON settings.
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns RFID reader stations through SyncDatabase.GetRfidReaderStations. The flow is the
        /// same as GetReceivingSerial: a null or empty result and an exception both yield Success
        /// false.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRfidStation")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetRfidStation(DateTime lastSyncDate, bool fullSync)
        {
            // A fresh envelope per request, so no rows or messages carry over between calls.
            JsonSyncRfidStation resp = new JsonSyncRfidStation();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetRfidStation" };

            try
            {
                // The same null-or-empty test as in GetReceivingSerial. Example: 2 stations give
                // Count 2 and Success true, while no stations give the "No RFID station found"
                // message.
                if (await SyncDatabase.GetRfidReaderStations(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    // RfidStations receives the rows as the fetch returned them, with no
                    // projection.
                    resp.RfidStations = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No RFID station found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // The raw exception message is exposed to the edge client whether or not debug
                // logging is enabled.
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                // Compression is decided by the same SyncDatabase flag as every other action here,
                // so a client cannot ask for one format per endpoint.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Clients calling this endpoint receive the a_rfid_settings rows as RfidSettings, the list
        /// that the edge's UpsertRfidSetting merges.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRfidSettings")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetRfidSettings(DateTime lastSyncDate, bool fullSync)
        {
            // The envelope type here is JsonIncomingRfidSettings rather than a JsonSync type, but
            // it is filled and returned the same way as the other actions.
            JsonIncomingRfidSettings resp = new JsonIncomingRfidSettings();
            // The Action label "GetRfidSettings" is what tells these log lines apart from the
            // other actions, since all of them use the "RemoteApi" controller label.
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetRfidSettings" };

            try
            {
                // lastSyncDate and fullSync pass straight to SyncDatabase.GetRfidSettings. A null
                // result is treated as empty through the `is { }` pattern.
                if (await SyncDatabase.GetRfidSettings(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    // Each row is copied into a new a_rfid_settings that carries only ConfigId,
                    // RfidStationId, ConfigName, StringValue, IntValue, DateTimeValue and
                    // BitValue. Any other property stays at its default on the new object.
                    // Example: a row with ConfigId 5, IntValue 30 and BitValue true becomes an
                    // object carrying 5, 30 and true, with StringValue and DateTimeValue copied as
                    // they were.
                    resp.RfidSettings = result.Select(s => new a_rfid_settings { ConfigId = s.ConfigId, RfidStationId = s.RfidStationId, ConfigName = s.ConfigName, StringValue = s.StringValue, IntValue = s.IntValue, DateTimeValue = s.DateTimeValue, BitValue = s.BitValue }).ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Success false here does not mean failure. The edge side has to read the
                    // Message to know that there were simply no settings rows in the window.
                    resp.Message = "No RFID settings found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                // The projected list, not the source rows, is what gets compressed and sent.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns RFID readers from SyncDatabase.GetRfidReaders and fills Readers. Its error
        /// handling and compression follow GetReceivingSerial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRfidReader")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetRfidReader(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncRfidReader();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetRfidReader" };

            try
            {
                // Example: if GetRfidReaders yields 4 readers, Readers gets those 4 and Success is
                // true; if it yields null or 0 readers, the else branch sets the "No RFID reader
                // found" message.
                if (await SyncDatabase.GetRfidReaders(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.Readers = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No RFID reader found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // The message and the optional debug log entry are the only traces of the failure.
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns reader configuration rows from SyncDatabase.GetRfidReaderCfgs into ReaderCfgs.
        /// fullSync is passed through unchanged, so any difference between a full and a delta pull
        /// comes from that fetch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRfidReaderCfg")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetRfidReaderCfg(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncRfidReaderCfg();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetRfidReaderCfg" };

            try
            {
                // The result is enumerated by both ToList calls, once for the count and once for
                // the assignment, so the fetch's sequence must be re-enumerable.
                if (await SyncDatabase.GetRfidReaderCfgs(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.ReaderCfgs = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // This message tells the client that the config query returned nothing, as
                    // distinct from an exception message.
                    resp.Message = "No RFID reader config found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns reader log rows from SyncDatabase.GetRfidReaderLogs into ReaderLogs. The
        /// response size grows with the number of log rows in the window, which is where
        /// compression matters most.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRfidReaderLog")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetRfidReaderLog(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncRfidReaderLog();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetRfidReaderLog" };

            try
            {
                // Example: a delta pull whose window holds 1000 log rows returns all 1000 in one
                // envelope. Nothing here pages or caps the list.
                if (await SyncDatabase.GetRfidReaderLogs(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.ReaderLogs = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No RFID reader log found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                // Only this debug check decides whether the failure is logged under the user's
                // company id.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                // Whatever CompressJson returns is what JsonResult serializes, so the client
                // decodes according to the same CompressedTransmission setting.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns raw RFID rows from SyncDatabase.GetRfidRaws into RfidRaws, using the same
        /// null-or-empty rule and the same error path as the other actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRfidRaw")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetRfidRaw(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncRfidRaw();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetRfidRaw" };

            try
            {
                // Both a missing result and an empty one lead to the same Success false response,
                // with the "No RFID reader raw found" text.
                if (await SyncDatabase.GetRfidRaws(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.RfidRaws = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No RFID reader raw found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns rows from SyncDatabase.GetStats into Stats. The window parameters pass through
        /// as received.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetStat")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetStat(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncStat();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStat" };

            try
            {
                // Example: a full sync with 7 stat rows sends all 7 with Success true; an empty
                // window returns Success false with the text in the else branch.
                if (await SyncDatabase.GetStats(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.Stats = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No RFID reader raw found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns stock count rows from SyncDatabase.GetStockCounts into StockCounts. The
        /// extension, parameter and completion tables below are served by separate actions, so a
        /// client pulling a full picture calls each one.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetStockCount")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetStockCount(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncStockCount();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCount" };

            try
            {
                // The same non-null, non-empty gate as the RFID actions. Zero stock counts produce
                // a message rather than an empty list with Success true.
                if (await SyncDatabase.GetStockCounts(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.StockCounts = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No stock count found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns stock count extension rows from SyncDatabase.GetStockCountExts into
        /// StockCountExts, independently of GetStockCount, so the two lists can come from different
        /// moments.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetStockCountExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetStockCountExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncStockCountExt();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCountExt" };

            try
            {
                // Example: 0 extension rows in the window give Success false with the message "No
                // stock count extension found", even though nothing failed.
                if (await SyncDatabase.GetStockCountExts(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.StockCountExts = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No stock count extension found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns stock count parameter rows from SyncDatabase.GetStockCountParams into
        /// StockCountParams.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetStockCountParameter")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetStockCountParameter(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncStockCountParameter resp = new JsonSyncStockCountParameter();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCountParameter" };

            try
            {
                // A null return from GetStockCountParams is absorbed by the pattern match and
                // reported like an empty list.
                if (await SyncDatabase.GetStockCountParams(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.StockCountParams = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No stock count parameter found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns stock count parameter extension rows from SyncDatabase.GetStockCountParamExts
        /// into StockCountParamExts, with the same envelope rules as the parameter action.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetStockCountParameterExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetStockCountParameterExt(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncStockCountParameterExt resp = new JsonSyncStockCountParameterExt();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCountParameterExt" };

            try
            {
                // Rows are sent exactly as fetched. Only GetRfidSettings reshapes its rows before
                // sending.
                if (await SyncDatabase.GetStockCountParamExts(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.StockCountParamExts = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No stock count parameter extension found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }
            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns stock count completion rows from SyncDatabase.GetStockCountComplete into
        /// StockCountCompletes. It is the last of the stock-count pulls and shares their envelope
        /// and compression rules.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetStockCountComplete")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetStockCountComplete(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncStockCountComplete();
            var Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCountComplete" };

            try
            {
                // Example: 2 completion rows give StockCountCompletes with 2 entries and Success
                // true; none give the "No stock count complete found" message.
                if (await SyncDatabase.GetStockCountComplete(lastSyncDate, fullSync) is { } result && result.ToList().Count != 0)
                {
                    resp.StockCountCompletes = result.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No stock count complete found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            //Compress transmission json string first before sending
            if (SyncDatabase.CompressedTransmission)
            {
                // As in every action here, compression wraps the full envelope, message included.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
    }
}
