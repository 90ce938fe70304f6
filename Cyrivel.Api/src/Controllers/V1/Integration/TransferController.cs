/*
 * Exposes HTTP endpoints that take batches of reservation-order, picking-order, line and serial
 * records (or query parameters, for the two reads) and pass each one to the static members of the
 * Cyrivel.Core Transfer logic type. Every endpoint follows the same path. It builds a LogHelper
 * for the caller and writes an incoming-request line when the caller's company has debug mode on.
 * It then asks AclHelper whether the caller may use the integration-transfer API from its IP, and
 * only after that calls the logic. Batch endpoints await one logic call per record, in order, and
 * collect one DetailedResponseFormat per record into a JsonDetailedResponse. The read endpoints
 * return the listing the logic builds. Denied access, empty batches and exceptions raised inside
 * each try block all become Success false content in the JSON body rather than HTTP error codes.
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Logics;
using TransferLogic = Cyrivel.Core.Logics.Transfer;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// The [controller] token becomes Transfer, so each action's own Route is appended to give
    /// paths such as api/v1/Integration/Transfer/CreateReservationOrders. With [ApiController],
    /// complex parameters bind from the request body and the simple ones on the GET actions bind
    /// from the query string. By default, model-state errors are answered by the framework before
    /// an action body runs.
    /// </summary>
    [Route("api/v1/Integration/[controller]")]
    [ApiController]
    [SwaggerTag(6)]
    public class TransferController : Controller
    {
        /// <summary>
        /// Supplies the caller's identity to every action: username, user id, company id and
        /// company settings. The actions ask for these afresh at each use rather than holding them
        /// in locals.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service through dependency injection. The controller keeps no other
        /// state, so each request works only from its own arguments and this service.
        /// </summary>
        public TransferController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// POST that creates reservation orders one record at a time. The response is a
        /// JsonDetailedResponse whose responseDetail list holds one entry per processed record. A
        /// denied request, an empty batch or a caught exception adds a single failure entry
        /// instead. Example: a batch of three where the logic rejects the second returns three
        /// entries in request order, Success true, false, true, each carrying its record's RefNo.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Create")]
        [Route("CreateReservationOrders")]
        [HttpPost]
        public async Task<JsonResult> CreateReservationOrders(JsonPicking data)
        {
            // Collects every outcome of this request. The caller reads responseDetail to match
            // results back to the records it sent.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            // Each branch below replaces this with a fresh instance before adding it, so no entry
            // object is shared between two list items.
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            // Built before the try block, so anything thrown while reading the connection address
            // or the user service here is not turned into a JSON failure entry. The Controller and
            // Action values tag every Log call made through this instance.
            var Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create Reservation Orders"
            };

            try
            {
                // Debug mode is a per-company setting read from the user service. When it is on,
                // the batch size is logged before access is checked, so denied requests still
                // leave this line.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders",
                        "Incoming API [Total Data Count: " + data.ReservationOrders.Count + "]");
                }

                // Access depends on the username, the company id, the Update action, the
                // IntegrationTransfer controller type and the client IP. A false result skips
                // every logic call. All endpoints in this controller pass the same action and
                // controller type, so a single permission governs them all.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body and an empty list both end in one "No data!" entry. The
                    // short-circuit && keeps Count from being read when data is null.
                    if (data != null && data.ReservationOrders.Count > 0)
                    {
                        // Records are awaited one at a time in list order, so each logic call
                        // completes before the next begins. A result with Success false does not
                        // stop the loop; only a thrown exception does.
                        foreach (var record in data.ReservationOrders)
                        {
                            // This Create overload is the only batch call that also receives the
                            // company id. The picking-order Create further down takes a different
                            // record type and reaches another overload.
                            JsonDefaultResponse resultCheck = await TransferLogic.Create(record,
                                _userService.GetUserId(), _userService.GetUserCompanyId());

                            respDetail = new DetailedResponseFormat();
                            // RefNo is copied so the caller can pair each entry with its request
                            // record. Entries from the no-data, denied and exception branches
                            // carry no identifier.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            // Each record's outcome message is logged whether or not debug mode is
                            // on, giving one log line per processed record.
                            Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        // Single failure entry for a batch with nothing to process. Logic is never
                        // called on this path.
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", respDetail.Message);
                    }
                }
                else
                {
                    // One entry stands for the whole request, however many records it held. None
                    // of them reaches the logic.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // An exception ends the batch at the record that raised it. Entries already added
                // for earlier records stay, this entry is appended after them, and later records
                // are never sent. Example: five records with a throw on the third yield two
                // per-record entries plus this one, three in all. GetExceptionMessage supplies the
                // text used for both the entry and the log.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", respDetail.Message);
            }

            // No status code is set on this JsonResult, so success, denial and caught errors all
            // reach the client with the framework's default success status. The client has to
            // inspect each entry's Success.
            return new JsonResult(resp);
        }

        /// <summary>
        /// GET whose filters come from the query string. Each nullable flag goes to
        /// TransferLogic.Read unchanged, null included, together with includedetail (true when
        /// omitted) and offset and limit (0 when omitted). How those values filter or page the
        /// listing is decided inside Read.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Read")]
        [Route("GetReservationOrders")]
        [HttpGet]
        public async Task<JsonResult> ReadReservationOrders(string order_number, bool? isactive, bool? istransfer, bool? isreserved, bool? ispicked, bool? isissueddo, bool? isissued, bool? isclosed, bool? iscancelled, bool includedetail = true, int offset = 0, int limit = 0)
        {
            // Replaced wholesale by Read's result when the call succeeds. This first instance
            // survives only to carry a denial or an exception.
            JsonReservationListing resp = new JsonReservationListing();

            // Same tagging as the batch endpoints. This is the only listing object the request
            // returns, with no per-record entries.
            var Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Get Reservation Orders"
            };

            try
            {
                // Concatenating a null string or a null bool? adds nothing. For example, a request
                // with no order_number or isactive, offset 10 and limit 20 logs "Incoming API
                // [Code:  isactive:  offset: 10 limit: 20]". The other flags are not written to
                // this line.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Get Reservation Orders",
                        "Incoming API [Code: " + order_number + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                }

                // The read checks the same Update permission as the write endpoints, so a caller
                // needs that grant to list orders as well.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Argument order must match Read's parameter list exactly. Eight nullable
                    // flags sit side by side, so swapping two of them still compiles.
                    resp = await TransferLogic.Read(
                        order_number,
                        isactive, istransfer, isreserved, ispicked, isissueddo, isissued, isclosed, iscancelled,
                        includedetail,
                        offset, limit);

                    // The logged text is whatever message Read placed on the listing it returned.
                    Logger.Log(_userService.GetUserCompanyId(), "Get Reservation Orders", resp.Message);
                }
                else
                {
                    // Success and Message are set on the listing itself, because reads have no
                    // per-record entries to append to.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Get Reservation Orders", resp.Message);
                }
            }
            catch (Exception e)
            {
                // If Read throws, resp is still the fresh instance from the top. The client then
                // gets only the failure flag and the exception text, with no list data.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(e);
                Logger.Log(_userService.GetUserCompanyId(), "Get Reservation Orders", resp.Message);
            }

            // Serialised the same way as the batch responses, with the default status whatever the
            // outcome.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// PUT that applies header-level reservation order changes. It uses the same batch flow as
        /// CreateReservationOrders, but TransferLogic.Update receives only the record and the user
        /// id, with no company id.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update")]
        [Route("UpdateReservationOrders")]
        [HttpPut]
        public async Task<JsonResult> UpdateReservationOrders(JsonReservationUpdate data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Reservation Orders"
            };

            try
            {
                // The debug line gives the number of ReservationOrdersUpdates in the request,
                // before any access decision.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders",
                        "Incoming API [Total Data Count: " + data.ReservationOrdersUpdates.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Null body or zero updates give the single "No data!" entry and no logic
                    // call.
                    if (data != null && data.ReservationOrdersUpdates.Count > 0)
                    {
                        // The element type UpdateReservationOrderFormat selects this Update
                        // overload. UpdateReservationOrdersDetails and UpdatePickingOrdersDetails
                        // reach other overloads of the same name through their own record types.
                        foreach (UpdateReservationOrderFormat record in data.ReservationOrdersUpdates)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.Update(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // Keyed by RefNo, the same identifier the create endpoint reports, so
                            // results of a create and a later update can be matched by one
                            // reference.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            // Logged per record, outside the debug switch.
                            Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders", respDetail.Message);
                    }
                }
                else
                {
                    // Denial yields one entry for the whole batch.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Same early-stop rule as the create endpoint: entries for records handled before
                // the throw stay ahead of this one, and the remaining records are skipped.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders", respDetail.Message);
            }

            // The caller reads per-record Success values, not the HTTP status.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// PUT for reservation order detail changes. It differs from UpdateReservationOrders only
        /// in the body type, the list it walks and the Update overload reached through
        /// UpdateReservationOrderDetailsFormat.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update")]
        [Route("UpdateReservationOrdersDetails")]
        [HttpPut]
        public async Task<JsonResult> UpdateReservationOrdersDetails(JsonReservationDetailsUpdate data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Reservation Orders Details"
            };

            try
            {
                // The debug line counts ReservationOrdersDetailsUpdates.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details",
                        "Incoming API [Total Data Count: " + data.ReservationOrdersDetailsUpdates.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty or missing detail list means nothing is sent to the logic.
                    if (data != null && data.ReservationOrdersDetailsUpdates.Count > 0)
                    {
                        // Each detail record is processed and answered separately, so one failing
                        // line does not block the others in the same request.
                        foreach (UpdateReservationOrderDetailsFormat record in data.ReservationOrdersDetailsUpdates)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.Update(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // The entry is keyed by the record's RefNo. If several detail records
                            // share one RefNo, their entries share it too and are told apart only
                            // by list position.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        // Logged under the same action label as the per-record lines, so log
                        // searches by action cover both.
                        Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details",
                            respDetail.Message);
                    }
                }
                else
                {
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details",
                        respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // An exception here still leaves the entries of detail records already processed
                // in the response.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details", respDetail.Message);
            }

            // One JSON body per request, default status.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Closes reservation orders. The Close overload taking CloseReservationOrderFormat runs
        /// here; ClosePickingOrders reaches a different overload with ClosePickingOrderFormat.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Close")]
        [Route("CloseReservationOrders")]
        [HttpPut]
        public async Task<JsonResult> CloseReservationOrders(JsonCloseReservationOrder data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Close Reservation Orders"
            };

            try
            {
                // The debug count is of CloseReservationOrders.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders",
                        "Incoming API [Total Data Count: " + data.CloseReservationOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // No close is attempted when the list is missing or empty.
                    if (data != null && data.CloseReservationOrders.Count > 0)
                    {
                        // Closes run sequentially. A record the logic refuses to close is reported
                        // and the loop moves on to the next.
                        foreach (CloseReservationOrderFormat record in data.CloseReservationOrders)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.Close(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // RefNo identifies which order each close result belongs to.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            // One log line per close attempt, carrying the logic's message.
                            Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders", respDetail.Message);
                    }
                }
                else
                {
                    // Denied callers get one entry and no order is touched.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // A throw mid-batch leaves orders closed before it reported and orders after it
                // untouched and unreported.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders", respDetail.Message);
            }

            // Same response shape as the other batch endpoints.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Cancels reservation orders through the Cancel overload for CancelReservationOrderFormat.
        /// CancelPickingOrders and CancelLine go through other logic members.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Cancel")]
        [Route("CancelReservationOrders")]
        [HttpPut]
        public async Task<JsonResult> CancelReservationOrders(JsonCancelReservationOrder data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Reservation Orders"
            };

            try
            {
                // The debug count is of CancelReservationOrders.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders",
                        "Incoming API [Total Data Count: " + data.CancelReservationOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Missing or empty list gives the "No data!" entry.
                    if (data != null && data.CancelReservationOrders.Count > 0)
                    {
                        // Each cancellation is awaited before the next, in request order.
                        foreach (CancelReservationOrderFormat record in data.CancelReservationOrders)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.Cancel(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // RefNo pairs each cancellation result with its request record.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders", respDetail.Message);
                    }
                }
                else
                {
                    // Denial produces a single entry.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // A caught exception appends its entry after any cancellation results already
                // collected.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders", respDetail.Message);
            }

            // Returned with the default status, whatever the outcome.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Approves transfer reservations. TransferLogic.Approve gets the record and user id. From
        /// this endpoint on, the logger's Controller tag is Transfer API rather than Picking API,
        /// which matters when filtering logs by controller.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Approve")]
        [Route("ApproveReservationOrders")]
        [HttpPut]
        public async Task<JsonResult> ApproveReservationOrders(JsonApproveTransferReservation data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Approve Reservation Orders"
            };

            try
            {
                // The debug count is of ApproveTransferReservationOrders.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Approve Reservation Orders",
                        "Incoming API [Total Data Count: " + data.ApproveTransferReservationOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty approval list is answered without calling the logic.
                    if (data != null && data.ApproveTransferReservationOrders.Count > 0)
                    {
                        // Approvals are processed one by one, so each outcome is independent of
                        // the others unless one throws.
                        foreach (var record in data.ApproveTransferReservationOrders)
                        {
                            JsonDefaultResponse resultCheck = await TransferLogic.Approve(record,
                                _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // RefNo lets the caller see which reservation each approval result
                            // belongs to.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Approve Reservation Orders",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Approve Reservation Orders", respDetail.Message);
                    }
                }
                else
                {
                    // Denial is reported once for the batch.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Approve Reservation Orders",
                        respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Approvals completed before an exception stay in the response ahead of the error
                // entry.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Approve Reservation Orders", respDetail.Message);
            }

            // The client checks each entry's Success flag.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Rejects transfer reservations through TransferLogic.Reject. Its structure mirrors
        /// ApproveReservationOrders, with its own body type and action label.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Reject")]
        [Route("RejectReservationOrders")]
        [HttpPut]
        public async Task<JsonResult> RejectReservationOrders(JsonRejectTransferReservation data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Reject Reservation Orders"
            };

            try
            {
                // The debug count is of RejectTransferReservationOrders.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Reject Reservation Orders",
                        "Incoming API [Total Data Count: " + data.RejectTransferReservationOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Nothing is rejected when the list is missing or empty.
                    if (data != null && data.RejectTransferReservationOrders.Count > 0)
                    {
                        // Sequential, as with approvals. A refused rejection is reported and the
                        // loop continues.
                        foreach (var record in data.RejectTransferReservationOrders)
                        {
                            JsonDefaultResponse resultCheck = await TransferLogic.Reject(record,
                                _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // Entries are keyed by RefNo.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Reject Reservation Orders",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Reject Reservation Orders", respDetail.Message);
                    }
                }
                else
                {
                    // One denial entry covers every record in the request.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Reject Reservation Orders",
                        respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Entries already added stay, and the exception entry follows them.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Reject Reservation Orders", respDetail.Message);
            }

            // Default-status JSON body.
            return new JsonResult(resp);
        }

        /// <summary>
        /// POST that creates picking orders. This Create overload receives no company id, unlike
        /// the reservation-order Create. Entries are keyed by PickingOrderRefNo instead of RefNo.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Create")]
        [Route("CreatePickingOrders")]
        [HttpPost]
        public async Task<JsonResult> CreatePickingOrders(JsonPickingOrder data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create Picking Orders"
            };

            try
            {
                // The debug count is of PickingOrders.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders",
                        "Incoming API [Total Data Count: " + data.PickingOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Null body or no picking orders ends in the single "No data!" entry.
                    if (data != null && data.PickingOrders.Count > 0)
                    {
                        // Each picking order is created and reported before the next is sent.
                        foreach (var record in data.PickingOrders)
                        {
                            JsonDefaultResponse resultCheck = await TransferLogic.Create(record,
                                _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // PickingOrderRefNo is the identifier the caller gets back for each
                            // created picking order.
                            respDetail.Identifier = record.PickingOrderRefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            // Logged per record with the logic's message.
                            Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", respDetail.Message);
                    }
                }
                else
                {
                    // Denial stops the whole batch before any picking order is created.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Picking orders created before an exception keep their entries. The ones after it
                // are not attempted.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", respDetail.Message);
            }

            // Same JSON envelope as the other batch endpoints.
            return new JsonResult(resp);
        }

        /// <summary>
        /// GET listing picking orders. Only picking_number, isactive, offset and limit reach
        /// ReadPickingOrder, with no detail flag or status filters as in ReadReservationOrders.
        /// Offset and limit default to 0 when omitted.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Read")]
        [Route("GetPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> ReadPickingOrders(string picking_number, bool? isactive, int offset = 0, int limit = 0)
        {
            // Kept only when ReadPickingOrder is not reached or throws. Otherwise it is replaced
            // by the logic's listing.
            JsonPickingListing resp = new JsonPickingListing();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Get Picking Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Null picking_number or isactive add nothing to the logged text, as in
                    // ReadReservationOrders.
                    Logger.Log(_userService.GetUserCompanyId(), "Get Picking Orders",
                        "Incoming API [Code: " + picking_number + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                }

                // The same Update permission gates this read.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The returned listing becomes the response as is, including its own Success
                    // and Message.
                    resp = await TransferLogic.ReadPickingOrder(
                        picking_number, isactive,
                        offset, limit);
                    
                    Logger.Log(_userService.GetUserCompanyId(), "Get Picking Orders", resp.Message);
                }
                else
                {
                    // Denial is carried on the listing's own Success and Message fields.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Get Picking Orders", resp.Message);
                }
            }
            catch (Exception e)
            {
                // If ReadPickingOrder throws, the response holds no rows, only the failure flag
                // and the exception text.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(e);
                Logger.Log(_userService.GetUserCompanyId(), "Get Picking Orders", resp.Message);
            }

            // Serialised listing, default status.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Updates picking order details. The Update overload is chosen by the element type of
        /// PickingOrdersDetailsUpdates, and entries are keyed by PickingRefNo.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update")]
        [Route("UpdatePickingOrdersDetails")]
        [HttpPut]
        public async Task<JsonResult> UpdatePickingOrdersDetails(JsonPickingDetailsUpdate data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Picking Orders Details"
            };

            try
            {
                // The debug count is of PickingOrdersDetailsUpdates.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details",
                        "Incoming API [Total Data Count: " + data.PickingOrdersDetailsUpdates.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Nothing is updated when the list is missing or empty.
                    if (data != null && data.PickingOrdersDetailsUpdates.Count > 0)
                    {
                        // Updates are applied in request order, one awaited call at a time.
                        foreach (var record in data.PickingOrdersDetailsUpdates)
                        {
                            JsonDefaultResponse resultCheck = await TransferLogic.Update(record,
                                _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // PickingRefNo, not RefNo, is what the caller receives back for each
                            // detail update.
                            respDetail.Identifier = record.PickingRefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", respDetail.Message);
                    }
                }
                else
                {
                    // One denial entry, and no detail is changed.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Earlier updates stay reported when a later one throws.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", respDetail.Message);
            }

            // The client reads per-entry results.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Closes picking orders through the Close overload for ClosePickingOrderFormat, keyed by
        /// RefNo.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Close Picking Order")]
        [Route("ClosePickingOrders")]
        [HttpPut]
        public async Task<JsonResult> ClosePickingOrders(JsonPickingClose data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Close Picking Orders"
            };

            try
            {
                // The debug count is of ClosePickingOrders.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders",
                        "Incoming API [Total Data Count: " + data.ClosePickingOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Empty or missing list gives the "No data!" entry.
                    if (data != null && data.ClosePickingOrders.Count > 0)
                    {
                        // Each picking order close is awaited before the next begins.
                        foreach (ClosePickingOrderFormat record in data.ClosePickingOrders)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.Close(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // RefNo is the identifier reported back for each close.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders", respDetail.Message);
                    }
                }
                else
                {
                    // Denial yields a single entry.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining closes, and its entry is appended last.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders", respDetail.Message);
            }

            // Default-status JSON body.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Cancels picking orders through the Cancel overload for CancelPickingOrderFormat. It
        /// mirrors ClosePickingOrders apart from the logic call and labels.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Cancel Picking Order")]
        [Route("CancelPickingOrders")]
        [HttpPut]
        public async Task<JsonResult> CancelPickingOrders(JsonPickingCancel data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Picking Orders"
            };

            try
            {
                // The debug count is of CancelPickingOrders.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders",
                        "Incoming API [Total Data Count: " + data.CancelPickingOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Nothing is cancelled when the list is missing or empty.
                    if (data != null && data.CancelPickingOrders.Count > 0)
                    {
                        // Cancellations run sequentially, and a refused one does not stop the
                        // rest.
                        foreach (CancelPickingOrderFormat record in data.CancelPickingOrders)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.Cancel(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // Entries are keyed by RefNo.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders", respDetail.Message);
                    }
                }
                else
                {
                    // One denial entry for the batch.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Results already collected stay ahead of the exception entry.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders", respDetail.Message);
            }

            // Returned as JSON with the default status.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Cancels individual lines through TransferLogic.CancelLine, one CancelLineFormat record
        /// per call, keyed by RefNo.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Cancel Line")]
        [Route("CancelLine")]
        [HttpPut]
        public async Task<JsonResult> CancelLine(JsonPickingCancelLine data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Line"
            };

            try
            {
                // The debug count is of the CancelLine list.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Line",
                        "Incoming API [Total Data Count: " + data.CancelLine.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty or missing CancelLine list is reported as "No data!".
                    if (data != null && data.CancelLine.Count > 0)
                    {
                        // Each line cancellation is awaited in order. When several records share a
                        // RefNo, their entries share it as well and differ only by position.
                        foreach (CancelLineFormat record in data.CancelLine)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.CancelLine(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // RefNo identifies each cancelled line's result.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Line",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Line", respDetail.Message);
                    }
                }
                else
                {
                    // Denial is reported once, and no line is cancelled.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Line", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Lines after the one that threw are neither cancelled nor reported.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Cancel Line", respDetail.Message);
            }

            // Same envelope as the other batch endpoints.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Reverses picking of serials through TransferLogic.UnpickSerial, one UnpickSerialFormat
        /// record per call. The logger's Controller tag here is the literal string set below, which
        /// log filters must match exactly.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Unpick Serial")]
        [Route("UnpickSerials")]
        [HttpPut]
        public async Task<JsonResult> UnpickSerials(JsonPickingUnpickSerial data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Tranfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Unpick Serials"
            };

            try
            {
                // The debug count is of UnpickSerial.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials",
                        "Incoming API [Total Data Count: " + data.UnpickSerial.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // No unpick is attempted for a missing or empty list.
                    if (data != null && data.UnpickSerial.Count > 0)
                    {
                        // Unpicks run one at a time in request order.
                        foreach (UnpickSerialFormat record in data.UnpickSerial)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.UnpickSerial(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // RefNo is reported back with each unpick result.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials", respDetail.Message);
                    }
                }
                else
                {
                    // One denial entry, with nothing unpicked.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Unpicks done before an exception stay listed ahead of its entry.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials", respDetail.Message);
            }

            // The client checks each entry's Success.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// POST that generates serials through TransferLogic.GenerateSerial, one
        /// GenerateSerialFormat record per call. It follows the same batch, access and error
        /// handling as the other endpoints and is keyed by RefNo.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Generate Serial")]
        [Route("GenerateSerials")]
        [HttpPost]
        public async Task<JsonResult> GenerateSerials(JsonPickingGenerateSerial data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetail = new DetailedResponseFormat();

            var Logger = new LogHelper
            {
                Controller = "Transfer API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Generate Serials"
            };

            try
            {
                // The debug count is of GenerateSerial.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Generate Serials",
                        "Incoming API [Total Data Count: " + data.GenerateSerial.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Update.ToString(), ControllerType.IntegrationTransfer.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A missing or empty GenerateSerial list is answered with "No data!".
                    if (data != null && data.GenerateSerial.Count > 0)
                    {
                        // Each generation request is awaited before the next, so results arrive in
                        // request order.
                        foreach (GenerateSerialFormat record in data.GenerateSerial)
                        {
                            JsonDefaultResponse resultCheck =
                                await TransferLogic.GenerateSerial(record, _userService.GetUserId());

                            respDetail = new DetailedResponseFormat();
                            // RefNo pairs each generation result with its request record.
                            respDetail.Identifier = record.RefNo;
                            respDetail.Success = resultCheck.Success;
                            respDetail.Message = resultCheck.Message;
                            resp.responseDetail.Add(respDetail);

                            Logger.Log(_userService.GetUserCompanyId(), "Generate Serials",
                                resultCheck.Message);
                        }
                    }
                    else
                    {
                        respDetail = new DetailedResponseFormat();
                        respDetail.Success = false;
                        respDetail.Message = "No data!";
                        resp.responseDetail.Add(respDetail);
                        Logger.Log(_userService.GetUserCompanyId(), "Generate Serials", respDetail.Message);
                    }
                }
                else
                {
                    // Denial yields one entry, and no serials are generated.
                    respDetail = new DetailedResponseFormat();
                    respDetail.Success = false;
                    respDetail.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetail);
                    Logger.Log(_userService.GetUserCompanyId(), "Generate Serials", respDetail.Message);
                }
            }
            catch (Exception e)
            {
                // Generation results already collected remain ahead of the exception entry, and
                // later records are skipped.
                respDetail = new DetailedResponseFormat();
                respDetail.Success = false;
                respDetail.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(respDetail);
                Logger.Log(_userService.GetUserCompanyId(), "Generate Serials", respDetail.Message);
            }

            // The caller reads each entry's Success rather than the HTTP status.
            return new JsonResult(resp);
        }
    }
}
