/*
 * Serves read-only HTTP endpoints for receiving orders. They list open orders, fetch one order by
 * reference number or within a warehouse, list an order's outstanding detail lines, and list the
 * printed serials still waiting to be received for one order or for several orders of a vendor.
 * Every action follows the same path: build a LogHelper for the request, check API access for a
 * View action on the Receiving controller, open a fresh CyrivelDataEntities context, query
 * a_receiving and map the rows into Json response objects. Failures inside the try blocks come
 * back as Success false with a Message in the same JSON body, and are logged only when the
 * caller's company has EnableDebugMode set.
 */
using System;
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

namespace Cyrivel.Api.Controllers.V2.Standard
{
    [Route("api/v2/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Each action reads the username, company id and company settings from this service, both
        /// for the access check and for deciding whether to log.
        /// </summary>
        private readonly IUserService _userService;
        private ILocalDataService _localDataService;

        /// <summary>
        /// Only the user service is injected; the local data service is created directly in the
        /// constructor rather than resolved from the container.
        /// </summary>
        public ReceivingController(IUserService userService)
        {
            _userService = userService;
            _localDataService = new LocalDataService();
        }

        /// <summary>
        /// Lists every receiving order that is active and still open (not received, not closed, not
        /// cancelled) as header-only JsonItemOrder entries in resp.Orders; detail lines and
        /// ReceivingId are not part of these entries.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns authentication token after successful login")]
        [Route("GetAllReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrders()
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            // The logger is created before the try block, so controller, client IP, username and
            // action name are fixed for every log call in this action; only the company id and the
            // message vary per call.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReceivingOrders"
            };

            try
            {
                // The ACL check passes the username, company id, the View action, the Receiving
                // controller and the client IP. A denial lands in the else branch as "Not
                // authenticated!", and the HTTP status of the JsonResult is still 200.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A new context is opened per request and disposed when the using block ends,
                    // so every read of the entities, navigation properties included, happens
                    // inside this block.
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // The four status conditions are applied in the query, and no OrderBy is
                        // applied, so the entries come back in whatever order the database returns
                        // them.
                        var items = await db.a_receiving.Where(x => x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled).ToListAsync();
                        if (items != null)
                        {
                            var Items = new System.Collections.Generic.List<JsonItemOrder>();

                            foreach (a_receiving item in items)
                            {
                                JsonItemOrder ItemResponse = new JsonItemOrder();
                                {
                                    ItemResponse.OrderNo = item.ReceivingRefNo;
                                    ItemResponse.CreatedDate = item.CreatedDate;
                                    ItemResponse.Remark = item.Remark;
                                    ItemResponse.IsClosed = item.IsClosed;
                                    // IsCompleted takes its value from IsGenerated, not from
                                    // IsReceived; received orders never reach this point because
                                    // the query filters them out.
                                    ItemResponse.IsCompleted = item.IsGenerated;
                                    ItemResponse.IsPosted = item.IsPosted;
                                }

                                Items.Add(ItemResponse);
                            }

                            // An empty result still counts as success: the client gets Success
                            // true with an empty Orders list.
                            resp.Orders = Items;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";

                            // Logging here and in every other failure branch depends on the
                            // company's EnableDebugMode; with it off, the failure is visible only
                            // through the response Message.
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                            }
                        }
                    }
                }
                else
                {
                    // The same "Not authenticated!" message is used whenever hasApiAccess returns
                    // false, whatever the reason for the denial.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown inside the try, such as a database or mapping failure, is
                // turned into a normal JSON response carrying the exception's own text.
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up a single order by exact ReceivingRefNo under the same four status conditions as
        /// GetAllReceivingOrders and returns it in resp.Order. An unknown reference and an order
        /// that is received, closed or cancelled both produce the same "No order found" failure.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrder(string orderNo)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrder"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // The `is var item && item != null` pattern fetches the row and
                        // null-checks it in one condition. If several rows share the reference
                        // number, the first one the database returns is used.
                        if (await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled) is var item && item != null)
                        {
                            JsonItemOrder response = new JsonItemOrder();
                            {
                                response.OrderNo = item.ReceivingRefNo;
                                response.CreatedDate = item.CreatedDate;
                                response.Remark = item.Remark;
                                response.IsClosed = item.IsClosed;
                                response.IsCompleted = item.IsGenerated;
                                response.IsPosted = item.IsPosted;
                            }

                            resp.Order = response;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Does the same single-order lookup as GetReceivingOrder, but scoped to a warehouse named
        /// in the JsonOrderQuery body. Unlike GetReceivingOrder, it does not exclude closed orders,
        /// and its response also carries ReceivingId.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // The warehouse is resolved through StandardHelper from query.Warehouse
                        // before any order query runs. The failure message reads
                        // query.Warehouse.Code for the text sent back to the caller.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = string.Format("Warehouse: {0} not found", query.Warehouse.Code);

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                            }

                            // Returns early from inside the using and try blocks; the context is
                            // still disposed on the way out.
                            return new JsonResult(resp);
                        }

