/*
 * Serves a set of authenticated GET endpoints that hand picking, print queue, QC and receiving
 * records to a remote sync client. Every endpoint follows the same path. It builds its own
 * response object and passes lastSyncDate and fullSync unchanged to the matching SyncDatabase
 * query. It then fills the response's list and Success flag and turns any exception into a failed
 * response. Finally it returns the response either as is or through
 * CompressionHelper.CompressJson, depending on the shared SyncDatabase.CompressedTransmission
 * flag. The endpoints read the injected user service and that flag, but none of them reads or
 * writes anything another endpoint sets.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Returns picking extension rows. A null or empty query result is not treated as an error,
        /// yet it still yields Success false with a fixed message. A client therefore sees the same
        /// flag for "nothing to sync" and for a failure, and has to tell them apart by Message. If
        /// either argument is missing from the query string, ASP.NET Core binds it to its default,
        /// DateTime.MinValue or false, and does not reject the request.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPickingExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetPickingExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPickingExt();

            // The logger captures the caller's IP, username and action name up front, but it is
            // only written to in the catch block, and only when the company has debug mode on.
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPickingExt"
            };
            try
            {
                // Both arguments are forwarded exactly as received; this method neither validates
                // nor adjusts them.
                var pickingExts = await SyncDatabase.GetPickingExts(lastSyncDate, fullSync);
                // The null test comes first so ToList is never called on a null result; zero rows
                // and null both fall through to the else branch.
                if (pickingExts != null && pickingExts.ToList().Count != 0)
                {
                    // ToList builds a new list here, separate from the one counted in the check
                    // above, so the response owns its own list.
                    resp.PickingExts = pickingExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No picking extension found";
                }
            }
            catch (System.Exception e)
            {
                // The exception is not rethrown, so the request still completes with a JSON body
                // whose Message is the exception's message text.
                resp.Success = false;
                resp.Message = e.Message;
                // With EnableDebugMode off, an error leaves no log entry from this method; the
                // only trace is the message returned to the caller.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // Compression is applied to every outcome, including the empty and error responses. A
            // client must therefore expect the compressed form whenever this flag is set, not only
            // when data is present.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            // Failure is signalled only through Success and Message. The JsonResult sets no status
            // code, so ASP.NET Core sends it with its default 200 status even when Success is
            // false.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns picking detail rows, following the same steps as GetPickingExt: query, emptiness
        /// check, catch, then optional compression. The rows go into PickingDetails.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPickingDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetPickingDetail(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPickingDetail();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPickingDetail"
            };
            try
            {
                // For example, with fullSync false and a lastSyncDate taken from the client,
                // whatever sequence comes back is passed through as is; this method neither
                // filters nor sorts it.
                var pickingDetails = await SyncDatabase.GetPickingDetails(lastSyncDate, fullSync);
                if (pickingDetails != null && pickingDetails.ToList().Count != 0)
                {
                    resp.PickingDetails = pickingDetails.ToList();
                    resp.Success = true;
                }
                else
                {
                    // Reached for both a null result and an empty one, so PickingDetails is not
                    // assigned in either case.
                    resp.Success = false;
                    resp.Message = "No picking details found";
                }

            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                // The company lookup happens only after a failure, and only to decide whether to
                // log.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns picking detail extension rows in PickingDetailExts, using the same query, check,
        /// catch and compression steps as the other endpoints in this class.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPickingDetailExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetPickingDetailExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPickingDetailExt();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPickingDetailExt"
            };
            try
            {
                // The result is enumerated once for the count and once more for the list that is
                // sent.
                var pickingDetailsExts = await SyncDatabase.GetPickingDetailsExts(lastSyncDate, fullSync);
                if (pickingDetailsExts != null && pickingDetailsExts.ToList().Count != 0)
                {
                    resp.PickingDetailExts = pickingDetailsExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    // An empty extension set is reported as Success false, the same as a failure,
                    // rather than as an empty successful list.
                    resp.Success = false;
                    resp.Message = "No picking details extension found";
                }

            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns picking serial rows in PickingSerials. Like the other endpoints, it answers with
        /// a JSON body on success, on empty results and on errors alike.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPickingSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetPickingSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPickingSerial();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPickingSerial"
            };
            try
            {
                // lastSyncDate and fullSync reach GetPickingSerials unchanged.
                var pickingSerials = await SyncDatabase.GetPickingSerials(lastSyncDate, fullSync);
                if (pickingSerials != null && pickingSerials.ToList().Count != 0)
                {
                    resp.PickingSerials = pickingSerials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No picking serial found";
                }
            }
            catch (System.Exception e)
            {
                // Only the message text is sent back; the exception type and stack trace are not
                // included in the response.
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns print queue entries in PrintQueues. This is the only endpoint here that changes
        /// the records before sending them: every entry's CreatedBy is set to 1.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPrintingQueue")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetPrintingQueue(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPrintQueue();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingQueue"
            };
            try
            {
                var printerQueues = await SyncDatabase.GetPrinterQueues(lastSyncDate, fullSync);
                if (printerQueues != null && printerQueues.ToList().Count != 0)
                {
                    // The loop runs only in the non-empty branch. For example, three returned
                    // entries with CreatedBy values 4, 7 and 9 would all leave the loop with
                    // CreatedBy 1.
                    foreach (var printerQueue in printerQueues)
                    {
                        printerQueue.CreatedBy = 1;
                    }
                    resp.PrintQueues = printerQueues.ToList();
                    resp.Success = true;
                }
                else
                {
                    // With no entries, nothing is overwritten and PrintQueues is left unassigned.
                    resp.Success = false;
                    resp.Message = "No print queue found";
                }
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // The CreatedBy overwrite happens before this point, so it is present in both the
            // compressed and the plain response.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns QC reason rows in QcReasons, using the same query, check, catch and compression
        /// steps as the picking endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetQCReason")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetQCReason(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncQcReason();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetQCReason"
            };
            try
            {
                // lastSyncDate and fullSync are forwarded unchanged to GetQcReasons.
                var qcReasons = await SyncDatabase.GetQcReasons(lastSyncDate, fullSync);
                if (qcReasons != null && qcReasons.ToList().Count != 0)
                {
                    resp.QcReasons = qcReasons.ToList();
                    resp.Success = true;
                }
                else
                {
                    // "Nothing found" and "query failed" share the Success false flag and differ
                    // only in Message.
                    resp.Success = false;
                    resp.Message = "No QC reason found";
                }
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns QC order rows in QcOrders, following the same flow as the other endpoints in
        /// this class.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetQCOrder")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetQCOrder(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncQcOrder();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetQCOrder"
            };
            try
            {
                var qcOrders = await SyncDatabase.GetQcOrders(lastSyncDate, fullSync);
                // The emptiness check materializes the whole result just to read its count; the
                // list assigned below is built again from the same sequence.
                if (qcOrders != null && qcOrders.ToList().Count != 0)
                {
                    resp.QcOrders = qcOrders.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No QC order found";
                }
            }
            catch (System.Exception e)
            {
                // The failed response keeps whatever QcOrders the response type starts with,
                // because the catch block never sets it.
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the serial rows attached to QC orders in QcOrderSerials, with the same empty and
        /// error handling as the other endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetQCOrderSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetQCOrderSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncQcOrderSerial();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetQCOrderSerial"
            };
            try
            {
                var qcOrderSerials = await SyncDatabase.GetQcOrderSerials(lastSyncDate, fullSync);
                if (qcOrderSerials != null && qcOrderSerials.ToList().Count != 0)
                {
                    resp.QcOrderSerials = qcOrderSerials.ToList();
                    resp.Success = true;
                }
                else
                {
                    // The message text is fixed per endpoint, so a client can match it to tell an
                    // empty result from an exception message.
                    resp.Success = false;
                    resp.Message = "No QC order serial found";
                }
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns per-serial QC results in QcSerialResults. The flow is identical to the other
        /// endpoints: one query, one emptiness check, one catch, then optional compression.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetQCSerialResult")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetQCSerialResult(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncQcSerialResult();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetQCSerialResult"
            };
            try
            {
                // lastSyncDate and fullSync are forwarded unchanged to GetQcSerialResults.
                var qcSerialResults = await SyncDatabase.GetQcSerialResults(lastSyncDate, fullSync);
                if (qcSerialResults != null && qcSerialResults.ToList().Count != 0)
                {
                    resp.QcSerialResults = qcSerialResults.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No QC order serial result found";
                }
            }
            catch (System.Exception e)
            {
                // On failure the logger built above is used with the company id and the "Data"
                // category, and only when debug mode is enabled.
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns receiving rows in Receivings, using the same query, check, catch and compression
        /// steps as the picking and QC endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceiving")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetReceiving(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncReceiving();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceiving"
            };
            try
            {
                // The query result is passed through as is; nothing on the returned rows is
                // altered here.
                var receivings = await SyncDatabase.GetReceiving(lastSyncDate, fullSync);
                if (receivings != null && receivings.ToList().Count != 0)
                {
                    resp.Receivings = receivings.ToList();
                    resp.Success = true;
                }
                else
                {
                    // An empty receiving set is reported as Success false with this fixed message.
                    resp.Success = false;
                    resp.Message = "No receiving found";
                }
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns receiving extension rows in ReceivingExts, following the same flow as the other
        /// endpoints in this class.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetReceivingExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncReceivingExt();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingExt"
            };
            try
            {
                // Arguments are forwarded unchanged; this method adds no filtering of its own on
                // top of what the query returns.
                var receivingExts = await SyncDatabase.GetReceivingExts(lastSyncDate, fullSync);
                if (receivingExts != null && receivingExts.ToList().Count != 0)
                {
                    resp.ReceivingExts = receivingExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No receiving extension found";
                }
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // The compressed and plain responses carry the same fields. This shared flag decides
            // between them, not anything in the request.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns receiving detail rows in ReceivingDetails, with the same empty and error
        /// handling as the other endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetReceivingDetail(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncReceivingDetail();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingDetail"
            };
            try
            {
                var receivingDetails = await SyncDatabase.GetReceivingDetails(lastSyncDate, fullSync);
                // Null and zero rows both go to the else branch, and only a non-empty result sets
                // Success true.
                if (receivingDetails != null && receivingDetails.ToList().Count != 0)
                {
                    resp.ReceivingDetails = receivingDetails.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No receiving details found";
                }
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The log entry records only the exception message, wrapped as "Error:
                    // [message]", under this endpoint's action name.
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns receiving detail extension rows in ReceivingDetailExts, following the same
        /// query, check, catch and compression steps as every other endpoint in this class.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingDetailExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetReceivingDetailExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncReceivingDetailExt();

            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingDetailExt"
            };
            try
            {
                // lastSyncDate and fullSync are forwarded unchanged to GetReceivingDetailExts.
                var receivingDetailExts = await SyncDatabase.GetReceivingDetailExts(lastSyncDate, fullSync);
                if (receivingDetailExts != null && receivingDetailExts.ToList().Count != 0)
                {
                    resp.ReceivingDetailExts = receivingDetailExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No receiving details extension found";
                }
            }
            catch (System.Exception e)
            {
                // Any exception, including one raised while building the list, lands here and
                // becomes a failed JSON response.
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            // Reached only when compression is off, and then the response object is serialized
            // directly.
            return new JsonResult(resp);
        }
    }
}
