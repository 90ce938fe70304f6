/*
 * Serves thirteen authorized HTTP GET sync endpoints. Each returns one table of write-off,
 * packing, delivery-order or discrepancy records for a client-supplied lastSyncDate and fullSync
 * pair. Every action follows the same path. It builds a typed response envelope and a LogHelper
 * from the current connection and user. It then awaits the matching SyncDatabase query with both
 * parameters passed through unchanged and fills the envelope with rows or a failure message. After
 * the try block, the SyncDatabase.CompressedTransmission flag decides whether the envelope goes
 * through CompressionHelper.CompressJson or is serialized as it is.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Route is appended to the controller's route, and ApiExplorerSettings with the IgnoreApi
        /// member decides whether this action appears in the generated API description. The
        /// attributes and the query-bound lastSyncDate and fullSync parameters are the same on all
        /// thirteen actions, so a change to the sync contract has to be repeated in each.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetWriteOffExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetWriteOffExt(DateTime lastSyncDate, bool fullSync)
        {
            // Every branch below sets Success explicitly, so its value never depends on how the
            // envelope type initializes it.
            var resp = new JsonSyncWriteOffExt();
            // The logger records the controller name, caller IP, username and action name before
            // any database work. Action carries the endpoint name, so error entries from these
            // near-identical actions can be told apart.
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetWriteOffExt"
            };
            try
            {
                // lastSyncDate and fullSync are forwarded untouched. How the date filters rows,
                // and what fullSync changes, is decided inside SyncDatabase, not here.
                var writeOffExts = await SyncDatabase.GetWriteOffExts(lastSyncDate, fullSync);
                // A null result and an empty one take the same branch. For example, zero rows
                // returned for the given date gives Success=false with the not-found message
                // instead of an empty list.
                if (writeOffExts != null && writeOffExts.ToList().Count != 0)
                {
                    // Assigning a concrete List means serialization works on fixed rows rather
                    // than enumerating the query result again.
                    resp.WriteOffExts = writeOffExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    // Here Success=false means nothing to sync, not an error. A client has to read
                    // Message to tell this case from a caught exception, and WriteOffExts stays
                    // unassigned.
                    resp.Success = false;
                    resp.Message = "No write off extension found";
                }

            }
            catch (Exception e)
            {
                // Any exception from the query or from building the list lands here and is
                // reported through Message. The action still returns a JsonResult instead of
                // propagating the exception.
                resp.Success = false;
                resp.Message = e.Message;
                // GetUserCompany runs only on this failure path. An exception thrown by it or by
                // GetUserCompanyId is outside any try block and leaves the action.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The entry is filed under the company id with category "Data" and the message
                    // in brackets, e.g. "Error: [Timeout expired]", and null as the last argument.
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            // The flag is read after the try/catch, so success, not-found and error envelopes are
            // all treated alike. Only a value equal to true selects the compressed form.
            if (SyncDatabase.CompressedTransmission == true)
            {
                // The whole envelope, Success and Message included, is handed to CompressJson. Its
                // return value, not the envelope, is what JsonResult serializes.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            // On the uncompressed path the envelope object itself is serialized by the framework's
            // JSON output.
            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetWriteOffReason")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetWriteOffReason(DateTime lastSyncDate, bool fullSync)
        {
            // Each action has its own envelope type. Only the list property name, here
            // WriteOffReasons, differs at the call site.
            var resp = new JsonSyncWriteOffReason();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetWriteOffReason"
            };
            try
            {
                // The await releases the request thread during the query. A faulted task surfaces
                // here as an exception and is handled by the catch below.
                var writeOffReasons = await SyncDatabase.GetWriteOffReasons(lastSyncDate, fullSync);
                if (writeOffReasons != null && writeOffReasons.ToList().Count != 0)
                {
                    resp.WriteOffReasons = writeOffReasons.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The not-found text is specific to each table and is the only content Message
                    // carries on this branch.
                    resp.Message = "No write off reason found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetWriteOffSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetWriteOffSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncWriteOffSerial();
            // The logger is initialized before the try block. An exception while reading the
            // remote address or the username therefore is not turned into a failure envelope.
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetWriteOffSerial"
            };
            try
            {
                var writeOffSerials = await SyncDatabase.GetWriteOffSerials(lastSyncDate, fullSync);
                // Trace: a query returning three serials passes the null check, the count of 3 is
                // nonzero, and the next lines store those three rows with Success=true.
                if (writeOffSerials != null && writeOffSerials.ToList().Count != 0)
                {
                    resp.WriteOffSerials = writeOffSerials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No write off serial found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPacking")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetPacking(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPacking();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPacking"
            };
            try
            {
                // Packing rows come from GetPacking and fill the Packings list. If the packing
                // shape changes, this query and that envelope property are the two points to
                // adjust.
                var packings = await SyncDatabase.GetPacking(lastSyncDate, fullSync);
                if (packings != null && packings.ToList().Count != 0)
                {
                    resp.Packings = packings.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No packing found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                // Message is overwritten with the exception text, so a not-found message and an
                // error message never appear together.
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPackingExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetPackingExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPackingExt();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPackingExt"
            };
            try
            {
                var packingExts = await SyncDatabase.GetPackingExts(lastSyncDate, fullSync);
                // The null check comes first. Because && skips its second operand when the first
                // is false, ToList is not called on a null result.
                if (packingExts != null && packingExts.ToList().Count != 0)
                {
                    resp.PackingExts = packingExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No packing extension found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            // CompressedTransmission is read through SyncDatabase by every action in this file, so
            // one setting switches the response form for all thirteen endpoints.
            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPackingSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetPackingSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPackingSerial();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPackingSerial"
            };
            try
            {
                // Packing serials are fetched with the same date and full-sync pair as the packing
                // headers and extensions above.
                var packingSerials = await SyncDatabase.GetPackingSerials(lastSyncDate, fullSync);
                if (packingSerials != null && packingSerials.ToList().Count != 0)
                {
                    resp.PackingSerials = packingSerials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Like every not-found branch, this leaves PackingSerials unassigned rather
                    // than setting it to an empty list.
                    resp.Message = "No packing serial found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Debug logging is decided per request from the caller's company, so the same
                    // failure can be logged for one company and not for another.
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDeliveryOrder")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetDeliveryOrder(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncDeliveryOrder();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDeliveryOrder"
            };
            try
            {
                var deliveryOrders = await SyncDatabase.GetDeliveryOrders(lastSyncDate, fullSync);
                // Trace: a null from GetDeliveryOrders fails the first operand, skips the ToList
                // call, and reaches the else branch with "No delivery order found".
                if (deliveryOrders != null && deliveryOrders.ToList().Count != 0)
                {
                    resp.DeliveryOrders = deliveryOrders.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No delivery order found";
                }

            }
            catch (Exception e)
            {
                // Only the message text is kept. The exception type and stack trace are not placed
                // in the envelope.
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDeliveryOrderExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetDeliveryOrderExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncDeliveryOrderExt();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDeliveryOrderExt"
            };
            try
            {
                // Delivery order extensions use their own query and envelope. They are not read
                // from the GetDeliveryOrders result.
                var deliveryOrderExts = await SyncDatabase.GetDeliveryOrderExts(lastSyncDate, fullSync);
                if (deliveryOrderExts != null && deliveryOrderExts.ToList().Count != 0)
                {
                    resp.DeliveryOrderExts = deliveryOrderExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No delivery order extension found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            // Compression is chosen after the outcome is known, so even the short not-found
            // envelope is passed through CompressJson when the flag is true.
            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDeliveryOrderDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetDeliveryOrderDetail(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncDeliveryOrderDetail();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDeliveryOrderDetail"
            };
            try
            {
                // Detail rows are requested independently of their delivery order headers. Each
                // table is fetched by its own call with the same date and full-sync values.
                var deliveryOrderDetails = await SyncDatabase.GetDeliveryOrderDetails(lastSyncDate, fullSync);
                if (deliveryOrderDetails != null && deliveryOrderDetails.ToList().Count != 0)
                {
                    resp.DeliveryOrderDetails = deliveryOrderDetails.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // A table with no matching rows reports failure here, even when the sibling
                    // delivery-order tables returned data.
                    resp.Message = "No delivery order detail found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The log call uses the company id, not the username captured in the logger,
                    // as its first argument.
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDeliveryOrderSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetDeliveryOrderSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncDeliveryOrderSerial();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDeliveryOrderSerial"
            };
            try
            {
                // GetDeliveryOrderSerials receives the raw query parameters. This action does not
                // check or normalize lastSyncDate.
                var deliveryOrderSerials = await SyncDatabase.GetDeliveryOrderSerials(lastSyncDate, fullSync);
                if (deliveryOrderSerials != null && deliveryOrderSerials.ToList().Count != 0)
                {
                    resp.DeliveryOrderSerials = deliveryOrderSerials.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Clients can treat this message as an empty result for serials rather than as
                    // a server error, because no exception was involved.
                    resp.Message = "No delivery order serial found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            // The return type is always JsonResult, whichever branch produced the envelope.
            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDiscrepancy")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetDiscrepancy(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncDiscrepancy();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDiscrepancy"
            };
            try
            {
                // Discrepancy headers come from GetDiscrepancies, and the result fills the
                // Discrepancies list below.
                var discrepancies = await SyncDatabase.GetDiscrepancies(lastSyncDate, fullSync);
                if (discrepancies != null && discrepancies.ToList().Count != 0)
                {
                    resp.Discrepancies = discrepancies.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Success=false combined with this message marks an empty discrepancy sync,
                    // distinct from the exception path.
                    resp.Message = "No discrepancy found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                // Whatever text the exception carries is sent to the client unchanged in Message.
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDiscrepancyExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetDiscrepancyExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncDiscrepancyExt();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDiscrepancyExt"
            };
            try
            {
                // Discrepancy extensions are fetched with the same parameter pair as the headers
                // but through a separate query.
                var discrepancyExts = await SyncDatabase.GetDiscrepancyExts(lastSyncDate, fullSync);
                if (discrepancyExts != null && discrepancyExts.ToList().Count != 0)
                {
                    resp.DiscrepancyExts = discrepancyExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // DiscrepancyExts is set only on the success branch, so it is unassigned
                    // whenever this message is returned.
                    resp.Message = "No discrepancy extension found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                // The compressed payload replaces the plain envelope entirely. A response contains
                // one form or the other, never both.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDiscrepancyDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi), HttpGet]
        public async Task<JsonResult> GetDiscrepancyDetail(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncDiscrepancyDetail();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDiscrepancyDetail"
            };
            try
            {
                // The final table in this group follows the same flow: query, null-or-empty check,
                // then assignment or message.
                var discrepancyDetails = await SyncDatabase.GetDiscrepancyDetails(lastSyncDate, fullSync);
                if (discrepancyDetails != null && discrepancyDetails.ToList().Count != 0)
                {
                    // The stored list holds every row the query returned. No paging or trimming
                    // happens in this action.
                    resp.DiscrepancyDetails = discrepancyDetails.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No discrepancy detail found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]", null);
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            // The plain envelope is returned only when CompressedTransmission is not true.
            return new JsonResult(resp);
        }
    }
}
