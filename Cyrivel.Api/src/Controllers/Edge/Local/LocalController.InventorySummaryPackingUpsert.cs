/*
 * Receives batches of records uploaded by an edge client and merges them into the database, one
 * table per endpoint. Every action follows the same path. The request body carries a Base64 string
 * of compressed JSON. That string is decoded, decompressed and deserialized into a typed wrapper,
 * and the wrapper's record collection is handed to SyncDatabase.BulkMergeTableData, whose result
 * is returned as JSON. Any exception on that path is swallowed. It is logged only when the
 * caller's company has debug mode enabled, and the client then receives a default-constructed
 * JsonDefaultResponse. The actions share only the injected user service, and this code imposes no
 * order between calls.
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Sync;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController : ControllerBase
    {
        /// <summary>
        /// Merges stock count summary rows. Requires an authenticated caller, and the route is
        /// hidden from the API explorer whenever the IgnoreApi value is true.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertStockCountSummary")]
        public async Task<JsonResult> UpsertStockCountSummary(JsonTransmitModel data)
        {
            // Created before the try so that a failed decode or merge still returns a non-null
            // body. In that case the client gets whatever JsonDefaultResponse's constructor sets,
            // with the default HTTP 200 status of a JsonResult.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            // Logging context is gathered eagerly, before the try. An exception raised while
            // reading the remote address or the username is therefore not handled by this action's
            // catch and surfaces to the framework instead.
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertStockCountSummary)
            };
            try
            {
                // Convert.FromBase64String throws FormatException on malformed input and
                // ArgumentNullException when CompressedBase64Str is null. Both land in the catch
                // below, as does any failure inside DecompressJson.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingStockCountSummary>(Convert.FromBase64String(data.CompressedBase64Str));
                // resp is replaced only when the merge returns; if the merge throws, resp keeps
                // its default value. A null wrapper would make the StockCountSummaries read throw,
                // and that is handled the same way.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.StockCountSummaries);
            }
            catch (Exception ex)
            {
                // Only ex.Message is written, tagged with the company id and the "Data" category.
                // With debug mode off, the failure leaves no record here. Code inside a catch is
                // not itself protected, so an exception from these calls propagates out of the
                // action.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            // Returned on both paths, so a client can tell success from failure only by the
            // contents of resp.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same decode-and-merge flow, for JsonIncomingStockCountVendorBalance payloads, whose rows
        /// sit in StockCountVendorBals.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertStockCountVendorBalance")]
        public async Task<JsonResult> UpsertStockCountVendorBalance(JsonTransmitModel data)
        {
            // Starts as the default response, which is what the client sees if anything below
            // fails.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertStockCountVendorBalance)
            };
            try
            {
                // The wrapper type must match what the client compressed. Nothing here checks the
                // deserialized content before it reaches the merge.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingStockCountVendorBalance>(Convert.FromBase64String(data.CompressedBase64Str));
                // The whole StockCountVendorBals collection goes to the merge in one call. Any
                // per-row outcome is whatever BulkMergeTableData reports in its response.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.StockCountVendorBals);
            }
            catch (Exception ex)
            {
                // The Action set above names this endpoint in the log entry, since the logged text
                // is only the exception message.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges warehouse summary rows from a JsonIncomingWarehouseSummary payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertWarehouseSummary")]
        public async Task<JsonResult> UpsertWarehouseSummary(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertWarehouseSummary)
            };

            // Decoding and merging share one try, so a decoding error and a database error produce
            // the same outward result.
            try
            {
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingWarehouseSummary>(Convert.FromBase64String(data.CompressedBase64Str));
                // WarehouseSummaries is passed as deserialized, with no filtering or deduplication
                // at this layer.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.WarehouseSummaries);
            }
            catch (Exception ex)
            {
                // Logging depends on the company's EnableDebugMode flag as read at the moment of
                // failure.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges rows from JsonIncomingWarehouseSummaryLog, the log counterpart of the warehouse
        /// summary endpoint. The two are separate requests with no ordering enforced here.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertWarehouseSummaryLog")]
        public async Task<JsonResult> UpsertWarehouseSummaryLog(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertWarehouseSummaryLog)
            };

            try
            {
                // Explicitly typed here but otherwise identical to the var-based decoding in the
                // other actions.
                JsonIncomingWarehouseSummaryLog jsonObject =
                    CompressionHelper.DecompressJson<JsonIncomingWarehouseSummaryLog>(Convert.FromBase64String(data.CompressedBase64Str));
                // WarehouseSummaryLogs is sent to the merge exactly as received.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.WarehouseSummaryLogs);
            }
            catch (Exception ex)
            {
                // Error logging is gated on debug mode, as in every action in this class.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges zone summary rows from a JsonIncomingZoneSummary payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertZoneSummary")]
        public async Task<JsonResult> UpsertZoneSummary(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertZoneSummary)
            };

            try
            {
                // Decoding order matters: Base64 is decoded first, then the bytes are decompressed
                // and parsed. A payload that was not compressed before encoding fails at the
                // decompression step.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingZoneSummary>(Convert.FromBase64String(data.CompressedBase64Str));
                // The merge result, including any status it carries, becomes the response as is.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.ZoneSummaries);
            }
            catch (Exception ex)
            {
                // Failures are reported to the client only through the default response; details
                // exist only in the debug log.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges rows from JsonIncomingZoneSummaryLog, independently of the zone summary endpoint.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertZoneSummaryLog")]
        public async Task<JsonResult> UpsertZoneSummaryLog(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertZoneSummaryLog)
            };

            try
            {
                // Deserialized into the log wrapper type; its ZoneSummaryLogs property carries the
                // rows.
                JsonIncomingZoneSummaryLog jsonObject = CompressionHelper
                    .DecompressJson<JsonIncomingZoneSummaryLog>(Convert.FromBase64String(data.CompressedBase64Str));
                // The entire ZoneSummaryLogs collection is handed over in a single bulk call.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.ZoneSummaryLogs);
            }
            catch (Exception ex)
            {
                // Log entries are scoped by company id, taken from the current user.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges bin summary rows from a JsonIncomingBinSummary payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertBinSummary")]
        public async Task<JsonResult> UpsertBinSummary(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertBinSummary)
            };

            try
            {
                // Any exception from decoding, decompression or parsing falls through to the catch
                // without reaching the merge.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingBinSummary>(Convert.FromBase64String(data.CompressedBase64Str));
                // BinSummaries is merged in one call, and its result replaces the default
                // response.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.BinSummaries);
            }
            catch (Exception ex)
            {
                // The message is wrapped in brackets after "Error: " so its bounds are visible in
                // the log text.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges rows from JsonIncomingBinSummaryLog, separately from the bin summary endpoint.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertBinSummaryLog")]
        public async Task<JsonResult> UpsertBinSummaryLog(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertBinSummaryLog)
            };

            try
            {
                // Decodes into JsonIncomingBinSummaryLog, whose BinSummaryLogs property is the
                // only part used.
                JsonIncomingBinSummaryLog jsonObject = CompressionHelper
                    .DecompressJson<JsonIncomingBinSummaryLog>(Convert.FromBase64String(data.CompressedBase64Str));
                // The bulk merge is synchronous within this async action; the only awaited call is
                // the error log.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.BinSummaryLogs);
            }
            catch (Exception ex)
            {
                // Logging is skipped entirely when debug mode is off, so nothing is awaited on
                // that path.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges container rows from a JsonIncomingContainer payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertContainer")]
        public async Task<JsonResult> UpsertContainer(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertContainer)
            };

            try
            {
                // Reads the rows from the Containers property after decoding.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingContainer>(Convert.FromBase64String(data.CompressedBase64Str));
                // Containers goes to the merge unchanged.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.Containers);
            }
            catch (Exception ex)
            {
                // Only the message text is kept, not the exception type or stack trace.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges container detail rows from JsonIncomingContainerDetail, as a separate request
        /// from UpsertContainer.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertContainerDetail")]
        public async Task<JsonResult> UpsertContainerDetail(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertContainerDetail)
            };

            try
            {
                // Deserialized into the detail wrapper; a payload built for another wrapper type
                // is not detected here.
                var jsonObject =
                    CompressionHelper.DecompressJson<JsonIncomingContainerDetail>(Convert.FromBase64String(data.CompressedBase64Str));
                // ContainerDetails is merged with no check that the containers it belongs to were
                // sent first.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.ContainerDetails);
            }
            catch (Exception ex)
            {
                // Error logging here is the same as in the other actions.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges write-off rows from a JsonIncomingWriteOff payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertWriteOff")]
        public async Task<JsonResult> UpsertWriteOff(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertWriteOff)
            };
            try
            {
                // Decoding failures and parse failures both end in the catch below.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingWriteOff>(Convert.FromBase64String(data.CompressedBase64Str));
                // WriteOffs goes to the merge as a single batch.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.WriteOffs);
            }
            catch (Exception ex)
            {
                // The log entry is written under the current user's company id.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges rows from JsonIncomingWriteOffExt, independently of the write-off endpoint.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertWriteOffExt")]
        public async Task<JsonResult> UpsertWriteOffExt(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertWriteOffExt)
            };

            try
            {
                // The WriteOffExts property of this wrapper holds the rows.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingWriteOffExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merged as received; this action does not relate these rows to write-off rows.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.WriteOffExts);
            }
            catch (Exception ex)
            {
                // Failures are visible only when debug mode is on.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges rows from a JsonIncomingWriteOffReason payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertWriteOffReason")]
        public async Task<JsonResult> UpsertWriteOffReason(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertWriteOffReason)
            };
            try
            {
                // The same decode-then-decompress chain as elsewhere, split across lines.
                var jsonObject =
                    CompressionHelper.DecompressJson<JsonIncomingWriteOffReason>(
                        Convert.FromBase64String(data.CompressedBase64Str));
                // WriteOffReasons is passed whole to the merge.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.WriteOffReasons);
            }
            catch (Exception ex)
            {
                // Error logging is gated on debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges rows from a JsonIncomingWriteOffSerial payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertWriteOffSerial")]
        public async Task<JsonResult> UpsertWriteOffSerial(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertWriteOffSerial)
            };
            try
            {
                // WriteOffSerials is read from the decoded wrapper.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingWriteOffSerial>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merged in one call, with no ordering against the write-off endpoint.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.WriteOffSerials);
            }
            catch (Exception ex)
            {
                // Only the exception message is recorded.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges packing rows from a JsonIncomingPacking payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertPacking")]
        public async Task<JsonResult> UpsertPacking(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertPacking)
            };
            try
            {
                // Rows come from the Packings property once decoding succeeds.
                var jsonObject = CompressionHelper.DecompressJson<JsonIncomingPacking>(Convert.FromBase64String(data.CompressedBase64Str));
                // Packings goes to the merge unchanged.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.Packings);
            }
            catch (Exception ex)
            {
                // Error logging is gated on debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges rows from JsonIncomingPackingExt, separately from UpsertPacking.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertPackingExt")]
        public async Task<JsonResult> UpsertPackingExt(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertPackingExt)
            };

            try
            {
                // Decoded into the extension wrapper, whose PackingExts property holds the rows.
                var jsonObject =
                    CompressionHelper.DecompressJson<JsonIncomingPackingExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // The merge result is returned as is.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.PackingExts);
            }
            catch (Exception ex)
            {
                // Failures are logged under this action's name.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges rows from a JsonIncomingPackingSerial payload.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertPackingSerial")]
        public async Task<JsonResult> UpsertPackingSerial(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertPackingSerial)
            };
            try
            {
                // PackingSerials is read from this wrapper after decoding.
                var jsonObject =
                    CompressionHelper.DecompressJson<JsonIncomingPackingSerial>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merged with no ordering against the packing endpoints.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.PackingSerials);
            }
            catch (Exception ex)
            {
                // Error logging is gated on debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges delivery order rows from a JsonIncomingDeliveryOrder payload, following the same
        /// flow as every other action here.
        /// </summary>
        [Authorize]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertDeliveryOrder")]
        public async Task<JsonResult> UpsertDeliveryOrder(JsonTransmitModel data)
        {
            // Default body for the failure path.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpsertDeliveryOrder)
            };
            try
            {
                // DeliveryOrders is the wrapper property that carries the rows.
                var jsonObject =
                    CompressionHelper.DecompressJson<JsonIncomingDeliveryOrder>(Convert.FromBase64String(data.CompressedBase64Str));
                // DeliveryOrders goes to the merge as one batch.
                resp = SyncDatabase.BulkMergeTableData(jsonObject.DeliveryOrders);
            }
            catch (Exception ex)
            {
                // Only the message text is logged, and only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            // The default body on failure, or the merge result on success.
            return new JsonResult(resp);
        }
    }
}
