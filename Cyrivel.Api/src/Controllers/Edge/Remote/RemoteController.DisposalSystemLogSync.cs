/*
 * Serves a set of authorized GET endpoints that let a remote client pull records for a sync:
 * disposals, disposal reasons, discrepancies, serials, serial images, invalid scans, item
 * transactions, item info and system logs, plus the API's file version. Each data endpoint passes
 * its lastSyncDate and fullSync query values unchanged to the matching SyncDatabase query. A
 * non-empty result is copied into a typed response model with Success true; an empty result or a
 * thrown exception gives Success false with a message. Every endpoint then reads
 * SyncDatabase.CompressedTransmission to choose between a compressed and a plain JSON body.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Requires an authenticated caller, and the shared IgnoreApi constant decides whether this
        /// endpoint shows up in generated API descriptions. Clients reach the endpoint by the Route
        /// name, so renaming it changes the URL they must call.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDiscrepancyDetailExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetDiscrepancyDetailExt(DateTime lastSyncDate, bool fullSync)
        {
            // The response is created before the try block so that the try and catch paths fill
            // the same instance, which the method then returns.
            var resp = new Cyrivel.Sync.Model.JsonSyncDiscrepancyDetailExt();
            // The logger is built up front with the request's client IP and username, but it is
            // written to only in the catch block and only in debug mode, so a successful call logs
            // nothing here.
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDiscrepancyDetailExt"
            };

            try
            {
                // Both query values go to SyncDatabase unchanged, and that query decides how
                // lastSyncDate and fullSync narrow the rows. If the client omits them, model
                // binding leaves the defaults, DateTime.MinValue and false.
                var discrepancyDetailExts = await SyncDatabase.GetDiscrepancyDetailExts(lastSyncDate, fullSync);
                // The null test runs first, so ToList is never called on a null result. A null
                // result and an empty one both take the else branch, so an empty result comes back
                // as Success false rather than as success with an empty list.
                if (discrepancyDetailExts != null && discrepancyDetailExts.ToList().Count > 0)
                {
                    // The list is assigned only here, so on the empty and error paths
                    // DiscrepancyDetailExts keeps whatever value the model starts with.
                    resp.DiscrepancyDetailExts = discrepancyDetailExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    // Clients must read Message to tell this case apart from a failure, because
                    // both carry Success false. For example, zero rows yields Success false with
                    // the text below.
                    resp.Success = false;
                    resp.Message = "No discrepancy detail extension found";
                }
            }
            catch(Exception e)
            {
                resp.Success = false;
                // The raw exception text is returned to the caller in Message, with the same
                // Success flag as the empty case.
                resp.Message = e.Message;

                // Logging depends on the caller's company EnableDebugMode, so when it is off a
                // failure is visible only in the response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The entry is written under the current user's company id with the category
                    // "Data". For example, an exception message X is logged as "Error: [X]".
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            // Compression follows the shared SyncDatabase setting, not anything in the request. It
            // applies equally to data, empty and error replies, so a client must decode every
            // reply the same way.
            if (SyncDatabase.CompressedTransmission)
            {
                // The whole response object, Success and Message included, is passed to
                // CompressJson, and its return value becomes the JSON body in place of the plain
                // model.
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                // With compression off, the model itself is serialized as the body.
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDiscrepancySerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetDiscrepancySerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncDiscrepancySerial();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDiscrepancySerial"
            };

            try
            {
                // Discrepancy serial rows are fetched with the same two sync values. An exception
                // from the query is turned into Message by the catch block below.
                var discrepancySerials = await SyncDatabase.GetDiscrepancySerials(lastSyncDate, fullSync);
                if (discrepancySerials != null && discrepancySerials.ToList().Count > 0)
                {
                    // Serials reach the client only through this assignment. On the other paths
                    // DiscrepancySerials is left unassigned.
                    resp.DiscrepancySerials = discrepancySerials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The empty-result text is the only thing that separates "no rows" from a
                    // caught error, since both set Success false.
                    resp.Message = "No discrepancy serial found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The error is logged only when debug mode is on, in the same bracketed format
                    // as the other endpoints.
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            // The same shared compression flag governs this reply, whether it carries data or an
            // error.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDisposalReason")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetDisposalReason(DateTime lastSyncDate, bool fullSync)
        {
            // The model type and its list property use the "Dispose" spelling while the route and
            // query use "Disposal". A client deserializing this reply must match the model's
            // property names.
            var resp = new Cyrivel.Sync.Model.JsonSyncDisposeReason();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalReason"
            };

            try
            {
                // Disposal reasons are queried with lastSyncDate and fullSync passed through as
                // received.
                var disposalReasons = await SyncDatabase.GetDisposalReasons(lastSyncDate, fullSync);
                if (disposalReasons != null && disposalReasons.ToList().Count > 0)
                {
                    // The list goes into DisposeReasons, not a property spelled with "Disposal".
                    resp.DisposeReasons = disposalReasons.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // An empty reason table produces this message with Success false, not an empty
                    // success.
                    resp.Message = "No disposal reason found";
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

            // The compressed and plain forms carry identical content; only the encoding of the
            // body differs.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDisposalReasonExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetDisposalReasonExt(DateTime lastSyncDate, bool fullSync)
        {
            // As in the previous endpoint, the model uses the "Dispose" spelling.
            var resp = new Cyrivel.Sync.Model.JsonSyncDisposeReasonExt();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalReasonExt"
            };

            try
            {
                // Extension rows for disposal reasons come from their own query with the same two
                // sync values.
                var disposalReasonExts = await SyncDatabase.GetDisposalReasonExts(lastSyncDate, fullSync);
                if (disposalReasonExts != null && disposalReasonExts.ToList().Count > 0)
                {
                    // This assignment fills DisposeReasonExts, the only property in the response
                    // that carries rows.
                    resp.DisposeReasonExts = disposalReasonExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // With no extension rows, the reply reports failure with this fixed text.
                    resp.Message = "No disposal reason extension found";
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

            // The compressed body is chosen by the server-wide flag, not by the caller.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDisposal")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetDisposal(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncDisposal();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposal"
            };

            try
            {
                // The disposal records themselves are queried here with the caller's sync values.
                var disposals = await SyncDatabase.GetDisposals(lastSyncDate, fullSync);
                if (disposals != null && disposals.ToList().Count > 0)
                {
                    // Disposals are set only when at least one row came back.
                    resp.Disposals = disposals.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // An empty disposal set is reported as failure, so a client syncing on a
                    // schedule will see Success false whenever this query returns nothing.
                    resp.Message = "No disposal found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                // Only companies with debug mode on get a log entry for a failed disposal query.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            // The error reply follows the same compression rule as the data reply.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDisposalExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetDisposalExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncDisposalExt();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalExt"
            };

            try
            {
                // Disposal extension rows come from their own query, which is called separately
                // from GetDisposals.
                var disposalExts = await SyncDatabase.GetDisposalExts(lastSyncDate, fullSync);
                if (disposalExts != null && disposalExts.ToList().Count > 0)
                {
                    // Rows are exposed only through DisposalExts and only on this branch.
                    resp.DisposalExts = disposalExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // With no rows, the reply carries this message and Success false.
                    resp.Message = "No disposal extension found";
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

            // The compression choice is the same shared flag read by every endpoint in this class.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDisposalSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetDisposalSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncDisposalSerial();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalSerial"
            };

            try
            {
                // Serial rows for disposals are fetched with the caller's sync values.
                var disposalSerials = await SyncDatabase.GetDisposalSerials(lastSyncDate, fullSync);
                if (disposalSerials != null && disposalSerials.ToList().Count > 0)
                {
                    // The response lists serials only when the query returned at least one.
                    resp.DisposalSerials = disposalSerials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // An empty result gives Success false with this text.
                    resp.Message = "No disposal serial found";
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

            // Compression is applied after the try/catch, so it also wraps an error reply.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDisposalSerialImage")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetDisposalSerialImage(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncDisposalSerialImage();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalSerialImage"
            };

            try
            {
                // Image rows for disposal serials are queried like the other record types.
                // Whatever the rows contain is placed in the response whole.
                var disposalSerialImages = await SyncDatabase.GetDisposalSerialImages(lastSyncDate, fullSync);
                if (disposalSerialImages != null && disposalSerialImages.ToList().Count > 0)
                {
                    // All returned image rows go into a single reply; this method does no paging
                    // or size limiting.
                    resp.DisposalSerialImages = disposalSerialImages.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // With no image rows, the reply reports failure with this message.
                    resp.Message = "No disposal serial image found";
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

            // For image data this flag decides whether the rows travel as plain JSON or through
            // CompressJson.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
        
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetInvalidScan")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetInvalidScan(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncInvalidScan();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetInvalidScan"
            };

            try
            {
                // Invalid-scan rows are fetched with the caller's sync values.
                var invalidScans = await SyncDatabase.GetInvalidScans(lastSyncDate, fullSync);
                if (invalidScans != null && invalidScans.ToList().Count > 0)
                {
                    // InvalidScans is filled only on this branch.
                    resp.InvalidScans = invalidScans.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // An empty result is reported as Success false with this text.
                    resp.Message = "No invalid scan found";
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

            // The same shared flag selects the body encoding.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetItemTranDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemTranDetail(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncItemTranDetail();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemTranDetail"
            };

            try
            {
                // The route and property use the short "ItemTran" form, but the query called is
                // GetItemTransactionDetails.
                var itemTranDetails = await SyncDatabase.GetItemTransactionDetails(lastSyncDate, fullSync);
                if (itemTranDetails != null && itemTranDetails.ToList().Count > 0)
                {
                    // Transaction detail rows reach the client only through this assignment.
                    resp.ItemTranDetails = itemTranDetails.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // When no transaction details return, this text is sent with Success false.
                    resp.Message = "No item transaction detail found";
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

            // Compression is chosen here just as in the other endpoints.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSystemLog")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetSystemLog(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncSystemLog();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSystemLog"
            };

            try
            {
                // System log rows are queried with the caller's sync values.
                var systemLogs = await SyncDatabase.GetSystemLogs(lastSyncDate, fullSync);
                if (systemLogs != null && systemLogs.ToList().Count > 0)
                {
                    // SystemLogs is set only when rows exist.
                    resp.SystemLogs = systemLogs.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // An empty log result is reported as failure with this message.
                    resp.Message = "No system log found";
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

            // The shared compression flag also decides the encoding of the log reply.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetApiVersion")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetApiVersion(DateTime lastSyncDate, bool fullSync)
        {
            // lastSyncDate and fullSync are bound from the query but never read here. The reply
            // depends only on the running assembly.
            var resp = new Cyrivel.Sync.Model.JsonSyncVersion();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetApiVersion"
            };

            try
            {
                // GetExecutingAssembly returns the assembly that contains this controller, so the
                // version reported is that of the API build, not of any library it calls.
                Assembly obj = Assembly.GetExecutingAssembly();
                // The version is read from the version resource of the file at Location, not from
                // the assembly identity version, so the two can differ when they are set
                // separately.
                System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(obj.Location);
                // FileVersion can be null when the file has no version resource. In that case
                // Version is null but Success is still set to true.
                string version = fvi.FileVersion;

                resp.Version = version;
                resp.Success = true;
            }
            catch (Exception e)
            {
                // A failure while reading the file, such as an unusable Location, is reported the
                // same way as a failed data query.
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            // Even this short version string goes through CompressJson when the shared flag is on.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetItemInfo")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemInfo(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new Cyrivel.Sync.Model.JsonSyncItemInfo();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemInfo"
            };

            try
            {
                // Item info rows are fetched with the caller's sync values, passed through
                // unchanged.
                var itemInfos = await SyncDatabase.GetItemInfos(lastSyncDate, fullSync);
                if (itemInfos != null && itemInfos.ToList().Count > 0)
                {
                    // ItemInfos is filled only when the query returned rows.
                    resp.ItemInfos = itemInfos.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // An empty item info result comes back as Success false with this text.
                    resp.Message = "No item info found";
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

            // As in every endpoint here, the shared flag decides whether the reply is compressed.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(Cyrivel.Sync.Helpers.CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
    }
}
