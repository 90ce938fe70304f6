/*
 * Serves read-only lookups of receiving orders and their outstanding lines as part of the partial
 * ReceivingController, alongside the pallet put-away routine UpdatePalletBin. Each action follows
 * the same path: it builds a LogHelper for the caller, checks ACL access for a Read on Receiving,
 * opens its own CyrivelDataEntities context, queries a_receiving, and maps the rows into
 * JsonItemOrder or JsonItemOrderDetails objects. Every outcome, including access denial, a missing
 * warehouse or order, and exceptions, goes back in the Success and Message fields of a JsonResult
 * body. Errors are logged only when the user's company has debug mode on. The injected user
 * service, shared with UpdatePalletBin, supplies the user name, company, company settings and user
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    [Route("api/v1/garvonia/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class ReceivingController : ControllerBase
    {
        #region Variables

        /// <summary>
        /// Set once by the constructor and read by every action here and by UpdatePalletBin, for
        /// the caller's user name, company ID, company settings and user ID.
        /// </summary>
        private readonly IUserService _userService;
        private const string ETAG_HEADER = "ETag";
        private const string MATCH_HEADER = "If-Match";

        #endregion

        #region Controller

        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        #endregion

        #region Receiving Orders

        /// <summary>
        /// Returns all open receiving orders
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns authentication token after successful login")]
        [Route("GetAllReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrders()
        {
            // The response is filled in on every path below and returned at the end, so clients
            // read Success and Message in the body. The JsonResult is built with no status code
            // set.
            var resp = new JsonItemOrdersResponse();
            // Records controller, action, client IP and user name for the log entries. It writes
            // only in the error branches, and only when the user's company has EnableDebugMode
            // set.
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrders"
            };
            try
            {
                // Access is decided from user name, company, action type Read, controller
                // Receiving and client IP. A denial skips the database and falls through to the
                // Not authenticated branch.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Read.ToString(), ControllerType.Receiving.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Each action opens and disposes its own context, so no tracked entities carry
                    // over between requests.
                    using (var db = new CyrivelDataEntities())
                    {
                        // Only active orders that are not yet received, closed or cancelled are
                        // listed. Neither a company nor a warehouse condition is part of this
                        // query.
                        var order = await db.a_receiving
                            .Where(x => x.IsActive && !x.IsReceived && 
                                        !x.IsClosed && !x.IsCancelled).ToListAsync();
                        if (order != null)
                        {
                            var itemOrders = new List<JsonItemOrder>();
                            foreach (var a in order)
                            {
                                // IsCompleted is taken from the order's IsGenerated flag, not from
                                // IsReceived. Every order mapping in this class uses the same
                                // field pairs.
                                var resOrder = new JsonItemOrder
                                {
                                    OrderNo = a.ReceivingRefNo,
                                    CreatedDate = a.CreatedDate,
                                    Remark = a.Remark,
                                    IsClosed = a.IsClosed,
                                    IsCompleted = a.IsGenerated,
                                    IsPosted = a.IsPosted
                                };
                                itemOrders.Add(resOrder);
                            }

                            resp.Orders = itemOrders;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                    "Error: [" + resp.Message + "]", null);
                            }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                            "Error: [" + resp.Message + "]", null);                   
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, whether from the ACL check, the user service or the query,
                // becomes a failed response whose Message is the exception text.
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                        "Error: [" + resp.Message + "]", null);
                }
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns the receiving orders of a warehouse, either open for receiving or pending putaway
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Updates session data if auto login selected")]
        [Route("GetAllReceivingOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrdersByLoc"
            };
            try
            {
                // This action runs the same Read check as the others. It is routed as PUT and
                // takes its query from the request body, but it changes no data.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Read.ToString(), ControllerType.Receiving.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The warehouse is resolved from the query's warehouse object. When
                        // nothing matches, the action returns early with the requested code in the
                        // message, before any order query runs.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        List<a_receiving> order = null;
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                    "Error: [" + resp.Message + "]", null);
                            }

                            return new JsonResult(resp);
                        }

                        // In receiving mode the query keeps orders of the requested DocType that
                        // are still open for receiving. The other branch ignores DocType and keeps
                        // orders that may already be received or closed, as long as they are not
                        // put away or cancelled.
                        if (query.IsReceiving)
                        {
                            order = await db.a_receiving
                                .Where(x => 
                                    x.WarehouseId == wareHouse.WarehouseId && 
                                    x.DocType == query.DocType &&
                                    x.IsActive && 
                                    !x.IsReceived && 
                                    !x.IsPutaway &&
                                    !x.IsClosed &&
                                    !x.IsCancelled).ToListAsync();
                        }
                        else
                        {
                            // Orders that UpdatePalletBin has marked IsPutaway drop out at this
                            // stage.
                            order = await db.a_receiving
                                .Where(x => 
                                    x.WarehouseId == wareHouse.WarehouseId &&
                                    x.IsActive && 
                                    !x.IsPutaway && 
                                    !x.IsCancelled)
                                .ToListAsync();
                        }

                        if (order != null)
                        {
                            var itemOrders = new List<JsonItemOrder>();
                            // Both modes produce the same JsonItemOrder fields. Only the
                            // pending-putaway mode applies a second, per-line filter.
                            if (query.IsReceiving)
                            {
                                foreach (var a in order)
                                {
                                    var resOrder = new JsonItemOrder
                                    {
                                        OrderNo = a.ReceivingRefNo,
                                        CreatedDate = a.CreatedDate,
                                        Remark = a.Remark,
                                        IsClosed = a.IsClosed,
                                        IsCompleted = a.IsGenerated,
                                        IsPosted = a.IsPosted
                                    };
                                    itemOrders.Add(resOrder);
                                }
                            }
                            else
                            {
                                // An order is listed only if some line has more received than put
                                // away and that line has a serial that is received but not put
                                // away. For example, a line received 10 and put away 8 with one
                                // such serial is listed. Once UpdatePalletBin marks its serials
                                // put away and raises PutawayQty to 10, it is no longer listed.
                                foreach (var a in order)
                                {
                                    var recDetails = a.a_receiving_detail.Where(x =>
                                        x.ReceivedQty - x.PutawayQty > 0).ToList();
                                    if (recDetails.Any(x => x.a_receiving_serial.Any(y => y.IsReceived && !y.IsPutaway)))
                                    {
                                        var resOrder = new JsonItemOrder
                                        {
                                            OrderNo = a.ReceivingRefNo,
                                            CreatedDate = a.CreatedDate,
                                            Remark = a.Remark,
                                            IsClosed = a.IsClosed,
                                            IsCompleted = a.IsGenerated,
                                            IsPosted = a.IsPosted
                                        };
                                        itemOrders.Add(resOrder);
                                    }
                                }
                            }

                            // In both modes an empty match yields Success with an empty Orders
                            // list.
                            resp.Orders = itemOrders;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                    "Error: [" + resp.Message + "]", null);                               
                            }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                            "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                        "Error: [" + resp.Message + "]", null);
                }
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns an open receiving order by its reference number
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrder(string orderNo)
        {
            var resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrder"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Read.ToString(), ControllerType.Receiving.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A separate context is opened here as well. The company ID is read into a
                    // local before the query below compares against it.
                    using (var db = new CyrivelDataEntities())
                    {
                        var userCompanyId = _userService.GetUserCompanyId();
                        // The order is looked up by reference number within the caller's company
                        // and must be active, not received, not closed and not cancelled. If
                        // several rows match, only the first one the database returns is used.
                        var order = await db.a_receiving
                            .FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo &&
                                                      x.CompanyId == userCompanyId &&
                                                      x.IsActive && 
                                                      !x.IsReceived && 
                                                      !x.IsClosed &&
                                                      !x.IsCancelled);
                        if (order != null)
                        {
                            var resOrder = new JsonItemOrder
                            {
                                OrderNo = order.ReceivingRefNo,
                                CreatedDate = order.CreatedDate,
                                Remark = order.Remark,
                                IsClosed = order.IsClosed,
                                IsCompleted = order.IsGenerated,
                                IsPosted = order.IsPosted
                            };

                            // This action fills the single Order field, not the Orders list.
                            resp.Order = resOrder;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                    "Error: [" + resp.Message + "]", null);
                            }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                            "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                        "Error: [" + resp.Message + "]", null);
                }
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns an open receiving order of a warehouse by its reference number
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderByLoc"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Read.ToString(), ControllerType.Receiving.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The warehouse check works as in GetAllReceivingOrdersByLoc and returns
                        // early on no match.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                    "Error: [" + resp.Message + "]", null);
                            }

                            return new JsonResult(resp);
                        }

                        // The order is matched within the resolved warehouse rather than the
                        // caller's company. Closed orders are not excluded, so a closed order that
                        // is not yet received is still found.
                        var order = await db.a_receiving
                            .FirstOrDefaultAsync(x => 
                                x.WarehouseId == wareHouse.WarehouseId &&
                                x.ReceivingRefNo == query.OrderNo &&
                                x.IsActive && 
                                !x.IsReceived && 
                                !x.IsCancelled);
                        if (order != null)
                        {
                            var resOrder = new JsonItemOrder
                            {
                                OrderNo = order.ReceivingRefNo,
                                CreatedDate = order.CreatedDate,
                                Remark = order.Remark,
                                IsClosed = order.IsClosed,
                                IsCompleted = order.IsGenerated,
                                IsPosted = order.IsPosted
                            };

                            resp.Order = resOrder;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                    "Error: [" + resp.Message + "]", null);
                            }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                            "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                        "Error: [" + resp.Message + "]", null);
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the outstanding lines of a receiving order
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetails(string orderNo)
        {
            var resp = new JsonItemOrderDetailsResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderDetails"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Read.ToString(), ControllerType.Receiving.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var userCompanyId = _userService.GetUserCompanyId();
                        // Received orders are not filtered out by this query. That lets the code
                        // below answer them with a completed-receiving message instead of Order
                        // not found.
                        var order = await db.a_receiving
                            .FirstOrDefaultAsync(x => 
                                x.ReceivingRefNo == orderNo &&
                                x.CompanyId == userCompanyId &&
                                x.IsActive && 
                                !x.IsClosed && 
                                !x.IsCancelled);
                        if (order != null)
                        {
                            // A received order reaches this point and gets the completed-receiving
                            // message instead of its lines.
                            if (!order.IsReceived)
                            {
                                // A line is outstanding while it is active and its ordered Qty
                                // exceeds ReceivedQty. An order with no outstanding lines still
                                // succeeds, with an empty Details list.
                                var orderDetails = order.a_receiving_detail
                                    .Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
                                if (orderDetails != null)
                                {
                                    var resOrderDetails = new List<JsonItemOrderDetails>();
                                    foreach (var details in orderDetails)
                                    {
                                        // OrderQty reports the quantity still to receive, so a
                                        // line with Qty 10 and 4 received gives OrderQty 6.
                                        // GeneratedQty, ReceivedQty and DiscrepancyQty are copied
                                        // unchanged, and the item and unit codes are read through
                                        // the line's item master and UOM.
                                        var resOrder = new JsonItemOrderDetails
                                        {
                                            OrderNo = order.ReceivingRefNo,
                                            OrderQty = details.Qty - details.ReceivedQty,
                                            GeneratedQty = details.GeneratedQty,
                                            ReceivedQty = details.ReceivedQty,
                                            DiscrepancyQty = details.DiscrepancyQty,
                                            ItemMasterCode = details.a_item_master.Code,
                                            Description = details.a_item_master.Description,
                                            ItemUomCode = details.a_item_uom.Code,
                                            Remark = details.Remark,
                                            LineNo = details.LineNo
                                        };
                                        resOrderDetails.Add(resOrder);
                                    }

                                    resp.Details = resOrderDetails;
                                    resp.Success = true;
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Details not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                            "Error: [" + resp.Message + "]", null);
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders completed receiving";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                        "Error: [" + resp.Message + "]", null);
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                    "Error: [" + resp.Message + "]", null);
                            }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                            "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                        "Error: [" + resp.Message + "]", null);
                }
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns the outstanding lines of several receiving orders, merged by item and unit
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemOrderDetailsResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderDetails"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Read.ToString(), ControllerType.Receiving.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var userCompanyId = _userService.GetUserCompanyId();
                        // All of the company's orders are loaded once, and each requested number
                        // is matched in memory. Unlike GetReceivingOrderDetails, closed orders are
                        // not excluded here.
                        var orders = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();
                        // Merged lines from all requested orders accumulate in this list, which
                        // becomes Details on success.
                        var resDetailList = new List<JsonItemOrderDetails>();
                        // Numbers are handled in list order. The first one that is missing or
                        // already received ends the whole request with a failure, and the lines
                        // merged so far are dropped. A number listed twice is merged twice, which
                        // doubles its quantities. An empty list succeeds with no details, and a
                        // null list throws and is reported through the catch block.
                        foreach (var orderNo in orderQuery.OrderList)
                        {
                            var order = orders.FirstOrDefault(x => 
                                x.ReceivingRefNo == orderNo &&
                                x.IsActive && 
                                !x.IsCancelled);
                            if (order != null)
                            {
                                if (!order.IsReceived)
                                {
                                    // Outstanding lines are chosen by the same rule as in
                                    // GetReceivingOrderDetails: active, with Qty above
                                    // ReceivedQty.
                                    var orderDetails = order.a_receiving_detail
                                        .Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
                                    if (orderDetails != null)
                                    {
                                        foreach (var orderDetail in orderDetails)
                                        {
                                            // Lines are merged by item code and UOM code, both
                                            // across orders and within one order. For example,
                                            // item X in EA with Qty 10 and 4 received in one
                                            // order, plus Qty 5 and none received in another, give
                                            // one entry with OrderQty 11 and ReceivedQty 4.
                                            var existingDetail = resDetailList.FirstOrDefault(x =>
                                                x.ItemMasterCode == orderDetail.a_item_master.Code &&
                                                x.ItemUomCode == orderDetail.a_item_uom.Code);
                                            if (existingDetail == null)
                                            {
                                                // The first line seen for a key sets the entry's
                                                // OrderNo, Description, Remark and LineNo. Later
                                                // lines for that key only add to its quantities.
                                                var resOrderDetails = new JsonItemOrderDetails
                                                {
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
                                                resDetailList.Add(resOrderDetails);

                                            }
                                            else
                                            {
                                                // Each quantity is added as it stands on the new
                                                // line, with OrderQty again taken as that line's Qty
                                                // minus ReceivedQty.
                                                existingDetail.OrderQty += orderDetail.Qty - orderDetail.ReceivedQty;
                                                existingDetail.GeneratedQty += orderDetail.GeneratedQty;
                                                existingDetail.ReceivedQty += orderDetail.ReceivedQty;
                                                existingDetail.DiscrepancyQty += orderDetail.DiscrepancyQty;
                                                // Removing and re-adding the entry moves it to the
                                                // end of the list, so the output ends with the most
                                                // recently merged key.
                                                resDetailList.Remove(existingDetail);
                                                resDetailList.Add(existingDetail);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Details not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                                "Error: [" + resp.Message + "]", null);
                                        }

                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders compeleted receiving";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                            "Error: [" + resp.Message + "]", null);
                                    }

                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                        "Error: [" + resp.Message + "]", null);
                                }

                                return new JsonResult(resp);
                            }
                        }
                        // This point is reached only after every requested number was found, not
                        // yet received, and merged.
                        resp.Details = resDetailList;
                        resp.Success = true;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                            "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                        "Error: [" + resp.Message + "]", null);
                }
            }

            return new JsonResult(resp);
        }
        #endregion
    }
}
