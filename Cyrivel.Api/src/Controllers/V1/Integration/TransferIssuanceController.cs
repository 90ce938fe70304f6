/*
 * Exposes the transfer-issuance integration endpoints, which create delivery orders, list them,
 * cancel delivery orders and cancel issuances. Each action follows the same path. It builds a
 * LogHelper for the caller, logs the payload size when the company has debug mode on, and checks
 * API access with AclHelper. It then hands the work to Core.Logics.TransferIssuance. The batch
 * actions call the core once per record, in order, and collect one DetailedResponseFormat per
 * record, so a batch that partly fails still reports each outcome. Denied access and exceptions
 * are also reported in the JSON body.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Cyrivel.Api.Middleware.SwaggerTagAttribute;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// Routes resolve to api/v1/Integration/TransferIssuance, because the [controller] token drops
    /// the Controller suffix from the class name.
    /// </summary>
    [Route("api/v1/Integration/[controller]")]
    [ApiController]
    [SwaggerTag(7)]
    public class TransferIssuanceController : Controller
    {
        /// <summary>
        /// Supplies the caller's username, user id, company and company id. Each action asks it
        /// again on every use rather than keeping the values in locals.
        /// </summary>
        private readonly Services.IUserService _userService;
        public TransferIssuanceController(Services.IUserService userService)
        {
            _userService = userService;
        }

        [SwaggerOperation(Summary = "Create")]
        [Authorize]
        [Route("CreateDeliveryOrders")]
        [HttpPost]
        public async Task<JsonResult> CreateDeliveryOrders(JsonTransferIssuance data)
        {
            // resp collects one detail entry per outcome. result is replaced with a new object
            // before each Add, so entries already in the list are never overwritten by later
            // assignments.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            var result = new DetailedResponseFormat();
            // Logger holds the caller context (controller label, client IP, username, action), so
            // each Log call below only passes the company id, action text and message.
            LogHelper Logger = new LogHelper
            {
                Controller = "Transfer Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create Delivery Orders"
            };
            try
            {
                // Debug logging records only the number of incoming orders, for example "Incoming
                // API [Total Data Count: 3]", and not their contents.
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", "Incoming API [Total Data Count: " + data.TransferIssuanceOrders.Count.ToString() + "]");

                // The access check takes the username, company id, action, controller name and the
                // client's remote IP address.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.TransferIssuanceController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // When the list is empty, the response holds a single "No data!" entry with no
                    // Identifier instead of an empty detail list.
                    if (data != null && data.TransferIssuanceOrders.Count > 0)
                    {
                        // Each record is awaited before the next starts, so responseDetail keeps
                        // the same order as the request.
                        foreach (JsonDataClass.Standard.TransferIssuanceOrderFormat record in data.TransferIssuanceOrders)
                        {
                            // When the core rejects a record, it comes back with Success false and
                            // the loop moves on to the next record. Only a thrown exception leaves
                            // the loop early.
                            var resp1 = await Core.Logics.TransferIssuance.Create(record, _userService.GetUserId());
                            result = new DetailedResponseFormat();
                            // DeliveryRefNo lets the caller match each entry to its input. For
                            // example, three orders where the second is rejected give three
                            // entries, and the second has Success false and the core's message.
                            result.Identifier = record.DeliveryRefNo;
                            result.Success = resp1.Success;
                            result.Message = resp1.Message;
                            resp.responseDetail.Add(result);
                            Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", resp1.Message);
                        }
                    }
                    else
                    {
                        result = new DetailedResponseFormat();
                        result.Success = false;
                        result.Message = "No data!";
                        resp.responseDetail.Add(result);
                        Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", result.Message);
                    }
                }
                else
                {
                    result = new DetailedResponseFormat();
                    result.Success = false;
                    result.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(result);
                    Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", result.Message);
                }
            }
            catch (System.Exception ex)
            {
                // If an exception ends a batch partway through, the entries already added stay in
                // resp and this error entry is appended after them. The caller can then see which
                // records were handled before the failure.
                result = new DetailedResponseFormat();
                result.Success = false;
                result.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(result);
                Logger.Log(_userService.GetUserCompanyId(), "Create Delivery Orders", result.Message);
            }

            // No status code is set on the JsonResult. Denied access, empty input and exceptions
            // therefore arrive as ordinary responses and must be read from Success and Message.
            return new JsonResult(resp);
        }

        [SwaggerOperation(Summary = "Read")]
        [Authorize]
        [Route("GetDeliveryOrders")]
        [HttpGet]
        public async Task<JsonResult> ReadDeliveryOrders(string? delivery_number, bool? isactive, int offset = 0, int limit = 0)
        {
            // Read returns the core's listing object itself, so failures here go on that object's
            // Success and Message rather than into a detail list.
            JsonTransferDeliveryOrderListing resp = new JsonTransferDeliveryOrderListing();
            LogHelper Logger = new LogHelper
            {
                Controller = "Transfer Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Get Delivery Orders"
            };
            try
            {
                // Null values become empty text in this concatenation. An omitted delivery_number
                // or isactive therefore shows as blank, for example "Code:  isactive:  offset: 0
                // limit: 0".
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", "Incoming API [Code: " + delivery_number + " isactive: " + isactive.ToString() + " offset: " + offset.ToString() + " limit: " + limit.ToString() + "]");

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.TransferIssuanceController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The filters and paging values are passed to the core unchanged. When the
                    // query omits offset and limit, both are 0.
                    resp = await Core.Logics.TransferIssuance.Read(delivery_number, isactive, offset, limit);
                    // The logged message is whatever the core put on the listing it returned.
                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
                }
            }
            catch (System.Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Get Delivery Orders", resp.Message);
            }

            return new JsonResult(resp);
        }

        [SwaggerOperation(Summary = "Cancel Delivery Order")]
        [Authorize]
        [Route("CancelDeliveryOrders")]
        [HttpPut]
        public async Task<JsonResult> CancelDeliveryOrders(JsonCancelTransferDeliveryOrder data)
        {
            // Follows the same batch pattern as CreateDeliveryOrders, except that each record goes
            // to TransferIssuance.Cancel.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            var result = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Transfer Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Delivery Orders"
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", "Incoming API [Total Data Count: " + data.CancelTransferDeliveryOrders.Count.ToString() + "]");

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.TransferIssuanceController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.CancelTransferDeliveryOrders.Count > 0)
                    {
                        foreach (JsonDataClass.Standard.CancelTransferDeliveryOrderFormat record in data.CancelTransferDeliveryOrders)
                        {
                            // Each cancellation is awaited before the next. A rejected or throwing
                            // record leaves the entries already in resp as they are.
                            var resp1 = await Core.Logics.TransferIssuance.Cancel(record, _userService.GetUserId());
                            result = new DetailedResponseFormat();
                            // Cancellation entries are keyed by DeliveryRefNo, the same as in
                            // creation.
                            result.Identifier = record.DeliveryRefNo;
                            result.Success = resp1.Success;
                            result.Message = resp1.Message;
                            resp.responseDetail.Add(result);
                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", resp1.Message);
                        }
                    }
                    else
                    {
                        result = new DetailedResponseFormat();
                        result.Success = false;
                        result.Message = "No data!";
                        resp.responseDetail.Add(result);
                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", result.Message);
                    }
                }
                else
                {
                    result = new DetailedResponseFormat();
                    result.Success = false;
                    result.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(result);
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", result.Message);
                }
            }
            catch (System.Exception ex)
            {
                result = new DetailedResponseFormat();
                result.Success = false;
                result.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(result);
                Logger.Log(_userService.GetUserCompanyId(), "Cancel Delivery Orders", result.Message);
            }

            return new JsonResult(resp);
        }

        [SwaggerOperation(Summary = "Cancel Issuance")]
        [Authorize]
        [Route("CancelIssuance")]
        [HttpPut]
        public async Task<JsonResult> CancelIssuance(JsonCancelTransferIssuance data)
        {
            // Follows the same batch pattern again. Unlike the other batch actions, the core call
            // here also receives the caller's company id.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            var result = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Transfer Issuance API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Cancel Issuance"
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", "Incoming API [Total Data Count: " + data.CancelTransferIssuance.Count.ToString() + "]");

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.TransferIssuanceController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.CancelTransferIssuance.Count > 0)
                    {
                        foreach (JsonDataClass.Standard.CancelTransferIssuanceFormat record in data.CancelTransferIssuance)
                        {
                            // The user id and company id are read from the user service on every
                            // iteration and passed with each record.
                            var resp1 = await Core.Logics.TransferIssuance.CancelIssuance(record, _userService.GetUserId(), _userService.GetUserCompanyId());
                            result = new DetailedResponseFormat();
                            // Each issuance cancellation is also identified by DeliveryRefNo in
                            // the response.
                            result.Identifier = record.DeliveryRefNo;
                            result.Success = resp1.Success;
                            result.Message = resp1.Message;
                            resp.responseDetail.Add(result);
                            Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", resp1.Message);
                        }
                    }
                    else
                    {
                        result = new DetailedResponseFormat();
                        result.Success = false;
                        result.Message = "No data!";
                        resp.responseDetail.Add(result);
                        Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", result.Message);
                    }
                }
                else
                {
                    result = new DetailedResponseFormat();
                    result.Success = false;
                    result.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(result);
                    Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", result.Message);
                }
            }
            catch (System.Exception ex)
            {
                result = new DetailedResponseFormat();
                result.Success = false;
                result.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(result);
                Logger.Log(_userService.GetUserCompanyId(), "Cancel Issuance", result.Message);
            }

            // Like the other actions, this always returns a JsonResult wrapping the detail list,
            // whether the batch succeeded, was refused or threw.
            return new JsonResult(resp);
        }
    }
}
