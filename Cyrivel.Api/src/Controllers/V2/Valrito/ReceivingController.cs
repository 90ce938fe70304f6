/*
 * Serves the receiving, pairing, putaway, discrepancy and return endpoints of a warehouse API,
 * answering each request with a JSON body. Every action follows one pattern: it builds a LogHelper
 * for the caller, checks AclHelper.hasApiAccess for an action and controller pair, and then either
 * queries the entity context directly or hands the work to the shared Receiving logic class.
 * Results are mapped to Json* response objects. Failures come back in the body with Success false
 * and a Message rather than as HTTP errors, and they are logged when the caller's company has
 * EnableDebugMode on. Read endpoints pick orders by their IsActive, IsReceived, IsClosed and
 * IsCancelled flags and by quantity differences such as Qty minus ReceivedQty. The putaway
 * endpoints move item serials between bins, lowering the old location's summaries before raising
 * the new one's, and two private helpers walk pallet children through ParentSerialId recursively.
 */
using JsonDataClass;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using System.Data.Entity.Core.Objects;
using System.Data.Entity;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel;
using Cyrivel.Core.V2.Logics;
using System.Security.Claims;
using Cyrivel.Api.Services;
using JsonDataClass.V2;
using Microsoft.Extensions.Configuration;
using System.Transactions;
using Cyrivel.Sync;

