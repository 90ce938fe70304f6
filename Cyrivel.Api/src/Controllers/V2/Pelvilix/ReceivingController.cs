/*
 * Serves the HTTP endpoints for inbound receiving work. These cover listing open receiving orders
 * with their remaining lines and printed serials, creating and amending those orders, recording
 * receipts and pairings, moving received serials into bins, and handling discrepancy orders raised
 * against delivery orders. Every public action builds a LogHelper and calls AclHelper.hasApiAccess
 * with the caller's username, company id, an action type, a controller type and the client IP; a
 * denial sets Success false with "Not authenticated!" and skips all data work. Many actions open
 * their own CyrivelDataEntities context for the call, while others hand the request to
 * Logics.Receiving and only reshape its result. The putaway and discrepancy flows check the whole
 * serial list first and then process serial by serial, moving stock totals out of the old bin and
 * into the new one and walking pallet children through the two private helpers.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;
using Newtonsoft.Json;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2;
using Logics = Cyrivel.Core.V2.Logics;
using System.Data.Common;
using System.Data.Entity;
using Dapper;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    /// <summary>
    /// The [controller] token is replaced by the class name without its Controller suffix, so each
    /// action below is reached at the fixed prefix followed by /Receiving/ and the action's own
    /// Route value, for example .../Receiving/GetReceivingOrder?orderNo=... for the single-order
    /// GET.
    /// </summary>
    [Route("api/v2/pelvilix/[controller]")]
    [ApiController, ApiExplorerSettings(IgnoreApi = false)]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Source of every caller-specific value used in this controller: username, user id,
        /// company id, and the company record whose EnableDebugMode and EnableUOMConversion flags
        /// change behaviour. Actions call it again each time they need a value rather than keeping
        /// copies in fields.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Is handed the request payload by several write actions, together with the HttpContext,
        /// the caller's company id, user id, username and a label naming the action.
        /// </summary>
        private ILocalDataService _localDataService;
        /// <summary>
        /// Only the user service comes from dependency injection; the local data service is built
        /// here with its parameterless constructor, so each controller instance, and with ASP.NET
        /// Core's default activation each request, gets its own LocalDataService.
        /// </summary>
        public ReceivingController(IUserService userService)
        {
            _userService = userService;
            _localDataService = new LocalDataService();
        }

        /// <summary>
        /// Returns every receiving header that is active and not yet received, closed or cancelled,
        /// as a flat Orders list; the query filters on those four flags, with no order number or
        /// warehouse taken from the request.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns authentication token after successful login")]
        [Route("GetAllReceivingOrders"), HttpGet]
        public async Task<JsonResult> GetAllReceivingOrders()
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            // Built before the access check so both the denial branch and the empty-result branch
            // can log with the same controller name, client IP, username and action label; Log is
            // called here only when the company has EnableDebugMode on.
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllReceivingOrders" };
            // Read access on the Receiving controller type is required; the connection's remote IP
            // is passed along with the identity values.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // ToListAsync runs the query once and returns the matching rows, so the loop
                    // below works on in-memory entities and maps header fields without further
                    // queries.
                    var receivingOrders = await db.a_receiving.Where(x => x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    if (receivingOrders != null)
                    {
                        List<JsonItemOrder> orderList = new List<JsonItemOrder>();

                        foreach (Cyrivel.Data.Model.a_receiving po in receivingOrders)
                        {
                            // Each header becomes a JsonItemOrder; IsCompleted is filled from
                            // IsGenerated, not from IsReceived, so clients see the generated flag
                            // under that name.
                            JsonItemOrder porder = new JsonItemOrder()
                            {
                                OrderNo = po.ReceivingRefNo,
                                CreatedDate = po.CreatedDate,
                                Remark = po.Remark,
                                IsClosed = po.IsClosed,
                                IsCompleted = po.IsGenerated,
                                IsPosted = po.IsPosted
                            };
                            orderList.Add(porder);
                        }

                        resp.Orders = orderList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";

                        // Error lines go to the log only for companies with EnableDebugMode;
                        // otherwise the failure is reported solely through the response.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up one open receiving order by the reference number in the query string,
        /// restricted to the caller's company, and returns it in Order rather than Orders; a
        /// missing, inactive, received, closed or cancelled order all produce the same "No order
        /// found" reply.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder"), HttpGet]
        public async Task<JsonResult> GetReceivingOrder(string orderNo)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetReceivingOrder" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The company id is read into a local first so the LINQ to Entities expression
                    // compares against a captured value, which the provider sends as a parameter,
                    // instead of a service method call it would have to translate.
                    var userCompanyId = _userService.GetUserCompanyId();
                    // FirstOrDefaultAsync yields null when no row meets every condition; with no
                    // ordering, if two rows in one company share the reference number, the
                    // database decides which one comes back.
                    var po = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled);
                    if (po != null)
                    {
                        JsonItemOrder order = new JsonItemOrder()
                        {
                            OrderNo = po.ReceivingRefNo,
                            CreatedDate = po.CreatedDate,
                            Remark = po.Remark,
                            IsClosed = po.IsClosed,
                            IsCompleted = po.IsGenerated,
                            IsPosted = po.IsPosted
                        };

                        resp.Order = order;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Same lookup as GetReceivingOrder but scoped by warehouse instead of company, with the
        /// order number and warehouse read from a PUT body. IsClosed is not part of this filter, so
        /// a closed order that is otherwise open still comes back, with IsClosed true in the reply.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderByLoc"), HttpPut]
        public async Task<JsonResult> GetReceivingOrderByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetReceivingOrderByLoc" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // StandardHelper.GetWarehouse resolves the warehouse from the query's
                    // Warehouse object; a null result ends the request early with the requested
                    // code in the message, before any order query runs.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }

                    // Matches on the resolved WarehouseId rather than the client's code, together
                    // with active, not received and not cancelled.
                    var po = await db.a_receiving.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId &&
                      x.ReceivingRefNo == query.OrderNo && x.IsActive && !x.IsReceived && !x.IsCancelled);
                    if (po != null)
                    {
                        JsonItemOrder order = new JsonItemOrder()
                        {
                            OrderNo = po.ReceivingRefNo,
                            CreatedDate = po.CreatedDate,
                            Remark = po.Remark,
                            IsClosed = po.IsClosed,
                            IsCompleted = po.IsGenerated,
                            IsPosted = po.IsPosted,
                        };

                        resp.Order = order;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the still-open lines of one order in the caller's company. The header query
        /// leaves IsReceived out so that a fully received order can be told apart ("completed
        /// receiving") from one that does not match at all ("Order not found").
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderDetails"), HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetails(string orderNo)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetReceivingOrderDetails" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    Cyrivel.Data.Model.a_receiving po = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsClosed && !x.IsCancelled);

                    if (po != null)
                    {
                        if (!po.IsReceived)
                        {
                            // Lines are taken from the header's a_receiving_detail collection and
                            // filtered in memory: only active lines with quantity still to receive
                            // stay. For example Qty 10 with ReceivedQty 10 is dropped, while Qty
                            // 10 with ReceivedQty 4 stays and is reported with OrderQty 6.
                            var pod = po.a_receiving_detail.Where(x => x.IsActive && ((x.Qty - x.ReceivedQty) > 0)).ToList();

                            if (pod != null)
                            {
                                List<JsonItemOrderDetails> orderDetailList = new List<JsonItemOrderDetails>();

                                foreach (a_receiving_detail pd in pod)
                                {
                                    // OrderQty carries the remaining quantity, Qty minus
                                    // ReceivedQty, while GeneratedQty, ReceivedQty and
                                    // DiscrepancyQty are passed through unchanged; item code,
                                    // description, FA flag and UOM code come from the line's item
                                    // master and UOM navigations.
                                    JsonItemOrderDetails orderDetails = new JsonItemOrderDetails()
                                    {
                                        OrderNo = po.ReceivingRefNo,
                                        OrderQty = pd.Qty - pd.ReceivedQty,
                                        GeneratedQty = pd.GeneratedQty,
                                        ReceivedQty = pd.ReceivedQty,
                                        DiscrepancyQty = pd.DiscrepancyQty,
                                        ItemMasterId = pd.a_item_master.ItemMasterId,
                                        ItemMasterCode = pd.a_item_master.Code,
                                        Description = pd.a_item_master.Description,
                                        ItemUomCode = pd.a_item_uom.Code,
                                        Remark = pd.Remark,
                                        LineNo = pd.LineNo,
                                        IsFA = pd.a_item_master.isFA
                                    };
                                    orderDetailList.Add(orderDetails);
                                }

                                resp.Details = orderDetailList;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Details not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order/orders completed receiving";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the serials still waiting to be received on one order of the caller's company.
        /// Unlike GetReceivingOrderDetails, a received order fails the lookup and reports "Order
        /// not found", and closed orders are not excluded by the filter.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderSerials"), HttpGet]
        public async Task<JsonResult> GetReceivingOrderSerials(string orderNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetReceivingOrderSerials" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    Cyrivel.Data.Model.a_receiving po = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsCancelled);

                    if (po != null)
                    {
                        // Same remaining-quantity filter as the detail endpoint: only active lines
                        // whose Qty exceeds ReceivedQty contribute serials.
                        var pod = po.a_receiving_detail.Where(x => x.IsActive && ((x.Qty - x.ReceivedQty) > 0)).ToList();
                        if (pod != null)
                        {
                            List<JsonItemSerial> serialList = new List<JsonItemSerial>();

                            foreach (a_receiving_detail pd in pod)
                            {
                                // A receiving serial is listed only if it is active, printed, and
                                // not yet received, put away or flagged as a discrepancy, so
                                // serials whose labels have not been printed stay out of the list.
                                var psn = pd.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();

                                if (psn != null)
                                {
                                    foreach (a_receiving_serial sn in psn)
                                    {
                                        // Serial number, encoded EPC, item code, description and
                                        // UOM code come through the linked a_item_serial, while
                                        // Qty is the receiving serial's own quantity.
                                        JsonItemSerial serial = new JsonItemSerial
                                        {
                                            SerialNo = sn.a_item_serial.Serial,
                                            EpcNo = sn.a_item_serial.EncodedEPC,
                                            Qty = sn.Qty,
                                            ItemMasterCode = sn.a_item_serial.a_item_master.Code,
                                            Description = sn.a_item_serial.a_item_master.Description,
                                            ItemUomCode = sn.a_item_serial.a_item_uom.Code,
                                    };

                                        serialList.Add(serial);
                                    }
                                }
                            }

                            // Success is set true after the loops whatever the number of serials
                            // collected, including none.
                            resp.Success = true;
                            resp.SerialNos = serialList;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Hands the whole query to Logics.Receiving.GetReceivingOrderSerials and only reshapes the
        /// receiving serials it returns; there is no not-found branch, so an empty result comes
        /// back as Success with an empty SerialNos list.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerials"), HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerials(JsonOrderQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderSerials" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var psn = Logics.Receiving.GetReceivingOrderSerials(query, true);
                resp.Success = true;
                // DisplayQty depends on the company's EnableUOMConversion flag: when on, the
                // serial quantity is divided by the UOM Multiplier, e.g. Qty 24 with Multiplier 12
                // shows 2; when off, DisplayQty equals Qty. The company record is fetched again
                // for each serial inside this projection.
                resp.SerialNos = psn.Select(x => new JsonSerial()
                {
                    ItemSerialId = x.a_item_serial.ItemSerialId,
                    SerialNo = x.a_item_serial.Serial,
                    EpcNo = x.a_item_serial.EncodedEPC,
                    Qty = x.Qty,
                    ItemMasterCode = x.a_item_serial.a_item_master.Code,
                    Description = x.a_item_serial.a_item_master.Description,
                    ItemUomCode = x.a_item_serial.a_item_uom.Code,
                    Weight = x.a_item_serial.Weight,
                    Remarks = x.a_item_serial.Remark,
                    DisplayQty = _userService.GetUserCompany().EnableUOMConversion ? x.Qty / x.a_item_serial.a_item_uom.Multiplier : x.Qty
                }).ToList();
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Collects open, printed serials for a list of order numbers that belong to one vendor in
        /// the caller's company, limited to the SKU and UOM pairs in DetailList. Orders are checked
        /// one at a time; the first order number that is not found among active, unclosed,
        /// uncancelled orders, or that is already received, ends the request with an error and
        /// discards the serials gathered so far.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByVendor"), HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderSerialsByCode" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The vendor is matched by code among active vendors; an unknown code returns
                    // at once with the code in the message and without a debug log line.
                    var vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.IsActive && x.Code == orderQuery.Vendor);
                    if (vendor == null)
                    {
                        resp.Success = false;
                        resp.Message = "Vendor: " + orderQuery.Vendor + " not found";
                        return new JsonResult(resp);
                    }
                    var userCompanyId = _userService.GetUserCompanyId();
                    // All of this vendor's orders for the company are loaded once, and each
                    // requested order number is then looked up in that list in memory, so headers
                    // need no query per order number.
                    var allPO = await db.a_receiving.Where(x => x.VendorId == vendor.VendorId && x.CompanyId == userCompanyId).ToListAsync();
                    List<JsonItemSerial> serialList = new List<JsonItemSerial>();

                    foreach (string orderNo in orderQuery.OrderList)
                    {
                        // Status conditions are applied in memory after loading; IsReceived is
                        // left out of this match so the branch below can report a received order
                        // with its own message.
                        a_receiving po = allPO.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);

                        if (po != null)
                        {
                            if (!po.IsReceived)
                            {
                                // filter selected details
                                foreach (var orderDetail in orderQuery.DetailList)
                                {
                                    // For each requested SKU and UOM pair, only active lines of
                                    // this order with that item code, that UOM code and remaining
                                    // quantity above zero are used. If DetailList names the same
                                    // pair twice, the same lines are visited twice and their
                                    // serials are appended twice.
                                    var pod = po.a_receiving_detail.Where(x => x.IsActive && ((x.Qty - x.ReceivedQty) > 0) &&
                                            x.a_item_master.Code == orderDetail.ItemMasterCode && x.a_item_uom.Code == orderDetail.ItemUomCode).ToList();
                                    if (pod != null)
                                    {
                                        foreach (a_receiving_detail pd in pod)
                                        {
                                            // Same serial filter as GetReceivingOrderSerials:
                                            // active, printed, and not received, put away or
                                            // flagged as a discrepancy.
                                            var psn = pd.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy &&
                                            !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();

                                            if (psn != null)
                                            {
                                                foreach (a_receiving_serial sn in psn)
                                                {
                                                    JsonItemSerial serial = new JsonItemSerial
                                                    {
                                                        SerialNo = sn.a_item_serial.Serial,
                                                        EpcNo = sn.a_item_serial.EncodedEPC,
                                                        Qty = sn.Qty,
                                                        ItemMasterCode = sn.a_item_serial.a_item_master.Code,
                                                        Description = sn.a_item_serial.a_item_master.Description,
                                                        ItemUomCode = sn.a_item_serial.a_item_uom.Code,
                                                    };

                                                    serialList.Add(serial);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                                }
                                // Returning here drops every serial collected for earlier order
                                // numbers; the reply carries only the failure.
                                return new JsonResult(resp);
                            }
                        }

                        // if not found
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                    }

                    // Reached only when every order number in OrderList passed; an empty OrderList
                    // reaches it straight away with an empty SerialNos list.
                    resp.Success = true;
                    resp.SerialNos = serialList;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Works like GetMultiReceivingOrderSerialsByVendor but takes no vendor code: it loads all
        /// of the caller's company orders and returns the collected serials in a dictionary keyed
        /// by each order's vendor code, so serials from several vendors come back separated.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsGroupByVendor"), HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsGroupByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialByVendorResponse resp = new JsonItemSerialByVendorResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderSerialsByCode" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    // Every order of the caller's company is pulled into memory before the loop,
                    // however many order numbers were requested; matching by number and status
                    // then happens in memory.
                    var allPO = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();
                    Dictionary<string, List<JsonItemSerial>> jsonItemSerials = new Dictionary<string, List<JsonItemSerial>>();

                    foreach (string orderNo in orderQuery.OrderList)
                    {
                        a_receiving po = allPO.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);

                        if (po != null)
                        {
                            // An order with no linked vendor is filed under a blank key, so all
                            // such orders share one group in the reply.
                            string vendorCode = po.a_vendor == null ? "" : po.a_vendor.Code;

                            if (!po.IsReceived)
                            {
                                // filter selected details
                                foreach (var orderDetail in orderQuery.DetailList)
                                {
                                    var pod = po.a_receiving_detail.Where(x => x.IsActive && ((x.Qty - x.ReceivedQty) > 0) &&
                                            x.a_item_master.Code == orderDetail.ItemMasterCode && x.a_item_uom.Code == orderDetail.ItemUomCode).ToList();
                                    if (pod != null)
                                    {
                                        foreach (a_receiving_detail pd in pod)
                                        {
                                            var psn = pd.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy &&
                                            !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();

                                            if (psn != null)
                                            {
                                                foreach (a_receiving_serial sn in psn)
                                                {
                                                    JsonItemSerial serial = new JsonItemSerial
                                                    {
                                                        SerialNo = sn.a_item_serial.Serial,
                                                        EpcNo = sn.a_item_serial.EncodedEPC,
                                                        Qty = sn.Qty,
                                                        ItemMasterCode = sn.a_item_serial.a_item_master.Code,
                                                        Description = sn.a_item_serial.a_item_master.Description,
                                                        ItemUomCode = sn.a_item_serial.a_item_uom.Code,
                                                    };

                                                    // The first serial for a vendor creates that
                                                    // vendor's list; later serials for the same vendor,
                                                    // from this or other orders, are appended to it. For
                                                    // example two orders from one vendor with 2 and 3
                                                    // serials give one entry holding 5 serials.
                                                    if (jsonItemSerials.ContainsKey(vendorCode))
                                                    {
                                                        jsonItemSerials[vendorCode].Add(serial);
                                                    }
                                                    else
                                                    {
                                                        List<JsonItemSerial> jsonItemSerialsList = new List<JsonItemSerial>();
                                                        jsonItemSerialsList.Add(serial);
                                                        jsonItemSerials.Add(vendorCode, jsonItemSerialsList);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }

                        // if not found
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                    }

                    resp.Success = true;
                    resp.SerialNos = jsonItemSerials;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates a new receiving order and its lines from an integration payload. Checks run in
        /// this order: payload present, order number present, warehouse known, DocType Generate or
        /// Receiving, OrderDetails present, reference number unused, then each line's SKU and UOM.
        /// No receiving rows are written until the single SaveChangesAsync after the line loop, so
        /// a failure at any check leaves the order unsaved.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateReceivingOrderDoc"), HttpPost]
        public async Task<JsonResult> CreateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "CreateReceivingOrderDoc" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A null body goes straight to the final else with "Order information not
                    // found".
                    if (order != null)
                    {
                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            // The warehouse both places the order through WarehouseId and fixes
                            // its company: CompanyId on the header comes from the warehouse's
                            // entity group, not from the caller's company.
                            var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                            // compId is used for the creation log line, while error log lines use
                            // the caller's company id.
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            // Any other document type is rejected before the master tables are
                            // loaded; the type name appears in the message through string.Format.
                            if (order.DocType != ReceivingDocType.Generate && order.DocType != ReceivingDocType.Receiving)
                            {
                                resp.Success = false;
                                resp.Message = string.Format("Document type: {0} not found", order.DocType);
                                return new JsonResult(resp);
                            }

                            // check order details
                            if (order.OrderDetails != null)
                            {
                                // The whole item master and UOM tables are loaded once so each
                                // line's code lookup below is an in-memory search instead of a
                                // query per line.
                                var itemMasterList = await db.a_item_master.ToListAsync();
                                var uomMasterList = await db.a_item_uom.ToListAsync();

                                // Neither warehouse nor company is part of this condition, so the
                                // reference number must be unused among all active, uncancelled
                                // orders for creation to go ahead.
                                var receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && !x.IsCancelled && x.IsActive);

                                if (receivingOrder != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving order: " + order.OrderNo + " already created";
                                    return new JsonResult(resp);
                                }

                                // The header's ReceivingId has no stored value until it is saved;
                                // the lines below are attached through its a_receiving_detail
                                // collection, so Entity Framework sets their key when the whole
                                // graph is saved. IsAutoGenerated is set true and DocType is
                                // stored as the enum's name.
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

                                // create header
                                db.a_receiving.Add(receivingOrder);

                                // check details master code
                                foreach (var orderDetail in order.OrderDetails)
                                {
                                    // check sku or item master details
                                    var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                    // An unknown or inactive SKU returns immediately; because the
                                    // context is disposed without saving, the header added above
                                    // and lines added for earlier SKUs are discarded.
                                    if (itemMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                        return new JsonResult(resp);
                                    }
                                    // The UOM must belong to the matched item master as well as
                                    // carry the requested code and be active, so a UOM code that
                                    // exists only for another SKU is rejected.
                                    var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                    if (uomMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                        return new JsonResult(resp);
                                    }

                                    // create details
                                    var receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
                                    // Lines are keyed by item master and UOM, so a repeated SKU
                                    // and UOM pair in the payload is merged into one line. For
                                    // example two entries for the same pair with OrderQty 5 and 3
                                    // give a single line with Qty 8 and one line number.
                                    if (receivingDetail == null)
                                    {
                                        // LineNo is one more than the count of active lines
                                        // already in the collection, so in a new order the first
                                        // distinct pair gets 1, the second 2, and so on; merged
                                        // repeats do not take a number.
                                        receivingDetail = new a_receiving_detail
                                        {
                                            ReceivingId = receivingOrder.ReceivingId,
                                            ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = uomMaster.ItemUomId,
                                            Qty = orderDetail.OrderQty,
                                            LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1, // use active quantity as line no.
                                            IsActive = true,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = _userService.GetUserId()
                                        };

                                        receivingOrder.a_receiving_detail.Add(receivingDetail);
                                    }
                                    else
                                    {
                                        // update details
                                        receivingDetail.Qty += orderDetail.OrderQty;
                                    }
                                }
                                // The single save for header and lines; only after it succeeds are
                                // the creation log line written and the payload handed to the
                                // local data service.
                                await db.SaveChangesAsync();
                                Logger.Log(compId, ControllerType.Receiving.ToString(), "Order Creared [Order No: " + receivingOrder.ReceivingRefNo + "]");

                                _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), order, _userService.GetUsername(), "CreateReceivingOrderDoc");
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order details not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                        }
                        // Success is inferred from an empty Message: each failure branch that can
                        // reach this point sets a message, so arriving here without one means the
                        // save path completed.
                        if (string.IsNullOrEmpty(resp.Message))
                        {
                            resp.Success = true;
                            resp.Message = " Order created";
                        }
                        // This debug line is written for success and failure alike, with the same
                        // Error prefix as the failure lines.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order information not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Applies one of three changes to an existing, still-editable receiving order, chosen by
        /// UpdateType: Update replaces the remark and merges lines, Closed closes the order and
        /// retires what was never received, and Cancel retires everything. The order must match
        /// number, DocType and warehouse, and be active, not generated, not closed and not
        /// cancelled; otherwise nothing changes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrderDoc"), HttpPost]
        public async Task<JsonResult> UpdateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateReceivingOrderDoc" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Update.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    if (order != null)
                    {
                        var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        // Unlike the create path, a rejected document type is also written to the
                        // debug log here before returning.
                        if (order.DocType != ReceivingDocType.Generate && order.DocType != ReceivingDocType.Receiving)
                        {
                            resp.Success = false;
                            resp.Message = string.Format("Document type: {0} not found", order.DocType);
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        // DocType is compared as the enum's string form, matching how
                        // CreateReceivingOrderDoc stores it, so an order created as Generate
                        // cannot be changed through a Receiving request. Orders already flagged
                        // IsGenerated or IsClosed are excluded, which blocks any change after
                        // generation or closing.
                        var receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x =>
                            x.ReceivingRefNo == order.OrderNo && x.DocType == order.DocType.ToString() &&
                            !x.IsCancelled && x.IsActive && !x.IsGenerated && x.WarehouseId == wareHouse.WarehouseId && !x.IsClosed);

                        // recevingOrder doesnt exit
                        if (receivingOrder == null)
                        {
                            resp.Success = false;
                            resp.Message = "Receiving order: " + order.OrderNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        // check order details
                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            // adds order update
                            if (order.UpdateType == UpdateType.Update)
                            {
                                // update remarks
                                receivingOrder.Remark = order.Remark;
                                receivingOrder.UpdatedDate = DateTime.Now;
                                receivingOrder.UpdatedBy = _userService.GetUserId();
                                // Setting the state to Modified marks every scalar property of the
                                // header for update, so the save writes the whole row, including a
                                // Remark replaced by whatever the request sent, null included.
                                db.Entry(receivingOrder).State = System.Data.Entity.EntityState.Modified;

                                if (order.OrderDetails != null)
                                {
                                    // Master tables are loaded only when lines are supplied; an
                                    // Update without OrderDetails changes just the header remark
                                    // and update stamps.
                                    var itemMasterList = await db.a_item_master.ToListAsync();
                                    var uomMasterList = await db.a_item_uom.ToListAsync();

                                    // update details
                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        // check sku or item master details
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                        // A bad SKU or UOM returns without saving, so the remark
                                        // change and any lines merged earlier in this request are
                                        // discarded with the context.
                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                            return new JsonResult(resp);
                                        }
                                        var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                            return new JsonResult(resp);
                                        }

                                        // create details
                                        var receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
                                        // Existing lines are found by item master and UOM without
                                        // an IsActive condition, so a previously deactivated line
                                        // for the same pair is updated rather than a new line
                                        // being created.
                                        if (receivingDetail == null)
                                        {
                                            // New lines are added through db.a_receiving_detail
                                            // with the header's stored ReceivingId, since the
                                            // header already exists; LineNo follows the
                                            // active-count-plus-one rule, e.g. an order with 3
                                            // active lines gives the new line number 4.
                                            receivingDetail = new a_receiving_detail
                                            {
                                                ReceivingId = receivingOrder.ReceivingId,
                                                ItemMasterId = itemMaster.ItemMasterId,
                                                ItemUomId = uomMaster.ItemUomId,
                                                Qty = orderDetail.OrderQty,
                                                LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1, // use active quantity as line no.
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = _userService.GetUserId()
                                            };

                                            db.a_receiving_detail.Add(receivingDetail);
                                        }
                                        else
                                        {
                                            // update details
                                            receivingDetail.Qty += orderDetail.OrderQty;
                                            // The quantity is added before the cancel flag is
                                            // looked at, so a cancelled entry still changes Qty; a
                                            // negative OrderQty lowers the line, e.g. Qty 10 with
                                            // OrderQty -4 becomes 6. Cancelling then deactivates
                                            // the line and stamps who did it and when.
                                            if (orderDetail.IsCancelled)
                                            {
                                                receivingDetail.IsActive = false;
                                                receivingDetail.DeactivatedBy = _userService.GetUserId();
                                                receivingDetail.DeactivatedDate = DateTime.Now;
                                            }
                                        }
                                    }
                                }
                                // One save covers the header and all line changes made on the
                                // Update path.
                                await db.SaveChangesAsync();
                                Logger.Log(compId, ControllerType.Receiving.ToString(), "Order Updated [Order No: " + receivingOrder.ReceivingRefNo + "]");

                            }
                            // closed order update
                            else if (order.UpdateType == UpdateType.Closed)
                            {
                                // update recevingOrder header
                                receivingOrder.IsClosed = true;
                                receivingOrder.ClosedBy = _userService.GetUserId();
                                receivingOrder.ClosedDate = DateTime.Now;
                                // Closing flags the header and stamps who closed it and when; the
                                // loop below then visits every line of the order, active or not.
                                db.Entry(receivingOrder).State = System.Data.Entity.EntityState.Modified;

                                // update generated and received qty
                                foreach (var orderDetail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    // fully not generated and received
                                    if (orderDetail.GeneratedQty - orderDetail.ReceivedQty == orderDetail.GeneratedQty)
                                    {
                                        // The condition GeneratedQty - ReceivedQty == GeneratedQty
                                        // holds exactly when ReceivedQty is 0, whatever
                                        // GeneratedQty is: 5 - 0 == 5 deactivates the line, while
                                        // 5 - 2 == 3 leaves it active. Lines with nothing received
                                        // are retired, partly received lines keep their history.
                                        orderDetail.IsActive = false;
                                        orderDetail.DeactivatedBy = _userService.GetUserId();
                                        orderDetail.DeactivatedDate = DateTime.Now;
                                        db.Entry(orderDetail).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // update serials
                                    if (orderDetail.a_receiving_serial != null)
                                    {
                                        // update serial status and item serial status 
                                        foreach (var serial in orderDetail.a_receiving_serial.Where(x => !x.IsReceived).ToList())
                                        {
                                            // Only serials not yet received are retired; each
                                            // one's a_item_serial is deactivated too, which takes
                                            // it out of active-serial lookups such as the
                                            // duplicate check in CreatePairingSerial. Received
                                            // serials are left as they are.
                                            serial.IsActive = false;
                                            serial.DeactivatedBy = _userService.GetUserId();
                                            serial.DeactivatedDate = DateTime.Now;
                                            serial.a_item_serial.IsActive = false;
                                            db.Entry(serial).State = System.Data.Entity.EntityState.Modified;
                                        }
                                    }
                                    // update changes
                                    await db.SaveChangesAsync();
                                    // The save and the "Order Closed" log line sit inside the
                                    // per-line loop, so both run once per line; an order with
                                    // three lines writes three close entries.
                                    Logger.Log(compId, ControllerType.Receiving.ToString(), "Order Closed [Order No: " + receivingOrder.ReceivingRefNo + "]");
                                }
                            }
                            // cancel order update
                            else if (order.UpdateType == UpdateType.Cancel)
                            {
                                // update recevingOrder header
                                receivingOrder.IsCancelled = true;
                                receivingOrder.CancelledBy = _userService.GetUserId();
                                receivingOrder.CancelledDate = DateTime.Now;
                                // Cancelling flags the header and stamps who cancelled it and
                                // when, with the entry marked Modified so the whole row is
                                // written.
                                db.Entry(receivingOrder).State = System.Data.Entity.EntityState.Modified;

                                // deactivate details
                                foreach (var orderDetail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    // Unlike closing, cancelling deactivates every line regardless
                                    // of the quantities generated or received.
                                    orderDetail.IsActive = false;
                                    orderDetail.DeactivatedBy = _userService.GetUserId();
                                    orderDetail.DeactivatedDate = DateTime.Now;
                                    db.Entry(orderDetail).State = System.Data.Entity.EntityState.Modified;

                                    // update serials
                                    if (orderDetail.a_receiving_serial != null)
                                    {
                                        // update serial status and item serial status 
                                        foreach (var serial in orderDetail.a_receiving_serial.ToList())
                                        {
                                            // Every receiving serial on the line, received or not,
                                            // is deactivated together with its item serial.
                                            serial.IsActive = false;
                                            serial.DeactivatedBy = _userService.GetUserId();
                                            serial.DeactivatedDate = DateTime.Now;
                                            serial.a_item_serial.IsActive = false;
                                            db.Entry(serial).State = System.Data.Entity.EntityState.Modified;
                                        }
                                    }
                                }
                                // update changes
                                await db.SaveChangesAsync();
                                // One save after the loop covers the header, lines and serials of
                                // the cancellation.
                                Logger.Log(compId, ControllerType.Receiving.ToString(), "Order Cancelled [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else
                            {
                                // An unrecognised UpdateType makes no changes; the message set
                                // here also keeps the success text below from being applied.
                                resp.Success = false;
                                resp.Message = "Update type: " + order.UpdateType + " not found";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                        }
                        // As in the create path, an empty Message means success; the success text
                        // reads "Order created" for updates, closes and cancels alike.
                        if (string.IsNullOrEmpty(resp.Message))
                        {
                            resp.Success = true;
                            resp.Message = " Order created";
                        }

                        // The payload is passed to the local data service for every request that
                        // reaches this point, including one with an unrecognised update type.
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), order, _userService.GetUsername(), "UpdateReceivingOrderDoc");

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order information not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Forwards the query-string filters to Logics.Receiving.GetReceivingOrders with three
        /// fixed trailing arguments and maps each returned order into a JsonOrder. This list also
        /// carries OrderId, the receiving id that GetMultiReceivingOrderCartonDetails later accepts
        /// in its comma-separated Orders string. lastOrderId and orderPerLoad default to 0 when the
        /// query string omits them.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Updates session data if auto login selected")]
        [Route("GetAllReceivingOrdersByLoc"), HttpGet]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc(bool IsReceiving, int WarehouseId, string type, int lastOrderId = 0, int orderPerLoad = 0)
        {
            JsonOrderResponse resp = new JsonOrderResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllReceivingOrdersByLoc" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var receivingOrders = Logics.Receiving.GetReceivingOrders(WarehouseId, IsReceiving, type, lastOrderId, orderPerLoad, true, null, false);
                if (receivingOrders != null)
                {
                    // Mapping matches the other list endpoints, IsCompleted again coming from
                    // IsGenerated, with the receiving id added as OrderId.
                    resp.Orders = receivingOrders.Select(x => new JsonOrder()
                    {
                        OrderId = x.ReceivingId,
                        OrderNo = x.ReceivingRefNo,
                        CreatedDate = x.CreatedDate,
                        Remark = x.Remark,
                        IsClosed = x.IsClosed,
                        IsCompleted = x.IsGenerated,
                        IsPosted = x.IsPosted,
                    }).ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No orders found";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Gets open detail lines for several orders through
        /// Logics.Receiving.GetReceivingOrderDetails with fixed flags and returns them with display
        /// quantities. A null and an empty result are treated alike, as a failure carrying a
        /// completed-receiving message rather than a not-found one.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderDetails"), HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery query)
        {
            JsonDetailResponse resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderDetails" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var receivingOrderDetails = Logics.Receiving.GetReceivingOrderDetails(query, true, true, false, false, false);

                if (receivingOrderDetails != null && receivingOrderDetails.Count != 0)
                {
                    // Each line reports its remaining quantity both raw and in display units:
                    // OrderQty is Qty - ReceivedQty and DisplayQty divides that by the UOM
                    // Multiplier, e.g. Qty 36, ReceivedQty 12 and Multiplier 12 give OrderQty 24
                    // and DisplayQty 2. ReceivedQty is sent as 0, and a null TrackByRFID counts as
                    // not RFID-tracked.
                    resp.Details = receivingOrderDetails.Select(x => new JsonDetail()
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
                        IsRfid = x.a_item_master.TrackByRFID != null ? x.a_item_master.TrackByRFID : false,
                        Remark = x.Remark,
                        CtnNo = x.CtnNumber,
                        IsFA = x.a_item_master.isFA,
                        LineNo = x.LineNo
                    }).ToList();

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Selected order/orders compeleted receivibg";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns detail lines chosen by number: the body's Details string is a comma-separated
        /// list of integers handed to Logics.Receiving.GetDetailsByCode, and each line is mapped as
        /// in GetMultiReceivingOrderDetails.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetReceivingOrderDetailsBySku"), HttpPut]
        public async Task<JsonResult> GetReceivingOrderDetailsBySku(JsonOrderQuery details)
        {
            JsonDetailResponse resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Picking.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetReceivingOrderDetailsBySku" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // "3,7,9" becomes the list 3, 7, 9; an empty piece, such as the one a trailing
                // comma leaves, or any non-numeric piece makes int.Parse throw FormatException,
                // while spaces around a number are accepted.
                var receivingOrderDetails = Logics.Receiving.GetDetailsByCode(details.Details.Split(",").Select(int.Parse).ToList());

                if (receivingOrderDetails != null & receivingOrderDetails.Count != 0)
                {
                    resp.Success = true;
                    resp.Details = receivingOrderDetails.Select(x => new JsonDetail()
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
                        IsRfid = x.a_item_master.TrackByRFID != null ? x.a_item_master.TrackByRFID : false,
                        Remark = x.Remark,
                        CtnNo = x.CtnNumber,
                        IsFA = x.a_item_master.isFA,
                        LineNo = x.LineNo
                    }).ToList();
                }
                else
                {
                    // No message is set on this failure path, so the client gets only Success
                    // false.
                    resp.Success = false;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the serials behind selected detail lines through
        /// Logics.Receiving.GetReceivingOrderSerialsByDetail, adding the detail id and receiving
        /// serial id so the client can tie each serial back to its line. DisplayQty here divides by
        /// the UOM Multiplier unconditionally, without the company's UOM-conversion switch used by
        /// GetMultiReceivingOrderSerials.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByCode"), HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByCode(JsonOrderQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderSerialsByCode" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var psn = Logics.Receiving.GetReceivingOrderSerialsByDetail(query, true);
                // An empty result is reported as "Serials not found!" with Success false.
                if (psn.Count != 0)
                {
                    resp.Success = true;
                    resp.SerialNos = psn.Select(x => new JsonSerial()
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Summarises cartons across the selected orders with one SQL query run through Dapper on
        /// the Entity Framework context's connection, then tags each carton with a colour code by
        /// comparing its received and ordered totals.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderCartonDetails"), HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderCartonDetails(JsonOrderQuery query)
        {
            JsonDetailResponse resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderCartonDetails" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Dapper's Query extension works on this DbConnection directly, opening it
                    // when it is closed and closing it again afterwards.
                    DbConnection conn = db.Database.Connection;
                    // Active lines of all selected orders are grouped by CtnNumber and each
                    // group's ReceivedQty and Qty sums are floored, so a carton spread over
                    // several lines or orders appears once. The aliases match JsonDetail property
                    // names so Dapper can map the columns, and lines with no carton number form
                    // one group of their own.
                    string sqlCmd = "select CtnNumber as CtnNo, floor(sum(ReceivedQty)) as ReceivedQty, floor(sum(Qty)) as OrderQty from a_receiving_detail" +
                        " where ReceivingId in @Orders and IsActive group by CtnNumber";
                    // Orders is a comma-separated list of receiving ids; Dapper expands the list
                    // parameter into one parameter per element for the IN clause, e.g. "4,5" runs
                    // with two ids. A non-numeric piece throws before the query runs.
                    var ctnList = conn.Query<JsonDetail>(sqlCmd, new { Orders = query.Orders.Split(",").Select(int.Parse).ToList() }).ToList();

                    if (ctnList != null && ctnList.Count != 0)
                    {
                        foreach (JsonDetail ctn in ctnList)
                        {
                            // Equal totals get the first colour code, more received than ordered
                            // the second, anything less the third; for example 10 of 10, 12 of 10
                            // and 4 of 10 fall into the three cases in that order.
                            if (ctn.ReceivedQty == ctn.OrderQty)
                            {
                                ctn.BoxColor = "#32CD32";
                            }
                            else if (ctn.ReceivedQty > ctn.OrderQty)
                            {
                                ctn.BoxColor = "#FF0000";
                            }
                            else
                            {
                                ctn.BoxColor = "#000000";
                            }
                        }

                        resp.Details = ctnList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Carton details not found!";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Records a receipt by passing the whole serial list to one of two logic-layer methods
        /// chosen by IsPairing, with no duplicate-submission check. Once the chosen method returns
        /// without throwing, Success is set true with a fixed message. This method answers the
        /// UpdateReceivingOrder_Old route, while the UpdateReceivingOrder route is answered by
        /// UpdateReceivingOrder_Dev.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder_Old"), HttpPost]
        public async Task<JsonResult> UpdateReceivingOrder(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // This logger type carries the company id itself and writes through LogWithConnAsync;
            // it records the full request and response as JSON when debug mode is on.
            Core.V2.Helpers.LogHelper LoggerV2 = new Core.V2.Helpers.LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateReceivingOrder", CompId = _userService.GetUserCompanyId() };
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateReceivingOrder" };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                // Task.Run with a discarded task lets the request go on without waiting for the
                // log write, and an exception inside that task is not seen by this request. The
                // payload is serialised with Newtonsoft.Json inside the task.
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Transfer.ToString(), new List<string>() { (receivingList.IsPairing ? "Pelvilix HHT Incoming PO/ASN Receiving " : "Pelvilix HHT Incoming DO/DN Receiving ") + JsonConvert.SerializeObject(receivingList) });
                });
            }
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Update.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                if (receivingList.IsPairing)
                {
                    resp = await Logics.Receiving.UpdatePelvilixPairingSerials_Dev(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                }
                else
                {
                    resp = await Logics.Receiving.UpdateNonVSFATransfer_P2(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                }
                // Success and Message are overwritten after the call, replacing whatever the logic
                // method put in resp.
                resp.Success = true;
                resp.Message = "Serials have done receiving";
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

            }

            // The outgoing log serialises resp as finally set, including the Success value
            // assigned above.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Transfer.ToString(), new List<string>() { (receivingList.IsPairing ? "Pelvilix HHT Outgoing PO/ASN Receiving " : "Pelvilix HHT Outgoing DO/DN Receiving ") + JsonConvert.SerializeObject(resp) });
                });
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Answers the UpdateReceivingOrder route. The submission id is first checked with
        /// StandardHelper.CheckDuplicateSubmission; only the results "0" and "3" let the request
        /// run, and the submission is then logged with status "1" before the logic call and "2"
        /// after it. Any other result returns Success true with a "submitted for processing"
        /// message and does nothing more.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder"), HttpPost]
        public async Task<JsonResult> UpdateReceivingOrder_Dev(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            Core.V2.Helpers.LogHelper LoggerV2 = new Core.V2.Helpers.LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateReceivingOrder", CompId = _userService.GetUserCompanyId() };
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateReceivingOrder" };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Transfer.ToString(), new List<string>() { (receivingList.IsPairing ? "Pelvilix HHT Incoming PO/ASN Receiving " : "Pelvilix HHT Incoming DO/DN Receiving ") + JsonConvert.SerializeObject(receivingList) });
                });
            }
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Update.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var isDuplicate = Core.V2.Helpers.StandardHelper.CheckDuplicateSubmission(receivingList.SubmissionId);
                if (isDuplicate == "0" || isDuplicate == "3")
                {
                    // The "1" record is written before the work; if the logic call throws, the "2"
                    // record after it is never written.
                    Core.V2.Helpers.StandardHelper.LogSubmission(receivingList.SubmissionId, _userService.GetUserId(), "1");
                    // IsNormalPairing is tested before IsPairing, so a payload with both flags set
                    // takes the ...Type2_Dev pairing method; only when both are false does the
                    // non-pairing transfer method run.
                    if (receivingList.IsNormalPairing)
                    {
                        resp = await Logics.Receiving.UpdatePelvilixPairingSerialsType2_Dev(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                    }
                    else if (receivingList.IsPairing)
                    {
                        resp = await Logics.Receiving.UpdatePelvilixPairingSerials_Dev(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                    }
                    else
                    {
                        resp = await Logics.Receiving.UpdateNonVSFATransfer_P2(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                    }
                    Core.V2.Helpers.StandardHelper.LogSubmission(receivingList.SubmissionId, _userService.GetUserId(), "2");
                    // As on the other route, Success and Message are overwritten after the call,
                    // replacing the logic method's own values.
                    resp.Success = true;
                    resp.Message = "Serials have done receiving";
                }
                else
                {
                    resp.Success = true;
                    resp.Message = "Data has been submitted for processing.";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    // The log label still follows IsPairing alone, so a normal-pairing payload
                    // with IsPairing false is labelled with the non-pairing text.
                    await LoggerV2.LogWithConnAsync(TransactionType.Transfer.ToString(), new List<string>() { (receivingList.IsPairing ? "Pelvilix HHT Outgoing PO/ASN Receiving " : "Pelvilix HHT Outgoing DO/DN Receiving ") + JsonConvert.SerializeObject(resp) });
                });
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same flow as UpdateReceivingOrder_Dev, with the same duplicate-submission guard, branch
        /// order and logging; the only difference is the non-pairing path, which calls
        /// UpdateNonVSFATransfer_Dev instead of UpdateNonVSFATransfer_P2.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder_V2"), HttpPost]
        public async Task<JsonResult> UpdateReceivingOrder_Dev_V2(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            Core.V2.Helpers.LogHelper LoggerV2 = new Core.V2.Helpers.LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateReceivingOrder", CompId = _userService.GetUserCompanyId() };
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateReceivingOrder" };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Transfer.ToString(), new List<string>() { (receivingList.IsPairing ? "Pelvilix HHT Incoming PO/ASN Receiving " : "Pelvilix HHT Incoming DO/DN Receiving ") + JsonConvert.SerializeObject(receivingList) });
                });
            }
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Update.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var isDuplicate = Core.V2.Helpers.StandardHelper.CheckDuplicateSubmission(receivingList.SubmissionId);
                if (isDuplicate == "0" || isDuplicate == "3")
                {
                    Core.V2.Helpers.StandardHelper.LogSubmission(receivingList.SubmissionId, _userService.GetUserId(), "1");
                    if (receivingList.IsNormalPairing)
                    {
                        resp = await Logics.Receiving.UpdatePelvilixPairingSerialsType2_Dev(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                    }
                    else if (receivingList.IsPairing)
                    {
                        resp = await Logics.Receiving.UpdatePelvilixPairingSerials_Dev(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                    }
                    else
                    {
                        resp = await Logics.Receiving.UpdateNonVSFATransfer_Dev(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                    }
                    Core.V2.Helpers.StandardHelper.LogSubmission(receivingList.SubmissionId, _userService.GetUserId(), "2");
                    resp.Success = true;
                    resp.Message = "Serials have done receiving";
                }
                else
                {
                    resp.Success = true;
                    resp.Message = "Data has been submitted for processing.";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Transfer.ToString(), new List<string>() { (receivingList.IsPairing ? "Pelvilix HHT Outgoing PO/ASN Receiving " : "Pelvilix HHT Outgoing DO/DN Receiving ") + JsonConvert.SerializeObject(resp) });
                });
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Registers new serials straight into stock for one SKU and UOM taken from
        /// receivingList.Master: each serial becomes a received a_item_serial in the bin that
        /// StandardHelper.GetStagingBinLocationId returns for the warehouse, the warehouse, bin,
        /// zone and company item-master totals grow by its quantity, and a serial transaction is
        /// written. The request stops before any insert when the warehouse, that bin, the SKU or
        /// the UOM is not found, or when an incoming serial number already exists as an active
        /// serial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreatePairingSerial"), HttpPost]
        public async Task<JsonResult> CreatePairingSerial(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "CreatePairingSerial" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var serialList = receivingList.ItemSerialList;
                    // The entire a_item_serial table is loaded so the duplicate check below can
                    // run in memory against every stored serial.
                    var serials = await db.a_item_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }
                    // compId from the warehouse's entity group is used for the per-serial debug
                    // log lines, while error lines use the caller's company id.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // A null list ends with "No items found"; an empty but non-null list passes
                    // every check, inserts nothing and still reports success. The bin check that
                    // follows is what the .Value call on the same lookup during insertion relies
                    // on.
                    if (serialList != null)
                    {
                        // check receiving bin
                        if (StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false) != null)
                        {

                            // The item master is matched by code among active masters, and the UOM
                            // must be active and belong to that master.
                            var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemMasterCode && x.IsActive);
                            if (itemMaster != null)
                            {
                                var uomMaster = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemUomCode && x.IsActive && x.ItemMasterId == itemMaster.ItemMasterId);
                                if (uomMaster != null)
                                {
                                    // One transaction id, the current local time formatted down to
                                    // milliseconds as 17 digits, is shared by every serial written
                                    // in this call, so all their transaction rows carry the same
                                    // id.
                                    var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                    // Finds the first incoming serial whose number matches an
                                    // active stored Serial; only that one is named in the error,
                                    // and nothing is inserted.
                                    var existingSerial = serialList.FirstOrDefault(s => serials.Any(x => x.Serial == s.SerialNo && x.IsActive));
                                    if (existingSerial != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + existingSerial.SerialNo + " already exists";
                                        return new JsonResult(resp);
                                    }

                                    foreach (var serial in serialList)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Pairing Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                                        }
                                        // Serial and EncodedEPC both take the incoming serial
                                        // number; the serial is created already received by the
                                        // caller, with PrintedCount 0, in the bin from
                                        // GetStagingBinLocationId, which is looked up again for
                                        // every serial.
                                        a_item_serial newSerial = new a_item_serial
                                        {
                                            Serial = serial.SerialNo,
                                            EncodedEPC = serial.SerialNo,
                                            Qty = serial.Qty,
                                            IsReceived = true,
                                            ReceivedBy = _userService.GetUserId(),
                                            ReceivedDate = DateTime.Now,
                                            BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false).Value,
                                            ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = uomMaster.ItemUomId,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = DateTime.Now,
                                            PrintedCount = 0,
                                            IsActive = true
                                        };

                                        db.a_item_serial.Add(newSerial);
                                        // Saving each serial on its own gives newSerial its stored
                                        // ItemSerialId before the transaction record below uses
                                        // it, and also means serials saved before a later failure
                                        // stay saved. The summary calls that follow derive
                                        // warehouse, zone and company from the new serial's bin.
                                        await db.SaveChangesAsync();

                                        // update summary
                                        // warehouse                            
                                        InventoryHelper.UpdateWarehouseSummary(StandardHelper.GetWarehouseIdByBin(newSerial.BinId),
                                                                               newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);

                                        // bin
                                        InventoryHelper.UpdateBinSummary(newSerial.BinId, newSerial.ItemMasterId.Value,
                                                    newSerial.ItemUomId.Value, newSerial.Qty);

                                        // zone
                                        InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value,
                                                    newSerial.ItemUomId.Value, newSerial.Qty);

                                        // item master
                                        InventoryHelper.UpdateItemMasterSummary(StandardHelper.GetCompanyIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value,
                                                    newSerial.ItemUomId.Value, newSerial.Qty);

                                        // update transaction
                                        InventoryHelper.UpdateSerialTransaction(transactionId, "Ad-Hoc Pairing", newSerial.ItemSerialId, newSerial.IsPallet ? newSerial.Packages.Value : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Received, newSerial.ItemSerialId);
                                    }

                                    // Success is set only after every serial has been inserted and
                                    // its totals and transaction written.
                                    resp.Success = true;
                                    resp.Message = "Serials have done receiving";
                                    _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), receivingList, _userService.GetUsername(), "CreatePairingSerial");
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Item UOM: " + receivingList.ReceivingDetail.ItemUomCode + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Item code: " + receivingList.ReceivingDetail.ItemMasterCode + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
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
                                Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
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
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Passes a receiving payload to Logics.Receiving.UpdateVSFATransfer_P2 and returns its
        /// response unchanged; access is checked as Transfer on the Sales controller type rather
        /// than Receiving. The debug log calls start LogWithConnAsync directly and discard the task
        /// instead of wrapping it in Task.Run.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderReceiving"), HttpPost]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDeliveryOrderReceiving" };
            Core.V2.Helpers.LogHelper LoggerV2 = new Core.V2.Helpers.LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDeliveryOrderReceiving", CompId = _userService.GetUserCompanyId() };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                // The call runs synchronously up to its first await, and the rest carries on
                // without the request waiting for it.
                _ = LoggerV2.LogWithConnAsync(TransactionType.Receiving.ToString(), new List<string>() { "Pelvilix HHT Incoming DO/DN Receiving " + JsonConvert.SerializeObject(receivingList) });
            }
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Transfer.ToString(), ControllerType.Sales.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = Logics.Receiving.UpdateVSFATransfer_P2(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = LoggerV2.LogWithConnAsync(TransactionType.Receiving.ToString(), new List<string>() { "Pelvilix HHT Outgoing DO/DN Receiving " + JsonConvert.SerializeObject(resp) });
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Adds the duplicate-submission guard used by UpdateReceivingOrder_Dev to the
        /// UpdateDeliveryOrderReceiving flow; unlike the other guarded actions it keeps the logic
        /// method's Success and Message instead of overwriting them.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderReceiving_V2"), HttpPost]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving_V2(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDeliveryOrderReceiving" };
            Core.V2.Helpers.LogHelper LoggerV2 = new Core.V2.Helpers.LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDeliveryOrderReceiving", CompId = _userService.GetUserCompanyId() };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = LoggerV2.LogWithConnAsync(TransactionType.Receiving.ToString(), new List<string>() { "Pelvilix HHT Incoming DO/DN Receiving " + JsonConvert.SerializeObject(receivingList) });
            }
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Transfer.ToString(), ControllerType.Sales.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var isDuplicate = Core.V2.Helpers.StandardHelper.CheckDuplicateSubmission(receivingList.SubmissionId);
                if (isDuplicate == "0" || isDuplicate == "3")
                {
                    Core.V2.Helpers.StandardHelper.LogSubmission(receivingList.SubmissionId, _userService.GetUserId(), "1");
                    // Status "1" is recorded before and "2" after the logic call, so a throwing
                    // call leaves only the first record.
                    resp = Logics.Receiving.UpdateVSFATransfer_P2(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                    Core.V2.Helpers.StandardHelper.LogSubmission(receivingList.SubmissionId, _userService.GetUserId(), "2");
                }
                else
                {
                    resp.Success = true;
                    resp.Message = "Data has been submitted for processing.";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = LoggerV2.LogWithConnAsync(TransactionType.Receiving.ToString(), new List<string>() { "Pelvilix HHT Outgoing DO/DN Receiving " + JsonConvert.SerializeObject(resp) });
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Hands putaway of the listed serials into one bin to Logics.Receiving.UpdateSerialBin
        /// under Putaway access, then reports success and stores the payload without inspecting any
        /// result of the call. BinCode must hold a whole number because it is parsed with int.Parse
        /// first; anything else throws FormatException before any putaway happens.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateSerialBin"), HttpPost]
        public async Task<JsonResult> UpdateSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateSerialBin" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                Logics.Receiving.UpdateSerialBin(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), int.Parse(putawayList.BinCode), putawayList);
                resp.Success = true;
                resp.Message = "Serials have done putaway";
                _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), putawayList, _userService.GetUsername(), "UpdateSerialBin");
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Normal Putaway", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Puts serials that arrived on transfer delivery orders away into one bin of the
        /// warehouse. For each serial it marks the matching delivery-order serial put away and adds
        /// its quantity to the line's PutawayQty, moves the stock totals from the old bin to the
        /// new one, writes a bin transaction, carries pallet children along, and flags the delivery
        /// order put away once every received quantity has been put away.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderSerialBin"), HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDeliveryOrderSerialBin" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // With automatic change detection off, Entity Framework sees property changes
                    // on tracked entities only after DetectChanges runs or an entry's state is
                    // set; that is why entries are marked Modified explicitly, and DetectChanges
                    // is called before the bin reference is reloaded and before the final save.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var serialList = putawayList.ItemSerialList;
                    // The whole a_item_serial, a_delivery_order and a_packing tables are loaded
                    // into this context, and all serial and order matching below happens in memory
                    // against these lists.
                    var serials = await db.a_item_serial.ToListAsync();
                    var deliveryOrders = await db.a_delivery_order.ToListAsync();
                    var packingList = await db.a_packing.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // check put to bin
                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    // The destination bin is looked up by code within the request's warehouse, so
                    // a code that exists only in another warehouse is rejected here.
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }

                    if (serialList != null)
                    {
                        // One transaction id is shared by every putaway transaction this call
                        // writes, while pallet children moved by UpdatePalletBin get ids of their
                        // own.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // A first pass rejects the request before any change if a serial names an
                        // active, uncancelled transfer delivery order but no active, received item
                        // serial with that number or EPC sits in this warehouse. Serials whose
                        // order number matches no such delivery order pass this check and are
                        // passed over in the second pass.
                        foreach (var serial in serialList)
                        {
                            // A serial matches by Serial number, or by EncodedEPC when the client
                            // sent an EPC; a null EpcNo never matches on EPC.
                            if (deliveryOrders.Any(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer) && !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId))
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return new JsonResult(resp);
                            }
                        }
                        foreach (var serial in serialList)
                        {
                            // check delivery order
                            var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);
                            if (deliveryOrder != null)
                            {
                                // check serials
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Transfer Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }
                                    // The first line of the order for the same item master with
                                    // Qty above PutawayQty is used, e.g. a line at Qty 10 and
                                    // PutawayQty 10 is passed over for the next; UOM is not part
                                    // of this match.
                                    var orderDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && (x.Qty - x.PutawayQty) > 0);
                                    if (orderDetail != null)
                                    {
                                        a_delivery_order_serial pickedSerial;
                                        // Loose serials are found through the delivery-order
                                        // serial's picking serial, packaged ones through its
                                        // packing serial's picking serial; the null-conditional
                                        // makes rows of the other kind evaluate to null so they
                                        // never match. Only rows already received and not yet put
                                        // away qualify.
                                        if (!serial.IsPackage)
                                        {
                                            pickedSerial = orderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                        }
                                        else
                                        {
                                            pickedSerial = orderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                        }

                                        if (pickedSerial != null)
                                        {
                                            // The line's PutawayQty grows by the item serial's
                                            // Qty, e.g. 4 already put away plus a serial of 6
                                            // gives 10, after which this line is no longer chosen
                                            // for the same item.
                                            pickedSerial.a_delivery_order_detail.PutawayQty += sn.Qty;
                                            pickedSerial.IsPutaway = true;
                                            pickedSerial.PutawayDate = DateTime.Now;
                                            pickedSerial.PutawayBy = _userService.GetUserId();
                                            db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;
                                            // Saved at once, so the put-away flag is stored before
                                            // the stock totals below are changed.
                                            await db.SaveChangesAsync();

                                            // The origin bin is captured before BinId changes so
                                            // the bin transaction can record where the serial came
                                            // from.
                                            var originBin = sn.BinId;
                                            var originZone = sn.a_bin.ZoneId;

                                            // Stock moves in two halves: the quantity is
                                            // subtracted from the warehouse, bin and zone of the
                                            // current bin here, then added to those of the new bin
                                            // after the move. For a serial of 6 moving from bin A
                                            // to bin B in one warehouse, A loses 6, B gains 6 and
                                            // the warehouse total ends where it was; the
                                            // item-master total is left alone, since the quantity
                                            // only changes place.
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, -sn.Qty); // warehouse
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, -sn.Qty); // bin
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, -sn.Qty); // zone

                                            sn.BinId = bin.BinId;
                                            // DetectChanges registers the new BinId, then the
                                            // a_bin reference is reloaded so the additions below
                                            // read the new bin's zone and warehouse rather than
                                            // the old ones.
                                            db.ChangeTracker.DetectChanges();
                                            db.Entry(sn).Reference(x => x.a_bin).Load();

                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, sn.Qty); // warehouse
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, sn.Qty); // bin
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, sn.Qty); // zone

                                            // check temporary bin status. clear the temporary bin status
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0,
                                                originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Putaway, pickedSerial.DeliveryOrderSerialId);

                                            // This putaway log line is written whether or not
                                            // debug mode is on.
                                            Logger.Log(compId, "Transfer Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; Location: " + sn.a_bin.Code + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");

                                            // update pallet sn
                                            if (sn.IsPallet)
                                            {
                                                // For a pallet, its child serials are moved to the
                                                // same bin through UpdatePalletBin, which works in
                                                // its own context and recurses into nested pallets.
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }

                                // update delivery order putaway
                                if (!deliveryOrder.IsPutaway)
                                {
                                    // The order is flagged put away only after it is received or
                                    // closed and no line has ReceivedQty above PutawayQty; lines
                                    // at 10/10 and 5/5 complete it, while one at 10/8 keeps it
                                    // open.
                                    if (deliveryOrder.IsReceived || deliveryOrder.IsClosed)
                                    {
                                        bool isDetailNotYetPutaway = deliveryOrder.a_delivery_order_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);
                                        if (!isDetailNotYetPutaway)
                                        {
                                            deliveryOrder.IsPutaway = true;
                                            deliveryOrder.PutawayDate = DateTime.Now;
                                            db.Entry(deliveryOrder).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }
                                }
                            }
                        }
                        // With automatic detection off, this DetectChanges picks up changes still
                        // pending, such as the last serial's new BinId, so the final save writes
                        // them.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        resp.Success = true;
                        resp.Message = "Serials have done putaway";
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), putawayList, _userService.GetUsername(), "UpdateDeliveryOrderSerialBin");
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // discrepancy
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDiscrepancyOrdersByLoc"), HttpPut]
        public async Task<JsonResult> GetAllDiscrepancyOrdersByLoc(JsonOrderQuery query)
        {
            // Lists discrepancy orders of one warehouse for either receiving or putaway, chosen by
            // IsReceiving, returning number, creation date and remark for each. Access is checked
            // as Transfer on the Sales controller type.
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllDiscrepancyOrdersByLoc" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Transfer.ToString(), ControllerType.Sales.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    List<a_discrepancy> discrepancies = null;
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }

                    // For receiving an order must be active and not yet received, put away, closed
                    // or cancelled; for putaway only active, not put away and not cancelled, with
                    // the serial-level check below deciding which orders appear.
                    if (query.IsReceiving)
                    {
                        discrepancies = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    }
                    else
                    {
                        discrepancies = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                    }

                    if (discrepancies != null)
                    {
                        List<JsonItemOrder> orderList = new List<JsonItemOrder>();
                        if (query.IsReceiving)
                        {
                            foreach (var discrepancy in discrepancies)
                            {
                                JsonItemOrder porder = new JsonItemOrder()
                                {
                                    OrderNo = discrepancy.DiscrepancyRefNo,
                                    CreatedDate = discrepancy.CreatedDate,
                                    Remark = discrepancy.Remark,
                                };
                                orderList.Add(porder);
                            }
                        }
                        else
                        {
                            foreach (var discrepancy in discrepancies)
                            {
                                foreach (var discrepancyDetail in discrepancy.a_discrepancy_detail.ToList())
                                {
                                    // For putaway an order is listed only if some line has a
                                    // serial received but not yet put away, e.g. an order whose
                                    // serials are all still unreceived is left out. The break
                                    // leaves the line loop after the first such line, so each
                                    // order appears at most once.
                                    if (discrepancyDetail.a_discrepancy_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                    {
                                        JsonItemOrder porder = new JsonItemOrder()
                                        {
                                            OrderNo = discrepancy.DiscrepancyRefNo,
                                            CreatedDate = discrepancy.CreatedDate,
                                            Remark = discrepancy.Remark,
                                        };
                                        orderList.Add(porder);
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

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the serials of several discrepancy orders for receiving or putaway, chosen by
        /// IsReceiving. Each order number is checked in turn; one that does not match, or one
        /// already received in receiving mode, ends the request with an error and drops serials
        /// already collected.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiDiscrepancyOrderSerials"), HttpPut]
        public async Task<JsonResult> GetMultiDiscrepancyOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiDiscrepancyOrderSerials" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Transfer.ToString(), ControllerType.Sales.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // All discrepancy orders are loaded once, and order numbers are matched in
                    // memory.
                    var allDiscrepancyOrder = await db.a_discrepancy.ToListAsync();
                    List<JsonItemSerial> serialList = new List<JsonItemSerial>();

                    foreach (string orderNo in orderQuery.OrderList)
                    {
                        // This first lookup is replaced by one of the two mode-specific lookups
                        // that follow.
                        a_discrepancy discrepancyOrder = allDiscrepancyOrder.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsCancelled);

                        if (orderQuery.IsReceiving)
                        {
                            // Receiving mode excludes closed orders but not received ones, so a
                            // received order still reaches the IsReceived check below and gets its
                            // own message.
                            discrepancyOrder = allDiscrepancyOrder.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsClosed && !x.IsCancelled);
                        }
                        else
                        {
                            discrepancyOrder = allDiscrepancyOrder.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
                        }

                        if (discrepancyOrder != null)
                        {
                            // discrepancyReceiving validation
                            if (orderQuery.IsReceiving)
                            {
                                if (discrepancyOrder.IsReceived)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed receiving";
                                    return new JsonResult(resp);
                                }
                            }
                            // discrepancyPutaway validation
                            else
                            {
                                if (discrepancyOrder.IsPutaway)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed putaway";
                                    return new JsonResult(resp);
                                }
                            }

                            // filter selected details
                            List<a_discrepancy_detail> pod = null;
                            if (orderQuery.IsReceiving)
                            {
                                // Receiving mode keeps lines with DiscrepancyQty above ReceivedQty
                                // (5 against 3 leaves 2 to receive); putaway mode keeps lines with
                                // ReceivedQty above PutawayQty (3 against 1 leaves 2 to put away).
                                pod = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive && ((x.DiscrepancyQty - x.ReceivedQty) > 0)).ToList();
                            }
                            else
                            {
                                pod = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive && ((x.ReceivedQty - x.PutawayQty) > 0)).ToList();
                            }

                            if (pod != null)
                            {
                                foreach (a_discrepancy_detail pd in pod)
                                {
                                    List<a_discrepancy_serial> psn = null;
                                    if (orderQuery.IsReceiving)
                                    {
                                        // Receiving lists serials not yet received, putaway lists
                                        // serials received but not put away; both require the
                                        // serial to be active and not put away.
                                        psn = pd.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && !x.IsReceived).ToList();
                                    }
                                    else
                                    {
                                        psn = pd.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && x.IsReceived).ToList();
                                    }

                                    if (psn != null)
                                    {
                                        foreach (a_discrepancy_serial sn in psn)
                                        {
                                            // A discrepancy serial points at a delivery-order
                                            // serial that came either from a picking serial
                                            // directly or from a packing serial's picking serial.
                                            // PickingSerialId decides which path each field is
                                            // read from, and a non-null PackingSerialId marks the
                                            // entry as a package and supplies the package's
                                            // PackingSerial; Qty is the item serial's quantity.
                                            JsonItemSerial serial = new JsonItemSerial
                                            {
                                                OrderNo = discrepancyOrder.DiscrepancyRefNo,
                                                SerialNo = sn.a_delivery_order_serial.PickingSerialId != null ? sn.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial : sn.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                EpcNo = sn.a_delivery_order_serial.PickingSerialId != null ? sn.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC : sn.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                Qty = sn.a_delivery_order_serial.PickingSerialId != null ? sn.a_delivery_order_serial.a_picking_serial.a_item_serial.Qty : sn.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                ItemMasterCode = sn.a_delivery_order_serial.PickingSerialId != null ? sn.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Code : sn.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                Description = sn.a_delivery_order_serial.PickingSerialId != null ? sn.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Description : sn.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = sn.a_delivery_order_serial.PickingSerialId != null ? sn.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_uom.Code : sn.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                IsPackage = sn.a_delivery_order_serial.PackingSerialId != null ? true : false,
                                                PackageSerial = sn.a_delivery_order_serial.PackingSerialId != null ? sn.a_delivery_order_serial.a_packing_serial.a_packing.PackingSerial : null,
                                            };

                                            serialList.Add(serial);
                                        }
                                    }
                                }
                            }
                        }

                        // if not found
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                    }

                    resp.Success = true;
                    resp.SerialNos = serialList;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Receives discrepancy serials into the request warehouse's staging bin. A first pass
        /// checks every serial; the second marks the matching discrepancy serial received, adds its
        /// quantity to the line, clears the item serial's picked, issued and in-transit flags,
        /// moves it into the staging bin, raises the stock totals there, and marks the order
        /// received when nothing remains to receive.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderReceiving"), HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDiscrepancyOrderReceiving" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Transfer.ToString(), ControllerType.Sales.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Automatic change detection is off, as in the putaway paths, so Entity
                    // Framework sees property changes only where an entry is marked Modified or
                    // DetectChanges runs.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var serialList = receivingList.ItemSerialList;
                    // The whole item serial, discrepancy, packing and picking-serial tables are
                    // loaded into the context; matching below is done in memory against these
                    // lists.
                    var serials = await db.a_item_serial.ToListAsync();
                    var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                    var packingList = await db.a_packing.ToListAsync();
                    var pickingSerialList = await db.a_picking_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // The first pass fails the request before any change if a serial's
                        // discrepancy order is not found, or if no active, not-yet-received item
                        // serial with that number or EPC is found; the || short-circuits, so the
                        // order's navigation chain is read only when the order exists.
                        foreach (var serial in serialList)
                        {
                            var checkOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            // The warehouse checked here is that of the order behind the
                            // discrepancy's delivery order, not the request warehouse whose
                            // staging bin receives the serial below.
                            if (checkOrder == null || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == checkOrder.a_delivery_order.a_order.WarehouseId))
                            {
                                resp.Success = false;
                                resp.Message = checkOrder == null ? "Delivery order " + serial.OrderNo + " not found" : "Serial: " + serial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }

                        foreach (var serial in serialList)
                        {
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(compId, "Discrepancy Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                            }

                            // check delivery order
                            var discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            if (discrepancyOrder != null)
                            {
                                // The staging bin is looked up for each serial; without one the
                                // request stops, keeping changes already saved for earlier
                                // serials.
                                if (StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false) != null)
                                {
                                    // check serials
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == discrepancyOrder.a_delivery_order.a_order.WarehouseId);
                                    if (sn != null)
                                    {
                                        // The line is matched through its delivery-order line's
                                        // item master and must be active with DiscrepancyQty above
                                        // ReceivedQty, e.g. a line at 4 against 4 is passed over
                                        // for the next line of the same item.
                                        var orderDetail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive && (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                        if (orderDetail != null)
                                        {
                                            a_discrepancy_serial discrepancySerial;
                                            if (!serial.IsPackage)
                                            {
                                                discrepancySerial = orderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                discrepancySerial = orderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }

                                            // Discrepancy serials are found through the
                                            // delivery-order serial's picking serial or its
                                            // packing serial's picking serial, as chosen by
                                            // IsPackage; no match leaves this serial unchanged.
                                            if (discrepancySerial != null)
                                            {
                                                discrepancySerial.IsReceived = true;
                                                discrepancySerial.ReceivedDate = DateTime.Now;
                                                discrepancySerial.ReceivedBy = _userService.GetUserId();
                                                // The line's ReceivedQty grows by the item serial's
                                                // Qty, e.g. 2 received plus a serial of 2 gives 4,
                                                // which completes a line whose DiscrepancyQty is 4.
                                                discrepancySerial.a_discrepancy_detail.ReceivedQty += sn.Qty;
                                                db.Entry(discrepancySerial).State = System.Data.Entity.EntityState.Modified;
                                                // Saved at once, so the discrepancy serial and line
                                                // are stored before the item serial is moved.
                                                await db.SaveChangesAsync();
                                                // update serial details
                                                sn.IsReceived = true;
                                                // The item serial becomes received and drops its
                                                // picked, issued and in-transit flags before it is
                                                // placed in the staging bin.
                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;
                                                // originBin is kept so the bin transaction can
                                                // record where the serial came from.
                                                var originBin = sn.BinId;
                                                var originZone = sn.a_bin.ZoneId;
                                                var originWarehouse = sn.a_bin.a_zone.WarehouseId;
                                                // The destination is the request warehouse's staging
                                                // bin, read again with .Value; the null check above
                                                // is what guarantees a value.
                                                sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false).Value;
                                                // DetectChanges registers the new BinId, and the
                                                // reference reload makes a_bin point at the staging
                                                // bin so the totals below go to its zone, warehouse
                                                // and company.
                                                db.ChangeTracker.DetectChanges();
                                                db.Entry(sn).Reference(x => x.a_bin).Load();

                                                // update summary
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value,
                                                    sn.ItemUomId.Value, sn.Qty); // warehouse
                                                // Receipt only adds: the serial's quantity is added
                                                // to the staging bin, its zone, its warehouse and
                                                // the company's item-master total, with nothing
                                                // subtracted from the origin bin, unlike the putaway
                                                // paths that move totals out and back in.
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value,
                                                    sn.ItemUomId.Value, sn.Qty); // bin
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value,
                                                    sn.ItemUomId.Value, sn.Qty); // zone
                                                // The company for the item-master total is read
                                                // through bin, zone, warehouse, entity and entity
                                                // group.
                                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value,
                                                    sn.ItemUomId.Value, sn.Qty); // item master

                                                // update transaction
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0,
                                                    originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Discrepancy, discrepancySerial.DiscrepancySerialId);

                                                Logger.Log(compId, "Discrepancy Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");

                                                // update pallet sn
                                                if (sn.IsPallet)
                                                {
                                                    // A pallet's children are first flagged received
                                                    // like the pallet, then moved to the same staging
                                                    // bin; both helpers recurse into nested pallets.
                                                    UpdatePalletReceiving(sn.ItemSerialId);
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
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
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }

                                // check whether the discrepancy order completed receiving
                                bool isNotYetReceivedDetail = discrepancyOrder.a_discrepancy_detail.Any(x => (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                // The order counts as received when none of its lines has
                                // DiscrepancyQty above ReceivedQty, e.g. lines at 5/5 and 2/2
                                // complete it. The header changes are made without marking the
                                // entry Modified and reach the database through the DetectChanges
                                // before the final save.
                                if (!isNotYetReceivedDetail)
                                {
                                    discrepancyOrder.IsReceived = true;
                                    discrepancyOrder.ReceivedBy = _userService.GetUserId();
                                    discrepancyOrder.ReceivedDate = DateTime.Now;
                                    Logger.Log(compId, "Discrepancy Receiving", "Discrepancy Order Received [Order No: " + discrepancyOrder.DiscrepancyRefNo + "]");
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }
                        // Picks up pending changes such as order header flags and the last
                        // serial's bin before the closing save.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), receivingList, _userService.GetUsername(), "UpdateDiscrepancyOrderReceiving");
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Puts received discrepancy serials away into one bin of the warehouse. The flow mirrors
        /// UpdateDeliveryOrderSerialBin, but works on discrepancy orders and their lines and
        /// records the bin transactions under the Discrepancy type.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderSerialBin"), HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDiscrepancyOrderSerialBin" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var serialList = putawayList.ItemSerialList;
                    var serials = await db.a_item_serial.ToListAsync();
                    var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                    var packingList = await db.a_packing.ToListAsync();
                    var pickingSerialList = await db.a_picking_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // The destination bin is looked up by code within the request warehouse; a
                    // null result stops the request before any serial is looked at.
                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Receiving.ToString(), "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }

                    if (serialList != null)
                    {
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // The first pass requires, for each serial, an active, uncancelled
                        // discrepancy order with its order number and an active, received item
                        // serial with its number or EPC in the request warehouse; failing either
                        // returns before any change.
                        foreach (var serial in serialList)
                        {
                            bool orderFound = discrepancyOrders.Any(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            if (!orderFound || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId))
                            {
                                resp.Success = false;
                                resp.Message = !orderFound ? "Delivery order " + serial.OrderNo + " not found" : "Serial: " + serial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }

                        foreach (var serial in serialList)
                        {
                            var discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            if (discrepancyOrder != null)
                            {
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Discrepancy Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }
                                    // Lines are matched by the delivery-order line's item master
                                    // and must be active with ReceivedQty above PutawayQty, e.g. 3
                                    // against 1 has 2 left to put away.
                                    var orderDetail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive && (x.ReceivedQty - x.PutawayQty) > 0);
                                    if (orderDetail != null)
                                    {
                                        a_discrepancy_serial discrepancySerial;
                                        if (!serial.IsPackage)
                                        {
                                            // Only discrepancy serials already received and not
                                            // yet put away qualify, reached through the picking
                                            // serial or the packing serial's picking serial as in
                                            // the receiving path.
                                            discrepancySerial = orderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId && x.IsReceived && !x.IsPutaway);
                                        }
                                        else
                                        {
                                            discrepancySerial = orderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId && x.IsReceived && !x.IsPutaway);
                                        }

                                        if (discrepancySerial != null)
                                        {
                                            discrepancySerial.IsPutaway = true;
                                            discrepancySerial.PutawayDate = DateTime.Now;
                                            discrepancySerial.PutawayBy = _userService.GetUserId();
                                            // The line's PutawayQty grows by the item serial's
                                            // Qty, e.g. 1 plus a serial of 2 gives 3, closing out
                                            // a line that received 3.
                                            discrepancySerial.a_discrepancy_detail.PutawayQty += sn.Qty;
                                            db.Entry(discrepancySerial).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            // update serial details
                                            var originBin = sn.BinId;
                                            var originZone = sn.a_bin.ZoneId;

                                            // Same two-step move as the delivery putaway: subtract
                                            // from the current bin's warehouse, bin and zone,
                                            // reload the bin reference after BinId changes, then
                                            // add to the new bin's totals.
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value,
                                               sn.ItemUomId.Value, -sn.Qty); // warehouse
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, -sn.Qty); // bin
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, -sn.Qty); // zone

                                            sn.BinId = bin.BinId;
                                            db.ChangeTracker.DetectChanges();
                                            db.Entry(sn).Reference(x => x.a_bin).Load();

                                            // update summary
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, sn.Qty); // warehouse
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, sn.Qty); // bin
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value,
                                                sn.ItemUomId.Value, sn.Qty); // zone

                                            // update transaction
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0,
                                                originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Discrepancy, discrepancySerial.DiscrepancySerialId);

                                            Logger.Log(compId, "Discrepancy Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Location: " + sn.a_bin.Code + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");

                                            // update pallet sn
                                            if (sn.IsPallet)
                                            {
                                                // Pallet children follow the pallet into the same
                                                // bin through UpdatePalletBin.
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }

                                // update discrepancy order putaway
                                if (!discrepancyOrder.IsPutaway)
                                {
                                    // The order is flagged put away once it is received or closed
                                    // and no line has ReceivedQty above PutawayQty; these header
                                    // changes are saved by the DetectChanges and save after the
                                    // loop.
                                    if (discrepancyOrder.IsReceived || discrepancyOrder.IsClosed)
                                    {
                                        bool isDetailNotYetPutaway = discrepancyOrder.a_discrepancy_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);
                                        if (!isDetailNotYetPutaway)
                                        {
                                            discrepancyOrder.IsPutaway = true;
                                            discrepancyOrder.PutawayDate = DateTime.Now;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }
                        // Pending changes such as the last serial's new bin and the order flags
                        // are detected here so the final save writes them.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), putawayList, _userService.GetUsername(), "UpdateDiscrepancyOrderSerialBin");
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Under SalesReturn access, hands the list to a Logics.Receiving method, then reports
        /// success with a returned-serials message and stores the payload; any result of the call
        /// is not inspected.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdatePelvilixSerialBin"), HttpPut]
        public async Task<JsonResult> UpdatePelvilixSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdatePelvilixSerialBin" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.SalesReturn.ToString(), ControllerType.SalesReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                Logics.Receiving.UpdatePelvilixSerialBin(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), putawayList);
                resp.Success = true;
                resp.Message = "Serials succesfully returned";
                _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), putawayList, _userService.GetUsername(), "UpdatePelvilixSerialBin");
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Sales Return", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Registers serials under Migration access by passing the list to
        /// Logics.Receiving.RegisterSerial_P2 and returning its response as it comes back; in debug
        /// mode the request and response are logged as JSON under the Migration transaction type.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("RegisterSerial"), HttpPut]
        public async Task<JsonResult> RegisterSerial(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "RegisterSerial" };
            Core.V2.Helpers.LogHelper LoggerV2 = new Core.V2.Helpers.LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "RegisterSerial", CompId = _userService.GetUserCompanyId() };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Migration.ToString(), new List<string>() { "Pelvilix HHT Incoming Migration " + JsonConvert.SerializeObject(putawayList) });
                });
            }
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Migration.ToString(), ControllerType.Migration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = Logics.Receiving.RegisterSerial_P2(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), putawayList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Migration.ToString(), new List<string>() { "Pelvilix HHT Outgoing Migration " + JsonConvert.SerializeObject(resp) });
                });
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same flow as RegisterSerial, reached by POST instead of PUT, with the list going to a
        /// different registration method in Logics.Receiving; both loggers reuse the RegisterSerial
        /// action name.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("RegisterNikeSerial"), HttpPost]
        public async Task<JsonResult> RegisterNikeSerial(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "RegisterSerial" };
            Core.V2.Helpers.LogHelper LoggerV2 = new Core.V2.Helpers.LogHelper() { Controller = ControllerType.Receiving.ToString(), ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "RegisterSerial", CompId = _userService.GetUserCompanyId() };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Migration.ToString(), new List<string>() { "Pelvilix HHT Incoming Migration " + JsonConvert.SerializeObject(putawayList) });
                });
            }
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Migration.ToString(), ControllerType.Migration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = Logics.Receiving.RegisterSerialIxrovel_Dev(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), putawayList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Migration.ToString(), new List<string>() { "Pelvilix HHT Outgoing Migration " + JsonConvert.SerializeObject(resp) });
                });
            }
            return new JsonResult(resp);
        }

        // private methods
        private void UpdatePalletReceiving(long serialId)
        {
            // Marks every child of a pallet as received, clears its picked, issued and in-transit
            // flags, and recurses into children that are pallets themselves, so a whole pallet
            // tree follows its parent. It works in a context of its own, separate from the
            // caller's, loads the whole item serial table at each level and saves after every
            // child.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var serials = db.a_item_serial.ToList();
                var childSNList = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSNList)
                {
                    childSerial.IsReceived = true;
                    childSerial.IsPicked = false;
                    childSerial.IsIssued = false;
                    childSerial.IsTransferTransit = false;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Saving per child stores each child before its own children are visited in
                    // the recursive call.
                    db.SaveChanges();
                    if (childSerial.IsPallet)
                    {
                        UpdatePalletReceiving(childSerial.ItemSerialId);
                    }
                }
            }
        }

        /// <summary>
        /// Moves every child of a pallet into binId, recursing into nested pallets; for each child
        /// with an open receiving serial it also completes that serial's putaway, the line's
        /// PutawayQty and, when possible, the receiving order's putaway flag. Like
        /// UpdatePalletReceiving it runs in its own context and saves after each change.
        /// </summary>
        private void UpdatePalletBin(long serialId, int binId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The full table is loaded at every recursion level and children are found in
                // memory by ParentSerialId.
                var serials = db.a_item_serial.ToList();
                var childSNList = serials.Where(x => x.ParentSerialId == serialId).ToList();
                // Each call, including each recursive one, formats its own transaction id from the
                // current time, so children are recorded apart from the parent's transaction.
                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                foreach (var childSerial in childSNList)
                {
                    var originBin = childSerial.BinId;
                    // Only BinId changes for a child; this helper adjusts no stock totals, only
                    // writes the bin transaction below.
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    // goes into receiving putaway. it will contain in serial order
                    // update receiving order putaway
                    a_receiving_serial putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                    // A child with no open receiving serial is still moved but gets no putaway
                    // record and no transaction.
                    if (putawaySerial != null)
                    {
                        putawaySerial.IsPutaway = true;
                        putawaySerial.PutawayBy = _userService.GetUserId();
                        putawaySerial.PutawayDate = DateTime.Now;
                        // Reload reads the line's stored values before the increment, so the
                        // addition starts from what is in the database, including changes saved
                        // through other contexts in this request; e.g. stored 4 plus a child of 2
                        // saves 6.
                        db.Entry(putawaySerial.a_receiving_detail).Reload();
                        putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;
                        db.Entry(putawaySerial).State = System.Data.Entity.EntityState.Modified;
                        db.SaveChanges();

                        // check put away status
                        var receivingOrder = putawaySerial.a_receiving_detail.a_receiving;
                        // check whether receiving order no putaway
                        if (!receivingOrder.IsPutaway)
                        {
                            // The order completes only once it is received or closed and no active
                            // line has ReceivedQty above PutawayQty; active lines at 8/8 and 3/3
                            // complete it.
                            if (receivingOrder.IsReceived || receivingOrder.IsClosed)
                            {
                                bool IsRemainQtyNoZero = receivingOrder.a_receiving_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0 && x.IsActive);
                                // check whether process completed
                                if (!IsRemainQtyNoZero)
                                {
                                    receivingOrder.IsPutaway = true;
                                    receivingOrder.PutawayBy = _userService.GetUserId();
                                    receivingOrder.PutawayDate = DateTime.Now;
                                    receivingOrder.UpdatedBy = _userService.GetUserId();
                                    receivingOrder.UpdatedDate = DateTime.Now;
                                    db.Entry(receivingOrder).State = System.Data.Entity.EntityState.Modified;
                                    db.SaveChanges();
                                }
                            }
                        }

                        // The warehouse id is read from the child's bin after the move, and the
                        // package count is passed only for pallets.
                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", childSerial.ItemSerialId, childSerial.IsPallet ? childSerial.Packages.Value : 0,
                                originBin, childSerial.BinId, childSerial.Qty, childSerial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Putaway, putawaySerial.ReceivingSerialId);
                    }
                    // update pallet sn
                    if (childSerial.IsPallet)
                    {
                        // Nested pallets are moved to the same binId, each call loading the table
                        // afresh.
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }
    }
}
