/*
 * Base of the partial ReceivingController, routed under api/v1/bridenix and hidden from the API
 * explorer. It holds the read-only endpoints for receiving orders, their outstanding lines and
 * their printed serials. Every action builds a response object, checks API access with the
 * caller's username, company id and client IP, and only then queries CyrivelDataEntities; denial
 * returns Success false with a message. Lookups differ in scope: some filter by the user's
 * company, some by a warehouse resolved from the request, and the full listing by neither. Work
 * left to receive is measured as Qty - ReceivedQty, and work left to put away as ReceivedQty -
 * PutawayQty.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using JsonDataClass;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    [Route("api/v1/bridenix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Injected user context shared by every action in both parts of the controller. It
        /// supplies the username, company id, company settings and user id.
        /// </summary>
        private readonly IUserService _userService;

        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists every active order that is not received, closed or cancelled. The query carries no
        /// company or warehouse filter, so orders from all companies are returned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns authentication token after successful login")]
        [Route("GetAllReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrders()
        {
            var resp = new JsonItemOrdersResponse();
            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrders"
            };

            // Access for this and every other read endpoint in this file is checked as an Edit
            // action on the Api controller type, not as a receiving GET.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(),
                ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The using declaration keeps the context alive until the method returns, which
                // lets later code read navigation properties of the loaded orders.
                using var db = new CyrivelDataEntities();
                var orders = await db.a_receiving
                    .Where(x => x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled)
                    .ToListAsync();
                // ToListAsync returns an empty list rather than null. An empty result therefore
                // gives Success true with no orders.
                if (orders != null)
                {
                    var orderList = new List<JsonItemOrder>();

                    foreach (var order in orders)
                    {
                        // IsCompleted is filled from the order's IsGenerated flag, not from
                        // IsReceived. The same mapping is used by every order listing in this
                        // file.
                        var orderItem = new JsonItemOrder
                        {
                            OrderNo = order.ReceivingRefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                            IsClosed = order.IsClosed,
                            IsCompleted = order.IsGenerated,
                            IsPosted = order.IsPosted
                        };
                        orderList.Add(orderItem);
                    }

                    resp.Orders = orderList;
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No orders found";
                    if (_userService.GetUserCompany().EnableDebugMode == true)
                    {
                        
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists a warehouse's orders for one of two stages. With IsReceiving, it returns open
        /// orders of the requested DocType. Otherwise, it returns orders not yet put away that hold
        /// at least one received serial still waiting for putaway.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Updates session data if auto login selected")]
        [Route("GetAllReceivingOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrdersByLoc"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(),
                ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using var db = new CyrivelDataEntities();
                // The warehouse is resolved from the request, and an unknown warehouse ends the
                // call before any order query. The message reads query.Warehouse.Code, so the
                // request's warehouse object must be present.
                var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                List<a_receiving> orders = null;
                if (wareHouse == null)
                {
                    resp.Success = false;
                    resp.Message = $"Warehouse: {query.Warehouse.Code} not found";
                    if (_userService.GetUserCompany().EnableDebugMode == true)
                    {
                        
                    }
                    
                    return new JsonResult(resp);
                }
                else
                {
                    if (query.IsReceiving)
                    {
                        // Receiving candidates must match the requested DocType exactly. They must
                        // also be active and not received, put away, closed or cancelled.
                        orders = await db.a_receiving
                            .Where(x => x.WarehouseId == wareHouse.WarehouseId && x.DocType == query.DocType
                                                                               && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled)
                            .ToListAsync();
                    }
                    else
                    {
                        // Putaway candidates skip the DocType, received and closed checks.
                        // Received and closed orders therefore stay listed until put away or
                        // cancelled.
                        orders = await db.a_receiving
                            .Where(x => x.WarehouseId == wareHouse.WarehouseId
                                                                               && x.IsActive && !x.IsPutaway && !x.IsCancelled)
                            .ToListAsync();
                    }
                }
                if (orders != null)
                {
                    var orderList = new List<JsonItemOrder>();

                    if (query.IsReceiving)
                    {
                        foreach (var order in orders)
                        {
                            var orderItem = new JsonItemOrder
                            {
                                OrderNo = order.ReceivingRefNo,
                                CreatedDate = order.CreatedDate,
                                Remark = order.Remark,
                                IsClosed = order.IsClosed,
                                IsCompleted = order.IsGenerated,
                                IsPosted = order.IsPosted
                            };
                            orderList.Add(orderItem);
                        }

                    }
                    else
                    {
                        // An order is listed once, on its first line that has ReceivedQty -
                        // PutawayQty above zero and at least one serial received but not put away.
                        // A line with ReceivedQty 6 and PutawayQty 2 qualifies only if such a
                        // serial exists. Orders with no qualifying line are left out.
                        foreach (var order in orders)
                        {
                            foreach (var detail in order.a_receiving_detail.Where(x => x.ReceivedQty - x.PutawayQty > 0).ToList())
                            {
                                if (detail.a_receiving_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                {
                                    var orderItem = new JsonItemOrder
                                    {
                                        OrderNo = order.ReceivingRefNo,
                                        CreatedDate = order.CreatedDate,
                                        Remark = order.Remark,
                                        IsClosed = order.IsClosed,
                                        IsCompleted = order.IsGenerated,
                                        IsPosted = order.IsPosted
                                    };
                                    orderList.Add(orderItem);
                                    // Stopping at the first qualifying line keeps the same order
                                    // from being added once per line.
                                    break;
                                }
                            }
                        }
                    }

                    resp.Orders = orderList;
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No orders found";
                    if (_userService.GetUserCompany().EnableDebugMode == true)
                    {
                        
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns one order by reference number within the caller's company. It succeeds only
        /// while the order is active, not received, not closed and not cancelled; any other state
        /// reads as No order found.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrder(string orderNo)
        {
            var resp = new JsonItemOrdersResponse();
            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrder"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(),
                ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using var db = new CyrivelDataEntities();
                var userCompanyId = _userService.GetUserCompanyId();
                var order = await db.a_receiving
                    .FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled);
                if (order != null)
                {
                    var jsonOrder = new JsonItemOrder
                    {
                        OrderNo = order.ReceivingRefNo,
                        CreatedDate = order.CreatedDate,
                        Remark = order.Remark,
                        IsClosed = order.IsClosed,
                        IsCompleted = order.IsGenerated,
                        IsPosted = order.IsPosted,
                    };

                    resp.Order = jsonOrder;
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No order found";
                    if (_userService.GetUserCompany().EnableDebugMode == true)
                    {
                        
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up one order by query.OrderNo inside the warehouse resolved from the request, with
        /// no company filter. Unlike the company lookup above, closed orders are still returned as
        /// long as they are not received or cancelled.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderByLoc"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(),
                ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using var db = new CyrivelDataEntities();
                var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                if (wareHouse == null)
                {
                    resp.Success = false;
                    resp.Message = $"Warehouse: {query.Warehouse.Code} not found";
                    if (_userService.GetUserCompany().EnableDebugMode == true)
                    {
                        
                    }
                    
                    return new JsonResult(resp);
                }
                else
                {
                    // Only the warehouse id, reference number and the active, received and
                    // cancelled flags decide the match. query.IsReceiving and query.DocType play
                    // no part here.
                    var order = await db.a_receiving
                        .FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId && x.ReceivingRefNo == query.OrderNo && x.IsActive && !x.IsReceived && !x.IsCancelled);
                    if (order != null)
                    {
                        var jsonOrder = new JsonItemOrder
                        {
                            OrderNo = order.ReceivingRefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                            IsClosed = order.IsClosed,
                            IsCompleted = order.IsGenerated,
                            IsPosted = order.IsPosted
                        };

                        resp.Order = jsonOrder;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                            
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns an open company order's lines that still have quantity to receive. Closed or
        /// cancelled orders are left out by the query. A found order already marked received gets
        /// its own message, so callers can tell a missing order from a finished one.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetails(string orderNo)
        {
            var resp = new JsonItemOrderDetailsResponse();
            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderDetails"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(),
                ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using var db = new CyrivelDataEntities();
                var userCompanyId = _userService.GetUserCompanyId();
                var order = await db.a_receiving
                    .FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsClosed && !x.IsCancelled);

                if (order != null)
                {
                    if (!order.IsReceived)
                    {
                        // Lines are kept while they are active and Qty - ReceivedQty is above
                        // zero. If every line is fully received, the response is Success true with
                        // an empty list.
                        var details = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
                        if (details != null)
                        {
                            var orderDetails = new List<JsonItemOrderDetails>();
                            foreach (var detail in details)
                            {
                                var orderDetail = new JsonItemOrderDetails();
                                orderDetail.OrderNo = order.ReceivingRefNo;
                                // OrderQty reports what is left, not what was ordered. Qty 10 with
                                // ReceivedQty 4 gives OrderQty 6 and ReceivedQty 4.
                                orderDetail.OrderQty = detail.Qty - detail.ReceivedQty;
                                orderDetail.GeneratedQty = detail.GeneratedQty;
                                orderDetail.ReceivedQty = detail.ReceivedQty;
                                orderDetail.DiscrepancyQty = detail.DiscrepancyQty;
                                orderDetail.ItemMasterCode = detail.a_item_master.Code;
                                orderDetail.Description = detail.a_item_master.Description;
                                orderDetail.ItemUomCode = detail.a_item_uom.Code;
                                orderDetail.Remark = detail.Remark;
                                orderDetail.LineNo = detail.LineNo;

                                // Carton type and quantity per carton come from the item master,
                                // not from the order line.
                                orderDetail.CartonType = detail.a_item_master.Type;
                                orderDetail.QtyPerCtn = detail.a_item_master.QtyPerCtn;

                                orderDetails.Add(orderDetail);
                            }

                            resp.Details = orderDetails;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Details not found";
                            if (_userService.GetUserCompany().EnableDebugMode == true)
                            {
                                
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Selected order/orders completed receiving";
                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {

                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Order not found";
                    if (_userService.GetUserCompany().EnableDebugMode == true)
                    {
                        
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Combines the outstanding lines of several company orders into one list keyed by item
        /// code and unit code. Closed orders are accepted here. The first number that is unknown,
        /// inactive, cancelled or already received ends the call without details.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemOrderDetailsResponse();
            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderDetails"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(),
                ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using var db = new CyrivelDataEntities();
                var userCompanyId = _userService.GetUserCompanyId();
                // All of the company's orders are loaded once, and each requested number is
                // matched in memory.
                var orders = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();

                var details = new List<JsonItemOrderDetails>();
                foreach (var orderNo in orderQuery.OrderList)
                {
                    var order = orders.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsCancelled);
                    if (order != null)
                    {
                        if (!order.IsReceived)
                        {
                            var orderDetails = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
                            if (orderDetails != null)
                            {
                                foreach (var orderDetail in orderDetails)
                                {
                                    // Lines with equal item and unit codes, from different orders
                                    // or the same order, fold into the first entry created for
                                    // that pair.
                                    var detail = details.FirstOrDefault(x => x.ItemMasterCode == orderDetail.a_item_master.Code && x.ItemUomCode == orderDetail.a_item_uom.Code);
                                    if (detail == null)
                                    {
                                        // A new entry takes OrderNo, Description, Remark and
                                        // LineNo from the first line of its pair. Later merged
                                        // lines add only quantities. Carton fields are not filled
                                        // here, unlike the single-order endpoint.
                                        var d = new JsonItemOrderDetails();
                                        d.OrderNo = order.ReceivingRefNo;
                                        d.OrderQty = orderDetail.Qty - orderDetail.ReceivedQty;
                                        d.GeneratedQty = orderDetail.GeneratedQty;
                                        d.ReceivedQty = orderDetail.ReceivedQty;
                                        d.DiscrepancyQty = orderDetail.DiscrepancyQty;
                                        d.ItemMasterCode = orderDetail.a_item_master.Code;
                                        d.Description = orderDetail.a_item_master.Description;
                                        d.ItemUomCode = orderDetail.a_item_uom.Code;
                                        d.Remark = orderDetail.Remark;
                                        d.LineNo = orderDetail.LineNo;

                                        details.Add(d);
                                    }
                                    else
                                    {
                                        // Quantities add up across merged lines. Order A with Qty
                                        // 10, ReceivedQty 2 and order B with Qty 5, ReceivedQty 0,
                                        // for the same SKU and unit, give one entry with OrderQty
                                        // 13 and ReceivedQty 2. That entry is still tagged with
                                        // order A.
                                        detail.OrderQty += orderDetail.Qty - orderDetail.ReceivedQty;
                                        detail.GeneratedQty += orderDetail.GeneratedQty;
                                        detail.ReceivedQty += orderDetail.ReceivedQty;
                                        detail.DiscrepancyQty += orderDetail.DiscrepancyQty;

                                        // Removing and re-adding the same instance moves the
                                        // merged entry to the end of the list. Output order
                                        // therefore follows the most recent merge rather than
                                        // first appearance.
                                        details.Remove(detail);
                                        details.Add(detail);
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Details not found";
                                if (_userService.GetUserCompany().EnableDebugMode == true)
                                {
                                    
                                }

                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order/orders compeleted receiving";
                            if (_userService.GetUserCompany().EnableDebugMode == true)
                            {

                            }

                            return new JsonResult(resp);
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";
                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                            
                        }

                        return new JsonResult(resp);
                    }
                }

                // Reached only after every requested number passed. An empty OrderList gives
                // Success true with an empty list.
                resp.Details = details;
                resp.Success = true;
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists printed serials still waiting to be received for one company order. Closed orders
        /// are included, because the query checks only the active, received and cancelled flags.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderSerials(string orderNo)
        {
            var resp = new JsonItemSerialResponse();
            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderSerials"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(),
                ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using var db = new CyrivelDataEntities();
                var userCompanyId = _userService.GetUserCompanyId();
                var order = await db.a_receiving
                    .FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsCancelled);
                if (order != null)
                {
                    // Only active lines with Qty - ReceivedQty above zero are searched. Serials of
                    // fully received lines are skipped even if some are still unreceived.
                    var details = order.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
                    if (details != null)
                    {
                        var serialNoList = new List<JsonItemSerial>();
                        foreach (var detail in details)
                        {
                            // A serial must be active, printed, not a discrepancy, not put away
                            // and not yet received. This matches the receiving-mode rule of the
                            // multi-order serial query.
                            var serialNos = detail.a_receiving_serial.Where(x =>
                                    x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted)
                                .ToList();
                            if (serialNos != null)
                            {
                                foreach (var serialNo in serialNos)
                                {
                                    // Qty comes from the receiving serial row. Item, unit and
                                    // serial details come from the linked item serial record.
                                    var serialNoItem = new JsonItemSerial
                                    {
                                        SerialNo = serialNo.a_item_serial.Serial,
                                        EpcNo = serialNo.a_item_serial.EncodedEPC,
                                        Qty = serialNo.Qty,
                                        ItemMasterCode = serialNo.a_item_serial.a_item_master.Code,
                                        Description = serialNo.a_item_serial.a_item_master.Description,
                                        ItemUomCode = serialNo.a_item_serial.a_item_uom.Code
                                    };
                                    serialNoList.Add(serialNoItem);
                                }
                            }
                        }

                        // Once the order is found the call succeeds, with an empty list when no
                        // line or serial qualifies.
                        resp.SerialNos = serialNoList;
                        resp.Success = true;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Order not found";
                    if (_userService.GetUserCompany().EnableDebugMode == true)
                    {
                        
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }
    }
}
