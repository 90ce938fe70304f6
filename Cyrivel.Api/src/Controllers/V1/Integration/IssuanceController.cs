/*
 * Exposes HTTP endpoints for creating, reading and cancelling delivery orders and issuances, plus
 * two SQL-named calls that read orders by creation date and update a list of serials. Each action
 * builds a LogHelper with the client IP and username, logs the incoming size or query when the
 * user's company has debug mode on, and then asks AclHelper.hasApiAccess whether the caller may
 * proceed before handing work to the static Issuance logic. Batch endpoints walk their records one
 * at a time, turn each Issuance result into a DetailedResponseFormat keyed by DeliveryRefNo, and
 * collect these in a JsonDetailedResponse. Denied access, empty input and any exception are
 * reported in the JSON body with Success false, since no status code is set, and every outcome is
 * logged against the user's company id.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Cyrivel.Api.Middleware.SwaggerTagAttribute;
using System;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// The [controller] token resolves to "Issuance", so every action here is reached under
    /// api/v1/Integration/Issuance/ followed by its own Route; SwaggerTag is the Cyrivel middleware
    /// attribute through the alias in the usings.
    /// </summary>
    [Route("api/v1/Integration/[controller]")]
    [ApiController]
    [SwaggerTag((int)DataClass.SwaggerTagGroup.Inventory)]
    public class IssuanceController : Controller
    {
        /// <summary>
        /// Source of the caller's username, id, company and company id; it is the controller's only
        /// state, so each request depends on it and the action's arguments alone.
        /// </summary>
        private readonly IUserService _userService;

        public IssuanceController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Creates every order in the posted batch and answers with one entry per order, in input
        /// order, so a caller can match results to requests by DeliveryRefNo or by position.
        /// </summary>
        [Authorize]
        [Route("CreateDeliveryOrders")]
        [HttpPost]
        [SwaggerOperation(Summary = "Create")]
        public async Task<JsonResult> CreateDeliveryOrders(JsonIssuance data)
        {
            // resp gathers the entries; response is only a working variable and gets a fresh
            // object before each Add, so no two list entries share one instance.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            JsonDataClass.DetailedResponseFormat response = new JsonDataClass.DetailedResponseFormat();

            // Built before the try so the catch block can still log the failure with the same
            // controller, IP, user and action fields.
            LogHelper Logger = new LogHelper
            {
                Controller = "Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create Delivery Orders"
            };

            // Any exception, whether from the debug log, the access check or Issuance.Create,
            // lands in the catch below and becomes one more response entry instead of an error
            // status.
            try
            {
                // Debug mode logs only the number of incoming orders, not their contents.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", "Incoming API [Total Data Count: " + data.IssuanceOrders.Count + "]");
                }

                // Permission is looked up per call from username, company id, the Create action,
                // the Issuance controller and client IP; a false result yields a single
                // "Unauthenticated access!" entry and no order is touched.
                if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                        _userService.GetUserCompanyId(),
                                        JsonDataClass.ActionType.Create.ToString(),
                                        JsonDataClass.ControllerType.Issuance.ToString(),
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty list produces exactly one "No data!" entry, which
                    // carries no Identifier.
                    if (data != null && data.IssuanceOrders.Count > 0)
                    {
                        // Orders are awaited one after another; a result with Success false does
                        // not stop the loop, but an exception does, so with three orders where the
                        // second throws, resp holds the first order's entry and then one exception
                        // entry, and the third is never attempted.
                        foreach (JsonDataClass.Standard.IssuanceOrderFormat record in data.IssuanceOrders)
                        {
                            JsonDefaultResponse result = new JsonDefaultResponse();

                            // The placeholder created above is replaced by this result; only the
                            // current user id is passed, not the company id.
                            result = await Issuance.Create(record, _userService.GetUserId());

                            response = new JsonDataClass.DetailedResponseFormat();
                            // DeliveryRefNo becomes the Identifier so each entry can be tied back
                            // to the record that produced it.
                            response.Identifier = record.DeliveryRefNo;
                            response.Success = result.Success;
                            response.Message = result.Message;

                            resp.responseDetail.Add(response);

                            // Each order's outcome is logged on its own, so a batch of n orders
                            // writes n log lines, plus the count line when debug mode is on.
                            Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", result.Message);
                        }
                    }
                    else
                    {
                        response = new JsonDataClass.DetailedResponseFormat();
                        response.Success = false;
                        response.Message = "No data!";

                        resp.responseDetail.Add(response);

                        Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", response.Message);
                    }
                }
                else
                {
                    response = new JsonDataClass.DetailedResponseFormat();
                    response.Success = false;
                    response.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(response);

                    Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", response.Message);
                }
            }
            catch (Exception ex)
            {
                // This entry has no Identifier; the entries before it are the orders that
                // finished, in input order, which is how a caller can tell where processing
                // stopped.
                response = new JsonDataClass.DetailedResponseFormat();
                response.Success = false;
                response.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(response);

                Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", response.Message);
            }

            // The result is always a JsonResult with no status code set, so callers must read
            // Success on each entry to detect failures.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Passes the delivery number, active flag, offset and limit straight to Issuance.Read;
        /// what a null filter or a zero offset or limit selects is decided there, and the reply is
        /// one listing object rather than per-record entries.
        /// </summary>
        [Authorize]
        [Route("GetDeliveryOrders")]
        [HttpGet]
        [SwaggerOperation(Summary = "Read")]
        public async Task<JsonResult> ReadDeliveryOrders(string delivery_number, bool? isactive, int offset = 0, int limit = 0)
        {
            // Starts as an empty listing so the denial and exception paths have an object on which
            // to set Success and Message; on success it is replaced wholesale by Read's result.
            JsonDeliveryOrderListing resp = new JsonDeliveryOrderListing();

            LogHelper Logger = new LogHelper
            {
                Controller = "Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Get Delivery Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // String concatenation prints a null isactive or delivery_number as empty
                    // text, so an unfiltered call logs "isactive: " with nothing after it.
                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", "Incoming API [Code: " + delivery_number + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                }

                // Reading is gated by the same Create-on-Issuance check as the write endpoints, so
                // a caller needs that permission even to list orders.
                if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                        _userService.GetUserCompanyId(),
                                        JsonDataClass.ActionType.Create.ToString(),
                                        JsonDataClass.ControllerType.Issuance.ToString(),
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Any paging or filtering is done inside Issuance.Read; this method neither
                    // checks nor adjusts offset and limit.
                    resp = await Issuance.Read(delivery_number, isactive, offset, limit);

                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Hands the createdDate from the request to Issuance.ReadSql and returns its response
        /// object unchanged; unlike the other actions it writes no debug log of the incoming value.
        /// </summary>
        [Authorize]
        [Route("GetDeliveryOrderSql")]
        [HttpGet]
        [SwaggerOperation(Summary = "Read")]
        public async Task<JsonResult> GetDeliveryOrderSql(DateTime createdDate)
        {
            // Empty response object kept only for the denial and exception paths; the success path
            // overwrites it with ReadSql's result.
            JsonSqlDeliveryOrdersResponse resp = new JsonSqlDeliveryOrdersResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = "Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Get Delivery Orders SQL"
            };

            try
            {
                // The same Create-on-Issuance permission check guards this read.
                if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                        _userService.GetUserCompanyId(),
                                        JsonDataClass.ActionType.Create.ToString(),
                                        JsonDataClass.ControllerType.Issuance.ToString(),
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    resp = await Issuance.ReadSql(createdDate);

                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Sends the whole serial array to Issuance.UpdateSerialSql in one call and answers with a
        /// single DetailedResponseFormat, not a list, so there is one Success and Message for the
        /// entire array.
        /// </summary>
        [Authorize]
        [Route("UpdateDeliveryOrderSerialSql")]
        [HttpPut]
        [SwaggerOperation(Summary = "Update")]
        public async Task<JsonResult> UpdateDeliveryOrderSerialSql(long[] serialList)
        {
            // Identifier is never set on this object on the denial or exception path, so those
            // responses carry only Success and Message.
            DetailedResponseFormat resp = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update Delivery Order Serial SQL"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                        _userService.GetUserCompanyId(),
                                        JsonDataClass.ActionType.Create.ToString(),
                                        JsonDataClass.ControllerType.Issuance.ToString(),
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // No null or empty check happens here; how an empty or missing array is
                    // handled is left to UpdateSerialSql.
                    resp = await Issuance.UpdateSerialSql(serialList);

                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Update Delivery Order Serial SQL", resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Cancels delivery orders with the same batch shape as CreateDeliveryOrders: one entry per
        /// record in input order, keyed by DeliveryRefNo, with an exception ending the batch after
        /// the entries already added.
        /// </summary>
        [Authorize]
        [Route("CancelDeliveryOrders")]
        [HttpPut]
        [SwaggerOperation(Summary = "Cancel Delivery Order")]
        public async Task<JsonResult> CancelDeliveryOrders(JsonCancelDeliveryOrder data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            JsonDataClass.DetailedResponseFormat response = new JsonDataClass.DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Delivery Orders"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs only how many cancellations arrived, and only when the company has
                    // debug mode on.
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", "Incoming API [Total Data Count: " + data.CancelDeliveryOrders.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                        _userService.GetUserCompanyId(),
                                        JsonDataClass.ActionType.Create.ToString(),
                                        JsonDataClass.ControllerType.Issuance.ToString(),
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty or missing list returns one "No data!" entry instead of an empty
                    // responseDetail.
                    if (data != null && data.CancelDeliveryOrders.Count > 0)
                    {
                        foreach (JsonDataClass.Standard.CancelDeliveryOrderFormat record in data.CancelDeliveryOrders)
                        {
                            JsonDefaultResponse result = new JsonDefaultResponse();

                            // Each cancellation is attributed to the current user id; a failed
                            // result is recorded and the loop moves on to the next record.
                            result = await Issuance.Cancel(record, _userService.GetUserId());

                            response = new JsonDataClass.DetailedResponseFormat();
                            response.Identifier = record.DeliveryRefNo;
                            response.Success = result.Success;
                            response.Message = result.Message;

                            resp.responseDetail.Add(response);

                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", result.Message);
                        }
                    }
                    else
                    {
                        response = new JsonDataClass.DetailedResponseFormat();
                        response.Success = false;
                        response.Message = "No data!";

                        resp.responseDetail.Add(response);

                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", response.Message);
                    }
                }
                else
                {
                    response = new JsonDataClass.DetailedResponseFormat();
                    response.Success = false;
                    response.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(response);

                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", response.Message);
                }
            }
            catch (Exception ex)
            {
                response = new JsonDataClass.DetailedResponseFormat();
                response.Success = false;
                response.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(response);

                Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", response.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Cancels issuances record by record, building the same per-record entries as the other
        /// batch actions, but also passes the company id to Issuance.CancelIssuance.
        /// </summary>
        [Authorize]
        [Route("CancelIssuance")]
        [HttpPut]
        [SwaggerOperation(Summary = "Cancel Issuance")]
        public async Task<JsonResult> CancelIssuance(JsonCancelIssuance data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            JsonDataClass.DetailedResponseFormat response = new JsonDataClass.DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Issuance"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs only the number of cancellations requested, and only when the company
                    // has debug mode on.
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", "Incoming API [Total Data Count: " + data.CancelIssuance.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                        _userService.GetUserCompanyId(),
                                        JsonDataClass.ActionType.Create.ToString(),
                                        JsonDataClass.ControllerType.Issuance.ToString(),
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.CancelIssuance.Count > 0)
                    {
                        foreach (JsonDataClass.Standard.CancelIssuanceFormat record in data.CancelIssuance)
                        {
                            JsonDefaultResponse result = new JsonDefaultResponse();

                            // Unlike Create and Cancel, this call receives the user's company id
                            // as well as the user id.
                            result = await Issuance.CancelIssuance(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            response = new JsonDataClass.DetailedResponseFormat();
                            // Entries are keyed by DeliveryRefNo, so a caller matches them to its
                            // requests the same way as for delivery orders.
                            response.Identifier = record.DeliveryRefNo;
                            response.Success = result.Success;
                            response.Message = result.Message;

                            resp.responseDetail.Add(response);

                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", result.Message);
                        }
                    }
                    else
                    {
                        response = new JsonDataClass.DetailedResponseFormat();
                        response.Success = false;
                        response.Message = "No data!";

                        resp.responseDetail.Add(response);

                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", response.Message);
                    }
                }
                else
                {
                    response = new JsonDataClass.DetailedResponseFormat();
                    response.Success = false;
                    response.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(response);

                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", response.Message);
                }
            }
            catch (Exception ex)
            {
                response = new JsonDataClass.DetailedResponseFormat();
                response.Success = false;
                response.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(response);

                Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", response.Message);
            }

            // As with the other batch actions, partial success shows up as a mix of true and false
            // entries in one response.
            return new JsonResult(resp);
        }
    }
}
