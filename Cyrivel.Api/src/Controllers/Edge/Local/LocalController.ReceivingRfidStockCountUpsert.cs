/*
 * Accepts batches of records from a sync client for receiving, RFID, statistics and stock-count
 * tables, with one POST action per table and every action built the same way. Each action turns
 * the request's CompressedBase64Str into bytes and decompresses them into a typed incoming
 * wrapper. It then passes one collection from that wrapper to SyncDatabase.BulkMergeTableData, and
 * that call's result becomes the JSON body. If anything inside the try throws, the exception is
 * swallowed and the caller gets a freshly built JsonDefaultResponse instead. An error line is
 * written only when the user's company has EnableDebugMode set.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Sync;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController : ControllerBase
    {
        /// <summary>
        /// The attributes map this action to POST "UpsertReceivingExt" and hide it from the API
        /// explorer, so it is left out of generated Swagger documents even though it has a summary.
        /// Every action in this class shares the same summary text. The only member of the
        /// JsonTransmitModel body that is read is CompressedBase64Str.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertReceivingExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertReceivingExt(JsonTransmitModel data)
        {
            // The response is created before the try, so the method has a value to return
            // whichever step fails. On failure the caller receives this instance with whatever
            // values its constructor sets.
            var resp = new JsonDefaultResponse();
            // The helper is filled in up front with controller, caller IP, username and action so
            // the catch block can use it, although only the failure path reads it. It is built
            // outside the try, so anything thrown while reading the connection or the user service
            // here is not handled by this method's catch.
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertReceivingExt"
            };

            // The order is base64 text to bytes, then decompression and deserialisation into
            // JsonIncomingReceivingExt, then a merge of its ReceivingExts list. If data or the
            // deserialised wrapper is null, the member access throws here and ends in the catch
            // like any other failure.
            try
            {
                // Convert.FromBase64String throws FormatException for text that is not valid
                // base64, and that exception is caught below. The generic argument decides which
                // wrapper type the decompressed JSON is read into.
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingReceivingExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // The merge result replaces the default response. This is the only path on which
                // the caller gets something other than the initial JsonDefaultResponse.
                resp = SyncDatabase.BulkMergeTableData(jsonClass.ReceivingExts);
            }
            catch (Exception ex)
            {
                // The company is looked up only on failure, so successful requests never consult
                // it. Its EnableDebugMode flag decides whether the error is recorded at all.
                var userCompany = _userService.GetUserCompany();

                // With debug mode off, the exception is dropped without any record and the caller
                // still gets the default response.
                if (userCompany.EnableDebugMode)
                {
                    // The entry is written under category "Data" for the company id, which comes
                    // from a separate service call. Only ex.Message is kept, so an exception whose
                    // message is X is stored as "Error: [X]", with no type, stack trace or
                    // payload. This await is the only asynchronous step, so the success path
                    // finishes without awaiting.
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            // The result wraps either the merge result or the default response. Nothing here sets
            // a status code, so a failure is not signalled through the HTTP status.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Works like UpsertReceivingExt, but reads a JsonIncomingReceivingDetail wrapper and
        /// merges its ReceivingDetails collection. The Action value in the log helper matches the
        /// route name, and that value is what tells this action's error lines apart from the
        /// others'.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertReceivingDetail")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertReceivingDetail(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertReceivingDetail"
            };

            try
            {
                // Decoding and decompression both finish before BulkMergeTableData is called. A
                // malformed payload therefore fails before any merge starts.
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingReceivingDetail>(Convert.FromBase64String(data.CompressedBase64Str));
                // The ReceivingDetails collection is passed as it was deserialised, and this
                // action does not filter it, count it or check it for null.
                resp = SyncDatabase.BulkMergeTableData(jsonClass.ReceivingDetails);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingReceivingDetailExt and merges ReceivingDetailExts. Like the other
        /// actions, it catches every Exception type, so errors raised by BulkMergeTableData itself
        /// also become the default response.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertReceivingDetailExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertReceivingDetailExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertReceivingDetailExt"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingReceivingDetailExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // For example, a payload whose ReceivingDetailExts fails inside the merge sends no
                // exception to the client. The client gets the default response, and a log line
                // appears only with debug mode on.
                resp = SyncDatabase.BulkMergeTableData(jsonClass.ReceivingDetailExts);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingReceivingSerial and merges ReceivingSerials. The route, the Action
        /// string, the wrapper type and the collection property all have to agree for this action's
        /// logs and data to line up.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertReceivingSerial")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertReceivingSerial(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertReceivingSerial"
            };

            try
            {
                // Worked trace: a body whose CompressedBase64Str is not valid base64 throws
                // FormatException here. With debug mode on, the log receives "Error: [" plus that
                // exception's message plus "]", and the client still gets the default response.
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingReceivingSerial>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.ReceivingSerials);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingRfidStation and merges RfidStations, first of the RFID group that
        /// follows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertRfidStation")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertRfidStation(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertRfidStation"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingRfidStation>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges the station rows only; no other table is touched by this action.
                resp = SyncDatabase.BulkMergeTableData(jsonClass.RfidStations);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// The wrapper type has a plural name, JsonIncomingRfidSettings, while the route and action
        /// are singular. Its collection property is RfidSettings, so renaming either the type or
        /// the property must keep this pairing intact.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertRfidSetting")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertRfidSetting(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertRfidSetting"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingRfidSettings>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.RfidSettings);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingRfidReader, but its collection property is Readers, without the Rfid
        /// prefix the wrapper type carries.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertRfidReader")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertRfidReader(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertRfidReader"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingRfidReader>(Convert.FromBase64String(data.CompressedBase64Str));
                // Readers is the list passed to the merge; a wrapper that deserialises with
                // Readers null reaches BulkMergeTableData as null, since nothing here checks it.
                resp = SyncDatabase.BulkMergeTableData(jsonClass.Readers);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingRfidReaderLog and merges its ReaderLogs property, which again drops
        /// the Rfid prefix.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertRfidReaderLog")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertRfidReaderLog(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertRfidReaderLog"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingRfidReaderLog>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.ReaderLogs);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingRfidReaderCfg and merges ReaderCfgs. The abbreviation Cfg is shared by
        /// the route, the action, the type and the property.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertRfidReaderCfg")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertRfidReaderCfg(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertRfidReaderCfg"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingRfidReaderCfg>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.ReaderCfgs);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingRfidRaw and merges RfidRaws. Here the property keeps the Rfid prefix,
        /// unlike the Readers, ReaderLogs and ReaderCfgs properties above.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertRfidRaw")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertRfidRaw(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertRfidRaw"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingRfidRaw>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.RfidRaws);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingStat and merges Stats. This is the only action here outside the
        /// receiving, RFID and stock-count groups.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertStat")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertStat(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertStat"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingStat>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.Stats);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingStockCount and merges StockCounts. It is the first of the stock-count
        /// actions, which each carry one related collection.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertStockCount")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertStockCount(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertStockCount"
            };

            try
            {
                // A stock-count payload that decodes but deserialises to a null wrapper throws on
                // the next line's property access, and that failure is handled by the same catch.
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingStockCount>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.StockCounts);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingStockCountExt and merges StockCountExts. The pattern is identical to
        /// the others; only the type and property differ.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertStockCountExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertStockCountExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertStockCountExt"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingStockCountExt>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.StockCountExts);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingStockCountParameter, but its property is the shortened
        /// StockCountParams rather than StockCountParameters.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertStockCountParameter")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertStockCountParameter(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertStockCountParameter"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingStockCountParameter>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.StockCountParams);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingStockCountParameterExt and merges StockCountParamExts, with the same
        /// shortening in the property name as UpsertStockCountParameter.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertStockCountParameterExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertStockCountParameterExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertStockCountParameterExt"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingStockCountParameterExt>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.StockCountParamExts);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingStockCountComplete and merges StockCountCompletes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertStockCountComplete")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertStockCountComplete(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertStockCountComplete"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingStockCountComplete>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.StockCountCompletes);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// The wrapper type is plural, JsonIncomingStockCountCompleteDetails, while the route is
        /// singular. The merged property is StockCountCompleteDetails.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertStockCountCompleteDetail")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertStockCountCompleteDetail(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertStockCountCompleteDetail"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingStockCountCompleteDetails>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.StockCountCompleteDetails);
            }
            catch (Exception ex)
            {
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads JsonIncomingStockCountEntry and merges StockCountEntries, the irregular plural of
        /// the route name.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertStockCountEntry")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertStockCountEntry(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper()
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertStockCountEntry"
            };

            try
            {
                var jsonClass = CompressionHelper.DecompressJson<JsonIncomingStockCountEntry>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(jsonClass.StockCountEntries);
            }
            catch (Exception ex)
            {
                // As in every action here, the company and its id are fetched only inside the
                // catch. Exceptions thrown while fetching them are not caught by this method.
                var userCompany = _userService.GetUserCompany();

                if (userCompany.EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data","Error: [" + ex.Message + "]");
                }
            }

            // The caller receives either the merge result for StockCountEntries or the untouched
            // default response.
            return new JsonResult(resp);
        }
    }
}
