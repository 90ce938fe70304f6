/*
 * Exposes the receiving-order integration endpoints and hands their work to the static Receiving
 * logic class. Every action except GetPutawayTransferOrders first calls AclHelper.hasApiAccess
 * with the caller's username, company id, the CREATE action, the RECEIVING controller and the
 * client IP taken from _userService and HttpContext. Create and update endpoints return a
 * JsonDetailedResponse. The per-item endpoints add one DetailedResponseFormat per input record,
 * while the WELVELIA batch endpoints make a single call and add one entry. Apart from the two
 * putaway-transfer actions, each endpoint catches exceptions and turns them into a failure entry
 * or message instead of letting them reach the pipeline. Logging goes through a LogHelper built
 * per request, and some of it runs only when the caller's company has EnableDebugMode set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Custom;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Cyrivel.Api.Middleware.SwaggerTagAttribute;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// The [controller] token resolves to the class name without the "Controller" suffix, so every
    /// action below is reached at api/v1/Integration/Receiving/ followed by its own Route value.
    /// </summary>
    [Route("api/v1/Integration/[controller]")]
    [ApiController]
    [SwaggerTag(3)]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's identity for every action: the username and company id for ACL
        /// checks and log entries, the user id passed to Receiving as the acting user, and the
        /// company record whose EnableDebugMode flag gates the error logging.
        /// </summary>
        readonly IUserService _userService;
        CyrivelDataEntities db = new CyrivelDataEntities();
        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        #region Receiving
        /// <summary>
        /// Creates receiving orders one at a time: each entry of orders.Orders goes to
        /// Receiving.Create in sequence, and its outcome becomes one detail entry keyed by RefNo,
        /// so a caller can tell which orders failed without the others being affected.
        /// </summary>
        [Authorize]
        [Route("CreateReceivingOrders")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonDetailedResponse> Create(JsonReceiving orders)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat md = new DetailedResponseFormat();
            // The logger is built before the try block so the catch handler can log with the same
            // controller, client IP, username and action context.
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateOrders"
            };
            try
            {
                // The ACL decision covers the user, the company, the CREATE action on RECEIVING
                // and the client IP. When it is denied, nothing is handed to Receiving.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (orders != null)
                    {
                        // Orders are awaited one after another and entries are appended in input
                        // order. With three orders where only the second is rejected, the response
                        // holds three entries and only the second has Success false. If
                        // Receiving.Create throws instead of returning, the loop stops: entries
                        // already added stay, and the catch appends one more entry with the
                        // exception message.
                        foreach (var order in orders.Orders)
                        {
                            JsonDefaultResponse r = await Receiving.Create(order, _userService.GetUserId());
                            md = new DetailedResponseFormat();
                            // Echoing the order's RefNo as Identifier is the only link between a
                            // result entry and the input order that produced it.
                            md.Identifier = order.RefNo;
                            md.Success = r.Success;
                            md.Message = r.Message;
                            resp.responseDetail.Add(md);
                            // The per-order result is logged whatever the debug setting, unlike
                            // the error branches below.
                            Logger.Log(_userService.GetUserCompanyId(), "Create", r.Message);
                        }
                    }
                    else
                    {
                        // With a null body, the response carries a single failure entry with no
                        // Identifier, because there is no order to name.
                        md = new DetailedResponseFormat();
                        md.Success = false;
                        md.Message = "Order information not found";
                        resp.responseDetail.Add(md);
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                        }
                    }
                }
                else
                {
                    // On a denied ACL check, the method still returns a normal response object.
                    // The failure is carried by the entry's Success flag and message, not by the
                    // HTTP status.
                    md = new DetailedResponseFormat();
                    md.Success = false;
                    md.Message = "Not authenticated!";
                    resp.responseDetail.Add(md);
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception in any step, including partway through the loop, appends one entry
                // carrying LogHelper.GetExceptionMessage(ex) after any per-order entries already
                // added.
                md = new DetailedResponseFormat();
                md.Success = false;
                md.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(md);
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                }
            }

            return resp;
        }

        /// <summary>
        /// A batch variant of Create: the whole orders.Orders list is passed to
        /// Receiving.CreateWELVELIA in one call, together with the user id and company id, and the
        /// outcome is reported as a single entry with no Identifier.
        /// </summary>
        [Authorize]
        [Route("CreateReceivingOrdersWELVELIA")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonDetailedResponse> CreateWELVELIA(JsonReceiving orders)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat md = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateOrders"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The null test comes first so that orders.Orders.Count is never read on a
                    // null body. A null body and an empty Orders list both end in the "Order
                    // information not found" branch.
                    if (orders != null && orders.Orders.Count > 0)
                    {
                        // Unlike the per-item Create, this call also receives the caller's company
                        // id.
                        JsonDefaultResponse r = await Receiving.CreateWELVELIA(orders.Orders, _userService.GetUserId(), _userService.GetUserCompanyId());
                        md = new DetailedResponseFormat { Success = r.Success, Message = r.Message };
                        resp.responseDetail.Add(md);
                    }
                    else
                    {
                        // This branch adds its entry but writes no log line.
                        md = new DetailedResponseFormat { Success = true, Message = "Order information not found" };
                        resp.responseDetail.Add(md);
                    }
                }
                else
                {
                    // A denied ACL check produces the same single "Not authenticated!" entry as
                    // the other create endpoints, logged only in debug mode.
                    md = new DetailedResponseFormat { Success = false, Message = "Not authenticated!" };
                    resp.responseDetail.Add(md);
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from the ACL check or from Receiving.CreateWELVELIA,
                // leaves the response with exactly one entry, because the success entry is only
                // added after the call returns.
                md = new DetailedResponseFormat { Success = false, Message = LogHelper.GetExceptionMessage(ex) };
                resp.responseDetail.Add(md);
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                }
            }

            return resp;
        }

        /// <summary>
        /// Detail-record counterpart of the first Create, told apart by its parameter type and
        /// route. Each item of orders.Orders goes to the Receiving.Create overload that matches the
        /// detail item's type, one at a time.
        /// </summary>
        [Authorize]
        [Route("CreateReceivingOrderDetails")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonDetailedResponse> Create(JsonReceivingDetailsCreate orders)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat md = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateOrders"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (orders != null)
                    {
                        // Same sequential shape as order creation: one entry per detail in input
                        // order. An exception ends the loop, and an exception entry is appended
                        // after the ones already collected.
                        foreach (var order in orders.Orders)
                        {
                            JsonDefaultResponse r = await Receiving.Create(order, _userService.GetUserId());
                            md = new DetailedResponseFormat();
                            // RefNo is again the identifier returned to the caller for matching
                            // results to input records.
                            md.Identifier = order.RefNo;
                            md.Success = r.Success;
                            md.Message = r.Message;
                            resp.responseDetail.Add(md);
                            // Each detail's outcome is logged under "Create" whatever the debug
                            // setting.
                            Logger.Log(_userService.GetUserCompanyId(), "Create", r.Message);
                        }
                    }
                    else
                    {
                        // A null body produces one failure entry with no Identifier. The wording
                        // refers to detail information rather than orders.
                        md = new DetailedResponseFormat();
                        md.Success = false;
                        md.Message = "Detail information not found";
                        resp.responseDetail.Add(md);
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                        }
                    }
                }
                else
                {
                    md = new DetailedResponseFormat();
                    md.Success = false;
                    md.Message = "Not authenticated!";
                    resp.responseDetail.Add(md);
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                md = new DetailedResponseFormat();
                md.Success = false;
                md.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(md);
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                }
            }

            return resp;
        }

        /// <summary>
        /// Lists receiving orders. Every filter is an optional query value, and the nullable
        /// booleans keep "not supplied" distinct from false. All of them, along with includedetail,
        /// offset and limit (defaulting to false, 0 and 0), are passed unchanged to Receiving.Read,
        /// which builds the listing.
        /// </summary>
        [Authorize]
        [Route("GetReceivingOrders")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonReceivingListing> Read(string orderno, bool? serialReceived, DateTime? createdDate,
                                    bool? isactive, bool? isreceived, bool? isprinted, bool? iscancelled,
                                    bool? isclosed, bool? isgenerated, bool? isputaway, bool? isposted,
                                    bool includedetail = false, int offset = 0, int limit = 0)
        {
            JsonReceivingListing resp = new JsonReceivingListing();
            LogHelper Logger = new LogHelper
            {
                Controller = "Countries API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetOrders"
            };
            try
            {
                // In debug mode, the incoming request is logged before the ACL check. Only
                // orderno, isactive, offset and limit appear in that line, not the other filters.
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Receiving Order: " + orderno + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                // This read endpoint is gated by the same CREATE-on-RECEIVING ACL check as the
                // write endpoints.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The initial listing object is replaced by the one Receiving.Read returns.
                    // The initial instance only survives on the denied and exception paths.
                    resp = await Receiving.Read(orderno, serialReceived, createdDate, isactive, isreceived, isprinted, iscancelled, isclosed, isgenerated, isputaway, isposted, includedetail, offset, limit);
                    // The listing's own Message is logged for every authorized read, not only in
                    // debug mode.
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    // On denial, the listing is returned with Success false and no data.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported in the listing's Message field rather than in a detail
                // list, since this response type carries a single Success and Message pair.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            return resp;
        }

        /// <summary>
        /// Protected by ApiKeyOrTokenAuthorize rather than [Authorize], with no ACL check, logging
        /// or try/catch. The listing from Receiving.GetPutawayTransferOrders is wrapped in a
        /// JsonResult as is, and any exception it raises is not turned into a response message
        /// here.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [Route("GetPutawayTransferOrders")]
        [HttpGet]
        public async Task<JsonResult> GetPutawayTransferOrders()
        {
            // The fully qualified name refers to the same Receiving class that the imported
            // Cyrivel.Core.Logics namespace makes available elsewhere in this controller.
            JsonReceivingListing resp = await Cyrivel.Core.Logics.Receiving.GetPutawayTransferOrders().ConfigureAwait(false);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Reads receiving order details filtered by order number and active flag. This overload of
        /// Read is told apart from the listing Read by its parameter list and route. Its result is
        /// wrapped in a JsonResult instead of being returned as a typed value.
        /// </summary>
        [Authorize]
        [Route("GetReceivingOrderDetails")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonResult> Read(string orderno,
                                    bool? isactive, int offset = 0, int limit = 0)
        {
            JsonReceivingListing resp = new JsonReceivingListing();
            LogHelper Logger = new LogHelper
            {
                Controller = "Countries API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetOrderDetails"
            };
            try
            {
                // As with the listing read, the incoming parameters are logged before
                // authorization, but only when debug mode is on.
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Receiving Order: " + orderno + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The four-argument Receiving.Read overload serves the detail query. Its
                    // result replaces the placeholder listing object.
                    resp = await Receiving.Read(orderno, isactive, offset, limit); ;
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // Failures are folded into the listing's Success and Message fields, so the caller
                // always receives a JsonReceivingListing-shaped body.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            // Wrapping in JsonResult serializes the listing directly, with the same shape on
            // success, denial and exception.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Updates receiving orders one by one through Receiving.Update, producing one entry per
        /// order in input order. Here each entry is keyed by OrderNo rather than RefNo.
        /// </summary>
        [Authorize]
        [Route("UpdateReceivingOrders")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPut]
        public async Task<JsonDetailedResponse> Update(JsonReceivingUpdate orders)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat md = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Countries API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateOrder"
            };
            try
            {
                var checkdebug = _userService.GetUserCompany().EnableDebugMode;
                // Denied callers get a single "Unauthenticated access!" entry. This endpoint logs
                // that denial unconditionally rather than only in debug mode.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Updates are awaited sequentially. An exception stops the loop, keeps the
                    // entries gathered so far and appends the exception entry.
                    foreach (var order in orders.Orders)
                    {
                        JsonDefaultResponse r = await Receiving.Update(order, _userService.GetUserId());
                        md = new DetailedResponseFormat();
                        // OrderNo is what identifies each result here, so callers of this endpoint
                        // match results by order number.
                        md.Identifier = order.OrderNo;
                        md.Success = r.Success;
                        md.Message = r.Message;
                        resp.responseDetail.Add(md);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", r.Message);
                    }
                }
                else
                {
                    md = new DetailedResponseFormat();
                    md.Success = false;
                    md.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(md);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", md.Message);
                }
            }
            catch (Exception ex)
            {
                // Any exception adds a final entry carrying the exception message, logged whatever
                // the debug setting.
                md = new DetailedResponseFormat();
                md.Success = false;
                md.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(md);
                Logger.Log(_userService.GetUserCompanyId(), "Read", md.Message);
            }
            return resp;
        }

        /// <summary>
        /// Updates receiving order details item by item through the Receiving.Update overload
        /// matching the detail item's type. It mirrors CreateReceivingOrderDetails in its null
        /// handling, debug-gated error logging and RefNo identifiers.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create order / orders")]
        [Route("UpdateReceivingOrderDetails")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPut]
        public async Task<JsonDetailedResponse> Update(JsonReceivingDetailsUpdate orders)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat md = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateOrders"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (orders != null)
                    {
                        // Each detail update is awaited in turn. Results keep input order, and a
                        // thrown exception ends processing, followed by one exception entry.
                        foreach (var order in orders.Orders)
                        {
                            JsonDefaultResponse r = await Receiving.Update(order, _userService.GetUserId());
                            md = new DetailedResponseFormat();
                            md.Identifier = order.RefNo;
                            md.Success = r.Success;
                            md.Message = r.Message;
                            resp.responseDetail.Add(md);
                            Logger.Log(_userService.GetUserCompanyId(), "Create", r.Message);
                        }
                    }
                    else
                    {
                        // A null body produces one failure entry, logged only in debug mode.
                        md = new DetailedResponseFormat();
                        md.Success = false;
                        md.Message = "Detail information not found";
                        resp.responseDetail.Add(md);
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                        }
                    }
                }
                else
                {
                    md = new DetailedResponseFormat();
                    md.Success = false;
                    md.Message = "Not authenticated!";
                    resp.responseDetail.Add(md);
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exception handling matches the other detail endpoints: an extra failure entry,
                // logged only in debug mode.
                md = new DetailedResponseFormat();
                md.Success = false;
                md.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(md);
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                }
            }

            return resp;
        }

        /// <summary>
        /// Applies a putaway-transfer update to the given order ids, with the current user as
        /// actor. A denied ACL check returns early with a JsonDefaultResponse failure. Otherwise
        /// the result of Receiving.UpdatePutawayTransferOrder is wrapped in a JsonResult as is,
        /// with no try/catch, so exceptions are not converted into a message here.
        /// </summary>
        [Authorize]
        [Route("UpdatePutawayTransferOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdatePutawayTransferOrder(List<long> OrderIdList)
        {
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                return new JsonResult(new JsonDefaultResponse { Success = false, Message = "Unauthenticated access!" });
            }
            return new JsonResult(await Cyrivel.Core.Logics.Receiving.UpdatePutawayTransferOrder(OrderIdList, _userService.GetUserId()).ConfigureAwait(false));
            
        }

        /// <summary>
        /// Batch update keyed by serial strings: the whole list goes to Receiving.UpdateWELVELIA in
        /// one call with the user id, and its outcome is returned as a single entry with no
        /// Identifier.
        /// </summary>
        [Authorize]
        [Route("UpdateReceivingOrderWELVELIA")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPut]
        public async Task<JsonDetailedResponse> UpdateReceivingOrderWELVELIA(List<string> serial)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat md = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Countries API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateOrder"
            };
            try
            {
                var checkdebug = _userService.GetUserCompany().EnableDebugMode;
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The null test guards the Count read. A null list and an empty list both take
                    // the "Serial information not found" branch without calling Receiving.
                    if (serial != null && serial.Count > 0)
                    {
                        JsonDefaultResponse r = await Receiving.UpdateWELVELIA(serial, _userService.GetUserId());
                        md = new DetailedResponseFormat { Success = r.Success, Message = r.Message };
                        resp.responseDetail.Add(md);
                    }
                    else
                    {
                        md = new DetailedResponseFormat { Success = true, Message = "Serial information not found" };
                        resp.responseDetail.Add(md);
                    }
                }
                else
                {
                    // A denied ACL check produces one "Not authenticated!" entry, logged only in
                    // debug mode.
                    md = new DetailedResponseFormat { Success = false, Message = "Not authenticated!" };
                    resp.responseDetail.Add(md);
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception leaves exactly one entry, because the result entry is only added
                // after UpdateWELVELIA returns.
                md = new DetailedResponseFormat { Success = false, Message = LogHelper.GetExceptionMessage(ex) };
                resp.responseDetail.Add(md);
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                }
            }

            return resp;
        }

        /// <summary>
        /// Batch cancellation: the full orders.Orders list goes to Receiving.CancelWELVELIA in one
        /// call, and the outcome is reported as a single entry.
        /// </summary>
        [Authorize]
        [Route("CancelReceivingOrdersWELVELIA")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonDetailedResponse> CancelReceivingOrdersWELVELIA(JsonReceiving orders)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat md = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CancelOrders"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // As in CreateWELVELIA, checking null first protects the Count read. A null
                    // body or an empty list skips the call and returns the "Order information not
                    // found" entry.
                    if (orders != null && orders.Orders.Count > 0)
                    {
                        // Only the user id is passed here. Unlike CreateWELVELIA, the cancel call
                        // receives no company id.
                        JsonDefaultResponse r = await Receiving.CancelWELVELIA(orders.Orders, _userService.GetUserId());
                        md = new DetailedResponseFormat { Success = r.Success, Message = r.Message };
                        resp.responseDetail.Add(md);
                    }
                    else
                    {
                        md = new DetailedResponseFormat { Success = true, Message = "Order information not found" };
                        resp.responseDetail.Add(md);
                    }
                }
                else
                {
                    md = new DetailedResponseFormat { Success = false, Message = "Not authenticated!" };
                    resp.responseDetail.Add(md);
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions become one failure entry with the formatted exception message, logged
                // only when the caller's company has debug mode enabled.
                md = new DetailedResponseFormat();
                md.Success = false;
                md.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(md);
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + md.Message + "]");
                }
            }

            return resp;
        }

        #endregion

    }
}
