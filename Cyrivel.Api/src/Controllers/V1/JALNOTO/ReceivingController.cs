/*
 * Serves read-only receiving endpoints that list open receiving orders, look one up, and return
 * the lines still left to receive, for one order or merged across several. Each action builds a
 * LogHelper and asks AclHelper whether the user may Read on the Item controller type from the
 * client IP. It then queries a_receiving through a fresh CyrivelDataEntities context or the core
 * Receiving logic and maps rows into JsonItemOrder or JsonItemOrderDetails objects. Which orders
 * count as open depends on the IsActive, IsReceived, IsClosed, IsCancelled and IsPutaway flags,
 * and the combination differs per action. Every outcome comes back as a JsonResult whose Success
 * and Message fields carry the result.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    [Route("api/v1/jalnoto/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Per-request user service injected by the framework; every action reads the username,
        /// company id and company record from it, so the results depend on who is signed in.
        /// </summary>
        private readonly IUserService _userService;
        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists every order that is active and not yet received, closed or cancelled; the query
        /// filters on these state flags only, with no warehouse or document type filter. Only
        /// header fields are mapped, and OrderId is left unset.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns authentication token after successful login")]
        [Route("GetAllReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrders()
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrders",
            };
            // Access is decided per user, company, action, controller type and client IP; when it
            // is refused no query runs and the response carries "Not authenticated!" with Success
            // false.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The context is created per call and disposed when the using block ends, so any
                // lazily loaded navigation property must be read inside it.
                using (var db = new CyrivelDataEntities())
                {
                    //Gets the order receiving base on order state
                    var ros = await db.a_receiving.Where(x => x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    if (ros != null)
                    {
                        //New list for Json response
                        var jios = new System.Collections.Generic.List<JsonItemOrder>();
                        // Each header becomes one JsonItemOrder with OrderNo taken from
                        // ReceivingRefNo; the list keeps the order in which the database returned
                        // the rows.
                        foreach (var x in ros)
                        {
                            //Create Json superclass from data
                            var jio = new JsonItemOrder()
                            {
                                OrderNo = x.ReceivingRefNo,
                                CreatedDate = x.CreatedDate,
                                Remark = x.Remark,
                            };
                            //Add to the response list
                            jios.Add(jio);
                        }
                        //Set response result
                        resp.Orders = jios;
                        // Success is set to true even when no rows matched, in which case Orders
                        // is an empty list.
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";

                        //Debug data
                        var wh = _userService.GetUserCompany();
                        if (wh.EnableDebugMode)
                        {
                        }
                    }
                }

            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                //Debug data
                var wh = _userService.GetUserCompany();
                if (wh.EnableDebugMode)
                {

                }
            }

            return new JsonResult(resp);


        }

        /// <summary>
        /// Served at the route ending in "_Old"; the route without that suffix is handled by
        /// GetAllReceivingOrdersByLoc_Dapper. This variant resolves the warehouse itself and then
        /// chooses between a receiving list and a putaway list with the IsReceiving flag of the
        /// query.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Updates session data if auto login selected")]
        [Route("GetAllReceivingOrdersByLoc_Old")]
        [HttpPut]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrdersByLoc",
            };

            //Check if user has read API access
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // StandardHelper resolves the warehouse from the object sent by the client; a
                    // null result ends the call early with a message that quotes the code from the
                    // request.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    //Search order based on warehouse and state
                    System.Collections.Generic.List<a_receiving> ros = null;
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        //Debug data
                        var wh = _userService.GetUserCompany();
                        if (wh.EnableDebugMode)
                        {

                        }
                        return new JsonResult(resp);
                    }

                    // Receiving mode keeps only orders of the requested DocType that are active
                    // and not yet received, put away, closed or cancelled.
                    if (query.IsReceiving)
                    {

                        ros = await db.a_receiving.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.DocType == query.DocType && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    }
                    else
                    {
                        // Putaway mode ignores DocType, IsReceived and IsClosed, so received and
                        // closed orders stay in the list as long as they are active, not put away
                        // and not cancelled; the loop below narrows them further.
                        ros = await db.a_receiving.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                    }

                    if (ros != null)
                    {
                        //New list for Json response
                        var jios = new System.Collections.Generic.List<JsonItemOrder>();
                        if (query.IsReceiving)
                        {
                            foreach (var x in ros)
                            {
                                //Create Json superclass from data
                                var jio = new JsonItemOrder()
                                {
                                    OrderNo = x.ReceivingRefNo,
                                    CreatedDate = x.CreatedDate,
                                    Remark = x.Remark,
                                };
                                //Add to the response list
                                jios.Add(jio);
                            }
                        }
                        else
                        {
                            //Check status of serials to filter out unknown putaways
                            foreach (var x in ros)
                            {
                                // A line still awaits putaway when its received quantity exceeds
                                // its putaway quantity; ReceivedQty 10 with PutawayQty 4 leaves 6
                                // and keeps the line, while 10 and 10 drops it. The detail and
                                // serial collections are navigation properties read while the
                                // context is still open.
                                var orderDetails = x.a_receiving_detail.Where(detail => (detail.ReceivedQty - detail.PutawayQty) > 0).ToList();
                                foreach (var orderDetail in orderDetails)
                                {
                                    // The order is listed only if one of those lines has a serial
                                    // that is received and not yet put away, so an order whose
                                    // pending quantity has no such serial is left out.
                                    if (orderDetail.a_receiving_serial.Any(serial => serial.IsReceived && !serial.IsPutaway))
                                    {
                                        //Create Json superclass from data
                                        var jio = new JsonItemOrder()
                                        {
                                            OrderNo = x.ReceivingRefNo,
                                            CreatedDate = x.CreatedDate,
                                            Remark = x.Remark,
                                        };
                                        //Add to the response list
                                        jios.Add(jio);
                                        // Stops scanning further lines once the order has been
                                        // added, so each order appears at most once even when
                                        // several of its lines qualify.
                                        break;
                                    }
                                }
                            }
                        }

                        //Set response result
                        resp.Orders = jios;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";

                        //Debug data
                        var wh = _userService.GetUserCompany();
                        if (wh.EnableDebugMode)
                        {
                        }
                    }
                }

            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                //Debug data
                var wh = _userService.GetUserCompany();
                if (wh.EnableDebugMode)
                {

                }
            }

            return new JsonResult(resp);


        }

        /// <summary>
        /// Handles the route GetAllReceivingOrdersByLoc and hands the search to
        /// Receiving.GetReceivingOrders in the core logic. The warehouse id is used as sent in
        /// query.Warehouse, without the StandardHelper lookup of the older variant, and the
        /// remaining arguments are the fixed values 0, 0, true, null and false, whose meaning is
        /// defined by that method. Unlike the other list actions it also fills OrderId with
        /// ReceivingId.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Updates session data if auto login selected")]
        [Route("GetAllReceivingOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc_Dapper(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrdersByLoc",
            };

            //Check if user has read API access
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // No data context is opened here; all data access for this action happens inside
                // the core call.
                var receivingOrders = Cyrivel.Core.V2.Logics.Receiving.GetReceivingOrders(query.Warehouse.WarehouseId, query.IsReceiving, query.DocType, 0, 0, true, null, false);
                if (receivingOrders != null)
                {
                    resp.Orders = receivingOrders.Select(x => new JsonItemOrder()
                    {
                        OrderNo = x.ReceivingRefNo,
                        CreatedDate = x.CreatedDate,
                        Remark = x.Remark,
                        OrderId = x.ReceivingId,
                    }).ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No orders found";
                    var wh = _userService.GetUserCompany();
                    if (wh.EnableDebugMode)
                    {
                        // In debug mode the failure message is written to the log with the company
                        // id under the "Receiving" category.
                        logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]", null);
                    }
                }


            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                var wh = _userService.GetUserCompany();
                if (wh.EnableDebugMode)
                {
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up a single open order by reference number, restricted to the caller's company,
        /// and returns it in Order rather than Orders. The orderNo parameter comes from the query
        /// string of the GET request.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrder(string orderNo)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrder",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {

                    var userCompanyId = _userService.GetUserCompanyId();
                    // Open here means active, not received, not closed and not cancelled, as in
                    // GetAllReceivingOrders. If several rows in the company share the reference
                    // number, only one of them is returned.
                    var ro = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled);
                    if (ro != null)
                    {
                        //Create Json superclass from data
                        var jio = new JsonItemOrder()
                        {
                            OrderNo = ro.ReceivingRefNo,
                            CreatedDate = ro.CreatedDate,
                            Remark = ro.Remark,
                        };
                        //Set response result
                        resp.Order = jio;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

                        //Debug data
                        var wh = _userService.GetUserCompany();
                        if (wh.EnableDebugMode)
                        {
                        }
                    }
                }

            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                //Debug data
                var wh = _userService.GetUserCompany();
                if (wh.EnableDebugMode)
                {

                }
            }

            return new JsonResult(resp);


        }



        /// <summary>
        /// Looks up one order by reference number inside a warehouse resolved from the request. It
        /// differs from GetReceivingOrder in two ways: it is scoped by warehouse instead of
        /// company, and closed orders are not excluded.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderByLoc",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        //Debug data
                        var wh = _userService.GetUserCompany();
                        if (wh.EnableDebugMode)
                        {

                        }
                        return new JsonResult(resp);
                    }

                    // Open here means active, not received and not cancelled; IsClosed is not
                    // tested.
                    var ro = await db.a_receiving.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId && x.ReceivingRefNo == query.OrderNo && x.IsActive && !x.IsReceived && !x.IsCancelled);
                    if (ro != null)
                    {
                        JsonItemOrder jio = new JsonItemOrder()
                        {
                            OrderNo = ro.ReceivingRefNo,
                            CreatedDate = ro.CreatedDate,
                            Remark = ro.Remark,
                        };
                        resp.Order = jio;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

                        //Debug data
                        var wh = _userService.GetUserCompany();
                        if (wh.EnableDebugMode)
                        {
                        }
                    }
                }

            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                //Debug data
                var wh = _userService.GetUserCompany();
                if (wh.EnableDebugMode)
                {

                }
            }

            return new JsonResult(resp);


        }

        /// <summary>
        /// Returns the lines of one company order that still have quantity left to receive.
        /// IsReceived is left out of the lookup, so a fully received order is still found and
        /// answered with "Selected order/orders completed receiving" instead of "Order not found".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetails(string orderNo)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderDetails",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {

                    var userCompanyId = _userService.GetUserCompanyId();
                    var ro = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (ro != null)
                    {
                        if (!ro.IsReceived)
                        {
                            // Keeps active lines with a positive remaining quantity; a line with
                            // Qty 12 and ReceivedQty 5 is kept and reported with OrderQty 7, while
                            // one with Qty 12 and ReceivedQty 12 is dropped.
                            var roDetails = ro.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty > 0)).ToList();
                            if (roDetails != null)
                            {
                                var jios = new System.Collections.Generic.List<JsonItemOrderDetails>();
                                foreach (var x in roDetails)
                                {
                                    // OrderQty carries the remaining quantity, not the ordered
                                    // total, while GeneratedQty, ReceivedQty and DiscrepancyQty
                                    // are copied as stored. Item code, description and
                                    // unit-of-measure code come from the item master and item UOM
                                    // navigation properties.
                                    JsonItemOrderDetails jiod = new JsonItemOrderDetails()
                                    {
                                        OrderNo = ro.ReceivingRefNo,
                                        OrderQty = x.Qty - x.ReceivedQty,
                                        GeneratedQty = x.GeneratedQty,
                                        ReceivedQty = x.ReceivedQty,
                                        DiscrepancyQty = x.DiscrepancyQty,
                                        ItemMasterCode = x.a_item_master.Code,
                                        Description = x.a_item_master.Description,
                                        ItemUomCode = x.a_item_uom.Code,
                                        Remark = x.Remark,
                                        LineNo = x.LineNo
                                    };
                                    jios.Add(jiod);
                                }
                                resp.Details = jios;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Details not found";
                                //Debug data
                                var wh = _userService.GetUserCompany();
                                if (wh.EnableDebugMode)
                                {
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order/orders completed receiving";
                            //Debug data
                            var wh = _userService.GetUserCompany();
                            if (wh.EnableDebugMode)
                            {
                            }
                        }

                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";

                        //Debug data
                        var wh = _userService.GetUserCompany();
                        if (wh.EnableDebugMode)
                        {
                        }
                    }
                }

            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                //Debug data
                var wh = _userService.GetUserCompany();
                if (wh.EnableDebugMode)
                {

                }
            }

            return new JsonResult(resp);


        }

        /// <summary>
        /// Merges the outstanding lines of several company orders into one list keyed by item code
        /// and unit-of-measure code, adding their quantities together. Processing stops at the
        /// first requested order that is missing, inactive, cancelled or already received, and that
        /// error alone is returned; rows gathered for earlier orders are discarded.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery orderQuery)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderDetails",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    // Loads every receiving header of the company once and matches each requested
                    // number in memory, so the loop does not query headers again; line collections
                    // are still loaded through the open context.
                    var ros = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();
                    //New list for Json response
                    var jios = new System.Collections.Generic.List<JsonItemOrderDetails>();
                    // Requested numbers are processed in list order; a number listed twice has its
                    // lines merged twice, doubling its quantities.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        // Closed orders are not excluded here, unlike the single-order lookup;
                        // inactive or cancelled ones count as not found.
                        var ro = ros.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsCancelled);
                        if (ro != null)
                        {
                            if (!ro.IsReceived)
                            {
                                var roDetails = ro.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty > 0)).ToList();
                                if (roDetails != null)
                                {

                                    foreach (var orderDetail in roDetails)
                                    {
                                        // The merge key is the pair of item master code and UOM
                                        // code. A new key takes OrderNo, Remark and LineNo from
                                        // the first line seen, so a merged row shows only the
                                        // first order's number: SKU1 in EA with 3 remaining on
                                        // order A and 5 remaining on order B becomes one row with
                                        // OrderQty 8 and OrderNo A.
                                        var jiod = jios.FirstOrDefault(x => (x.ItemMasterCode == orderDetail.a_item_master.Code) && (x.ItemUomCode == orderDetail.a_item_uom.Code));
                                        if (jiod == null)
                                        {
                                            jiod = new JsonItemOrderDetails()
                                            {
                                                OrderNo = ro.ReceivingRefNo,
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
                                            jios.Add(jiod);
                                        }
                                        else
                                        {
                                            // OrderQty adds the remaining quantity of the new
                                            // line, while GeneratedQty, ReceivedQty and
                                            // DiscrepancyQty add the stored values.
                                            jiod.OrderQty = jiod.OrderQty + orderDetail.Qty - orderDetail.ReceivedQty;
                                            jiod.GeneratedQty = jiod.GeneratedQty + orderDetail.GeneratedQty;
                                            jiod.ReceivedQty = jiod.ReceivedQty + orderDetail.ReceivedQty;
                                            jiod.DiscrepancyQty = jiod.DiscrepancyQty + orderDetail.DiscrepancyQty;
                                            // The row is the same object already updated above, so
                                            // removing and re-adding it only moves it to the end
                                            // of the list.
                                            jios.Remove(jiod);
                                            jios.Add(jiod);
                                        }
                                    }

                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Details not found";
                                    //Debug data
                                    var wh = _userService.GetUserCompany();
                                    if (wh.EnableDebugMode)
                                    {
                                    }
                                    // Returning here skips the later assignment of Details, so the
                                    // response carries only the failure.
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";
                                //Debug data
                                var wh = _userService.GetUserCompany();
                                if (wh.EnableDebugMode)
                                {
                                }
                                return new JsonResult(resp);
                            }

                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            //Debug data
                            var wh = _userService.GetUserCompany();
                            if (wh.EnableDebugMode)
                            {
                            }
                            return new JsonResult(resp);
                        }
                    }

                    //Set response result
                    resp.Details = jios;
                    // Reached only when every requested order passed the checks above.
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                var wh = _userService.GetUserCompany();

                if (wh.EnableDebugMode)
                {
                }
            }

            return new JsonResult(resp);
        }
    }
}
