/*
 * Receives batches of records pushed to the local API, each sent as Base64 text holding compressed
 * JSON, and merges them into the store that matches the endpoint. Every action follows the same
 * path: decode the Base64 string, decompress and deserialize it into an incoming wrapper type,
 * take that wrapper's record collection, and pass it to SyncDatabase.BulkMergeTableData, whose
 * JsonDefaultResponse becomes the reply. The actions share no state beyond the injected user
 * service, which supplies the username and company used for logging. Any exception during decode,
 * decompression or merge is caught and written to the log only when the caller's company has debug
 * mode enabled. In that case the caller receives the response object created at the start of the
 * action.
 */
using System;
using System.Threading.Tasks;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Cyrivel.Data.Model;
using Cyrivel.Data.Sync;
using Cyrivel.Core;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Models;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.SwaggerGen;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using System.Linq.Expressions;
using Z.Dapper.Plus;
using System.Transactions;
using Dapper;
using Cyrivel.Sync;
using Cyrivel.Core.Helpers;


namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController : ControllerBase
    {
        /// <summary>
        /// Every action in this group requires an authenticated caller and accepts POST at a route
        /// with its own name. Whether it appears in the API explorer depends on the IgnoreApi
        /// constant they all share. This action merges delivery order extension records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDeliveryOrderExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDeliveryOrderExt(JsonTransmitModel data)
        {
            // The default response is created before the try so that it is what gets returned if
            // any later step throws; only a completed merge replaces it.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            // The logger is built on every call, success or failure, and records the remote IP,
            // the current username and the action name that tag a later error entry. Because it is
            // built outside the try, anything thrown while building it is not handled by the catch
            // below.
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDeliveryOrderExt" };

            try
            {
                // The order of steps is fixed: the Base64 text must become bytes before
                // CompressionHelper can decompress them and read them into the typed wrapper.
                // Convert.FromBase64String throws on a null or malformed string, and that
                // exception lands in the catch.
                JsonIncomingDeliveryOrderExt incomingData = CompressionHelper.DecompressJson<JsonIncomingDeliveryOrderExt>(Convert.FromBase64String(data.CompressedBase64Str));

                // The whole DeliveryOrderExts collection goes to the bulk merge in a single call,
                // and the response that call returns is handed straight back to the caller.
                resp = SyncDatabase.BulkMergeTableData(incomingData.DeliveryOrderExts);
            }
            catch (Exception ex)
            {
                // The company setting is read only after a failure. With debug mode off, the error
                // leaves no entry here and the caller simply gets the default response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Only the exception message is recorded, wrapped in brackets, under the
                    // caller's company id and the "Data" category; the stack trace is not kept.
                    // This await is the only asynchronous step, so a successful call completes
                    // without yielding.
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // JsonResult serializes whatever object resp holds. Success and failure therefore
            // reach the caller in the same shape and differ only in that object's contents.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges delivery order detail rows with the same decode, decompress and merge sequence as
        /// UpsertDeliveryOrderExt. Only the wrapper type and the collection taken from it differ.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDeliveryOrderDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDeliveryOrderDetail(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDeliveryOrderDetail" };

            try
            {
                // The sender must compress a JsonIncomingDeliveryOrderDetail payload, because the
                // generic argument fixes the type the decompressed JSON is read into.
                JsonIncomingDeliveryOrderDetail incomingData = CompressionHelper.DecompressJson<JsonIncomingDeliveryOrderDetail>(Convert.FromBase64String(data.CompressedBase64Str));

                // DeliveryOrderDetails is passed on as received; this action does no filtering or
                // validation of its rows.
                resp = SyncDatabase.BulkMergeTableData(incomingData.DeliveryOrderDetails);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges delivery order serial records. The action name given to the logger below is what
        /// separates this endpoint's error entries from those of its siblings.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDeliveryOrderSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDeliveryOrderSerial(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDeliveryOrderSerial" };

            try
            {
                // The serial records arrive in the DeliveryOrderSerials collection of
                // JsonIncomingDeliveryOrderSerial.
                JsonIncomingDeliveryOrderSerial incomingData = CompressionHelper.DecompressJson<JsonIncomingDeliveryOrderSerial>(Convert.FromBase64String(data.CompressedBase64Str));

                // If decompression succeeds but the merge throws, the assignment never completes
                // and resp still holds the default object from the top of the method.
                resp = SyncDatabase.BulkMergeTableData(incomingData.DeliveryOrderSerials);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges discrepancy header records through the shared bulk merge path.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDiscrepancy")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDiscrepancy(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDiscrepancy" };

            try
            {
                // The payload is read as JsonIncomingDiscrepancy, and its Discrepancies collection
                // is the only part of it used.
                JsonIncomingDiscrepancy incomingData = CompressionHelper.DecompressJson<JsonIncomingDiscrepancy>(Convert.FromBase64String(data.CompressedBase64Str));

                // The action does not inspect the merge response; it only forwards it, so any
                // per-record outcome is reported solely through that object.
                resp = SyncDatabase.BulkMergeTableData(incomingData.Discrepancies);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges discrepancy extension records as the Ext counterpart of UpsertDiscrepancy. The
        /// two endpoints run independently, so the caller decides the order in which headers and
        /// extensions are applied.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDiscrepancyExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDiscrepancyExt(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDiscrepancyExt" };

            try
            {
                // The body must decompress to JsonIncomingDiscrepancyExt, whose DiscrepancyExts
                // list is merged below.
                JsonIncomingDiscrepancyExt incomingData = CompressionHelper.DecompressJson<JsonIncomingDiscrepancyExt>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(incomingData.DiscrepancyExts);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges discrepancy detail rows taken from a JsonIncomingDiscrepancyDetail payload.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDiscrepancyDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDiscrepancyDetail(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDiscrepancyDetail" };

            try
            {
                JsonIncomingDiscrepancyDetail incomingData = CompressionHelper.DecompressJson<JsonIncomingDiscrepancyDetail>(Convert.FromBase64String(data.CompressedBase64Str));

                // The DiscrepancyDetails collection is forwarded whole; nothing here splits it
                // into smaller batches.
                resp = SyncDatabase.BulkMergeTableData(incomingData.DiscrepancyDetails);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges discrepancy detail extension rows, following the same steps as the plain detail
        /// endpoint.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDiscrepancyDetailExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDiscrepancyDetailExt(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDiscrepancyDetailExt" };

            try
            {
                // The payload type is JsonIncomingDiscrepancyDetailExt, and its
                // DiscrepancyDetailExts list is the data merged.
                JsonIncomingDiscrepancyDetailExt incomingData = CompressionHelper.DecompressJson<JsonIncomingDiscrepancyDetailExt>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(incomingData.DiscrepancyDetailExts);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges discrepancy serial records sent as a JsonIncomingDiscrepancySerial payload.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDiscrepancySerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDiscrepancySerial(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDiscrepancySerial" };

            try
            {
                JsonIncomingDiscrepancySerial incomingData = CompressionHelper.DecompressJson<JsonIncomingDiscrepancySerial>(Convert.FromBase64String(data.CompressedBase64Str));

                // A failure in this merge produces the same error entry format as the other
                // actions, distinguished only by the action name "UpsertDiscrepancySerial".
                resp = SyncDatabase.BulkMergeTableData(incomingData.DiscrepancySerials);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges disposal reason records. The route says Disposal, but the payload type and
        /// collection are named Dispose, so a client must send a JsonIncomingDisposeReason body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDisposalReason")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDisposalReason(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDisposalReason" };

            try
            {
                JsonIncomingDisposeReason incomingData = CompressionHelper.DecompressJson<JsonIncomingDisposeReason>(Convert.FromBase64String(data.CompressedBase64Str));

                // The DisposeReasons collection is what reaches the bulk merge.
                resp = SyncDatabase.BulkMergeTableData(incomingData.DisposeReasons);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges disposal reason extension records. As with UpsertDisposalReason, the expected
        /// payload uses the Dispose spelling: JsonIncomingDisposeReasonExt.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDisposalReasonExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDisposalReasonExt(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDisposalReasonExt" };

            try
            {
                JsonIncomingDisposeReasonExt incomingData = CompressionHelper.DecompressJson<JsonIncomingDisposeReasonExt>(Convert.FromBase64String(data.CompressedBase64Str));

                // DisposeReasonExts is forwarded as received, and its merge result is returned
                // unchanged.
                resp = SyncDatabase.BulkMergeTableData(incomingData.DisposeReasonExts);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges disposal header records from a JsonIncomingDisposal payload.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDisposal")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDisposal(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDisposal" };

            try
            {
                JsonIncomingDisposal incomingData = CompressionHelper.DecompressJson<JsonIncomingDisposal>(Convert.FromBase64String(data.CompressedBase64Str));

                // The Disposals collection goes to the bulk merge in one call.
                resp = SyncDatabase.BulkMergeTableData(incomingData.Disposals);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges disposal extension records. This endpoint runs independently of UpsertDisposal,
        /// so nothing here requires the header record to arrive first.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDisposalExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDisposalExt(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDisposalExt" };

            try
            {
                // The body is read as JsonIncomingDisposalExt, and only DisposalExts is used.
                JsonIncomingDisposalExt incomingData = CompressionHelper.DecompressJson<JsonIncomingDisposalExt>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(incomingData.DisposalExts);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges disposal serial records carried in a JsonIncomingDisposalSerial payload.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDisposalSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDisposalSerial(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDisposalSerial" };

            try
            {
                JsonIncomingDisposalSerial incomingData = CompressionHelper.DecompressJson<JsonIncomingDisposalSerial>(Convert.FromBase64String(data.CompressedBase64Str));

                // DisposalSerials is passed on without filtering; an empty or missing list goes to
                // the merge as it is.
                resp = SyncDatabase.BulkMergeTableData(incomingData.DisposalSerials);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges disposal serial image records. The images travel inside the same compressed
        /// Base64 body, so the Base64 string, the decoded bytes and the deserialized objects are
        /// all held in memory during one call.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertDisposalSerialImage")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertDisposalSerialImage(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertDisposalSerialImage" };

            try
            {
                // The payload type JsonIncomingDisposalSerialImage must match what the sender
                // compressed, because deserialization is bound to it here.
                JsonIncomingDisposalSerialImage incomingData = CompressionHelper.DecompressJson<JsonIncomingDisposalSerialImage>(Convert.FromBase64String(data.CompressedBase64Str));

                // DisposalSerialImages is merged as one batch, and the response is returned as is.
                resp = SyncDatabase.BulkMergeTableData(incomingData.DisposalSerialImages);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges invalid scan records, using the same decode, decompress and merge pipeline as the
        /// other actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertInvalidScan")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertInvalidScan(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertInvalidScan" };

            try
            {
                // The scan records arrive in the InvalidScans collection of a
                // JsonIncomingInvalidScan payload.
                JsonIncomingInvalidScan incomingData = CompressionHelper.DecompressJson<JsonIncomingInvalidScan>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(incomingData.InvalidScans);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges item transaction detail rows from a JsonIncomingItemTranDetail payload.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemTranDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemTranDetail(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertItemTranDetail" };

            try
            {
                JsonIncomingItemTranDetail incomingData = CompressionHelper.DecompressJson<JsonIncomingItemTranDetail>(Convert.FromBase64String(data.CompressedBase64Str));

                // ItemTranDetails is forwarded whole to the merge, and the merge result becomes
                // the reply.
                resp = SyncDatabase.BulkMergeTableData(incomingData.ItemTranDetails);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges system log records sent by the caller. These records are data to be stored;
        /// errors in this action are written separately through apiLogger, not added to the
        /// incoming batch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertSystemLog")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertSystemLog(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertSystemLog" };

            try
            {
                JsonIncomingSystemLog incomingData = CompressionHelper.DecompressJson<JsonIncomingSystemLog>(Convert.FromBase64String(data.CompressedBase64Str));

                // SystemLogs is merged as one batch, with no checks in this action.
                resp = SyncDatabase.BulkMergeTableData(incomingData.SystemLogs);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges item information records, the last entity type handled by this group of actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemInfo")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemInfo(JsonTransmitModel data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper apiLogger = new LogHelper { Controller = "LocalApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpsertItemInfo" };

            try
            {
                // The body is read as JsonIncomingItemInfo, and only its ItemInfos collection is
                // used.
                JsonIncomingItemInfo incomingData = CompressionHelper.DecompressJson<JsonIncomingItemInfo>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(incomingData.ItemInfos);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await apiLogger.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // As in every action here, the reply holds either the merge response or the untouched
            // default, and a client that needs to detect failure must check that response's
            // contents.
            return new JsonResult(resp);
        }
    }
}
