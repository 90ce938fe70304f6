/*
 * Serves read-only receiving queries over HTTP. It returns open receiving orders, single orders
 * looked up by reference number, and the outstanding lines of one or several orders. Every action
 * follows the same path. It fills a log helper, checks the caller's API access for a Query on
 * Receiving, opens its own database context, and filters a_receiving rows. It then maps them onto
 * JSON order or detail objects. Failures go back as Success=false with a Message in the body, not
 * as an HTTP error status. The only state the actions share is the injected user service.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    [Route("api/v1/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class ReceivingController : ControllerBase
    {
        #region Init

        /// <summary>
        /// Supplies the caller's username, company id and company settings. It is the only
        /// dependency the actions share, and each action opens its own database context.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Header names for HTTP entity tags and conditional If-Match requests.
        /// </summary>
        private const string ETAG_HEADER = "ETag";
        private const string MATCH_HEADER = "If-Match";

        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        #endregion

        #region GetAllReceivingOrders

        /// <summary>
        /// Returns every active receiving order that is not yet received, closed or cancelled. The
        /// query has no warehouse or company condition. [Authorize] gates the request before the
        /// ACL check inside the method runs.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns authentication token after successful login")]
        [Route("GetAllReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrders()
        {
            var resp = new JsonItemOrdersResponse();
            // The log helper gets the controller name, client address, user and action name. Every
            // action in this class sets the same four fields.
            var log = new LogHelper();
            log.Controller = "Receiving";
            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            log.Username = _userService.GetUsername();
            log.Action = "GetAllReceivingOrders";

            // The ACL check passes the username, company id, the Query action type, the Receiving
            // controller type and the client IP. A false result produces a Success=false body with
            // "Not authenticated!", and JsonResult still answers with HTTP status 200.
            var hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Query.ToString(),
                                                                                ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (hasAccess)
            {
                // A new context is created per request and disposed at the end of the using block.
                // All queries and navigation reads must happen inside this block.
                using (var db = new CyrivelDataEntities())
                {
                    // The filter runs in the database and the whole result is loaded into a list
                    // at once.
                    var orderList = await db.a_receiving.Where(x => (x.IsActive) && (x.IsReceived == false)
                                                                   && (x.IsClosed == false) && (x.IsCancelled == false)).ToListAsync();
                    if (orderList != null)
                    {
                        var orders = new List<JsonItemOrder>();
                        foreach (var order in orderList)
                        {
                            // IsCompleted is taken from IsGenerated, not from IsReceived. The same
                            // mapping is repeated in every order action, so a change to the
                            // returned fields must be made in each copy.
                            var itemOrder = new JsonItemOrder()
                            {
                                OrderId = order.ReceivingId,
                                OrderNo = order.ReceivingRefNo,
                                CreatedDate = order.CreatedDate,
                                Remark = order.Remark,
                                IsClosed = order.IsClosed,
                                IsCompleted = order.IsGenerated,
                                IsPosted = order.IsPosted
                            };
                            orders.Add(itemOrder);
                        }
                        // A query with no matches gives an empty list, so the response is
                        // Success=true with no orders.
                        resp.Orders = orders;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";
                        _ = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }

        #endregion

        #region GetAllReceivingOrdersByLoc

        /// <summary>
        /// Takes a JsonOrderQuery body over PUT. Warehouse picks the location, and IsReceiving
        /// chooses between orders still to receive and orders still to put away.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Updates session data if auto login selected")]
        [Route("GetAllReceivingOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var log = new LogHelper();
            log.Controller = "Receiving";
            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            log.Username = _userService.GetUsername();
            log.Action = "GetAllReceivingOrdersByLoc";

            var hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Query.ToString(),
                                                                                ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The warehouse is resolved through StandardHelper from the query's warehouse
                    // object. If nothing matches, the method returns at once with the requested
                    // code in the message, and the using block still disposes the context.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {query.Warehouse.Code} not found";
                        _ = _userService.GetUserCompany().EnableDebugMode;

                        return new JsonResult(resp);
                    }

                    List<a_receiving> orderList = null;
                    // Receiving mode matches orders in this warehouse of the requested DocType
                    // that are active and not received, put away, closed or cancelled. Put-away
                    // mode matches active orders in the warehouse that are not put away or
                    // cancelled, whether or not they are received or closed.
                    if (query.IsReceiving)
                        orderList = await db.a_receiving.Where(x => (x.WarehouseId == wareHouse.WarehouseId) && (x.DocType == query.DocType) && (x.IsActive) && (x.IsReceived == false) && (x.IsPutaway == false)
                                                                && (x.IsClosed == false) && (x.IsCancelled == false)).ToListAsync();
                    else
                        orderList = await db.a_receiving.Where(x => (x.WarehouseId == wareHouse.WarehouseId) && (x.IsActive) && (x.IsPutaway == false)
                                                                && (x.IsCancelled == false)).ToListAsync();

                    if (orderList != null)
                    {
                        var orders = new List<JsonItemOrder>();

                        // In receiving mode every order found is returned as is. In put-away mode
                        // an order is returned only if the nested checks below find stock waiting
                        // to be put away.
                        if (query.IsReceiving)
                            foreach (var order in orderList)
                            {
                                var itemOrder = new JsonItemOrder()
                                {
                                    OrderId = order.ReceivingId,
                                    OrderNo = order.ReceivingRefNo,
                                    CreatedDate = order.CreatedDate,
                                    Remark = order.Remark,
                                    IsClosed = order.IsClosed,
                                    IsCompleted = order.IsGenerated,
                                    IsPosted = order.IsPosted
                                };
                                orders.Add(itemOrder);
                            }
                        else
                            foreach (var order in orderList)
                            {
                                // A line qualifies when ReceivedQty exceeds PutawayQty. For
                                // example, 5 received and 3 put away leaves 2 pending, while a
                                // line with 5 and 5 is skipped. The lines are read through the
                                // order's navigation property while the context is still open.
                                foreach (var detail in order.a_receiving_detail.Where(x => (x.ReceivedQty - x.PutawayQty) > 0).ToList())
                                {
                                    // A pending line also needs at least one serial that is
                                    // received, not yet put away, and whose item serial is not
                                    // flagged missing. Pending quantity alone does not list the
                                    // order.
                                    if (detail.a_receiving_serial.Any(x => (x.IsReceived) && (x.IsPutaway == false) && (x.a_item_serial.IsMissing == false)))
                                    {
                                        var itemOrder = new JsonItemOrder()
                                        {
                                            OrderId = order.ReceivingId,
                                            OrderNo = order.ReceivingRefNo,
                                            CreatedDate = order.CreatedDate,
                                            Remark = order.Remark,
                                            IsClosed = order.IsClosed,
                                            IsCompleted = order.IsGenerated,
                                            IsPosted = order.IsPosted
                                        };
                                        orders.Add(itemOrder);
                                        // Leaves the line loop once the order is added, so each
                                        // order appears at most once even when several of its
                                        // lines qualify.
                                        break;
                                    }
                                    else
                                        continue;
                                }
                            }

                        resp.Orders = orders;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";
                        _ = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }

        #endregion

        #region GetReceivingOrder

        /// <summary>
        /// Looks up one order by reference number within the caller's company. Only orders that are
        /// active and not received, closed or cancelled match; anything else gives "No order
        /// found".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrder(string orderNo)
        {
            var resp = new JsonItemOrdersResponse();
            var log = new LogHelper();
            log.Controller = "Receiving";
            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            log.Username = _userService.GetUsername();
            log.Action = "GetReceivingOrder";

            var hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Query.ToString(),
                                                                                ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    // FirstOrDefaultAsync takes the first match with no ordering applied. If one
                    // company holds the same reference twice, which row comes back is not
                    // determined here.
                    var order = await db.a_receiving.FirstOrDefaultAsync(x => (x.ReceivingRefNo == orderNo) && (x.CompanyId == userCompanyId) && (x.IsActive) && (x.IsReceived == false)
                                                                    && (x.IsClosed == false) && (x.IsCancelled == false));
                    if (order != null)
                    {
                        var itemOrder = new JsonItemOrder()
                        {
                            OrderId = order.ReceivingId,
                            OrderNo = order.ReceivingRefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                            IsClosed = order.IsClosed,
                            IsCompleted = order.IsGenerated,
                            IsPosted = order.IsPosted
                        };
                        // A single result goes into Order, not Orders, on the same response type
                        // the list actions use.
                        resp.Order = itemOrder;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                        _ = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }

        #endregion

        #region GetReceivingOrder_V2

        /// <summary>
        /// Gives the same response shape as GetReceivingOrder but matches only on reference number
        /// and company. Inactive, received, closed and cancelled orders are therefore returned too,
        /// and callers tell them apart by the status flags in the result.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder_V2")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrder_V2(string orderNo)
        {
            var resp = new JsonItemOrdersResponse();
            var log = new LogHelper();
            log.Controller = "Receiving";
            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            log.Username = _userService.GetUsername();
            log.Action = "GetReceivingOrder_V2";

            var hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Query.ToString(),
                                                                                ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    var order = await db.a_receiving.FirstOrDefaultAsync(x => (x.ReceivingRefNo == orderNo) && (x.CompanyId == userCompanyId));
                    if (order != null)
                    {
                        var itemOrder = new JsonItemOrder()
                        {
                            OrderId = order.ReceivingId,
                            OrderNo = order.ReceivingRefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                            IsClosed = order.IsClosed,
                            IsCompleted = order.IsGenerated,
                            IsPosted = order.IsPosted
                        };
                        resp.Order = itemOrder;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                        _ = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }

        #endregion

        #region GetReceivingOrderByLoc

        /// <summary>
        /// Finds one order by reference number inside a resolved warehouse rather than inside the
        /// caller's company. The order number comes from the query body instead of the query
        /// string.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var log = new LogHelper();
            log.Controller = "Receiving";
            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            log.Username = _userService.GetUsername();
            log.Action = "GetReceivingOrderByLoc";

            var hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Query.ToString(),
                                                                                ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {query.Warehouse.Code} not found";
                        _ = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }

                    // Unlike GetReceivingOrder, closed orders still match here. The filter
                    // requires only active, not received and not cancelled.
                    var order = await db.a_receiving.FirstOrDefaultAsync(x => (x.WarehouseId == wareHouse.WarehouseId)
                                                                    && (x.ReceivingRefNo == query.OrderNo) && (x.IsActive) && (x.IsReceived == false) && (x.IsCancelled == false));
                    if (order != null)
                    {
                        var itemOrder = new JsonItemOrder()
                        {
                            OrderId = order.ReceivingId,
                            OrderNo = order.ReceivingRefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                            IsClosed = order.IsClosed,
                            IsCompleted = order.IsGenerated,
                            IsPosted = order.IsPosted
                        };
                        resp.Order = itemOrder;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                        _ = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }

        #endregion

        #region GetReceivingOrderDetails

        /// <summary>
        /// Returns the lines of one order that still have quantity left to receive. It answers with
        /// a distinct message for an order that is missing versus one already fully received.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetails(string orderNo)
        {
            var resp = new JsonItemOrderDetailsResponse();
            var log = new LogHelper();
            log.Controller = "Receiving";
            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            log.Username = _userService.GetUsername();
            log.Action = "GetReceivingOrderDetails";

            var hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Query.ToString(),
                                                                                ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    // IsReceived is left out of the filter on purpose. A fully received order is
                    // still found and reported with its own message by the check below, instead of
                    // as "Order not found".
                    var order = await db.a_receiving.FirstOrDefaultAsync(x => (x.ReceivingRefNo == orderNo) && (x.CompanyId == userCompanyId) && (x.IsActive) &&
                                                                    (x.IsClosed == false) && (x.IsCancelled == false));
                    if (order != null)
                    {
                        if (order.IsReceived == false)
                        {
                            // Keeps only active lines where Qty exceeds ReceivedQty. A line with
                            // Qty 10 and ReceivedQty 7 stays with 3 outstanding; a line with 10
                            // and 10 drops out. An order whose lines are all done gives
                            // Success=true with an empty list.
                            var orderDetails = order.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0).ToList();
                            if (orderDetails != null)
                            {
                                var itemOrders = new List<JsonItemOrderDetails>();
                                foreach (var orderDetail in orderDetails)
                                {
                                    // OrderQty reports the amount still to receive, not the
                                    // ordered total. OrderQty plus ReceivedQty equals the line's
                                    // Qty, e.g. 3 + 7 = 10.
                                    var itemOrder = new JsonItemOrderDetails()
                                    {
                                        DetailId = orderDetail.ReceivingDetailId,
                                        OrderNo = order.ReceivingRefNo,
                                        OrderQty = orderDetail.Qty - orderDetail.ReceivedQty,
                                        GeneratedQty = orderDetail.GeneratedQty,
                                        ReceivedQty = orderDetail.ReceivedQty,
                                        DiscrepancyQty = orderDetail.DiscrepancyQty,
                                        ItemMasterCode = orderDetail.a_item_master.Code,
                                        Description = orderDetail.a_item_master.Description,
                                        ItemUomCode = orderDetail.a_item_uom.Code,
                                        Remark = orderDetail.Remark,
                                        LineNo = orderDetail.LineNo
                                    };
                                    itemOrders.Add(itemOrder);
                                }
                                resp.Details = itemOrders;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Details not found";
                                _ = _userService.GetUserCompany().EnableDebugMode;
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order/orders completed receiving";
                            _ = _userService.GetUserCompany().EnableDebugMode;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";
                        _ = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }

        #endregion

        #region GetMultiReceivingOrderDetails

        /// <summary>
        /// Combines the outstanding lines of every order number in OrderList into one list. Lines
        /// that share an item and unit of measure are merged, whichever order they come from.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemOrderDetailsResponse();
            var log = new LogHelper();
            log.Controller = "Receiving";
            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            log.Username = _userService.GetUsername();
            log.Action = "GetMultiReceivingOrderDetails";

            var hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Query.ToString(),
                                                                                ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    // All of the company's orders are loaded once, and each requested number is
                    // looked up in memory, so the query count does not grow with the list. The
                    // IsActive and IsCancelled checks happen in that in-memory lookup, not in the
                    // database.
                    var orderList = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();
                    var detailList = new List<JsonItemOrderDetails>();
                    // Processing is all-or-nothing: the first number that is missing, inactive,
                    // cancelled or already received ends the request, and the details gathered so
                    // far are dropped. An empty OrderList gives Success=true with no details. A
                    // number listed twice is processed twice, so its quantities are added again.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        var order = orderList.FirstOrDefault(x => (x.ReceivingRefNo == orderNo) && (x.IsActive) && (x.IsCancelled == false));
                        if (order != null)
                        {
                            if (order.IsReceived == false)
                            {
                                var orderDetails = order.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0).ToList();
                                if (orderDetails != null)
                                    foreach (var orderDetail in orderDetails)
                                    {
                                        // The merge key is item master code plus UOM code. The
                                        // order number plays no part, so the same item in the same
                                        // unit across different orders collapses into one entry.
                                        var dItemOrder = detailList.FirstOrDefault(x => x.ItemMasterCode == orderDetail.a_item_master.Code
                                                                                    && x.ItemUomCode == orderDetail.a_item_uom.Code);
                                        if (dItemOrder == null)
                                        {
                                            // A new entry takes DetailId, OrderNo, LineNo, Remark,
                                            // Multiplier and DisplayQty from the first line seen
                                            // for its key. With the company's EnableUOMConversion
                                            // on, DisplayQty is the remaining quantity divided by
                                            // the unit multiplier, e.g. 24 remaining with
                                            // multiplier 12 gives 2. Otherwise it equals the
                                            // remaining quantity.
                                            var itemOrder = new JsonItemOrderDetails()
                                            {
                                                DetailId = orderDetail.ReceivingDetailId,
                                                OrderNo = order.ReceivingRefNo,
                                                OrderQty = orderDetail.Qty - orderDetail.ReceivedQty,
                                                Multiplier = orderDetail.a_item_uom.Multiplier,
                                                DisplayQty = _userService.GetUserCompany().EnableUOMConversion
                                                    ? (orderDetail.Qty - orderDetail.ReceivedQty) / orderDetail.a_item_uom.Multiplier
                                                    : (orderDetail.Qty - orderDetail.ReceivedQty),
                                                GeneratedQty = orderDetail.GeneratedQty,
                                                ReceivedQty = orderDetail.ReceivedQty,
                                                DiscrepancyQty = orderDetail.DiscrepancyQty,
                                                ItemMasterCode = orderDetail.a_item_master.Code,
                                                Description = orderDetail.a_item_master.Description,
                                                ItemUomCode = orderDetail.a_item_uom.Code,
                                                Remark = orderDetail.Remark,
                                                LineNo = orderDetail.LineNo
                                            };
                                            detailList.Add(itemOrder);
                                        }
                                        else
                                        {
                                            // Merging sums the four quantity fields. For example,
                                            // 6 outstanding on one order and 5 on another give
                                            // OrderQty 11. DisplayQty and the identifying fields
                                            // keep the values from the first line.
                                            dItemOrder.OrderQty += orderDetail.Qty - orderDetail.ReceivedQty;
                                            dItemOrder.GeneratedQty += orderDetail.GeneratedQty;
                                            dItemOrder.ReceivedQty += orderDetail.ReceivedQty;
                                            dItemOrder.DiscrepancyQty += orderDetail.DiscrepancyQty;
                                            // Removing and re-adding the entry moves it to the end
                                            // of the list. The final order therefore follows the
                                            // most recent merge for each key, not the first
                                            // appearance.
                                            detailList.Remove(dItemOrder);
                                            detailList.Add(dItemOrder);
                                        }
                                    }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Details not found";
                                    _ = _userService.GetUserCompany().EnableDebugMode;
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";
                                _ = _userService.GetUserCompany().EnableDebugMode;
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            _ = _userService.GetUserCompany().EnableDebugMode;
                            return new JsonResult(resp);
                        }
                    }
                    // Reached only when every requested order passed its checks, so the list
                    // reflects all of them together.
                    resp.Details = detailList;
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }

        #endregion
    }
}
