/*
 * Serves the picking integration API under api/v1/Integration/Picking. It covers reservation
 * orders, picking orders, line cancellation, unpicking serials and generating serials. Each action
 * builds a LogHelper tagged with the caller and client IP, checks API access through AclHelper for
 * the INTEGRATION action on the PICKING controller, then passes the payload to the static Picking
 * logic class and wraps what it returns. Batch endpoints call the logic once per record and add
 * one DetailedResponseFormat row per record; the WELVELIA variants send the whole list in one call
 * and get back a single row. Inside the try blocks, a denied access check or a caught exception is
 * returned as JSON content with Success false rather than as an HTTP error. The only shared state
 * is the injected IUserService, which supplies the caller's name, ids and company settings.
 */
using JsonDataClass;
using JsonDataClass.Standard;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Cyrivel.Api.Middleware.SwaggerTagAttribute;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// The [controller] token in the route becomes Picking, so every action here is reached under
    /// api/v1/Integration/Picking/ followed by its own Route value. ApiController switches on
    /// ASP.NET Core's automatic 400 response when model state is invalid.
    /// </summary>
    [Route("api/v1/Integration/[controller]")]
    [ApiController]
    [SwaggerTag(SwaggerTags.PICKING)]
    public class PickingController : Controller
    {
        /// <summary>
        /// Per-request user context and the controller's only field. Every action reads the
        /// caller's username, user id, company id and company settings from it, so nothing is kept
        /// between requests.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service from dependency injection; nothing else is set up here.
        /// </summary>
        public PickingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Creates reservation orders one at a time through Picking.Create and returns one row per
        /// order, identified by its RefNo. Orders are awaited in sequence, so each is sent only
        /// after the previous one has finished. If a call throws, the loop stops at that order:
        /// with three orders where the second throws, the response holds the first order's row,
        /// then the exception row, and the third order is never attempted.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("CreateReservationOrders")]
        [HttpPost]
        public async Task<JsonResult> CreateReservationOrders(JsonPicking data)
        {
            // Collects one DetailedResponseFormat per outcome and is the only thing returned.
            // Every branch below adds at least one row, so a client never receives an empty
            // responseDetail from this action.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            // Built before the try block so the catch can use it. Each entry written through it
            // carries the controller name, remote IP, username and this action label.
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create Reservation Orders"
            };
            try
            {
                // Debug logging is a per-company setting: the incoming record count is written
                // only when the caller's company has EnableDebugMode on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", "Incoming API [Total Data Count: " + data.ReservationOrders.Count + "]");
                }

                // Access is decided from the username, company id, action type, controller type
                // and client IP. Enum.GetName passes the enum member names INTEGRATION and PICKING
                // to the ACL lookup as strings, not their numeric values.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body and an empty ReservationOrders list both go to the single No
                    // data! row below.
                    if (data != null && data.ReservationOrders.Count > 0)
                    {
                        foreach (ReservationOrderFormat record in data.ReservationOrders)
                        {
                            // This Picking.Create overload takes the company id as well as the
                            // user id. The picking-order overload used by CreatePickingOrders
                            // takes only the user id, and C# picks between them by the record's
                            // declared type.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());
                            // A new row object is needed for each record. Reusing one instance
                            // would make every entry in responseDetail point to the same object,
                            // so all rows would show the last record's result.
                            row_resp = new DetailedResponseFormat();
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            // Each record's outcome message is logged whether or not debug mode is
                            // on, unlike the incoming count above.
                            Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", _resp.Message);
                        }
                    }
                    else
                    {
                        // Reached for a null payload or an empty list. The response then holds
                        // exactly this one failure row, with no Identifier.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", row_resp.Message);
                    }
                }
                else
                {
                    // A failed access check is reported inside a normal JSON body with Success
                    // false and the text Unauthenticated access!.
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // LogHelper.GetExceptionMessage turns the exception into the row message. Because
                // resp is shared with the loop, rows gathered before the failure are returned
                // along with this one.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", row_resp.Message);
            }

            // JsonResult is built without a status code. Callers must check each row's Success,
            // because a per-record failure is not shown in the HTTP status.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Batch form of reservation creation. The whole ReservationOrders list goes to
        /// Picking.CreateWELVELIA in one call, and the reply is a single row with that call's
        /// Success and Message and no Identifier. The success path and the empty path write no log
        /// entry; only a denied access check or a caught exception is logged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("CreateReservationOrdersWELVELIA")]
        [HttpPost]
        public async Task<JsonResult> CreateReservationOrdersWELVELIA(JsonPicking data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create Reservation Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", "Incoming API [Total Data Count: " + data.ReservationOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.ReservationOrders.Count > 0)
                    {
                        // All orders travel in one call, so no per-order rows are produced here;
                        // any per-order detail can only come from the message that CreateWELVELIA
                        // returns.
                        JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.CreateWELVELIA(data.ReservationOrders, _userService.GetUserId(), _userService.GetUserCompanyId());
                        // Copies only Success and Message from the logic result into the single
                        // row.
                        row_resp = new DetailedResponseFormat() { Success = _resp.Success, Message = _resp.Message };
                        resp.responseDetail.Add(row_resp);
                    }
                    else
                    {
                        // An empty payload counts as success here, with no message. The per-record
                        // endpoints answer the same case with a No data! failure.
                        row_resp = new DetailedResponseFormat() { Success = true };
                        resp.responseDetail.Add(row_resp);
                    }
                }
                else
                {
                    // The denial text here is Not authenticated!, while the per-record endpoints
                    // use Unauthenticated access!. Clients that match on the message need to
                    // handle both.
                    row_resp = new DetailedResponseFormat() { Success = false, Message = "Not authenticated!" };
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Nothing is added to resp before the single logic call returns, so in most
                // failures this exception row is the only row.
                row_resp = new DetailedResponseFormat() { Success = false, Message = LogHelper.GetExceptionMessage(e) };
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Create Reservation Orders", row_resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Cancels reservation orders as one batch through Picking.CancelWELVELIA and returns a
        /// single row with that call's result. Apart from the incoming count, log entries are
        /// written only for a denial or an exception, and only when debug mode is on. With debug
        /// mode off, this endpoint writes nothing to the log.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Cancel")]
        [Route("CancelReservationOrderWELVELIA")]
        [HttpPost]
        public async Task<JsonResult> CancelReservationOrderWELVELIA(JsonPicking data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logged under the short category Cancel, while the Logger's Action label is
                    // Cancel Orders.
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel", "Incoming API [Total Data Count: " + data.ReservationOrders.Count + "]");
                }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.ReservationOrders.Count > 0)
                    {
                        // Receives the whole ReservationOrders list at once; outcomes are not
                        // split into one row per order.
                        JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.CancelWELVELIA(data.ReservationOrders, _userService.GetUserId(), _userService.GetUserCompanyId());
                        row_resp = new DetailedResponseFormat() { Success = _resp.Success, Message = _resp.Message };
                        resp.responseDetail.Add(row_resp);
                    }
                    else
                    {
                        // An empty list is answered with Success true and the message Order
                        // information not found. So Success true alone does not mean that any
                        // order was cancelled.
                        row_resp = new DetailedResponseFormat() { Success = true, Message = "Order information not found" };
                        resp.responseDetail.Add(row_resp);
                    }
                }
                else
                {
                    // A denied caller gets one row with Success false; no logic call is made.
                    row_resp = new DetailedResponseFormat() { Success = false, Message = "Not authenticated!" };
                    resp.responseDetail.Add(row_resp);

                    // Logging the denial depends on debug mode here, whereas most other endpoints
                    // in this controller log denials unconditionally.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + row_resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                // The exception row replaces nothing; it is added after whatever the response
                // already holds.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + row_resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads reservation orders with optional filters and, when access is allowed, returns the
        /// listing from Picking.Read unchanged. Each nullable flag is passed through as given, so
        /// what a null filter means is decided by Picking.Read. When the query string omits them,
        /// includedetail, offset and limit are false, 0 and 0. The action returns
        /// JsonReservationListing itself, which ASP.NET Core serialises through its output
        /// formatters; the sibling actions wrap their result in JsonResult instead.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("GetReservationOrders")]
        [HttpGet]
        public async Task<JsonReservationListing> ReadReservationOrders(string order_number, bool? serialPicked, DateTime? createdDate , bool? isactive, bool? istransfer, bool? isreserved, bool? ispicked, bool? isissueddo, bool? isissued, bool? isclosed, bool? iscancelled, bool? isposted, bool includedetail = false, int offset = 0, int limit = 0)
        {
            // Starts as an empty listing so the denial and exception branches have an object to
            // set Success and Message on. On success it is replaced entirely by the listing that
            // Read returns.
            JsonReservationListing resp = new JsonReservationListing();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Get Reservation Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Only order_number, isactive, offset and limit appear in this debug line; the
                    // other filters are left out.
                    Logger.Log(_userService.GetUserCompanyId(), "Get Reservation Orders", "Incoming API [Code: " + order_number + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                }

                // The same access check as the write endpoints; a read-only caller still needs
                // access to INTEGRATION on PICKING.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The arguments are positional and must stay in the order Picking.Read
                    // declares. The caller's user id and company id are not passed to this read.
                    resp = await Cyrivel.Core.Logics.Picking.Read(order_number, serialPicked, createdDate, isactive, istransfer, isreserved, ispicked, isissueddo, isissued, isclosed, iscancelled, isposted, includedetail, offset, limit);

                    // Logs the listing's own Message after each successful read, whether or not
                    // debug mode is on.
                    Logger.Log(_userService.GetUserCompanyId(), "Get Reservation Orders", resp.Message);
                }
                else
                {
                    // Only Success and Message are changed on the fresh listing, so the client
                    // receives an otherwise empty listing.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Get Reservation Orders", resp.Message);
                }
            }
            catch (Exception e)
            {
                // If Read had already returned and the log call then threw, resp is the returned
                // listing. Its Success and Message are overwritten here, but any rows it carries
                // are still sent.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(e);
                Logger.Log(_userService.GetUserCompanyId(), "Get Reservation Orders", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Applies reservation order updates one record at a time through Picking.Update and
        /// returns one row per record, keyed by RefNo. Records are handled in sequence. If the call
        /// for record k throws, the rows for records before k stay, an exception row is added, and
        /// the rest are skipped.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("UpdateReservationOrders")]
        [HttpPut]
        public async Task<JsonResult> UpdateReservationOrders(JsonReservationUpdate data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Reservation Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts ReservationOrdersUpdates, the list this endpoint iterates.
                    Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders", "Incoming API [Total Data Count: " + data.ReservationOrdersUpdates.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty ReservationOrdersUpdates list goes to the No data!
                    // failure row.
                    if (data != null && data.ReservationOrdersUpdates.Count > 0)
                    {
                        foreach (UpdateReservationOrderFormat record in data.ReservationOrdersUpdates)
                        {
                            // Picking.Update is overloaded. This call binds to the
                            // UpdateReservationOrderFormat overload and passes only the user id,
                            // unlike reservation creation, which also passes the company id.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Update(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            // RefNo lets the client match each row to the update it sent.
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders", _resp.Message);
                        }
                    }
                    else
                    {
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders", row_resp.Message);
                    }
                }
                else
                {
                    // A denial adds one row and skips every record, so nothing is updated.
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Placed after any per-record rows already added, so the client can tell how far
                // the loop got.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders", row_resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Takes a plain list of serial strings rather than a wrapper object and passes them
        /// together to Picking.UpdateWELVELIA, returning one row. It returns JsonDetailedResponse
        /// directly instead of a JsonResult. No incoming count is logged, and denials and
        /// exceptions are logged under the Picking category only when debug mode is on.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("UpdateReservationOrdersWELVELIA")]
        [HttpPut]
        public async Task<JsonDetailedResponse> UpdateReservationOrdersWELVELIA(List<string> serial)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Reservation Orders"
            };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The null check guards the list itself and nothing reads serial before it, so
                    // a null body goes to the not-found branch instead of throwing.
                    if (serial != null && serial.Count > 0)
                    {

                            // Only the user id goes with the serials; no company id is passed to
                            // the logic layer.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.UpdateWELVELIA(serial, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat() { Success = _resp.Success, Message = _resp.Message };
                            resp.responseDetail.Add(row_resp);

                    }
                    else
                    {
                        // A missing or empty list reports Success true with Serial information not
                        // found, so clients must read the message to tell it apart from a real
                        // update.
                        row_resp = new DetailedResponseFormat() { Success = true, Message = "Serial information not found" };
                        resp.responseDetail.Add(row_resp);
                    }
                }
                else
                {
                    // Same denial text as the other WELVELIA endpoints, Not authenticated!.
                    row_resp = new DetailedResponseFormat() { Success = false, Message = "Not authenticated!" };
                    resp.responseDetail.Add(row_resp);

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + row_resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                // Written as a single object initializer; it carries the exception text from
                // LogHelper.GetExceptionMessage.
                row_resp = new DetailedResponseFormat() { Success = false, Message = LogHelper.GetExceptionMessage(e) };
                resp.responseDetail.Add(row_resp);

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + row_resp.Message + "]");
                }
            }

            return resp;
        }




        /// <summary>
        /// Updates reservation order detail records one by one and returns one row per record,
        /// keyed by RefNo. It calls the same Picking.Update name as the header update, but with
        /// UpdateReservationOrderDetailsFormat records, so a different overload does the work.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("UpdateReservationOrdersDetails")]
        [HttpPut]
        public async Task<JsonResult> UpdateReservationOrdersDetails(JsonReservationDetailsUpdate data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Reservation Orders Details"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts ReservationOrdersDetailsUpdates, which is separate from the
                    // header-level ReservationOrdersUpdates list.
                    Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details", "Incoming API [Total Data Count: " + data.ReservationOrdersDetailsUpdates.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.ReservationOrdersDetailsUpdates.Count > 0)
                    {
                        foreach (UpdateReservationOrderDetailsFormat record in data.ReservationOrdersDetailsUpdates)
                        {
                            // The overload is chosen by the loop variable's declared type,
                            // UpdateReservationOrderDetailsFormat; changing that type would bind
                            // this call to a different Update.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Update(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            // Each detail record's result is logged under this action's label,
                            // whether or not debug mode is on.
                            Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details", _resp.Message);
                        }
                    }
                    else
                    {
                        // Null body or empty detail list: one No data! failure row, and no logic
                        // call.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details", row_resp.Message);
                    }
                }
                else
                {
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Rows for detail records that finished before the exception are kept ahead of
                // this row.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Update Reservation Orders Details", row_resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Closes reservation orders one at a time through Picking.Close and adds a row per order
        /// keyed by RefNo. Failures are handled as in the other per-record endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Close")]
        [Route("CloseReservationOrders")]
        [HttpPut]
        public async Task<JsonResult> CloseReservationOrders(JsonCloseReservationOrder data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Close Reservation Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts CloseReservationOrders, the list read by the loop below.
                    Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders", "Incoming API [Total Data Count: " + data.CloseReservationOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.CloseReservationOrders.Count > 0)
                    {
                        foreach (CloseReservationOrderFormat record in data.CloseReservationOrders)
                        {
                            // Close is overloaded for reservation and picking orders;
                            // CloseReservationOrderFormat selects the reservation version.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Close(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders", _resp.Message);
                        }
                    }
                    else
                    {
                        // Reached when the body is null or CloseReservationOrders is empty.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders", row_resp.Message);
                    }
                }
                else
                {
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // If an exception is thrown, only the orders whose rows appear before this one
                // were handed to Close.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Close Reservation Orders", row_resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Cancels reservation orders one per call over PUT and returns a row per order. The batch
        /// cancellation for the same kind of order, CancelReservationOrderWELVELIA, is a POST and
        /// returns a single row instead.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Cancel")]
        [Route("CancelReservationOrders")]
        [HttpPut]
        public async Task<JsonResult> CancelReservationOrders(JsonCancelReservationOrder data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Reservation Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts CancelReservationOrders.
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders", "Incoming API [Total Data Count: " + data.CancelReservationOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.CancelReservationOrders.Count > 0)
                    {
                        foreach (CancelReservationOrderFormat record in data.CancelReservationOrders)
                        {
                            // Binds to the Picking.Cancel overload for
                            // CancelReservationOrderFormat; cancelling picking orders uses the
                            // CancelPickingOrderFormat overload.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Cancel(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            // RefNo becomes the row Identifier, so rows line up with the request
                            // records in order.
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders", _resp.Message);
                        }
                    }
                    else
                    {
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders", row_resp.Message);
                    }
                }
                else
                {
                    // A denial here logs unconditionally with the text Unauthenticated access!.
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Rows for orders handled before the failure stay in resp.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Cancel Reservation Orders", row_resp.Message);
            }

            return new JsonResult(resp);
        }



        /// <summary>
        /// Creates picking orders one at a time. Each row is identified by PickingOrderRefNo rather
        /// than RefNo.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("CreatePickingOrders")]
        [HttpPost]
        public async Task<JsonResult> CreatePickingOrders(JsonPickingOrder data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create Picking Orders"
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts PickingOrders, the list for picking-order creation.
                    Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", "Incoming API [Total Data Count: " + data.PickingOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or empty PickingOrders yields the single No data! row.
                    if (data != null && data.PickingOrders.Count > 0)
                    {
                        foreach (PickingOrderFormat record in data.PickingOrders)
                        {
                            // Same method name as reservation creation, but this is the
                            // two-argument overload for PickingOrderFormat, so no company id
                            // reaches the logic layer from here.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Create(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            // PickingOrderRefNo is what the client sees as the row Identifier for
                            // each picking order.
                            row_resp.Identifier = record.PickingOrderRefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", _resp.Message);
                        }
                    }
                    else
                    {
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", row_resp.Message);
                    }
                }
                else
                {
                    // Denied callers get one failure row, and no picking order is created.
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Any picking orders created before the exception already have rows above this
                // one.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Create Picking Orders", row_resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads picking orders filtered by picking_number and isactive, paged by offset and limit,
        /// and wraps the listing from Picking.ReadPickingOrder in a JsonResult. Failures set
        /// Success and Message on the listing itself, as in the reservation read.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("GetPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> ReadPickingOrders(string picking_number, bool? isactive, int offset = 0, int limit = 0)
        {
            // Empty listing kept for the denial and exception branches; replaced by the logic
            // result on success.
            JsonPickingListing resp = new JsonPickingListing();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Get Picking Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs every parameter this action takes, since it has only four.
                    Logger.Log(_userService.GetUserCompanyId(), "Get Picking Orders", "Incoming API [Code: " + picking_number + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Passes only the filter and paging values; no user or company id goes to
                    // ReadPickingOrder.
                    resp = await Cyrivel.Core.Logics.Picking.ReadPickingOrder(picking_number, isactive, offset, limit);

                    // The listing's Message is logged after each successful read.
                    Logger.Log(_userService.GetUserCompanyId(), "Get Picking Orders", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Get Picking Orders", resp.Message);
                }
            }
            catch (Exception e)
            {
                // If the read succeeded but the following log call threw, the returned listing is
                // kept and only its Success and Message change.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(e);
                Logger.Log(_userService.GetUserCompanyId(), "Get Picking Orders", resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Updates picking order detail records one at a time through Picking.Update and returns
        /// one row per record, keyed by PickingRefNo.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("UpdatePickingOrdersDetails")]
        [HttpPut]
        public async Task<JsonResult> UpdatePickingOrdersDetails(JsonPickingDetailsUpdate data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Picking Orders Details"
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts PickingOrdersDetailsUpdates.
                    Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", "Incoming API [Total Data Count: " + data.PickingOrdersDetailsUpdates.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.PickingOrdersDetailsUpdates.Count > 0)
                    {
                        foreach (UpdatePickingOrderDetailsFormat record in data.PickingOrdersDetailsUpdates)
                        {
                            // A third Update overload, selected by
                            // UpdatePickingOrderDetailsFormat.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Update(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            // Picking detail rows are keyed by PickingRefNo, a different property
                            // from the PickingOrderRefNo used when creating picking orders.
                            row_resp.Identifier = record.PickingRefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", _resp.Message);
                        }
                    }
                    else
                    {
                        // Null body or empty detail list: one No data! failure row.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", row_resp.Message);
                    }
                }
                else
                {
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Rows already gathered for earlier detail records are returned with this row.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Update Picking Orders Details", row_resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Closes picking orders one at a time through the ClosePickingOrderFormat overload of
        /// Picking.Close and returns one row per order, keyed by RefNo.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Close Picking Order")]
        [Route("ClosePickingOrders")]
        [HttpPut]
        public async Task<JsonResult> ClosePickingOrders(JsonPickingClose data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Close Picking Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts ClosePickingOrders.
                    Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders", "Incoming API [Total Data Count: " + data.ClosePickingOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.ClosePickingOrders.Count > 0)
                    {
                        foreach (ClosePickingOrderFormat record in data.ClosePickingOrders)
                        {
                            // Same method name as reservation close; the record type selects the
                            // picking-order version.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Close(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders", _resp.Message);
                        }
                    }
                    else
                    {
                        // A null body or empty ClosePickingOrders yields one No data! failure row.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders", row_resp.Message);
                    }
                }
                else
                {
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Earlier closed orders keep their rows ahead of this exception row.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Close Picking Orders", row_resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Cancels picking orders one at a time through the CancelPickingOrderFormat overload of
        /// Picking.Cancel, with one row per order keyed by RefNo.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Cancel Picking Order")]
        [Route("CancelPickingOrders")]
        [HttpPut]
        public async Task<JsonResult> CancelPickingOrders(JsonPickingCancel data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Picking Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts CancelPickingOrders.
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders", "Incoming API [Total Data Count: " + data.CancelPickingOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.CancelPickingOrders.Count > 0)
                    {
                        foreach (CancelPickingOrderFormat record in data.CancelPickingOrders)
                        {
                            // Only the user id goes with each cancellation.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.Cancel(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders", _resp.Message);
                        }
                    }
                    else
                    {
                        // Null body or empty list: single No data! failure row.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders", row_resp.Message);
                    }
                }
                else
                {
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Rows for orders cancelled before the exception remain in the response.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Cancel Picking Orders", row_resp.Message);
            }

            return new JsonResult(resp);
        }



        /// <summary>
        /// Cancels individual order lines. Each CancelLineFormat record is sent separately to
        /// Picking.CancelLine, and each yields a row keyed by its RefNo.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Cancel Line")]
        [Route("CancelLine")]
        [HttpPut]
        public async Task<JsonResult> CancelLine(JsonPickingCancelLine data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Line"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The payload property and the logic method are both named CancelLine; this
                    // counts the list in the payload.
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Line", "Incoming API [Total Data Count: " + data.CancelLine.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.CancelLine.Count > 0)
                    {
                        foreach (CancelLineFormat record in data.CancelLine)
                        {
                            // One logic call per line record, awaited in sequence like the other
                            // per-record endpoints.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.CancelLine(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            // Several lines can share the same order RefNo, so more than one row
                            // may carry the same Identifier.
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Line", _resp.Message);
                        }
                    }
                    else
                    {
                        // A null body or empty CancelLine list gives the single No data! failure
                        // row.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Line", row_resp.Message);
                    }
                }
                else
                {
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Line", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Lines handled before the exception keep their rows; later lines are not
                // attempted.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Cancel Line", row_resp.Message);
            }

            return new JsonResult(resp);
        }



        /// <summary>
        /// Unpicks serials one record at a time through Picking.UnpickSerial and reports a row per
        /// record keyed by RefNo.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Unpick Serial")]
        [Route("UnpickSerials")]
        [HttpPut]
        public async Task<JsonResult> UnpickSerials(JsonPickingUnpickSerial data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Unpick Serials"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts UnpickSerial records, not individual serial numbers inside them.
                    Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials", "Incoming API [Total Data Count: " + data.UnpickSerial.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.UnpickSerial.Count > 0)
                    {
                        foreach (UnpickSerialFormat record in data.UnpickSerial)
                        {
                            // Each UnpickSerialFormat record is handled by its own call with the
                            // caller's user id.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.UnpickSerial(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials", _resp.Message);
                        }
                    }
                    else
                    {
                        // A null body or empty UnpickSerial list gives one No data! failure row.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials", row_resp.Message);
                    }
                }
                else
                {
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Records unpicked before the exception already have rows, and the records after
                // it are skipped.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Unpick Serials", row_resp.Message);
            }

            return new JsonResult(resp);
        }



        /// <summary>
        /// Generates serials over POST, one GenerateSerialFormat record per call to
        /// Picking.GenerateSerial, and returns a row per record keyed by RefNo.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Generate Serial")]
        [Route("GenerateSerials")]
        [HttpPost]
        public async Task<JsonResult> GenerateSerials(JsonPickingGenerateSerial data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat row_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Generate Serials"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Counts GenerateSerial records.
                    Logger.Log(_userService.GetUserCompanyId(), "Generate Serials", "Incoming API [Total Data Count: " + data.GenerateSerial.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.INTEGRATION), Enum.GetName(typeof(ControllerType), ControllerType.PICKING), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.GenerateSerial.Count > 0)
                    {
                        foreach (GenerateSerialFormat record in data.GenerateSerial)
                        {
                            // Sequential awaits: the next record's generation starts only after
                            // the previous call has finished.
                            JsonDefaultResponse _resp = await Cyrivel.Core.Logics.Picking.GenerateSerial(record, _userService.GetUserId());
                            row_resp = new DetailedResponseFormat();
                            row_resp.Identifier = record.RefNo;
                            row_resp.Success = _resp.Success;
                            row_resp.Message = _resp.Message;
                            resp.responseDetail.Add(row_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Generate Serials", _resp.Message);
                        }
                    }
                    else
                    {
                        // A null body or empty GenerateSerial list gives one No data! failure row.
                        row_resp = new DetailedResponseFormat();
                        row_resp.Success = false;
                        row_resp.Message = "No data!";
                        resp.responseDetail.Add(row_resp);
                        Logger.Log(_userService.GetUserCompanyId(), "Generate Serials", row_resp.Message);
                    }
                }
                else
                {
                    row_resp = new DetailedResponseFormat();
                    row_resp.Success = false;
                    row_resp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(row_resp);
                    Logger.Log(_userService.GetUserCompanyId(), "Generate Serials", row_resp.Message);
                }
            }
            catch (Exception e)
            {
                // Rows for records processed before the exception are returned together with this
                // row.
                row_resp = new DetailedResponseFormat();
                row_resp.Success = false;
                row_resp.Message = LogHelper.GetExceptionMessage(e);
                resp.responseDetail.Add(row_resp);
                Logger.Log(_userService.GetUserCompanyId(), "Generate Serials", row_resp.Message);
            }

            // Every branch has added at least one row by this point.
            return new JsonResult(resp);
        }



    }
}