                        // Matches on both WarehouseId and OrderNo, so the same reference number in
                        // another warehouse does not match. There is no IsClosed condition, so a
                        // closed but unreceived order is still returned, with IsClosed true.
                        if (await db.a_receiving.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId && x.ReceivingRefNo == query.OrderNo && x.IsActive && !x.IsReceived && !x.IsCancelled) is var item && item != null)
                        {
                            JsonItemOrder response = new JsonItemOrder();
                            {
                                // ReceivingId is filled only by this lookup among the order
                                // actions, giving the caller the row key alongside the reference
                                // number.
                                response.ReceivingId = item.ReceivingId;
                                response.OrderNo = item.ReceivingRefNo;
                                response.CreatedDate = item.CreatedDate;
                                response.Remark = item.Remark;
                                response.IsClosed = item.IsClosed;
                                response.IsCompleted = item.IsGenerated;
                                response.IsPosted = item.IsPosted;
                            }

                            resp.Order = response;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the outstanding detail lines of one order. The order query leaves IsReceived out
        /// and tests it afterwards, so a received order gets its own message instead of "Order not
        /// found".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetails(string orderNo)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderDetails"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        if (await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled) is var item && item != null)
                        {
                            if (!item.IsReceived)
                            {
                                // A line is outstanding when Qty - ReceivedQty > 0. A line with
                                // Qty 10 and ReceivedQty 4 is kept, while Qty 10 and ReceivedQty
                                // 10 is dropped. The filter runs over the loaded order's
                                // a_receiving_detail collection.
                                var items = item.a_receiving_detail.Where(x => x.IsActive && x.Qty - x.ReceivedQty > 0).ToList();
                                if (items != null)
                                {
                                    var Items = new System.Collections.Generic.List<JsonItemOrderDetails>();

                                    foreach (a_receiving_detail detail in items)
                                    {
                                        JsonItemOrderDetails ItemResponse = new JsonItemOrderDetails();
                                        {
                                            ItemResponse.OrderNo = item.ReceivingRefNo;
                                            // OrderQty is the remaining quantity rather than the
                                            // original Qty. Because ReceivedQty is sent
                                            // separately, the caller can recover Qty as OrderQty
                                            // plus ReceivedQty, for example 6 + 4 = 10.
                                            ItemResponse.OrderQty = detail.Qty - detail.ReceivedQty;
                                            ItemResponse.GeneratedQty = detail.GeneratedQty;
                                            ItemResponse.ReceivedQty = detail.ReceivedQty;
                                            ItemResponse.DiscrepancyQty = detail.DiscrepancyQty;
                                            // Item and UOM fields are read through the detail's
                                            // a_item_master and a_item_uom navigations. A detail
                                            // missing either one throws here and ends in the catch
                                            // block with the exception text.
                                            ItemResponse.ItemMasterId = detail.a_item_master.ItemMasterId;
                                            ItemResponse.ItemMasterCode = detail.a_item_master.Code;
                                            ItemResponse.Description = detail.a_item_master.Description;
                                            ItemResponse.ItemUomCode = detail.a_item_uom.Code;
                                            ItemResponse.ItemUomId = detail.a_item_uom.ItemUomId;
                                            ItemResponse.Remark = detail.Remark;
                                            ItemResponse.LineNo = detail.LineNo;
                                        }

                                        Items.Add(ItemResponse);
                                    }

                                    // Success is true even when no line is outstanding; Details is
                                    // then an empty list.
                                    resp.Details = Items;
                                    resp.Success = true;
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Details not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                                    }
                                }
                            }
                            else
                            {
                                // Reached when the order exists, is open and is active but
                                // IsReceived is already set.
                                resp.Success = false;
                                resp.Message = "Selected order/orders completed receiving";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = ("Order not found");

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Collects, across all outstanding lines of one order, the serials that are active and
        /// printed and not flagged as discrepancy, put away or received, and flattens them into one
        /// SerialNos list. The order must be active, not received and not cancelled; closed orders
        /// are not excluded here.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderSerials(string orderNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReceivingOrderSerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        if (await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsReceived && !x.IsCancelled) is var item && item != null)
                        {
                            // Uses the same outstanding-line rule as GetReceivingOrderDetails:
                            // only lines with Qty - ReceivedQty > 0 are searched for serials.
                            var items = item.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0).ToList();
                            if (items != null)
                            {
                                var Items = new System.Collections.Generic.List<JsonItemSerial>();
                                foreach (a_receiving_detail detail in items)
                                {
                                    // Only printed serials count. Each matching receiving-serial
                                    // row becomes one entry, and its item code, description and
                                    // UOM come from the linked a_item_serial rather than from the
                                    // detail line.
                                    var serials = detail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                    if (serials != null)
                                    {
                                        foreach (a_receiving_serial serial in serials)
                                        {
                                            JsonItemSerial serialItem = new JsonItemSerial()
                                            {
                                                SerialNo = serial.a_item_serial.Serial,
                                                EpcNo = serial.a_item_serial.EncodedEPC,
                                                Qty = serial.Qty,
                                                ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                Description = serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                            };

                                            Items.Add(serialItem);
                                        }
                                    }
                                }
                                // Reached whenever the order is found, so an order with no
                                // eligible serials returns Success true with an empty SerialNos
                                // list.
                                resp.Success = true;
                                resp.SerialNos = Items;
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Gathers eligible serials for several orders of one vendor, limited to the item and UOM
        /// pairs listed in orderQuery.DetailList. The result is all or nothing: the first order in
        /// OrderList that is missing, inactive, closed, cancelled or already received ends the call
        /// with a failure, and serials already collected are not returned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByVendor")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // The vendor is matched on IsActive and on Code equal to
                        // orderQuery.Vendor. When none matches, the call returns at once, and this
                        // failure is not logged even in debug mode.
                        a_vendor vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.IsActive && x.Code == orderQuery.Vendor);
                        if (vendor == null)
                        {
                            resp.Success = false;
                            resp.Message = "Vendor: " + orderQuery.Vendor + " not found";
                            return new JsonResult(resp);
                        }
                        // Loads every receiving row of the vendor with no status filter. Each
                        // requested order number is then looked up in this in-memory list, so the
                        // headers for all requested orders cost one query.
                        var items = await db.a_receiving.Where(x => x.VendorId == vendor.VendorId).ToListAsync();
                        var Items = new System.Collections.Generic.List<JsonItemSerial>();

                        // OrderList and DetailList must both be non-null, since iterating a null
                        // list throws and the catch block returns the exception text. An empty
                        // OrderList skips the loop and returns Success true with no serials.
                        foreach (string orderNo in orderQuery.OrderList)
                        {
                            // The status checks here run in memory on the list loaded above. A
                            // reference number that belongs to another vendor is reported as
                            // "Order not found", just like an unknown one.
                            if (items.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled) is var item && item != null)
                            {
                                if (!item.IsReceived)
                                {
                                    // Every DetailList entry is applied to every order. With two
                                    // orders and DetailList holding (A, EA) and (B, BOX), serials
                                    // of A/EA and B/BOX lines are gathered from both orders. A
                                    // pair repeated in DetailList adds its serials twice, as does
                                    // an order number repeated in OrderList.
                                    foreach (var detail in orderQuery.DetailList)
                                    {
                                        // Lines are matched on the item master Code and the UOM
                                        // Code rather than on ids, and must still be outstanding
                                        // under the Qty - ReceivedQty > 0 rule.
                                        var details = item.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0 && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();
                                        if (details != null)
                                        {
                                            foreach (a_receiving_detail record in details)
                                            {
                                                // Uses the same serial eligibility rule as
                                                // GetReceivingOrderSerials: active, printed, and not
                                                // discrepancy, put away or received.
                                                var serials = record.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                                if (serials != null)
                                                {
                                                    foreach (a_receiving_serial serial in serials)
                                                    {
                                                        JsonItemSerial serialItem = new JsonItemSerial()
                                                        {
                                                            SerialNo = serial.a_item_serial.Serial,
                                                            EpcNo = serial.a_item_serial.EncodedEPC,
                                                            Qty = serial.Qty,
                                                            ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                            Description = serial.a_item_serial.a_item_master.Description,
                                                            ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                                        };

                                                        Items.Add(serialItem);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Fails the whole request even if earlier orders in OrderList
                                    // already contributed serials; the Items list built so far is
                                    // discarded.
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders compeleted receiving";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                                    }

                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                // Also covers orders that exist for the vendor but are inactive,
                                // closed or cancelled, because the in-memory lookup above already
                                // excluded them.
                                resp.Success = false;
                                resp.Message = "Order not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                                }

                                return new JsonResult(resp);
                            }
                        }

                        // Reached only after every order in OrderList passed its checks; SerialNos
                        // then holds the serials of all orders and all detail pairs, in loop
                        // order.
                        resp.Success = true;
                        resp.SerialNos = Items;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the other actions, the exception text becomes the response Message, and it
                // is logged only in debug mode.
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", string.Format("Error: [{0}]", resp.Message), null);
                }
            }

            return new JsonResult(resp);
        }
    }
}