namespace Cyrivel.Api.Controllers.V2.Valrito
{
    /// <summary>
    /// Routes resolve to api/v2/valrito/Receiving/&lt;action&gt;, because the [controller] token
    /// takes the class name without its Controller suffix. IgnoreApi keeps every action of this
    /// class out of the API explorer, so generated Swagger documents do not list them.
    /// </summary>
    [Route("api/v2/valrito/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Gives the caller's username, user id, company id and the company record whose
        /// EnableDebugMode flag decides whether failures are logged. Actions call it again each
        /// time they need a value instead of caching the results.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// The only dependency; the controller holds no other state, and each action opens and
        /// disposes its own entity context.
        /// </summary>
        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists every receiving order that is still open, meaning active and not received, closed
        /// or cancelled. The filter has no CompanyId term, so open orders of all companies are
        /// returned, while GetReceivingOrder below restricts to the caller's company.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns authentication token after successful login")]
        [Route("GetAllReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrders()
        {
            // Starts empty; each branch below sets Success and either Orders or Message before the
            // single return at the end.
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            // Built before the try block, so anything thrown while reading the remote address or
            // the username is not turned into a response message. Later Log calls pass the company
            // id and a category string explicitly.
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrders"
            };

            try
            {
                // Requires the Receive action on the Receiving controller for this user, company
                // and client IP; a false result goes to the "Not authenticated!" branch.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The context lives only for this block; entities are mapped to JSON objects
                    // before it is disposed.
                    using (var db = new CyrivelDataEntities())
                    {
                        // The whole filter is translated to SQL; ToListAsync then brings the
                        // matching rows into memory for the mapping loop.
                        List<a_receiving> receivingOrders = await db.a_receiving.Where(x => x.IsActive
                        && !x.IsReceived && !x.IsClosed && !x.IsCancelled).ToListAsync();

                        // ToListAsync returns a list that is empty when nothing matches, so an
                        // empty table takes this branch and answers Success with an empty Orders
                        // list.
                        if (receivingOrders != null)
                        {
                            List<JsonItemOrder> orders = new List<JsonItemOrder>();
                            foreach (a_receiving order in receivingOrders)
                            {
                                // IsCompleted carries the order's IsGenerated flag; IsReceived is
                                // false for every row here because of the filter.
                                JsonItemOrder jsonOrder = new JsonItemOrder
                                {
                                    OrderNo = order.ReceivingRefNo,
                                    CreatedDate = order.CreatedDate,
                                    Remark = order.Remark,
                                    IsClosed = order.IsClosed,
                                    IsCompleted = order.IsGenerated,
                                    IsPosted = order.IsPosted,
                                };
                                orders.Add(jsonOrder);
                            }
                            resp.Orders = orders;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";

                            // Logged only when the caller's company has debug mode on; otherwise
                            // the failure shows only in the response.
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                            }
                        }
                    }
                }
                else
                {
                    // Reached when the access check fails; the same message and debug log appear
                    // in every action of this controller.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including database errors, is reported as its Message text with
                // Success false; neither the type nor the stack trace is returned or logged.
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            // JsonResult without an explicit status code is sent as 200 even on failure, so
            // clients must read Success to tell the outcome.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up one open receiving order by reference number within the caller's company and
        /// returns it in Order instead of Orders. A number that exists only on received, closed,
        /// cancelled or inactive orders yields "No order found".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrder(string orderNo)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrder"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Copied to a local so the expression captures a plain int; LINQ to
                        // Entities cannot translate a call on the service object inside the query.
                        int userCompanyId = _userService.GetUserCompanyId();
                        // Takes the first row meeting every condition; no ordering is applied, so
                        // if two open orders in the company share a number, which one is returned
                        // is not defined.
                        a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo
                        && x.CompanyId == userCompanyId
                        && x.IsActive
                        && !x.IsReceived && !x.IsClosed && !x.IsCancelled);

                        // Null means no open order with this number exists in the caller's
                        // company.
                        if (receivingOrder != null)
                        {
                            JsonItemOrder jsonOrder = new JsonItemOrder
                            {
                                OrderNo = receivingOrder.ReceivingRefNo,
                                CreatedDate = receivingOrder.CreatedDate,
                                Remark = receivingOrder.Remark,
                                IsClosed = receivingOrder.IsClosed,
                                IsCompleted = receivingOrder.IsGenerated,
                                IsPosted = receivingOrder.IsPosted,
                            };

                            // Only Order is filled; Orders stays unset on this path.
                            resp.Order = jsonOrder;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Finds an order by reference number within the warehouse named in the query body. Closed
        /// orders still match here, unlike GetReceivingOrder, and the restriction is by warehouse
        /// instead of the caller's company. It reads only, although it is mapped to PUT with a
        /// JsonOrderQuery body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Resolved through StandardHelper rather than through db; the WarehouseId
                        // from the result is the only value used in the query below.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                        // An unknown warehouse ends the request with the requested code in the
                        // message, before any order query runs.
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {query.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                            }
                        }
                        else
                        {
                            // wareHouse.WarehouseId is captured by the expression, so the number
                            // is matched only inside that warehouse.
                            a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId
                            && x.ReceivingRefNo == query.OrderNo
                            && x.IsActive
                            && !x.IsReceived && !x.IsCancelled);

                            // The filter dropped only received, cancelled and inactive orders, so
                            // a closed order can arrive here and is returned with IsClosed true.
                            if (receivingOrder != null)
                            {
                                JsonItemOrder jsonOrder = new JsonItemOrder
                                {
                                    OrderNo = receivingOrder.ReceivingRefNo,
                                    CreatedDate = receivingOrder.CreatedDate,
                                    Remark = receivingOrder.Remark,
                                    IsClosed = receivingOrder.IsClosed,
                                    IsCompleted = receivingOrder.IsGenerated,
                                    IsPosted = receivingOrder.IsPosted
                                };

                                resp.Order = jsonOrder;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No order found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the lines of one order in the caller's company that still have quantity left to
        /// receive. The order lookup leaves IsReceived out so that a fully received order is found
        /// and answered with its own message instead of "Order not found".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetails(string orderNo)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderDetails"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), 
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        int userCompanyId = _userService.GetUserCompanyId();
                        // Active, not closed and not cancelled; received orders pass this filter
                        // and are separated by the IsReceived check below.
                        a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo
                        && x.CompanyId == userCompanyId
                        && x.IsActive
                        && !x.IsClosed && !x.IsCancelled);

                        // Null here means no active, open order with this number in the caller's
                        // company.
                        if (receivingOrder != null)
                        {
                            // Only orders still being received have their lines listed.
                            if (!receivingOrder.IsReceived)
                            {
                                // Lines are filtered in memory through the order's navigation
                                // collection while db is still open; inactive lines and lines
                                // whose Qty minus ReceivedQty is zero or less are dropped.
                                List<a_receiving_detail> receivingDetails = receivingOrder.a_receiving_detail
                                    .Where(x => x.IsActive
                                    && (x.Qty - x.ReceivedQty) > 0).ToList();

                                // ToList does not return null, so an order with no remaining lines
                                // answers Success with an empty Details list rather than "Details
                                // not found".
                                if (receivingDetails != null)
                                {
                                    List<JsonItemOrderDetails> details = new List<JsonItemOrderDetails>();

                                    foreach (a_receiving_detail detail in receivingDetails)
                                    {
                                        // OrderQty is sent as the remaining quantity, not the
                                        // ordered one: a line with Qty 50 and ReceivedQty 20 goes
                                        // out as OrderQty 30 beside ReceivedQty 20. Item code,
                                        // description and FA flag come from the line's item
                                        // master, the UOM code from its UOM.
                                        JsonItemOrderDetails JsonDetails = new JsonItemOrderDetails
                                        {
                                            OrderNo = receivingOrder.ReceivingRefNo,
                                            OrderQty = detail.Qty - detail.ReceivedQty,
                                            GeneratedQty = detail.GeneratedQty,
                                            ReceivedQty = detail.ReceivedQty,
                                            DiscrepancyQty = detail.DiscrepancyQty,
                                            ItemMasterId = detail.a_item_master.ItemMasterId,
                                            ItemMasterCode = detail.a_item_master.Code,
                                            Description = detail.a_item_master.Description,
                                            ItemUomCode = detail.a_item_uom.Code,
                                            Remark = detail.Remark,
                                            LineNo = detail.LineNo,
                                            IsFA = detail.a_item_master.isFA
                                        };

                                        details.Add(JsonDetails);
                                    }

                                    resp.Details = details;
                                    resp.Success = true;
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Details not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                    }
                                }
                            }
                            else
                            {
                                // Reached for an order that is active and open but already flagged
                                // IsReceived.
                                resp.Success = false;
                                resp.Message = "Selected order/orders completed receiving";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Collects the serials still waiting to be received for one order of the caller's company,
        /// across all its lines with remaining quantity. Closed orders are not excluded here,
        /// unlike GetReceivingOrderDetails, while received, cancelled and inactive ones are.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderSerials(string orderNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderSerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        int userCompanyId = _userService.GetUserCompanyId();
                        a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo
                        && x.CompanyId == userCompanyId
                        && x.IsActive
                        && !x.IsReceived && !x.IsCancelled);

                        if (receivingOrder != null)
                        {
                            // Same remaining-quantity filter as GetReceivingOrderDetails, so a
                            // line already fully received contributes no serials even if some of
                            // its serial rows are still unreceived.
                            List<a_receiving_detail> receivingDetails = receivingOrder.a_receiving_detail
                                .Where(x => x.IsActive
                                && (x.Qty - x.ReceivedQty) > 0).ToList();

                            // The list from ToList is never null, so this branch always runs for a
                            // found order.
                            if (receivingDetails != null)
                            {
                                List<JsonItemSerial> serials = new List<JsonItemSerial>();

                                foreach (a_receiving_detail detail in receivingDetails)
                                {
                                    // A serial qualifies only when active, printed, not flagged as
                                    // a discrepancy, not yet received and not put away; serials
                                    // without a printed label are left out.
                                    List<a_receiving_serial> receivingSerials = detail.a_receiving_serial.Where(x => x.IsActive
                                    && !x.IsDiscrepancy && !x.IsPutaway
                                    && !x.IsReceived && x.IsPrinted).ToList();

                                    if (receivingSerials != null)
                                    {
                                        foreach (a_receiving_serial receivingSerial in receivingSerials)
                                        {
                                            // Qty is the receiving serial's own quantity; serial
                                            // number, EPC, item code, description and UOM code are
                                            // read through the linked a_item_serial and its master
                                            // and UOM.
                                            JsonItemSerial jsonSerial = new JsonItemSerial
                                            {
                                                SerialNo = receivingSerial.a_item_serial.Serial,
                                                EpcNo = receivingSerial.a_item_serial.EncodedEPC,
                                                Qty = receivingSerial.Qty,
                                                ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
                                                Description = receivingSerial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code,
                                            };

                                            serials.Add(jsonSerial);
                                        }
                                    }
                                }

                                // Success is set whenever the order was found, even when no serial
                                // qualifies; the client then gets an empty SerialNos list and no
                                // message.
                                resp.Success = true;
                                resp.SerialNos = serials;
                            }
                        }
                        else
                        {
                            // Covers unknown numbers, other companies' orders and orders that are
                            // received, cancelled or inactive alike.
                            resp.Success = false;
                            resp.Message = "Order not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Hands the choice of serials to GetReceivingOrderSerials in the Receiving logic class and
        /// maps each result to JsonItemSerial, adding item serial id, weight and remark. No context
        /// is opened here and there is no not-found branch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerials(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The true flag's meaning is defined in the logic class; the returned list is
                    // used as it is.
                    List<a_receiving_serial> receivingSerials = Cyrivel.Core.V2.Logics.Receiving.GetReceivingOrderSerials(query, true);

                    // Success is set before mapping, so any failure during the projection is
                    // reported through the catch block, which overwrites it with false.
                    resp.Success = true;
                    // Each row's item serial, item master and UOM are read during the projection;
                    // ItemSerialId is included here while the single-order variant above leaves it
                    // out.
                    resp.SerialNos = receivingSerials.Select(x => new JsonItemSerial
                    {
                        ItemSerialId = x.a_item_serial.ItemSerialId,
                        SerialNo = x.a_item_serial.Serial,
                        EpcNo = x.a_item_serial.EncodedEPC,
                        Qty = x.Qty,
                        ItemMasterCode = x.a_item_serial.a_item_master.Code,
                        Description = x.a_item_serial.a_item_master.Description,
                        ItemUomCode = x.a_item_serial.a_item_uom.Code,
                        Weight = x.a_item_serial.Weight,
                        Remarks = x.a_item_serial.Remark
                    }).ToList();
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
       
        /// <summary>
        /// Gathers printed, unreceived serials for several orders of one vendor, limited to the SKU
        /// and UOM pairs listed in DetailList. All orders of that vendor in the caller's company
        /// are loaded once and searched in memory for each requested number. The first requested
        /// number that is missing, inactive, closed, cancelled or already received ends the request
        /// with Success false, and serials collected so far are not returned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByVendor")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The vendor is matched by code and active flag only, with no company
                        // term; the company restriction is applied to the orders instead.
                        a_vendor vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.IsActive && x.Code == orderQuery.Vendor);
                        if (vendor == null)
                        {
                            resp.Success = false;
                            // Returned straight away with the vendor code as sent; unlike the
                            // other failures in this method it writes no debug log.
                            resp.Message = $"Vendor: {orderQuery.Vendor} not found";
                            return new JsonResult(resp);
                        }
                        // Copied to a local so the expression below captures a plain value.
                        int userCompanyId = _userService.GetUserCompanyId();
                        // Loaded without status filters so the checks below can tell a received
                        // order apart from a missing one.
                        List<a_receiving> receivingOrders = await db.a_receiving
                            .Where(x => x.VendorId == vendor.VendorId && x.CompanyId == userCompanyId).ToListAsync();

                        // Accumulates serials from all requested orders in the order they are
                        // visited.
                        List<JsonItemSerial> serials = new List<JsonItemSerial>();

                        // OrderList is walked as given; a number listed twice is processed twice
                        // and its serials appear twice in the result.
                        foreach (string orderNo in orderQuery.OrderList)
                        {
                            // In-memory search over the vendor's orders; inactive, closed or
                            // cancelled orders count as not found.
                            a_receiving receivingOrder = receivingOrders
                                .FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);

                            if (receivingOrder != null)
                            {
                                // Orders already flagged IsReceived end the whole request below,
                                // even if other requested orders are still open.
                                if (!receivingOrder.IsReceived)
                                {
                                    // Each DetailList entry selects lines by item master code and
                                    // UOM code. If two entries name the same pair, matching lines
                                    // are visited once per entry; an empty DetailList yields no
                                    // serials for any order.
                                    foreach (JsonItemOrderDetails detail in orderQuery.DetailList)
                                    {
                                        // Only active lines with Qty above ReceivedQty are
                                        // considered, the same rule as the single-order endpoints.
                                        List<a_receiving_detail> receivingDetails = receivingOrder.a_receiving_detail
                                        .Where(x => x.IsActive
                                        && (x.Qty - x.ReceivedQty) > 0
                                        && x.a_item_master.Code == detail.ItemMasterCode
                                        && x.a_item_uom.Code == detail.ItemUomCode).ToList();

                                        if (receivingDetails != null)
                                        {
                                            foreach (a_receiving_detail receivingDetail in receivingDetails)
                                            {
                                                // Same serial rule as GetReceivingOrderSerials:
                                                // active, printed, not a discrepancy, not received
                                                // and not put away.
                                                List<a_receiving_serial> receivingSerials = receivingDetail.a_receiving_serial
                                                .Where(x => x.IsActive
                                                && !x.IsDiscrepancy
                                                && !x.IsPutaway
                                                && !x.IsReceived
                                                && x.IsPrinted).ToList();

                                                if (receivingSerials != null)
                                                {
                                                    foreach (a_receiving_serial receivingSerial in receivingSerials)
                                                    {
                                                        // Same mapping as GetReceivingOrderSerials; no order
                                                        // number is attached, so serials from different
                                                        // orders cannot be told apart in the response.
                                                        JsonItemSerial jsonSerial = new JsonItemSerial
                                                        {
                                                            SerialNo = receivingSerial.a_item_serial.Serial,
                                                            EpcNo = receivingSerial.a_item_serial.EncodedEPC,
                                                            Qty = receivingSerial.Qty,
                                                            ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
                                                            Description = receivingSerial.a_item_serial.a_item_master.Description,
                                                            ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code,
                                                        };

                                                        serials.Add(jsonSerial);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Sent as soon as one requested order is already received;
                                    // earlier serials are dropped because SerialNos is never
                                    // assigned on this path.
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders compeleted receiving";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                // Also returned for orders of the vendor that exist but are
                                // inactive, closed or cancelled.
                                resp.Success = false;
                                resp.Message = "Order not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                                return new JsonResult(resp);
                            }
                        }

                        // Reached only when every requested number passed; an empty OrderList also
                        // lands here and answers Success with an empty list.
                        resp.Success = true;
                        resp.SerialNos = serials;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Works like GetMultiReceivingOrderSerialsByVendor without a vendor filter, returning the
        /// serials grouped in a dictionary keyed by each order's vendor code. Orders are loaded for
        /// the caller's company only and searched in memory per requested number, and the same
        /// early failures apply.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsGroupByVendor")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsGroupByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialByVendorResponse resp = new JsonItemSerialByVendorResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        int userCompanyId = _userService.GetUserCompanyId();
                        // All of the company's orders, with no status filter, are loaded so
                        // received orders can be told apart from missing ones.
                        List<a_receiving> receivingOrders = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();

                        // Keys are vendor codes; a key is only created when a serial is added, so
                        // vendors whose orders contribute no serials have no entry.
                        Dictionary<string, List<JsonItemSerial>> groupSerials = new Dictionary<string, List<JsonItemSerial>>();

                        // Numbers are processed in request order; a repeated number adds its
                        // serials again under the same key.
                        foreach (string orderNo in orderQuery.OrderList)
                        {
                            // Inactive, closed or cancelled orders count as not found, as in the
                            // vendor-filtered variant.
                            a_receiving receivingOrder = receivingOrders
                                .FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);

                            if (receivingOrder != null)
                            {
                                // Orders without a vendor are grouped under the empty key.
                                // Example: order A of vendor V1 with two qualifying serials and
                                // order B without a vendor with one give V1 mapped to two serials
                                // and the empty key mapped to one.
                                string key = receivingOrder.a_vendor != null ? receivingOrder.a_vendor.Code : "";

                                // A received order ends the request below before any of its
                                // serials are grouped.
                                if (!receivingOrder.IsReceived)
                                {
                                    foreach (JsonItemOrderDetails detail in orderQuery.DetailList)
                                    {
                                        List<a_receiving_detail> receivingDetails = receivingOrder.a_receiving_detail
                                        .Where(x => x.IsActive
                                        && (x.Qty - x.ReceivedQty) > 0
                                        && x.a_item_master.Code == detail.ItemMasterCode
                                        && x.a_item_uom.Code == detail.ItemUomCode).ToList();

                                        if (receivingDetails != null)
                                        {
                                            foreach (a_receiving_detail receivingDetail in receivingDetails)
                                            {
                                                List<a_receiving_serial> receivingSerials = receivingDetail.a_receiving_serial
                                                .Where(x => x.IsActive
                                                && !x.IsDiscrepancy
                                                && !x.IsPutaway
                                                && !x.IsReceived
                                                && x.IsPrinted).ToList();

                                                if (receivingSerials != null)
                                                {
                                                    foreach (a_receiving_serial receivingSerial in receivingSerials)
                                                    {
                                                        JsonItemSerial jsonSerial = new JsonItemSerial
                                                        {
                                                            SerialNo = receivingSerial.a_item_serial.Serial,
                                                            EpcNo = receivingSerial.a_item_serial.EncodedEPC,
                                                            Qty = receivingSerial.Qty,
                                                            ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
                                                            Description = receivingSerial.a_item_serial.a_item_master.Description,
                                                            ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code,
                                                        };

                                                        // Appends to the list already held for this vendor
                                                        // or starts a new one, so serials of several orders
                                                        // of one vendor end up in one list in processing
                                                        // order.
                                                        if (groupSerials.ContainsKey(key))
                                                        {
                                                            groupSerials[key].Add(jsonSerial);
                                                        }
                                                        else
                                                        {
                                                            List<JsonItemSerial> newList = new List<JsonItemSerial>();
                                                            newList.Add(jsonSerial);
                                                            groupSerials.Add(key, newList);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The grouped dictionary built so far is discarded on this
                                    // path because SerialNos is never assigned.
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders compeleted receiving";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                                return new JsonResult(resp);
                            }
                        }

                        // An empty OrderList gives Success with an empty dictionary.
                        resp.Success = true;
                        resp.SerialNos = groupSerials;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates a receiving order and its lines from an integration payload. The request is
        /// rejected when the order number is empty, the warehouse is unknown, DocType is neither
        /// Create nor Generate, details are missing, or an active, uncancelled order with the same
        /// number already exists. Lines are resolved by SKU and UOM code and merged per item and
        /// UOM pair, and everything is written by one SaveChangesAsync after all lines pass, so an
        /// unknown SKU or UOM returns before anything is stored.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> CreateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateReceivingOrderDoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // A null order is answered with "Order information not found" and nothing
                        // else is checked.
                        if (order != null)
                        {
                            // A null or empty order number is rejected before the warehouse is
                            // resolved.
                            if (!string.IsNullOrEmpty(order.OrderNo))
                            {
                                // The warehouse comes from the payload; the caller's own company
                                // plays no part in choosing it.
                                a_warehouse wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                                if (wareHouse != null)
                                {
                                    // Company id comes from the warehouse's entity group, not from
                                    // the caller; it is used for the creation log, and the new
                                    // order's CompanyId follows the same path.
                                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                                    // Both document types follow the same creation path; the
                                    // chosen value is stored as its enum name in the DocType
                                    // column.
                                    if ((order.DocType == JsonDataClass.ReceivingDocType.Create) || (order.DocType == ReceivingDocType.Generate))
                                    {
                                        // Orders without a details collection are rejected; an
                                        // empty collection passes and creates an order with no
                                        // lines.
                                        if (order.OrderDetails != null)
                                        {
                                            // The whole item master and UOM tables are loaded once
                                            // so each payload line is resolved in memory instead
                                            // of with a query per line.
                                            List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();
                                            List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();

                                            // The duplicate check uses only the reference number
                                            // with the active and not-cancelled flags; it ignores
                                            // company and warehouse, so a number in use anywhere
                                            // blocks creation, while a cancelled or inactive order
                                            // with the same number does not.
                                            a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && !x.IsCancelled && x.IsActive);

                                            // Only a number with no active, uncancelled order
                                            // continues to creation.
                                            if (receivingOrder == null)
                                            {
                                                // IsAutoGenerated is set true on every order created
                                                // here; CreatedBy is the calling user and
                                                // CreatedDate the server's local time.
                                                receivingOrder = new a_receiving
                                                {
                                                    ReceivingRefNo = order.OrderNo,
                                                    CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
                                                    WarehouseId = wareHouse.WarehouseId,
                                                    DocType = order.DocType.ToString(),
                                                    IsActive = true,
                                                    CreatedDate = DateTime.Now,
                                                    CreatedBy = _userService.GetUserId(),
                                                    Remark = order.Remark,
                                                    IsAutoGenerated = true
                                                };
                                                // Added before its lines so the lines attached to
                                                // its navigation collection are inserted together
                                                // with it by the single save below.
                                                db.a_receiving.Add(receivingOrder);

                                                // Lines are processed in payload order; the first
                                                // unresolved SKU or UOM ends the request.
                                                foreach (JsonIntegationOrderDetails orderDetail in order.OrderDetails)
                                                {
                                                    // The SKU lookup ignores company; the first active
                                                    // item master with that code is used.
                                                    a_item_master itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);

                                                    if (itemMaster != null)
                                                    {
                                                        // The UOM must belong to the resolved item master,
                                                        // so a UOM code that exists only for another SKU is
                                                        // reported as not found.
                                                        a_item_uom uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode
                                                        && x.ItemMasterId == itemMaster.ItemMasterId
                                                        && x.IsActive);

                                                        if (uomMaster != null)
                                                        {
                                                            // Searches the lines already attached to this new
                                                            // order, so a repeated item and UOM pair in the
                                                            // payload is merged into one line instead of added
                                                            // twice.
                                                            a_receiving_detail receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                                            // A pair seen for the first time gets a new line.
                                                            if (receivingDetail == null)
                                                            {
                                                                // ReceivingId copies the parent's key as it stands
                                                                // before saving; the link is also made by adding the
                                                                // line to the parent's collection. LineNo is the
                                                                // count of active lines already attached plus one,
                                                                // so successive new lines get 1, 2, 3.
                                                                receivingDetail = new a_receiving_detail
                                                                {
                                                                    ReceivingId = receivingOrder.ReceivingId,
                                                                    ItemMasterId = itemMaster.ItemMasterId,
                                                                    ItemUomId = uomMaster.ItemUomId,
                                                                    Qty = orderDetail.OrderQty,
                                                                    LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                                                    IsActive = true,
                                                                    CreatedDate = DateTime.Now,
                                                                    CreatedBy = _userService.GetUserId()
                                                                };
                                                                receivingOrder.a_receiving_detail.Add(receivingDetail);
                                                            }
                                                            else
                                                            {
                                                                // Merging adds quantities: payload lines SKU-A/EA
                                                                // with 5 and SKU-A/EA with 3 produce one line of 8
                                                                // that keeps the first line's LineNo.
                                                                receivingDetail.Qty += orderDetail.OrderQty;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Returning here leaves the added order and lines
                                                            // unsaved, and disposing the context discards them.
                                                            resp.Success = false;
                                                            resp.Message = $"UOM: {orderDetail.ItemUomCode} not found";
                                                            return new JsonResult(resp);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        resp.Success = false;
                                                        resp.Message = $"SKU: {orderDetail.ItemMasterCode} not found";
                                                        return new JsonResult(resp);
                                                    }
                                                }

                                                // One commit for the order and all its lines.
                                                await db.SaveChangesAsync();
                                                // Logged whatever the debug setting, under the
                                                // warehouse's company.
                                                Logger.Log(compId, "Receiving", $"Order Creared [Order No: {receivingOrder.ReceivingRefNo}]");
                                            }
                                            else
                                            {
                                                // The existing order is left unchanged; creation
                                                // never updates an order.
                                                resp.Success = false;
                                                resp.Message = $"Receiving order: {order.OrderNo} already created";
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Order details not found";

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                            }
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        // Any DocType other than Create or Generate is rejected,
                                        // without a debug log.
                                        resp.Success = false;
                                        resp.Message = $"Document type: {order.DocType} not found";
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    // The message reads order.Warehouse.Code, the code as sent in
                                    // the payload.
                                    resp.Success = false;
                                    resp.Message = $"Warehouse: {order.Warehouse.Code} not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order number not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                                return new JsonResult(resp);
                            }

                            // Reached only by the successful creation path, since every failure
                            // above returns early.
                            resp.Success = true;
                            resp.Message = " Order created";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                            }
                        }
                        else
                        {
                            // A null body is the only case that reaches this branch.
                            resp.Success = false;
                            resp.Message = "Order information not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Applies an integration change to an existing receiving order. Update edits the remark
        /// and adds or adjusts lines, Close closes the order and retires untouched lines and
        /// unreceived serials, and Delete cancels the order and retires everything under it. The
        /// target must match the number, DocType and warehouse and be active, not cancelled, not
        /// generated and not closed.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrderDoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        if (order != null)
                        {
                            // Resolved before the order because the order search is limited to
                            // this warehouse.
                            a_warehouse wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                            if (wareHouse != null)
                            {
                                // Company from the warehouse's entity group, used for the
                                // unconditional update, close and cancel logs.
                                int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                                // Only Create and Generate orders can be changed; other DocType
                                // values are rejected with a debug log.
                                if ((order.DocType == JsonDataClass.ReceivingDocType.Create) || (order.DocType == ReceivingDocType.Generate))
                                {
                                    // The stored DocType string must equal the request's DocType
                                    // name, so an order created as Generate cannot be changed with
                                    // DocType Create. Orders with IsGenerated set are excluded, so
                                    // once generated an order cannot be edited, closed or
                                    // cancelled here.
                                    a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo
                                    && x.DocType == order.DocType.ToString()
                                    && !x.IsCancelled && x.IsActive
                                    && !x.IsGenerated
                                    && x.WarehouseId == wareHouse.WarehouseId
                                    && !x.IsClosed);

                                    if (receivingOrder != null)
                                    {
                                        if (!string.IsNullOrEmpty(order.OrderNo))
                                        {
                                            // UpdateType chooses one of three paths; each saves on
                                            // its own and logs under the warehouse's company.
                                            if (order.UpdateType == UpdateType.Update)
                                            {
                                                // Remark is overwritten with the payload value, null
                                                // included when none was sent.
                                                receivingOrder.Remark = order.Remark;
                                                receivingOrder.UpdatedDate = DateTime.Now;
                                                receivingOrder.UpdatedBy = _userService.GetUserId();
                                                // Setting the whole entry Modified makes the save
                                                // write every column of the order, not only the
                                                // changed ones.
                                                db.Entry(receivingOrder).State = EntityState.Modified;

                                                // Lines are optional on update; without them only
                                                // the header change is saved.
                                                if (order.OrderDetails != null)
                                                {
                                                    // As in creation, the master tables are loaded whole
                                                    // and searched in memory.
                                                    List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();
                                                    List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();

                                                    foreach (JsonIntegationOrderDetails orderDetail in order.OrderDetails)
                                                    {
                                                        // SKU matched by code and active flag, across
                                                        // companies; the first match is used.
                                                        a_item_master itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);

                                                        if (itemMaster != null)
                                                        {
                                                            // The UOM must be active and belong to the SKU just
                                                            // found.
                                                            a_item_uom uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode
                                                            && x.ItemMasterId == itemMaster.ItemMasterId
                                                            && x.IsActive);

                                                            if (uomMaster != null)
                                                            {
                                                                // Matches any existing line of the same item and
                                                                // UOM, active or not, so a line deactivated earlier
                                                                // can receive quantity again but stays inactive.
                                                                a_receiving_detail receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                                                if (receivingDetail == null)
                                                                {
                                                                    // The next LineNo is the count of active lines plus
                                                                    // one, for example 4 when three active lines exist.
                                                                    // Because the order already exists, the copied
                                                                    // ReceivingId is its real key and links the line.
                                                                    receivingDetail = new a_receiving_detail
                                                                    {
                                                                        ReceivingId = receivingOrder.ReceivingId,
                                                                        ItemMasterId = itemMaster.ItemMasterId,
                                                                        ItemUomId = uomMaster.ItemUomId,
                                                                        Qty = orderDetail.OrderQty,
                                                                        LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                                                        IsActive = true,
                                                                        CreatedDate = DateTime.Now,
                                                                        CreatedBy = _userService.GetUserId()
                                                                    };
                                                                    // Added through the DbSet rather than the order's
                                                                    // collection; the ReceivingId value makes the link.
                                                                    db.a_receiving_detail.Add(receivingDetail);
                                                                }
                                                                else
                                                                {
                                                                    // The payload quantity is added to the current one,
                                                                    // so it acts as a change: a line of 10 becomes 8
                                                                    // with OrderQty -2 and 15 with OrderQty 5.
                                                                    receivingDetail.Qty += orderDetail.OrderQty;
                                                                    // A cancelled payload line still applies its
                                                                    // quantity first, then the line is deactivated with
                                                                    // user and time.
                                                                    if (orderDetail.IsCancelled)
                                                                    {
                                                                        receivingDetail.IsActive = false;
                                                                        receivingDetail.DeactivatedBy = _userService.GetUserId();
                                                                        receivingDetail.DeactivatedDate = DateTime.Now;
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                resp.Success = false;
                                                                resp.Message = $"UOM: {orderDetail.ItemUomCode} not found";
                                                                return new JsonResult(resp);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            resp.Success = false;
                                                            resp.Message = $"SKU: {orderDetail.ItemMasterCode} not found";
                                                            return new JsonResult(resp);
                                                        }
                                                    }
                                                }

                                                // One save for the header and all line changes; an
                                                // unresolved SKU or UOM returns before this point,
                                                // leaving nothing stored.
                                                await db.SaveChangesAsync();
                                                // Logged regardless of the debug setting.
                                                Logger.Log(compId, "Receiving", $"Order Updated [Order No: {receivingOrder.ReceivingRefNo}]");
                                            }
                                            else if (order.UpdateType == UpdateType.Close)
                                            {
                                                // Close path: order flags first, then each line and
                                                // its serials.
                                                receivingOrder.IsClosed = true;
                                                receivingOrder.ClosedBy = _userService.GetUserId();
                                                receivingOrder.ClosedDate = DateTime.Now;
                                                // Marked Modified explicitly; the line and serial
                                                // changes below rely on the same explicit marking or
                                                // on automatic change detection at save.
                                                db.Entry(receivingOrder).State = EntityState.Modified;

                                                // ToList takes a snapshot of the lines so entities
                                                // can be changed while looping.
                                                foreach (a_receiving_detail detail in receivingOrder.a_receiving_detail.ToList())
                                                {
                                                    // The test reduces to ReceivedQty being zero:
                                                    // GeneratedQty 10 and ReceivedQty 0 give 10 equal to
                                                    // 10, so the line is deactivated; with ReceivedQty 3
                                                    // it gives 7 and the line stays active.
                                                    if ((detail.GeneratedQty - detail.ReceivedQty) == detail.GeneratedQty)
                                                    {
                                                        detail.IsActive = false;
                                                        detail.DeactivatedBy = _userService.GetUserId();
                                                        detail.DeactivatedDate = DateTime.Now;
                                                        db.Entry(detail).State = EntityState.Modified;
                                                    }
                                                    // Only serials not yet received are retired;
                                                    // received serials keep their state.
                                                    if (detail.a_receiving_serial != null)
                                                    {
                                                        // ToList snapshots the unreceived serials before
                                                        // their flags change.
                                                        foreach (a_receiving_serial serial in detail.a_receiving_serial.Where(x => !x.IsReceived).ToList())
                                                        {
                                                            serial.IsActive = false;
                                                            serial.DeactivatedBy = _userService.GetUserId();
                                                            serial.DeactivatedDate = DateTime.Now;
                                                            // The linked item serial is deactivated through the
                                                            // navigation; automatic change detection, which this
                                                            // method leaves on, picks it up at save.
                                                            serial.a_item_serial.IsActive = false;
                                                            db.Entry(serial).State = EntityState.Modified;
                                                        }
                                                    }
                                                    // Saving and the close log run inside the line loop,
                                                    // once per line, so an order with five lines writes
                                                    // five "Order Closed" entries.
                                                    await db.SaveChangesAsync();
                                                    Logger.Log(compId, "Receiving", $"Order Closed [Order No: {receivingOrder.ReceivingRefNo}]");
                                                }
                                            }
                                            else if (order.UpdateType == UpdateType.Delete)
                                            {
                                                // Delete cancels the order rather than removing
                                                // rows.
                                                receivingOrder.IsCancelled = true;
                                                receivingOrder.CancelledBy = _userService.GetUserId();
                                                receivingOrder.CancelledDate = DateTime.Now;
                                                db.Entry(receivingOrder).State = EntityState.Modified;

                                                // Every line is deactivated regardless of how much
                                                // was received.
                                                foreach (a_receiving_detail detail in receivingOrder.a_receiving_detail.ToList())
                                                {
                                                    detail.IsActive = false;
                                                    detail.DeactivatedBy = _userService.GetUserId();
                                                    detail.DeactivatedDate = DateTime.Now;
                                                    db.Entry(detail).State = EntityState.Modified;

                                                    // Lines with no serial collection skip the inner
                                                    // loop.
                                                    if (detail.a_receiving_serial != null)
                                                    {
                                                        // Every serial of each line is retired, received or
                                                        // not, together with its item serial.
                                                        foreach (a_receiving_serial serial in detail.a_receiving_serial.ToList())
                                                        {
                                                            serial.IsActive = false;
                                                            serial.DeactivatedBy = _userService.GetUserId();
                                                            serial.DeactivatedDate = DateTime.Now;
                                                            serial.a_item_serial.IsActive = false;
                                                            db.Entry(serial).State = EntityState.Modified;
                                                        }
                                                    }
                                                }

                                                // One save for the whole cancellation, after all
                                                // lines and serials are marked.
                                                await db.SaveChangesAsync();
                                                Logger.Log(compId, "Receiving", $"Order Cancelled [Order No: {receivingOrder.ReceivingRefNo}]");
                                            }
                                            else
                                            {
                                                // Any other UpdateType value is rejected without
                                                // changes.
                                                resp.Success = false;
                                                resp.Message = $"Update type: {order.UpdateType} not found";
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Order number not found";

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                            }
                                            return new JsonResult(resp);
                                        }

                                        // The leading space in " Order updated" is part of the
                                        // message sent to the client.
                                        resp.Success = true;
                                        resp.Message = " Order updated";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        // Also returned when the order exists but is generated,
                                        // closed, in another warehouse or of another DocType,
                                        // since the lookup folds all of these into one condition.
                                        resp.Message = $"Receiving order: {order.OrderNo} not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                        }
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    // DocType is printed by its enum name in the message.
                                    resp.Message = $"Document type: {order.DocType} not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = $"Warehouse: {order.Warehouse.Code} not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order information not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists orders of a warehouse through GetReceivingOrders in the Receiving logic class,
        /// passing IsReceiving, the type string and the paging pair lastOrderId and orderPerLoad
        /// unchanged, followed by the fixed arguments true, null and false whose meaning lies in
        /// that class. Results are mapped to JsonOrder with the numeric OrderId.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Updates session data if auto login selected")]
        [Route("GetAllReceivingOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc(bool IsReceiving, 
            int WarehouseId, string type, int lastOrderId = 0, int orderPerLoad = 0)
        {
            JsonOrderResponse resp = new JsonOrderResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrdersByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // No context is opened here; the logic class does the querying.
                    List<a_receiving> receivingOrders = Cyrivel.Core.V2.Logics.Receiving.GetReceivingOrders(WarehouseId, IsReceiving, type, lastOrderId, orderPerLoad, true, null, false);

                    // Null gives "No orders found"; an empty list gives Success with no orders.
                    if (receivingOrders != null)
                    {
                        // OrderId is ReceivingId, and IsCompleted again reflects IsGenerated.
                        resp.Orders = receivingOrders.Select(x => new JsonOrder
                        {
                            OrderId = x.ReceivingId,
                            OrderNo = x.ReceivingRefNo,
                            CreatedDate = x.CreatedDate,
                            Remark = x.Remark,
                            IsClosed = x.IsClosed,
                            IsCompleted = x.IsGenerated,
                            IsPosted = x.IsPosted
                        }).ToList();
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Fetches lines for the orders in the query through GetReceivingOrderDetails in the
        /// Receiving logic class, with boolean options true, true, false, false, false defined
        /// there, and maps each line with remaining and display quantities. An empty result gets a
        /// message chosen by the query's IsUnpair and IsReceiving flags.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery query)
        {
            JsonDetailResponse resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderDetails"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The query object is passed whole; which orders and lines it selects is
                    // decided by the logic class.
                    List<a_receiving_detail> receivingDetails = Cyrivel.Core.V2.Logics.Receiving.GetReceivingOrderDetails(query, true, true, false, false, false);

                    // Both null and empty count as nothing left to process.
                    if (receivingDetails != null && receivingDetails.Count() > 0)
                    {
                        // Worked example: Qty 100, ReceivedQty 40, GeneratedQty 60 and UOM
                        // Multiplier 10 give RemainingQty 60, RemainingGenerated 40 and DisplayQty
                        // 6, the remaining quantity expressed in the line's UOM.
                        resp.Details = receivingDetails.Select(x => new JsonDetail
                        {
                            DetailId = x.ReceivingDetailId,
                            OrderQty = x.Qty,
                            RemainingQty = (x.Qty - x.ReceivedQty),
                            RemainingGenerated = x.Qty - x.GeneratedQty,
                            Multiplier = x.a_item_uom.Multiplier,
                            DisplayQty = (x.Qty - x.ReceivedQty) / x.a_item_uom.Multiplier,
                            GeneratedQty = x.GeneratedQty,
                            ReceivedQty = x.ReceivedQty,
                            DiscrepancyQty = x.DiscrepancyQty,
                            ItemMasterId = x.a_item_master.ItemMasterId,
                            ItemMasterCode = x.a_item_master.Code,
                            Description = x.a_item_master.Description,
                            ItemUomId = x.a_item_uom.ItemUomId,
                            ItemUomCode = x.a_item_uom.Code,
                            CtnNo = x.CtnNumber,
                            IsRfid = x.a_item_master.TrackByRFID,
                            Remark = x.Remark,
                            LineNo = x.LineNo,
                        }).ToList();

                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        // IsUnpair takes precedence over IsReceiving when both are set; with
                        // neither, the pairing message is used. This branch writes no debug log.
                        if (query.IsUnpair)
                        {
                            resp.Message = "Selected order compeleted unpair";
                        }
                        else if (query.IsReceiving)
                        {
                            resp.Message = "Selected order/orders compeleted receivibg";
                        }
                        else
                        {
                            resp.Message = "Selected order compeleted pairing";
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns specific receiving lines by id, taken from a comma-separated Details string,
        /// through GetDetailsByCode in the Receiving logic class. Its LogHelper and debug logs use
        /// the Picking name, although the access check is for Receive on Receiving.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetReceivingOrderDetailsBySku")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderDetailsBySku(JsonOrderQuery details)
        {
            JsonDetailResponse resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderDetailsBySku"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Details is split on commas and each piece parsed as int, so "3,7,12" becomes
                    // [3, 7, 12]. int.Parse accepts spaces around a number, but an empty piece as
                    // in "3,,7", a non-numeric piece or a null Details string throws and is
                    // reported through the catch block.
                    List<a_receiving_detail> receivingDetails = Cyrivel.Core.V2.Logics.Receiving.GetDetailsByCode(details.Details.Split(",").Select(int.Parse).ToList());

                    // Null and empty results are both treated as nothing found.
                    if (receivingDetails != null && receivingDetails.Count() > 0)
                    {
                        resp.Success = true;

                        // OrderQty is the remaining quantity and ReceivedQty is always sent as 0,
                        // unlike GetMultiReceivingOrderDetails, which sends the stored value.
                        // IsRfid falls back to false when TrackByRFID is null.
                        resp.Details = receivingDetails.Select(x => new JsonDetail
                        {
                            DetailId = x.ReceivingDetailId,
                            OrderQty = x.Qty - x.ReceivedQty,
                            Multiplier = x.a_item_uom.Multiplier,
                            DisplayQty = (x.Qty - x.ReceivedQty) / x.a_item_uom.Multiplier,
                            GeneratedQty = x.GeneratedQty,
                            ReceivedQty = 0,
                            DiscrepancyQty = x.DiscrepancyQty,
                            ItemMasterId = x.a_item_master.ItemMasterId,
                            ItemMasterCode = x.a_item_master.Code,
                            Description = x.a_item_master.Description,
                            ItemUomId = x.a_item_uom.ItemUomId,
                            ItemUomCode = x.a_item_uom.Code,
                            CtnNo = x.CtnNumber,
                            IsRfid =  (x.a_item_master.TrackByRFID != null) ? x.a_item_master.TrackByRFID : false,
                            Remark = x.Remark,
                            IsFA = x.a_item_master.isFA,
                            LineNo = x.LineNo
                        }).ToList();
                    }
                    else
                    {
                        // No message is set on this path.
                        resp.Success = false;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns serials chosen by GetReceivingOrderSerialsByDetail in the Receiving logic class
        /// for the query, with each serial's detail id, item serial id and receiving serial id. An
        /// empty list is reported as "Serials not found!".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByCode")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByCode(JsonOrderQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The true flag is passed through to the logic class.
                    List<a_receiving_serial> receivingSerials = Cyrivel.Core.V2.Logics.Receiving.GetReceivingOrderSerialsByDetail(query, true);

                    // An empty list takes the not-found branch; that branch writes no debug log.
                    if (receivingSerials.Count() != 0)
                    {
                        resp.Success = true;
                        // DisplayQty divides the serial's quantity by its UOM multiplier: Qty 24
                        // with Multiplier 12 is shown as 2.
                        resp.SerialNos = receivingSerials.Select(x => new JsonSerial
                        {
                            DetailId = x.ReceivingDetailId,
                            ItemSerialId = x.a_item_serial.ItemSerialId,
                            ReceivingSerialId = x.ReceivingSerialId,
                            SerialNo = x.a_item_serial.Serial,
                            EpcNo = x.a_item_serial.EncodedEPC,
                            Qty = x.Qty,
                            DisplayQty = x.Qty / x.a_item_serial.a_item_uom.Multiplier,
                            ItemMasterCode = x.a_item_serial.a_item_master.Code,
                            Description = x.a_item_serial.a_item_master.Description,
                            ItemUomCode = x.a_item_serial.a_item_uom.Code
                        }).ToList();
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found!";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists orders of one warehouse through GetStockOrders in the Receiving logic class and
        /// maps them the same way as GetAllReceivingOrdersByLoc. Its LogHelper Action is
        /// GetAllReceivingOrdersByLoc, so log entries from this endpoint carry that name.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetStockOrders")]
        [HttpGet]
        public async Task<JsonResult> GetStockOrders(int WarehouseId)
        {
            JsonOrderResponse resp = new JsonOrderResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrdersByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Only the warehouse id is passed; which orders count as stock orders is
                    // decided by the logic class.
                    List<a_receiving> receivingOrders = Cyrivel.Core.V2.Logics.Receiving.GetStockOrders(WarehouseId);

                    // Null means no orders; an empty list is still a success.
                    if (receivingOrders != null)
                    {
                        resp.Orders = receivingOrders.Select(x => new JsonOrder
                        {
                            OrderId = x.ReceivingId,
                            OrderNo = x.ReceivingRefNo,
                            CreatedDate = x.CreatedDate,
                            Remark = x.Remark,
                            IsClosed = x.IsClosed,
                            IsCompleted = x.IsGenerated,
                            IsPosted = x.IsPosted
                        }).ToList();
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the item serials of one stock order by numeric id, mapping straight from
        /// a_item_serial instead of from receiving serials, so ItemMasterId and ItemUomId come from
        /// the serial itself. Null or empty results give "Serials not found!".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetStockOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetStockOrderSerials(int orderId)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The logic class returns item serials, not receiving serials, so no receiving
                    // ids are in the response.
                    List<a_item_serial> stockOrderSerials = Cyrivel.Core.V2.Logics.Receiving.GetStockOrderSerials(orderId);

                    // Both null and empty lists take the not-found branch.
                    if (stockOrderSerials != null && stockOrderSerials.Count > 0)
                    {
                        resp.Success = true;
                        // DisplayQty is Qty over the UOM multiplier, as in
                        // GetMultiReceivingOrderSerialsByCode.
                        resp.SerialNos = stockOrderSerials.Select(x => new JsonSerial
                        {
                            ItemSerialId = x.ItemSerialId,
                            SerialNo = x.Serial,
                            EpcNo = x.EncodedEPC,
                            Qty = x.Qty,
                            DisplayQty = x.Qty / x.a_item_uom.Multiplier,
                            ItemMasterCode = x.a_item_master.Code,
                            ItemMasterId = x.ItemMasterId,
                            Description = x.a_item_master.Description,
                            ItemUomId = x.ItemUomId,
                            ItemUomCode = x.a_item_uom.Code
                        }).ToList();
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found!";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Returns the JsonRecord list that GetRecords in the Receiving logic class builds for one
        /// receiving line; the list is sent without further mapping.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRecords")]
        [HttpGet]
        public async Task<JsonResult> GetRecords(int detailId)
        {
            JsonDataClass.Valrito.JsonProductResponse resp = new JsonDataClass.Valrito.JsonProductResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The logic class already returns response objects, so no entity is touched
                    // here.
                    List<JsonDataClass.Valrito.JsonRecord> records = Cyrivel.Core.V2.Logics.Receiving.GetRecords(detailId);

                    // Null and empty are both reported as "Records not found!", without a debug
                    // log.
                    if (records != null && records.Count() > 0)
                    {
                        resp.Records = records;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Message = "Records not found!";
                        resp.Success = false;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Receives a batch of serials by handing the list, with the caller's company, user id,
        /// username and client IP, to UpdateValritoReceiving in the Receiving logic class. The call
        /// is awaited.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrder(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // All validation and database work happens inside the logic class; this action
                    // adds only the access check and the response.
                    await Cyrivel.Core.V2.Logics.Receiving.UpdateValritoReceiving(_userService.GetUserCompanyId(), _userService.GetUserId(), 
                        _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);

                    // Success means only that the call finished without throwing; any exception's
                    // message is returned instead.
                    resp.Success = true;
                    resp.Message = "Serials have done receiving";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Registers new serials of one SKU and UOM directly as received stock in the warehouse's
        /// staging bin, without a receiving order. The batch is rejected if any incoming serial
        /// number equals an active stored serial. Otherwise each serial is inserted and saved on
        /// its own, the warehouse, bin, zone and item-master summaries grow by its quantity, and an
        /// "Ad-Hoc Pairing" transaction is recorded under one batch id.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreatePairingSerial")]
        [HttpPost]
        public async Task<JsonResult> CreatePairingSerial(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePairingSerial"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Receive}",
                    $"{JsonDataClass.ControllerType.Receiving}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The incoming list; a null list is reported as "No items found" once the
                        // warehouse is resolved.
                        List<JsonItemSerial> serialList = receivingList.ItemSerialList;
                        // Every item serial is loaded once for the duplicate check. Incoming
                        // serials are compared only with this snapshot, not with each other, so
                        // two equal numbers in one request both get inserted.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        // The warehouse comes from the payload, and its company, not the caller's,
                        // is used for the processing log.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);

                        if (wareHouse != null)
                        {
                            // Company of the payload's warehouse, used only for the per-serial
                            // debug log.
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            // Checked before the bin and item lookups so a missing list fails
                            // without further queries.
                            if (serialList != null)
                            {
                                // GetStagingBinLocationId returns a nullable bin id, and null
                                // means the warehouse has no staging bin, so nothing is written.
                                // The same call is repeated for each serial below to fill BinId.
                                if (StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true) != null)
                                {
                                    // Matched by code and active flag only; the UOM below must
                                    // belong to this item.
                                    a_item_master itemMaster = await db.a_item_master
                                       .FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemMasterCode && x.IsActive);

                                    if (itemMaster != null)
                                    {
                                        // UOM code, active flag and owning item must all match.
                                        a_item_uom uomMaster = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemUomCode && x.IsActive && x.ItemMasterId == itemMaster.ItemMasterId);

                                        if (uomMaster != null)
                                        {
                                            // One batch id for every transaction of this request,
                                            // built from local time down to milliseconds in
                                            // yyyyMMddHHmmssfff form; two requests started in the
                                            // same millisecond share it.
                                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                            // Finds the first incoming serial whose number equals
                                            // an active stored Serial; inactive stored serials
                                            // with the same number do not block.
                                            JsonItemSerial existingSerial = serialList.FirstOrDefault(x => serials.Any(y => y.Serial == x.SerialNo && y.IsActive));
                                            if (existingSerial != null)
                                            {
                                                resp.Success = false;
                                                resp.Message = $"Serial: {existingSerial.SerialNo} already exists";
                                                return new JsonResult(resp);
                                            }

                                            // Serials are inserted in request order.
                                            foreach (JsonItemSerial serial in serialList)
                                            {
                                                // The per-serial trace is written only in debug
                                                // mode.
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(compId, "Pairing Receiving", $"Serial Processing [Serial: {serial.SerialNo}]");
                                                }

                                                // EncodedEPC takes the serial number itself; the
                                                // serial is created already received, in the staging
                                                // bin, with PrintedCount 0 and the caller as creator
                                                // and receiver.
                                                a_item_serial newSerial = new a_item_serial
                                                {
                                                    Serial = serial.SerialNo,
                                                    EncodedEPC = serial.SerialNo,
                                                    Qty = serial.Qty,
                                                    IsReceived = true,
                                                    ReceivedBy = _userService.GetUserId(),
                                                    ReceivedDate = DateTime.Now,
                                                    BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true).Value,
                                                    ItemMasterId = itemMaster.ItemMasterId,
                                                    ItemUomId = uomMaster.ItemUomId,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now,
                                                    PrintedCount = 0,
                                                    IsActive = true,
                                                };
                                                db.a_item_serial.Add(newSerial);
                                                // Saved before the summaries and the transaction so
                                                // the row and its ItemSerialId exist when those are
                                                // written. Each serial is committed separately, so
                                                // an exception part-way leaves earlier serials and
                                                // their summary changes in place.
                                                await db.SaveChangesAsync();

                                                // Each summary level is raised by the serial's
                                                // quantity; warehouse, zone and company are derived
                                                // back from the staging bin id.
                                                InventoryHelper.UpdateWarehouseSummary(StandardHelper.GetWarehouseIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value,
                                                    newSerial.ItemUomId.Value, newSerial.Qty);
                                                InventoryHelper.UpdateBinSummary(newSerial.BinId, newSerial.ItemMasterId.Value,
                                                    newSerial.ItemUomId.Value, newSerial.Qty);
                                                InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value,
                                                    newSerial.ItemUomId.Value, newSerial.Qty);
                                                InventoryHelper.UpdateItemMasterSummary(StandardHelper.GetCompanyIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value,
                                                   newSerial.ItemUomId.Value, newSerial.Qty);

                                                // Packages is read only for pallets, otherwise 0 is
                                                // recorded; the last argument repeats the item
                                                // serial id as the reference.
                                                InventoryHelper.UpdateSerialTransaction(transactionId, "Ad-Hoc Pairing", newSerial.ItemSerialId, (newSerial.IsPallet ? newSerial.Packages.Value : 0), newSerial.Qty,
                                                    wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Pairing, newSerial.ItemSerialId);
                                            }

                                            // The message mentions receiving, although this path
                                            // pairs serials.
                                            resp.Success = true;
                                            resp.Message = "Serials have done receiving";
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = $"Item UOM: {receivingList.Master.ItemUomCode} not found";

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{resp.Message}]");
                                            }
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = $"Item code: {receivingList.Master.ItemMasterCode} not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{resp.Message}]");
                                        }
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving bin not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No items found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {receivingList.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Receives serials against delivery orders by passing the list and caller details to
        /// UpdateDeliveryOrderReceiving in the Receiving logic class. It is gated by
        /// TransferReceive on Transfer instead of the Receive right, and its debug logs use the
        /// "Transfer Receiving" category.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderReceiving")]
        [HttpPost]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderReceiving"
            };

            try
            {
                // The transfer right is checked here, so a user with only Receive rights is
                // refused.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.TransferReceive}",
                    $"{JsonDataClass.ControllerType.Transfer}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Called without await; success is reported once the call returns without
                    // throwing.
                    Cyrivel.Core.V2.Logics.Receiving.UpdateDeliveryOrderReceiving(_userService.GetUserCompanyId(), _userService.GetUserId(), 
                        _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);

                    resp.Success = true;
                    resp.Message = "Sucessfully received!";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Puts serials away to a bin by handing the list to UpdateSerialBin in the Receiving logic
        /// class, gated by the Putaway right on the Putaway controller; debug logs use the "Normal
        /// Putaway" category.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateSerialBin")]
        [HttpPost]
        public async Task<JsonResult> UpdateSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSerialBin"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Putaway}",
                    $"{JsonDataClass.ControllerType.Putaway}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // BinCode is parsed as the numeric bin id: "42" becomes 42, while a code such
                    // as "A-01" throws a FormatException whose message is returned through the
                    // catch block.
                    Cyrivel.Core.V2.Logics.Receiving.UpdateSerialBin(_userService.GetUserCompanyId(), _userService.GetUserId(),
                        _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), int.Parse(putawayList.BinCode), putawayList);

                    resp.Success = true;
                    resp.Message = "Serials have done putaway";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Normal Putaway", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Normal Putaway", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
                
        /// <summary>
        /// Puts serials received from transfer delivery orders away to a named bin of the
        /// warehouse. A first pass rejects the whole batch if a serial tied to an active transfer
        /// delivery order cannot be found as an active, received serial in this warehouse. The
        /// second pass marks the matching delivery order serial put away, raises its line's
        /// PutawayQty, moves the item serial and its summaries from the old bin to the new one,
        /// records a Putaway transaction and moves pallet children. A delivery order is flagged put
        /// away once it is received or closed and no line has received quantity left.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderSerialBin"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Putaway}",
                    $"{JsonDataClass.ControllerType.Putaway}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Automatic change detection is off, so changes are saved only for entries
                        // set Modified or picked up by the explicit DetectChanges calls; code
                        // added here that edits an entity needs one of the two.
                        db.Configuration.AutoDetectChangesEnabled = false;

                        List<JsonItemSerial> serialList = putawayList.ItemSerialList;
                        // Item serials and all delivery orders are loaded into memory once and
                        // searched per serial; later navigation reads go through this same
                        // context.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        List<a_delivery_order> deliveryOrders = await db.a_delivery_order.ToListAsync();
                        List<a_packing> packingList = await db.a_packing.ToListAsync();

                        // An unknown warehouse ends the request before the bin is looked up.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                        if (wareHouse != null)
                        {
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            // The bin is looked up by code inside the resolved warehouse only.
                            a_bin bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                            if (bin != null)
                            {
                                // A null list gets "No items found"; an empty list passes both
                                // loops and reports success without changes.
                                if (serialList != null)
                                {
                                    // One batch id per request, shared by every Putaway
                                    // transaction below.
                                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                    foreach (JsonItemSerial serial in serialList)
                                    {
                                        // Validation pass: a serial fails when its OrderNo names
                                        // an active, uncancelled transfer delivery order but no
                                        // active, received item serial in this warehouse matches
                                        // it by number or, when given, by EPC. Serials whose
                                        // OrderNo names no such order pass here and are skipped in
                                        // the second pass.
                                        if (deliveryOrders.Any(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer)
                                            && !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId))
                                        {
                                            resp.Success = false;
                                            resp.Message = $"Serial: {serial.SerialNo} not found";
                                            return new JsonResult(resp);
                                        }
                                    }

                                    // The second pass runs only after every serial passed
                                    // validation, so no change is made for a batch rejected above.
                                    foreach (JsonItemSerial serial in serialList)
                                    {
                                        // Same order lookup as the validation pass; a serial with
                                        // no matching transfer order is passed over silently.
                                        a_delivery_order deliveryOrder = deliveryOrders
                                        .FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo
                                        && x.IsActive && !x.IsCancelled
                                        && x.a_order.IsTransfer);

                                        if (deliveryOrder != null)
                                        {
                                            // Matches by serial number, or by EncodedEPC when the
                                            // request carries an EPC; the serial must already be
                                            // received and sit in a bin of this warehouse.
                                            a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                            && x.IsReceived && x.IsActive
                                            && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                                            if (sn != null)
                                            {
                                                // Per-serial trace, written only in debug mode,
                                                // under the warehouse's company.
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(compId, "Transfer Putaway", $"Serial Processing [Serial: {sn.Serial}]");
                                                }

                                                // First line of the order for this item master that
                                                // still has Qty above PutawayQty; UOM is not
                                                // compared. When no line is left, the serial is
                                                // passed over without an error.
                                                a_delivery_order_detail detail = deliveryOrder.a_delivery_order_detail
                                                .FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && (x.Qty - x.PutawayQty) > 0);

                                                if (detail != null)
                                                {
                                                    a_delivery_order_serial pickedSerial;
                                                    // Loose serials are linked through a picking serial,
                                                    // packed ones through the packing serial's picking
                                                    // serial; the null-conditional stops rows of the
                                                    // other kind from matching.
                                                    if (serial.IsPackage == false)
                                                    {
                                                        pickedSerial = detail.a_delivery_order_serial
                                                        .FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId
                                                        );
                                                    }
                                                    else
                                                    {
                                                        pickedSerial = detail.a_delivery_order_serial
                                                        .FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId
                                                        );
                                                    }

                                                    // No received, unput delivery order serial for this
                                                    // item serial means nothing is moved and no error is
                                                    // raised.
                                                    if (pickedSerial != null)
                                                    {

                                                        // Adds the serial's full quantity to its delivery
                                                        // order line's PutawayQty and marks the delivery
                                                        // order serial done; both are saved immediately.
                                                        pickedSerial.a_delivery_order_detail.PutawayQty += sn.Qty;
                                                        pickedSerial.IsPutaway = true;
                                                        pickedSerial.PutawayDate = DateTime.Now;
                                                        pickedSerial.PutawayBy = _userService.GetUserId();
                                                        db.Entry(pickedSerial).State = EntityState.Modified;
                                                        await db.SaveChangesAsync();

                                                        // The origin bin is captured before BinId changes,
                                                        // for the transaction record.
                                                        int originBin = sn.BinId;
                                                        int originZone = sn.a_bin.ZoneId;

                                                        // Summaries are first lowered at the old warehouse,
                                                        // bin and zone, read through sn.a_bin while it still
                                                        // points at the old bin. No item-master summary is
                                                        // changed by the move.
                                                        InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                                        InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                                        InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                                        // The item serial's new bin; it reaches the database
                                                        // with a later save, either the delivery order save
                                                        // or the final one.
                                                        sn.BinId = bin.BinId;
                                                        // With automatic detection off, this call registers
                                                        // the new BinId on the tracked item serial.
                                                        db.ChangeTracker.DetectChanges();
                                                        // Reloads the navigation so a_bin now points at the
                                                        // destination bin; running the subtraction above
                                                        // after this point would lower the destination
                                                        // instead of the origin.
                                                        db.Entry(sn).Reference(x => x.a_bin).Load();
                                                        // Destination summaries are raised by the same
                                                        // quantity, so the totals only change location.
                                                        InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                                        // Records origin and destination bins and references
                                                        // the delivery order serial; packages are counted
                                                        // only for pallets.
                                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), originBin,
                                                            sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Putaway,
                                                            pickedSerial.DeliveryOrderSerialId);

                                                        // Logged whatever the debug setting, under the
                                                        // warehouse's company.
                                                        Logger.Log(compId, "Transfer Putaway", $"Serial Putaway [Serial: {sn.Serial}; Qty: {sn.Qty}; Location: {sn.a_bin.Code}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Delivery Order: {deliveryOrder.DeliveryRefNo}]");

                                                        // Pallet children are moved to the same bin by
                                                        // UpdatePalletBin, which uses its own context.
                                                        if (sn.IsPallet)
                                                        {
                                                            UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                resp.Success = false;
                                                resp.Message = $"Serial: {serial.SerialNo} not found";
                                                return new JsonResult(resp);
                                            }

                                            // Completion check after each serial of the order,
                                            // once the order is received or closed: with one line
                                            // of ReceivedQty 10 and PutawayQty 10 nothing remains
                                            // and the order is marked put away, while PutawayQty 8
                                            // keeps it open.
                                            if (deliveryOrder.IsPutaway == false)
                                            {
                                                if (deliveryOrder.IsReceived || deliveryOrder.IsClosed)
                                                {
                                                    // Counts every line of the order, active or not.
                                                    bool isReceived = deliveryOrder.a_delivery_order_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);
                                                    if (isReceived == false)
                                                    {
                                                        deliveryOrder.IsPutaway = true;
                                                        deliveryOrder.PutawayDate = DateTime.Now;
                                                        db.Entry(deliveryOrder).State = EntityState.Modified;
                                                        await db.SaveChangesAsync();
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Final DetectChanges and save flush tracked changes not yet
                                    // written, such as the last serial's new BinId.
                                    db.ChangeTracker.DetectChanges();
                                    await db.SaveChangesAsync();

                                    resp.Success = true;
                                    resp.Message = "Serials have done putaway";
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "No items found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", $"Error: [{resp.Message}]");
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = $"Bin: {putawayList.BinCode} not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {putawayList.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists discrepancy orders of a warehouse in two modes chosen by IsReceiving: for
        /// receiving, orders still to be received; otherwise, orders with at least one received
        /// serial waiting for putaway. Only number, creation date and remark are returned. Access
        /// needs TransferReceive on Transfer.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDiscrepancyOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDiscrepancyOrdersByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllDiscrepancyOrdersByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.TransferReceive}",
                    $"{JsonDataClass.ControllerType.Transfer}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        // Filled by one of the two mode-specific queries below.
                        List<a_discrepancy> discrepancyOrders = null;

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {query.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                            }
                            // Returns early so neither query runs for an unknown warehouse.
                            return new JsonResult(resp);
                        }

                        // IsReceiving true selects receiving mode; false selects putaway mode.
                        if (query.IsReceiving == true)
                        {
                            // Receiving mode: active orders of the warehouse that are not
                            // received, put away, closed or cancelled.
                            discrepancyOrders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId
                        && x.IsActive
                        && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();
                        }
                        else
                        {
                            // Putaway mode: received, unreceived and closed orders all pass; the
                            // serial check below decides which are listed.
                            discrepancyOrders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId
                            && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                        }

                        // ToListAsync returns a list, empty when nothing matches, so an empty
                        // result still answers Success with no orders.
                        if (discrepancyOrders != null)
                        {
                            List<JsonItemOrder> orders = new List<JsonItemOrder>();
                            if (query.IsReceiving == true)
                            {
                                // In receiving mode every order from the query is listed.
                                foreach (a_discrepancy order in discrepancyOrders)
                                {
                                    JsonItemOrder jsonOrder = new JsonItemOrder
                                    {
                                        OrderNo = order.DiscrepancyRefNo,
                                        CreatedDate = order.CreatedDate,
                                        Remark = order.Remark
                                    };

                                    orders.Add(jsonOrder);
                                }
                            }
                            else
                            {
                                // In putaway mode an order is listed only if one of its lines has
                                // a serial waiting for putaway.
                                foreach (a_discrepancy order in discrepancyOrders)
                                {
                                    foreach (a_discrepancy_detail detail in order.a_discrepancy_detail.ToList())
                                    {
                                        // An order is listed once as soon as any line has a serial
                                        // received but not put away. Example: lines L1 with none
                                        // and L2 with two such serials put the order in the list
                                        // once.
                                        if (detail.a_discrepancy_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                        {
                                            JsonItemOrder jsonOrder = new JsonItemOrder
                                            {
                                                OrderNo = order.DiscrepancyRefNo,
                                                CreatedDate = order.CreatedDate,
                                                Remark = order.Remark
                                            };

                                            orders.Add(jsonOrder);
                                            // Stops scanning further lines so the order is not
                                            // added a second time.
                                            break;
                                        }
                                    }
                                }
                            }

                            resp.Orders = orders;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Collects serials of the requested discrepancy orders for receiving or putaway. Receiving
        /// mode returns unreceived serials of lines with DiscrepancyQty above ReceivedQty; putaway
        /// mode returns received serials of lines with ReceivedQty above PutawayQty. Serial data is
        /// read from the linked delivery order serial, through its picking serial or, for packed
        /// goods, its packing serial, and the first unknown or finished order ends the request.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiDiscrepancyOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDiscrepancyOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiDiscrepancyOrderSerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.TransferReceive}",
                    $"{JsonDataClass.ControllerType.Transfer}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // All discrepancy orders are loaded without filters and searched per
                        // number in memory.
                        List<a_discrepancy> discrepancyOrders = await db.a_discrepancy.ToListAsync();

                        List<JsonItemSerial> serials = new List<JsonItemSerial>();

                        // Numbers are processed in request order; a repeated number contributes
                        // its serials twice.
                        foreach (string orderNo in orderQuery.OrderList)
                        {
                            a_discrepancy discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsCancelled);

                            if (orderQuery.IsReceiving == true)
                            {
                                // Receiving mode also excludes closed and put-away orders;
                                // received orders still match so the check below can give its own
                                // message.
                                discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsClosed && !x.IsCancelled);
                            }
                            else
                            {
                                // Putaway mode excludes only put-away, cancelled and inactive
                                // orders, so closed orders can still be put away.
                                discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
                            }

                            if (discrepancyOrder != null)
                            {
                                // Each mode refuses orders already finished for that stage, ending
                                // the whole request without a debug log.
                                if (orderQuery.IsReceiving == true)
                                {
                                    if (discrepancyOrder.IsReceived)
                                    {
                                        // Any serials gathered from earlier orders are dropped,
                                        // since SerialNos is not assigned on this path.
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed receiving";

                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    // The lookup above already excluded put-away orders in this
                                    // mode, so this branch only answers for orders matched here.
                                    if (discrepancyOrder.IsPutaway)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed putaway";

                                        return new JsonResult(resp);
                                    }
                                }

                                List<a_discrepancy_detail> discrepancyDetails = null;
                                if (orderQuery.IsReceiving == true)
                                {
                                    // Receiving mode keeps active lines with DiscrepancyQty above
                                    // ReceivedQty: DiscrepancyQty 5 with ReceivedQty 2 keeps the
                                    // line, 5 with 5 drops it.
                                    discrepancyDetails = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive
                               && (x.DiscrepancyQty - x.ReceivedQty) > 0).ToList();
                                }
                                else
                                {
                                    // Putaway mode keeps active lines whose received quantity is
                                    // not yet fully put away, for example ReceivedQty 3 with
                                    // PutawayQty 1.
                                    discrepancyDetails = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive
                               && (x.ReceivedQty - x.PutawayQty) > 0).ToList();
                                }

                                if (discrepancyDetails != null)
                                {
                                    foreach (a_discrepancy_detail discrepancyDetail in discrepancyDetails)
                                    {
                                        List<a_discrepancy_serial> discrepancySerials = null;
                                        if (orderQuery.IsReceiving == true)
                                        {
                                            // Receiving mode lists active serials not yet received
                                            // or put away.
                                            discrepancySerials = discrepancyDetail.a_discrepancy_serial.Where(x => x.IsActive
                                        && !x.IsPutaway && !x.IsReceived).ToList();
                                        }
                                        else
                                        {
                                            // Putaway mode lists active serials already received
                                            // but not put away.
                                            discrepancySerials = discrepancyDetail.a_discrepancy_serial.Where(x => x.IsActive
                                       && !x.IsPutaway && x.IsReceived).ToList();
                                        }

                                        if (discrepancySerials != null)
                                        {
                                            foreach (a_discrepancy_serial discrepancySerial in discrepancySerials)
                                            {
                                                // Each field comes from the picking serial's item
                                                // serial when PickingSerialId is set, otherwise from
                                                // the item serial behind the packing serial.
                                                // IsPackage and PackageSerial are filled only for
                                                // the packed case, and OrderNo carries the
                                                // discrepancy number.
                                                JsonItemSerial JsonSerials = new JsonItemSerial
                                                {
                                                    OrderNo = discrepancyOrder.DiscrepancyRefNo,
                                                    SerialNo = (discrepancySerial.a_delivery_order_serial.PickingSerialId != null) ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                    EpcNo = (discrepancySerial.a_delivery_order_serial.PickingSerialId != null) ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                    Qty = (discrepancySerial.a_delivery_order_serial.PickingSerialId != null) ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.Qty : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                    ItemMasterCode = (discrepancySerial.a_delivery_order_serial.PickingSerialId != null) ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Code : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                    Description = (discrepancySerial.a_delivery_order_serial.PickingSerialId != null) ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Description : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                    ItemUomCode = (discrepancySerial.a_delivery_order_serial.PickingSerialId != null) ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_uom.Code : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                    IsPackage = (discrepancySerial.a_delivery_order_serial.PackingSerialId) != null ? true : false,
                                                    PackageSerial = (discrepancySerial.a_delivery_order_serial.PackingSerialId) != null ? discrepancySerial.a_delivery_order_serial.a_packing_serial.a_packing.PackingSerial : null,
                                                };

                                                serials.Add(JsonSerials);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                                // Returned at the first unknown number; serials gathered so far
                                // are dropped.
                                return new JsonResult(resp);
                            }
                        }

                        // Reached only when every requested number passed its checks.
                        resp.Success = true;
                        resp.SerialNos = serials;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Receives discrepancy serials into the staging bin of the requested warehouse. A
        /// validation pass needs each serial's discrepancy order and an active, unreceived item
        /// serial sitting in the warehouse of the order behind the discrepancy's delivery order.
        /// For each serial the matching discrepancy serial is marked received and its line's
        /// ReceivedQty raised, the item serial's flags are reset and it moves to staging with
        /// summaries raised, a DiscrepancyReceiving transaction is recorded, pallet children are
        /// updated, and the order is marked received once no line has quantity left.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDiscrepancyOrderReceiving"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.TransferReceive}",
                    $"{JsonDataClass.ControllerType.Transfer}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Automatic change detection is off; the explicit State assignment and
                        // DetectChanges calls are what get changes saved.
                        db.Configuration.AutoDetectChangesEnabled = false;

                        List<JsonItemSerial> serialList = receivingList.ItemSerialList;
                        // All item serials and discrepancy orders are loaded once and searched in
                        // memory for every incoming serial.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        List<a_discrepancy> discrepancyOrders = await db.a_discrepancy.ToListAsync();
                        List<a_packing> packingList = await db.a_packing.ToListAsync();
                        List<a_picking_serial> pickingSerials = await db.a_picking_serial.ToListAsync();

                        // The warehouse that receives the goods; its staging bin is the
                        // destination.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                        if (wareHouse != null)
                        {
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            if (serialList != null)
                            {
                                // One batch id for all DiscrepancyReceiving transactions of this
                                // request.
                                string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                // Validation pass over the whole batch before anything changes;
                                // the first failure returns with a message naming either the order
                                // or the serial.
                                foreach (JsonItemSerial serial in serialList)
                                {
                                    a_discrepancy checkOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                                    // The null test comes first so the serial search, which reads
                                    // the order's delivery order, is skipped when no order was
                                    // found. The item serial must sit in the warehouse of the
                                    // delivery order's parent order, not in the receiving
                                    // warehouse, and must not be received yet.
                                    if (checkOrder == null || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                        && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == checkOrder.a_delivery_order.a_order.WarehouseId))
                                    {
                                        resp.Success = false;
                                        resp.Message = checkOrder == null ? $"Delivery order {serial.OrderNo} not found" : $"Serial: {serial.SerialNo} not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", $"Error: [{resp.Message}]");
                                        }
                                        return new JsonResult(resp);
                                    }
                                }

                                // The processing pass runs only after every serial passed
                                // validation.
                                foreach (JsonItemSerial serial in serialList)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Discrepancy Receiving", $"Serial Processing [Serial: {serial.SerialNo}]");
                                    }

                                    // Same order lookup as the validation pass.
                                    a_discrepancy discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);

                                    if (discrepancyOrder != null)
                                    {
                                        // The staging bin is checked per serial; when it is
                                        // missing the request fails, while serials handled earlier
                                        // in the loop have already been saved.
                                        if (StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true) != null)
                                        {
                                            // The same search as in validation, repeated to obtain
                                            // the item serial itself.
                                            a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                            && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == discrepancyOrder.a_delivery_order.a_order.WarehouseId);

                                            if (sn != null)
                                            {
                                                // First active line whose delivery order line has
                                                // the same item master and still expects quantity,
                                                // DiscrepancyQty above ReceivedQty; without one the
                                                // serial is passed over without an error.
                                                a_discrepancy_detail detail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x =>
                                                x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId
                                                && x.IsActive && (x.DiscrepancyQty - x.ReceivedQty) > 0);

                                                if (detail != null)
                                                {
                                                    a_discrepancy_serial discrepancySerial;

                                                    // Loose serials are matched through the delivery
                                                    // order serial's picking serial, packed ones through
                                                    // its packing serial's picking serial.
                                                    if (serial.IsPackage == false)
                                                    {
                                                        discrepancySerial = detail.a_discrepancy_serial
                                                        .FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                                    }
                                                    else
                                                    {
                                                        discrepancySerial = detail.a_discrepancy_serial
                                                        .FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                                    }

                                                    if (discrepancySerial != null)
                                                    {
                                                        // Marks the discrepancy serial received with user
                                                        // and time and adds the serial's full quantity to
                                                        // its line's ReceivedQty.
                                                        discrepancySerial.IsReceived = true;
                                                        discrepancySerial.ReceivedDate = DateTime.Now;
                                                        discrepancySerial.ReceivedBy = _userService.GetUserId();
                                                        discrepancySerial.a_discrepancy_detail.ReceivedQty += sn.Qty;
                                                        db.Entry(discrepancySerial).State = EntityState.Modified;
                                                        // Saved at once, so these flags are stored even if a
                                                        // later step for this serial throws.
                                                        await db.SaveChangesAsync();

                                                        // The item serial becomes received and loses its
                                                        // picked, issued and in-transit flags before it
                                                        // moves.
                                                        sn.IsReceived = true;
                                                        sn.IsPicked = false;
                                                        sn.IsIssued = false;
                                                        sn.IsTransferTransit = false;

                                                        // Origin bin kept for the transaction record.
                                                        int originBin = sn.BinId;
                                                        int originZone = sn.a_bin.ZoneId;
                                                        int originWarehouse = sn.a_bin.a_zone.WarehouseId;

                                                        // Moves the serial to the receiving warehouse's
                                                        // staging bin.
                                                        sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true).Value;
                                                        db.ChangeTracker.DetectChanges();
                                                        // After DetectChanges registers the new BinId, Load
                                                        // points a_bin at the staging bin so the summaries
                                                        // below use it.
                                                        db.Entry(sn).Reference(x => x.a_bin).Load();

                                                        // Only increases are made here, at the staging bin's
                                                        // warehouse, bin, zone and company; no summary of
                                                        // the origin location is lowered in this method.
                                                        InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        // The company is read through the staging bin's
                                                        // zone, warehouse, entity and entity group.
                                                        InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                                        // Recorded with the label Receiving and the
                                                        // DiscrepancyReceiving type, referencing the
                                                        // discrepancy serial.
                                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), originBin,
                                                            sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.DiscrepancyReceiving,
                                                            discrepancySerial.DiscrepancySerialId);

                                                        Logger.Log(compId, "Discrepancy Receiving", $"Serial Received [Serial: {sn.Serial}; Qty: {sn.Qty}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Discrepancy Order: {discrepancyOrder.DiscrepancyRefNo}]");

                                                        // For pallets, children are first flagged received
                                                        // and then moved to the staging bin, each helper
                                                        // working in its own context.
                                                        if (sn.IsPallet)
                                                        {
                                                            UpdatePalletReceiving(sn.ItemSerialId);
                                                            UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                resp.Success = false;
                                                resp.Message = $"Serial: {serial.SerialNo} not found";

                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", $"Error: [{resp.Message}]");
                                                }
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Receiving bin not found";

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", $"Error: [{resp.Message}]");
                                            }
                                            return new JsonResult(resp);
                                        }

                                        // Checked after every serial; all lines count here, active
                                        // or not. A line with DiscrepancyQty 4 and ReceivedQty 4
                                        // is done, and the order is marked received once every
                                        // line is done.
                                        bool isReceived = discrepancyOrder.a_discrepancy_detail.Any(x => (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                        if (isReceived == false)
                                        {
                                            // Not marked Modified here; the final DetectChanges
                                            // picks the change up.
                                            discrepancyOrder.IsReceived = true;
                                            discrepancyOrder.ReceivedBy = _userService.GetUserId();
                                            discrepancyOrder.ReceivedDate = DateTime.Now;

                                            Logger.Log(compId, "Discrepancy Receiving", $"Discrepancy Order Received [Order No: {discrepancyOrder.DiscrepancyRefNo}]");
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = $"Delivery order {serial.OrderNo} not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", $"Error: [{resp.Message}]");
                                        }
                                        return new JsonResult(resp);
                                    }
                                }

                                // Flushes tracked changes not yet saved, including the orders'
                                // IsReceived fields and the item serials' moves.
                                db.ChangeTracker.DetectChanges();
                                await db.SaveChangesAsync();

                                resp.Success = true;
                                resp.Message = "Serials have done receiving";
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No items found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", $"Error: [{resp.Message}]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {receivingList.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Puts received discrepancy serials away to a bin of the requested warehouse, in the same
        /// two-pass form as UpdateDeliveryOrderSerialBin. Each matched discrepancy serial is marked
        /// put away and its line's PutawayQty raised, the item serial moves with its summaries
        /// shifted from the old bin to the new, and the order is marked put away once it is
        /// received or closed with nothing left to put away.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDiscrepancyOrderSerialBin"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Putaway}",
                    $"{JsonDataClass.ControllerType.Putaway}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Automatic change detection is off, as in the other putaway path.
                        db.Configuration.AutoDetectChangesEnabled = false;

                        List<JsonItemSerial> serialList = putawayList.ItemSerialList;
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        List<a_discrepancy> discrepancyOrders = await db.a_discrepancy.ToListAsync();
                        List<a_packing> packingList = await db.a_packing.ToListAsync();
                        List<a_picking_serial> pickingSerials = await db.a_picking_serial.ToListAsync();

                        a_warehouse wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                        if (wareHouse != null)
                        {
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                            // The destination bin must belong to the requested warehouse.
                            a_bin bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                            if (bin != null)
                            {
                                if (serialList != null)
                                {
                                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                    // Validation pass over the whole batch; nothing changes if any
                                    // serial fails.
                                    foreach (JsonItemSerial serial in serialList)
                                    {
                                        // A serial fails when its discrepancy order is missing or
                                        // no active, received item serial of this warehouse
                                        // matches it by number or EPC; the message calls a missing
                                        // discrepancy order a delivery order.
                                        bool orderFound = discrepancyOrders.Any(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                                        if (!orderFound || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                            && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId))
                                        {
                                            resp.Success = false;
                                            resp.Message = !orderFound ? $"Delivery order {serial.OrderNo} not found" : $"Serial: {serial.SerialNo} not found";

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                                            }
                                            return new JsonResult(resp);
                                        }
                                    }

                                    // Processing pass in request order.
                                    foreach (JsonItemSerial serial in serialList)
                                    {
                                        a_discrepancy discrepancyOrder = discrepancyOrders
                                        .FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo
                                        && x.IsActive && !x.IsCancelled);

                                        if (discrepancyOrder != null)
                                        {
                                            // Same search as in validation, repeated to obtain the
                                            // item serial.
                                            a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                            && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                                            if (sn != null)
                                            {
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(compId, "Discrepancy Putaway", $"Serial Processing [Serial: {sn.Serial}]");
                                                }

                                                // First active line for the item master whose
                                                // received quantity is still above its put-away
                                                // quantity; without one the serial is passed over
                                                // silently.
                                                a_discrepancy_detail detail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x =>
                                                x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId
                                                && x.IsActive && (x.ReceivedQty - x.PutawayQty) > 0);

                                                if (detail != null)
                                                {
                                                    a_discrepancy_serial discrepancySerial;
                                                    if (serial.IsPackage == false)
                                                    {

                                                        // Only discrepancy serials already received and not
                                                        // put away can be matched.
                                                        discrepancySerial = detail.a_discrepancy_serial
                                                        .FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId
                                                        && x.IsReceived && !x.IsPutaway);
                                                    }
                                                    else
                                                    {
                                                        discrepancySerial = detail.a_discrepancy_serial
                                                        .FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId
                                                        && x.IsReceived && !x.IsPutaway);
                                                    }

                                                    if (discrepancySerial != null)
                                                    {
                                                        discrepancySerial.IsPutaway = true;
                                                        discrepancySerial.PutawayDate = DateTime.Now;
                                                        discrepancySerial.PutawayBy = _userService.GetUserId();
                                                        // The serial's full quantity is added to its line's
                                                        // PutawayQty, and the change is saved at once.
                                                        discrepancySerial.a_discrepancy_detail.PutawayQty += sn.Qty;
                                                        db.Entry(discrepancySerial).State = EntityState.Modified;
                                                        await db.SaveChangesAsync();

                                                        // Origin bin kept for the transaction record.
                                                        int originBin = sn.BinId;
                                                        int originZone = sn.a_bin.ZoneId;

                                                        // Origin summaries are lowered through the old a_bin
                                                        // before BinId changes; DetectChanges and Load below
                                                        // then switch a_bin to the destination for the
                                                        // increases.
                                                        InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                                        InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                                        InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                                        // New bin inside the requested warehouse.
                                                        sn.BinId = bin.BinId;
                                                        db.ChangeTracker.DetectChanges();
                                                        db.Entry(sn).Reference(x => x.a_bin).Load();
                                                        // Destination summaries rise by the same quantity
                                                        // the origin lost.
                                                        InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                                        // Labelled Putaway with the DiscrepancyReceiving
                                                        // type, referencing the discrepancy serial.
                                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), originBin,
                                                            sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.DiscrepancyReceiving,
                                                            discrepancySerial.DiscrepancySerialId);

                                                        Logger.Log(compId, "Discrepancy Putaway", $"Serial Putaway [Serial: {sn.Serial}; Location: {sn.a_bin.Code}; Qty: {sn.Qty}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Discrepancy Order: {discrepancyOrder.DiscrepancyRefNo}]");

                                                        // Pallet children follow to the same bin through
                                                        // UpdatePalletBin.
                                                        if (sn.IsPallet)
                                                        {
                                                            UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                resp.Success = false;
                                                resp.Message = $"Serial: {serial.SerialNo} not found";

                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                                                }
                                                return new JsonResult(resp);
                                            }

                                            // Example: a received order whose only line has
                                            // ReceivedQty 6 and PutawayQty 6 is marked put away;
                                            // the flag is stored by the final DetectChanges and
                                            // save.
                                            if (discrepancyOrder.IsPutaway == false)
                                            {
                                                if (discrepancyOrder.IsReceived || discrepancyOrder.IsClosed)
                                                {
                                                    bool isRemaining = discrepancyOrder.a_discrepancy_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);
                                                    if (isRemaining == false)
                                                    {
                                                        // Set without an explicit Modified state; the final
                                                        // DetectChanges registers it.
                                                        discrepancyOrder.IsPutaway = true;
                                                        discrepancyOrder.PutawayDate = DateTime.Now;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = $"Delivery order {serial.OrderNo} not found";

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                                            }
                                            return new JsonResult(resp);
                                        }
                                    }

                                    // Writes the order flags and item serial moves still pending
                                    // in the context.
                                    db.ChangeTracker.DetectChanges();
                                    await db.SaveChangesAsync();

                                    resp.Success = true;
                                    resp.Message = "Serials have done receiving";
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "No items found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = $"Bin: {putawayList.BinCode} not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {putawayList.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Handles returned serials by passing the list and caller details to
        /// UpdatePelvilixSerialBin in the Receiving logic class, gated by the Return right on the
        /// Return controller; debug logs use the "Sales Return" category.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdatePelvilixSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdatePelvilixSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdatePelvilixSerialBin"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Return}",
                    $"{JsonDataClass.ControllerType.Return}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Not awaited; success is reported once the call returns without throwing.
                    Cyrivel.Core.V2.Logics.Receiving.UpdatePelvilixSerialBin(_userService.GetUserCompanyId(), _userService.GetUserId(), 
                        _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), putawayList);

                    resp.Success = true;
                    resp.Message = "Serials succesfully returned";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Sales Return", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Sales Return", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Registers serials by passing the list and caller details to RegisterSerialIxrovel_Dev in
        /// the Receiving logic class, gated by the Migrate right on Migration; debug logs use the
        /// "Migration" category.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("RegisterSerial")]
        [HttpPut]
        public async Task<JsonResult> RegisterSerial(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "RegisterSerial"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    $"{JsonDataClass.ActionType.Migrate}",
                    $"{JsonDataClass.ControllerType.Migration}", HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Not awaited; any exception from the logic class is reported through the
                    // catch block.
                    Cyrivel.Core.V2.Logics.Receiving.RegisterSerialIxrovel_Dev(_userService.GetUserCompanyId(), _userService.GetUserId(), 
                        _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), putawayList);

                    resp.Success = true;
                    resp.Message = "Serials succesfully registered";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Migration", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Migration", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Marks every child of a pallet serial as received and clears its picked, issued and
        /// in-transit flags, then repeats for children that are pallets themselves, so nested
        /// pallets are handled to any depth. Each call opens its own context, loads the whole item
        /// serial table to find children by ParentSerialId, and saves each child separately; bins,
        /// summaries and transactions are not touched.
        /// </summary>
        private void UpdatePalletReceiving(long serialId)
        {
            // A fresh context per call, independent of the caller's context and its
            // change-detection setting.
            using (var db = new CyrivelDataEntities())
            {
                List<a_item_serial> allSerials = db.a_item_serial.ToList();
                // Children are found in memory by ParentSerialId; a serial with no children leaves
                // the loop empty.
                List<a_item_serial> childSerials = allSerials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    // Same flag reset the caller applies to the pallet serial itself.
                    childSerial.IsReceived = true;
                    childSerial.IsPicked = false;
                    childSerial.IsIssued = false;
                    childSerial.IsTransferTransit = false;

                    db.Entry(childSerial).State = EntityState.Modified;
                    // Saved per child before recursing, so the nested call, with its own context,
                    // reads the updated row.
                    db.SaveChanges();

                    // Only children that are pallets start another level.
                    if (childSerial.IsPallet)
                    {
                        UpdatePalletReceiving(childSerial.ItemSerialId);
                    }
                }
            }
        }

        /// <summary>
        /// Moves every child of a pallet serial to the given bin and recurses into child pallets
        /// with the same bin. A child with an active receiving serial that is received but not put
        /// away has that serial marked put away, its line's PutawayQty raised, possibly its
        /// receiving order marked put away, and a Putaway transaction recorded. No inventory
        /// summaries are changed for the children, and the method reads the caller's user id from
        /// _userService.
        /// </summary>
        private void UpdatePalletBin(long serialId, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                // The whole item serial table is loaded at each level to find children in memory.
                List<a_item_serial> allSerials = db.a_item_serial.ToList();
                List<a_item_serial> childSerials = allSerials.Where(x => x.ParentSerialId == serialId).ToList();

                // Batch id for this level only; nested pallets get their own id from the recursive
                // call.
                string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                foreach (var childSerial in childSerials)
                {
                    // Kept for the transaction record before the move.
                    int originBin = childSerial.BinId;

                    // Each child's new bin is saved immediately, whether or not a receiving serial
                    // is found.
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = EntityState.Modified;
                    db.SaveChanges();

                    // First active receiving serial of this child that is received and not put
                    // away; a child with none is still moved but gets no transaction.
                    var putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived == true && x.IsPutaway == false && x.IsActive == true);
                    if (putawaySerial != null)
                    {
                        putawaySerial.IsPutaway = true;
                        putawaySerial.PutawayBy = _userService.GetUserId();
                        putawaySerial.PutawayDate = DateTime.Now;
                        // Reload reads the line's current values from the database before the
                        // increment, so PutawayQty includes changes already saved, such as those
                        // from earlier children sharing the line.
                        db.Entry(putawaySerial.a_receiving_detail).Reload();
                        // Example: PutawayQty reloaded as 20 and a child serial with Qty 5 give
                        // 25.
                        putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;
                        db.Entry(putawaySerial).State = EntityState.Modified;
                        db.SaveChanges();

                        // The order that owns the line, checked for completion after each child.
                        a_receiving putawayOrder = putawaySerial.a_receiving_detail.a_receiving;
                        // Same completion rule as the putaway endpoints, except only active lines
                        // count: once received or closed and no active line has ReceivedQty above
                        // PutawayQty, the order is marked put away with user and time.
                        if (putawayOrder.IsPutaway == false)
                        {
                            if ((putawayOrder.IsReceived == true) || (putawayOrder.IsClosed == true))
                            {
                                bool isPutaway = putawayOrder.a_receiving_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0 && x.IsActive == true);
                                if (isPutaway == false)
                                {
                                    putawayOrder.IsPutaway = true;
                                    putawayOrder.PutawayBy = _userService.GetUserId();
                                    putawayOrder.PutawayDate = DateTime.Now;
                                    putawayOrder.UpdatedBy = _userService.GetUserId();
                                    putawayOrder.UpdatedDate = DateTime.Now;

                                    db.Entry(putawayOrder).State = EntityState.Modified;
                                    db.SaveChanges();
                                }
                            }
                        }

                        // References the receiving serial; the origin is the bin before the move
                        // and packages count only for pallets.
                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", childSerial.ItemSerialId, (childSerial.IsPallet ? childSerial.Packages.Value : 0), originBin,
                            childSerial.BinId, childSerial.Qty, childSerial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Putaway,
                            putawaySerial.ReceivingSerialId);

                    }
                    // Nested pallets are moved to the same bin whether or not a receiving serial
                    // was found for them.
                    if (childSerial.IsPallet)
                    {
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }
    }
}
