/*
 * Exposes warehouse picking over HTTP. The actions list and look up picking orders, return their
 * detail lines and serials, record picks or take them back, create shipment orders, and pass
 * transfer-picking and decommission requests on to other components. Every action follows the same
 * sequence: build a response object and a LogHelper, ask AclHelper whether the current user,
 * company and client IP may perform the action, then either query the data model through a new
 * CyrivelDataEntities context or hand the work to the Picking logic class. Denied access, records
 * that are not found and exceptions caught inside the try block all come back as a normal JSON
 * body with Success false and a Message. Logging of these cases depends on the company's
 * EnableDebugMode flag.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.VALRITO;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V2.Valrito
{
    /// <summary>
    /// The [controller] token becomes "Picking", so routes resolve under api/v2/valrito/Picking.
    /// IgnoreApi removes every action from API Explorer, so Swagger does not list them even though
    /// they carry SwaggerOperation summaries.
    /// </summary>
    [Route("api/v2/valrito/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class PickingController : ControllerBase
    {
        /// <summary>
        /// Injected per-request user context. Each action calls it again for username, user id,
        /// company id and company settings rather than caching the values in fields.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service through dependency injection. The controller holds no other
        /// state, so actions share nothing between requests.
        /// </summary>
        public PickingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists picking orders from every warehouse that are active, not closed, not cancelled,
        /// and whose IsPicked equals the query flag. Each order is reduced to its reference number,
        /// creation date and remark.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders regardless location")]
        [Route("GetAllPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllPickingOrders(bool IsPicked)
        {
            var resp = new JsonItemOrdersResponse();
            // Holds request context (controller, client IP, user, action) that Logger.Log attaches
            // to each entry. It is built before the try block, so anything thrown while building
            // it is not turned into a JSON error.
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // Everything from the access check onward sits inside the try. Database, lazy-loading
            // and mapping exceptions therefore end up in the catch below as a Success false
            // response.
            try
            {
                // Checks the View right on the Picking controller type. The arguments are
                // username, company id, action name, controller name and client IP, in that order.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Each request opens its own context and disposes it when the using block
                    // ends. Navigation properties read below must be read before that point.
                    using (var db = new CyrivelDataEntities())
                    {

                        // The whole predicate is translated to SQL and runs in the database. Only
                        // rows that pass every status filter are loaded.
                        var pickingOrders = await db.a_picking
                            .Where(x => x.IsActive
                            && x.IsPicked == IsPicked
                            && !x.IsClosed
                            && !x.IsCancelled)
                            .ToListAsync();

                        if (pickingOrders != null)
                        {

                            var orders = new List<JsonItemOrder>();
                            foreach (var order in pickingOrders)
                            {
                                // The response carries no picking id. Clients that need to call
                                // GetPickingOrderDetails must get ids from
                                // GetAllPickingOrdersByLoc instead.
                                var jsonOrder = new JsonItemOrder
                                {
                                    OrderNo = order.RefNo,
                                    CreatedDate = order.CreatedDate,
                                    Remark = order.Remark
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

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    // A refused access check still produces a regular JSON body with Success
                    // false. The client receives no 401 or 403 status.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    // The message is written to the log only when the user's company has
                    // EnableDebugMode switched on. The client gets the same message either way.
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                // The exception's own text is sent to the client as Message. Callers see database
                // or parsing errors verbatim.
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            // JsonResult is created without a status code, so every outcome above reaches the
            // client as HTTP 200. Only the Success flag tells them apart.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists picking orders for one warehouse id. Which orders the IsPack, IsUnPick and
        /// IsTransfer flags select is decided inside Picking.GetPickingOrders; this action only
        /// checks access and maps the result.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders based on selected working warehouse")]
        [Route("GetAllPickingOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllPickingOrdersByLoc(int warehouseId, bool IsPack, bool IsUnPick, bool IsTransfer)
        {
            var resp = new JsonOrderResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The warehouse id is used as given, without being resolved through
                    // StandardHelper as the PUT lookups do.
                    var orders = Picking.GetPickingOrders(warehouseId, IsPack, IsUnPick, IsTransfer);

                    resp.Success = true;
                    // Unlike JsonItemOrder, each JsonOrder carries the picking id and the linked
                    // a_order's reference as ReservationNo. A picking with no linked a_order
                    // throws while mapping, and the catch reports that as a failed request.
                    resp.Orders = orders.Select(x => new JsonOrder
                    {
                        OrderId = x.PickingId,
                        OrderNo = x.RefNo,
                        CreatedDate = x.CreatedDate,
                        ReservationNo = x.a_order.RefNo,
                        Remark = x.Remark,
                    }).ToList();
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up one picking order by reference number in any warehouse, with the same active,
        /// not closed and not cancelled filters plus the IsPicked match.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input")]
        [Route("GetPickingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrder(string orderNo, bool IsPicked)
        {
            var resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {

                        // FirstOrDefaultAsync returns a single row. If several orders share the
                        // reference number and pass the filters, only the first one the database
                        // returns is used.
                        var pickingOrder = await db.a_picking
                            .FirstOrDefaultAsync(x => x.RefNo == orderNo
                            && x.IsActive
                            && x.IsPicked == IsPicked
                            && !x.IsClosed
                            && !x.IsCancelled);

                        if (pickingOrder != null)
                        {
                            var jsonOrder = new JsonItemOrder
                            {
                                OrderNo = pickingOrder.RefNo,
                                CreatedDate = pickingOrder.CreatedDate,
                                Remark = pickingOrder.Remark
                            };

                            // A single match goes into Order rather than Orders on the same
                            // response type that the list action fills.
                            resp.Order = jsonOrder;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// A PUT with a JsonOrderQuery body. The warehouse in the body is resolved first, and the
        /// order lookup is then limited to that warehouse's id.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input and selected working location")]
        [Route("GetPickingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // An unknown warehouse ends the request before any order query. The return
                        // still disposes the context because it leaves the using block.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                            return new JsonResult(resp);
                        }

                        // The same filters as GetPickingOrder, plus a warehouse match, so an order
                        // held in another warehouse counts as not found.
                        var pickingOrder = await db.a_picking
                            .FirstOrDefaultAsync(x => x.RefNo == query.OrderNo
                            && x.IsActive
                            && x.IsPicked == query.IsPicked
                            && !x.IsClosed
                            && !x.IsCancelled
                            && x.WarehouseId == wareHouse.WarehouseId);

                        if (pickingOrder != null)
                        {
                            var jsonOrder = new JsonItemOrder
                            {
                                OrderNo = pickingOrder.RefNo,
                                CreatedDate = pickingOrder.CreatedDate,
                                Remark = pickingOrder.Remark
                            };

                            resp.Order = jsonOrder;
                            resp.Success = true;
                        }
                        else
                        {
                            // When no order matches, this branch reports it with a picking-done
                            // message. Unlike the other not-found branches, it writes no log entry
                            // even in debug mode.
                            resp.Success = false;
                            resp.Message = "Order have done picking";
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Takes a numeric picking id and returns its detail lines as fetched by
        /// Picking.GetPickingDetails. Each line is expressed in base quantity and in its order
        /// line's unit of measure.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderDetails(long orderNo)
        {
            var resp = new JsonDetailResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    var details = Picking.GetPickingDetails(orderNo);

                    // With the null-conditional operator, a null list yields a null count and the
                    // lifted comparison is false. Null and empty results therefore both fall to
                    // the else branch.
                    if (details?.Count > 0)
                    {
                        resp.Success = true;
                        // PickedQty and DisplayPickedQty start at zero for the client to fill in.
                        // DisplayQty divides the base quantity by the UOM multiplier: Qty 24 with
                        // Multiplier 12 gives DisplayQty 2.
                        resp.Details = details.Select(x => new JsonDetail
                        {
                            DetailId = x.PickingDetailId,
                            OrderQty = x.Qty,
                            PickedQty = 0,
                            DisplayQty = x.Qty / x.a_order_detail.a_item_uom.Multiplier,
                            DisplayPickedQty = 0,
                            Multiplier = x.a_order_detail.a_item_uom.Multiplier,
                            ItemMasterCode = x.a_order_detail.a_item_master.Code,
                            Description = x.a_order_detail.a_item_master.Description,
                            ItemUomCode = x.a_order_detail.a_item_uom != null ? x.a_order_detail.a_item_uom.Code : string.Empty,
                            Remark = x.Remark,
                            LineNo = x.a_order_detail.LineNo
                        }).ToList();
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Selected order/orders compeleted picking";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns detail lines for several picking detail ids at once. Compared with
        /// GetPickingOrderDetails, it adds the remaining quantity, item and UOM ids, and an RFID
        /// flag per line.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetailsBySku")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderDetailsBySku(string details)
        {
            var resp = new JsonDetailResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The query string must be integers separated by commas: "12,15" becomes [12,
                    // 15]. An empty string, a blank entry as in "12,,15", or a trailing comma
                    // makes int.Parse throw, and the catch reports a FormatException message.
                    var detailList = details.Split(",").Select(int.Parse).ToList();
                    var orderDetails = Picking.GetPickingDetailsByCode(detailList);

                    if (orderDetails != null & orderDetails.Count > 0)
                    {
                        resp.Success = true;
                        // RemainingQty converts the unpicked base quantity to display units. Qty
                        // 24, PickedQty 12 and Multiplier 12 give 1. A null TrackByRFID is
                        // reported as IsRfid false.
                        resp.Details = orderDetails.Select(x => new JsonDetail
                        {
                            DetailId = x.PickingDetailId,
                            OrderQty = x.Qty,
                            PickedQty = 0,
                            RemainingQty = (x.Qty - x.PickedQty) / x.a_order_detail.a_item_uom.Multiplier,
                            ItemMasterId = x.a_order_detail.a_item_master.ItemMasterId,
                            ItemMasterCode = x.a_order_detail.a_item_master.Code,
                            DisplayQty = x.Qty / x.a_order_detail.a_item_uom.Multiplier,
                            DisplayPickedQty = 0,
                            Multiplier = x.a_order_detail.a_item_uom.Multiplier,
                            Description = x.a_order_detail.a_item_master.Description,
                            ItemUomId = x.a_order_detail.a_item_uom.ItemUomId,
                            ItemUomCode = x.a_order_detail.a_item_uom != null ? x.a_order_detail.a_item_uom.Code : string.Empty,
                            Remark = x.Remark,
                            LineNo = x.a_order_detail.LineNo,
                            IsRfid = x.a_order_detail.a_item_master.TrackByRFID.HasValue ? x.a_order_detail.a_item_master.TrackByRFID : false
                        }).ToList();
                    }
                    else
                    {
                        // An empty result sets no Message, so the client sees only Success false.
                        resp.Success = false;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Parses the same comma-separated id list as GetPickingOrderDetailsBySku. It returns the
        /// picking serials found for those ids, each mapped from its linked item serial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderSerialsBySku")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderSerialsBySku(string details)
        {
            var resp = new JsonSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    var detailList = details.Split(",").Select(int.Parse).ToList();
                    var serials = Picking.GetPickingSerialsByCode(detailList);

                    if (serials != null && serials.Count > 0)
                    {
                        resp.Success = true;
                        // Qty here is the picking serial's own quantity. DisplayQty divides it by
                        // the multiplier of the item serial's UOM: Qty 6 with Multiplier 3 gives
                        // 2.
                        resp.SerialNos = serials.Select(x => new JsonSerial
                        {
                            ItemSerialId = x.a_item_serial.ItemSerialId,
                            SerialNo = x.a_item_serial.Serial,
                            EpcNo = x.a_item_serial.EncodedEPC,
                            Qty = x.Qty,
                            DisplayQty = x.Qty / x.a_item_serial.a_item_uom.Multiplier,
                            ItemMasterCode = x.a_item_serial.a_item_master.Code,
                            Description = x.a_item_serial.a_item_master.Description,
                            ItemUomCode = x.a_item_serial.ItemUomId != null ? x.a_item_serial.a_item_uom.Code : null
                        }).ToList();
                    }
                    else
                    {
                        // As in the SKU detail lookup, an empty result returns Success false with
                        // no Message.
                        resp.Success = false;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Finds an order by reference number without filtering on the order's own IsPicked. It
        /// then collects serials from its active detail lines that have a positive PickedQty,
        /// keeping only serials whose IsPicked equals the query flag.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetPickingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderSerials(string orderNo, bool IsPicked)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Returns the first active, open, uncancelled order with this reference
                        // number, in any warehouse.
                        var pickingOrder = await db.a_picking
                            .FirstOrDefaultAsync(x => x.RefNo == orderNo
                            && x.IsActive
                            && !x.IsClosed
                            && !x.IsCancelled);

                        if (pickingOrder != null)
                        {
                            // The detail lines and their serials are read through navigation
                            // properties while the context from the using block is still open.
                            var pickingDetails = pickingOrder.a_picking_detail.Where(x => x.IsActive && x.PickedQty > 0).ToList();

                            if (pickingDetails != null)
                            {
                                var pickingSerials = new List<JsonItemSerial>();
                                foreach (var pickingDetail in pickingDetails)
                                {
                                    // Qty below comes from the item serial record, not from the
                                    // picking serial. This differs from
                                    // GetPickingOrderSerialsBySku, which uses the picking serial's
                                    // quantity.
                                    foreach (var serial in pickingDetail.a_picking_serial.Where(x => x.IsPicked == IsPicked).ToList())
                                    {
                                        var pickingSerial = new JsonItemSerial
                                        {
                                            SerialNo = serial.a_item_serial.Serial,
                                            EpcNo = serial.a_item_serial.EncodedEPC,
                                            Qty = serial.a_item_serial.Qty,
                                            ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                            Description = serial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = serial.a_item_serial.ItemUomId != null ? serial.a_item_serial.a_item_uom.Code : null
                                        };

                                        pickingSerials.Add(pickingSerial);
                                    }
                                }
                                // An order whose lines hold no matching serials still succeeds,
                                // with an empty list.
                                resp.Success = true;
                                resp.SerialNos = pickingSerials;
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// A PUT that gathers serials from several orders in one response. Every listed order must
        /// be active, picked, not issued, not closed and not cancelled, and serials are filtered by
        /// both the IsPicked and IsPacked flags in the body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiPickingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiPickingOrderSerials(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var pickedSerials = new List<JsonItemSerial>();

                        // The whole a_picking table is loaded once. Each requested number is then
                        // matched in memory, so the loop makes no further order queries.
                        var picks = await db.a_picking.ToListAsync();

                        // A null OrderList throws here and is reported through the catch. An empty
                        // list skips the loop and returns Success true with no serials.
                        foreach (var orderNo in orderQuery.OrderList)
                        {
                            var order = picks.FirstOrDefault(x => x.RefNo == orderNo
                                && x.IsActive
                                && x.IsPicked
                                && !x.IsIssued
                                && !x.IsClosed
                                && !x.IsCancelled);

                            if (order != null)
                            {
                                var pickingDetails = order.a_picking_detail.Where(x => x.IsActive).ToList();

                                if (pickingDetails != null)
                                {
                                    foreach (var pickingDetail in pickingDetails)
                                    {
                                        // A serial is included only when both its picked and
                                        // packed states equal the query flags. For example,
                                        // IsPicked true and IsPacked false returns serials that
                                        // are picked but not yet packed.
                                        foreach (var serial in pickingDetail.a_picking_serial.Where(x => x.IsPicked == orderQuery.IsPicked && x.IsPacked == orderQuery.IsPacked).ToList())
                                        {
                                            var pickingSerial = new JsonItemSerial
                                            {
                                                SerialNo = serial.a_item_serial.Serial,
                                                EpcNo = serial.a_item_serial.EncodedEPC,
                                                Qty = serial.a_item_serial.Qty,
                                                ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                Description = serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                            };

                                            pickedSerials.Add(pickingSerial);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The first order number without a match ends the whole request
                                // and discards any serials already gathered. For the list ["A",
                                // "B"] with B missing, the client gets "No order found" and no
                                // serials.
                                resp.Success = false;
                                resp.Message = "No order found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                    "Error: [" + resp.Message + "]");

                                return new JsonResult(resp);
                            }
                        }

                        resp.Success = true;
                        resp.SerialNos = pickedSerials;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Records a pick. The body's IsSerial flag chooses the logic: false goes to
        /// UpdatePelvilixPickingOrderPairing and true to UpdatePickingOrderSerials. Both receive
        /// the user id, company id, warehouse id, client IP, username and the whole list.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdatePickingOrder(JsonItemSerialList pickingList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };

            try
            {
                // Requires the Update right on Picking, not View as the read actions do.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (!pickingList.IsSerial)
                    {
                        // The warehouse id is taken directly from the request body, without the
                        // StandardHelper lookup that other actions perform.
                        Picking.UpdatePelvilixPickingOrderPairing(_userService.GetUserId(), _userService.GetUserCompanyId(),
                            pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                    }
                    else
                    {
                        Picking.UpdatePickingOrderSerials(_userService.GetUserId(), _userService.GetUserCompanyId(),
                            pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                    }

                    // Success is reported whenever the chosen call returns without throwing. Any
                    // failure must surface as an exception to reach the client.
                    resp.Success = true;
                    resp.Message = "Picking successfully done";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reverses picks. For each scanned serial it finds the matching picked picking serial on
        /// the given order in the given warehouse, deactivates it, releases the item serial, and
        /// lowers the detail line's picked quantity.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingSerial")]
        [HttpPut]
        public async Task<JsonResult> UpdatePickingSerial(JsonItemSerialList pickingList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var serialList = pickingList.ItemSerialList;
                        var itemSerials = await db.a_item_serial
                            .ToListAsync();
                        // The warehouse in the body is resolved before anything else is checked.
                        // An unknown code returns early, citing the code the client sent.
                        var wareHouse = StandardHelper.GetWarehouse(pickingList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + pickingList.Warehouse.Code + " not found";

                            return new JsonResult(resp);
                        }

                        var companyId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // The order must belong to the resolved warehouse and have IsPicked
                            // false, besides being active, not cancelled and not closed.
                            var order = await db.a_picking
                                .FirstOrDefaultAsync(x => x.RefNo == pickingList.OrderNo
                                && x.WarehouseId == wareHouse.WarehouseId
                                && !x.IsPicked
                                && x.IsActive
                                && !x.IsCancelled
                                && !x.IsClosed);

                            if (order != null)
                            {
                                foreach (var serial in serialList)
                                {
                                    // A scan matches on the serial number, or on the encoded EPC
                                    // when the scan carries one. For SerialNo "S1" with a null
                                    // EpcNo, only the Serial column is compared. The picking
                                    // serial must be active, picked, not packed, issued in neither
                                    // sense, and belong to this order's reference number.
                                    var pickingSerial = await db.a_picking_serial
                                        .FirstOrDefaultAsync(x =>
                                            (x.a_item_serial.Serial == serial.SerialNo || (serial.EpcNo != null && x.a_item_serial.EncodedEPC == serial.EpcNo))
                                            && x.IsActive
                                            && x.IsPicked
                                            && !x.IsPacked
                                            && !x.IsIssued
                                            && !x.IsIssuedDO
                                            && x.a_picking_detail.a_picking.RefNo == order.RefNo);

                                    if (pickingSerial != null)
                                    {
                                        // The reversal touches four records: the picking serial is
                                        // deactivated and stamped with user and time, the item
                                        // serial is no longer picked, the detail's PickedQty drops
                                        // by the serial's quantity, and the parent order is marked
                                        // not picked.
                                        pickingSerial.IsActive = false;
                                        pickingSerial.IsPicked = false;
                                        pickingSerial.DeactivatedBy = _userService.GetUserId();
                                        pickingSerial.DeactivatedDate = DateTime.Now;

                                        pickingSerial.a_item_serial.IsPicked = false;

                                        // The quantity taken off is the item serial's Qty. A
                                        // detail with PickedQty 10 and a serial of Qty 4 is left
                                        // at 6.
                                        pickingSerial.a_picking_detail.PickedQty -= pickingSerial.a_item_serial.Qty;

                                        pickingSerial.a_picking_detail.a_picking.IsPicked = false;

                                        db.Entry(pickingSerial).State = System.Data.Entity.EntityState.Modified;
                                        // Changes are saved after each serial, with no transaction
                                        // around the loop. An exception on a later serial leaves
                                        // the earlier reversals committed.
                                        await db.SaveChangesAsync();
                                    }
                                    else
                                    {
                                        // A scan with no matching picking serial does not stop the
                                        // loop; the remaining scans are still processed.
                                        resp.Success = false;
                                        resp.Message = "Picking serial: " + serial.SerialNo + " not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                            "Error: [" + resp.Message + "]");
                                    }
                                }
                                resp.Success = true;
                                resp.Message = "Scanned serials has been unpicked successfully";
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Picking order: " + pickingList.OrderNo + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                    "Error: [" + resp.Message + "]");
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Creates a shipment order from an integration payload. It writes an a_order header, then
        /// one a_order_detail per distinct item and UOM pair, all inside a database transaction
        /// that is committed only after every line has been resolved.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Post picking order to CYRIVEL")]
        [Route("CreateShipmentOrder")]
        [HttpPost]
        public async Task<JsonResult> CreateShipmentOrder(JsonIntegrationOrder order)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                // Requires the Create right on Picking.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(),
                    ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The transaction is tied to this context. Every SaveChangesAsync below writes
                    // inside it until Commit.
                    using (var db = new CyrivelDataEntities())
                    using (var transaction = db.Database.BeginTransaction())
                    {
                        // All item masters and UOMs are loaded once, so each detail line is
                        // resolved in memory by code without a query per line.
                        var itemMasterList = await db.a_item_master.ToListAsync();
                        var uomMasterList = await db.a_item_uom.ToListAsync();

                        if (order != null)
                        {
                            if (!string.IsNullOrEmpty(order.OrderNo))
                            {
                                var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                                if (wareHouse == null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                                    return new JsonResult(resp);
                                }

                                // A null detail list writes nothing. An empty list still creates
                                // and commits a header with no lines.
                                if (order.OrderDetails != null)
                                {
                                    // The company comes from the warehouse's entity group, not
                                    // from the caller's company. DocType is fixed to "Generate".
                                    var shipmentOrder = new a_order
                                    {
                                        RefNo = order.OrderNo,
                                        CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
                                        WarehouseId = wareHouse.WarehouseId,
                                        IsActive = true,
                                        CreatedDate = DateTime.Now,
                                        CreatedBy = _userService.GetUserId(),
                                        DocType = "Generate",
                                    };

                                    db.a_order.Add(shipmentOrder);
                                    // The header is saved before the lines so that its generated
                                    // OrderId is available for each detail's foreign key.
                                    await db.SaveChangesAsync();

                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);

                                        // Returning before Commit leaves the transaction to be
                                        // disposed uncommitted. The header and any lines already
                                        // saved in this request are then rolled back.
                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";

                                            return new JsonResult(resp);
                                        }

                                        // The UOM must match by code, belong to the resolved item
                                        // master, and be active. The same code under another item
                                        // does not count.
                                        var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);

                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";

                                            return new JsonResult(resp);
                                        }


                                        // When the order already has a row for this item and UOM,
                                        // the quantity is added to it instead of creating another
                                        // line. SKU A in UOM EA sent twice, with 5 and 3, yields
                                        // one line of 8.
                                        var shipmentOrderDetail = shipmentOrder.a_order_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                        if (shipmentOrderDetail == null)
                                        {
                                            shipmentOrderDetail = new a_order_detail
                                            {
                                                OrderId = shipmentOrder.OrderId,
                                                ItemMasterId = itemMaster.ItemMasterId,
                                                ItemUomId = uomMaster.ItemUomId,
                                                Qty = orderDetail.OrderQty,
                                                LineNo = shipmentOrder.a_order_detail.Where(x => x.IsActive).ToList().Count + 1,
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = AclHelper.GetUserId(User.Identity.Name)
                                            };

                                            db.a_order_detail.Add(shipmentOrderDetail);
                                            await db.SaveChangesAsync();
                                        }
                                        else
                                        {
                                            shipmentOrderDetail.Qty += orderDetail.OrderQty;

                                            db.Entry(shipmentOrderDetail).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }

                                    // Commit runs only after every detail line has resolved and
                                    // saved, and the successful response carries no Message.
                                    transaction.Commit();
                                    resp.Success = true;
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Order details not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                        "Error: [" + resp.Message + "]");
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order number not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                    "Error: [" + resp.Message + "]");
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order information not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Picking",
                                "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Walks down a pallet hierarchy from one serial id. Each child serial whose ParentSerialId
        /// matches is marked picked and moved to the given bin, and any child that is itself a
        /// pallet is handled the same way by a recursive call.
        /// </summary>
        private void UpdatePalletBin(long serialId, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                // Every level of the recursion opens its own context and loads the whole
                // a_item_serial table, then filters children in memory.
                var itemSerials = db.a_item_serial.ToList();
                var childSerials = itemSerials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    childSerial.IsPicked = true;
                    childSerial.BinId = binId;

                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Each child is saved on its own before recursion. A pallet P holding pallet C
                    // with units U1 and U2 saves C first, then U1 and U2 inside the nested call.
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }

        /// <summary>
        /// Hands a transfer picking to Picking.CreateValritoTransferPicking. It reports success
        /// when the awaited call completes without throwing.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateValritoTransferPicking")]
        [HttpPost]
        public async Task<JsonResult> CreateValritoTransferPicking(JsonItemSerialList loanList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateTransferPicking"
            };

            try
            {
                // Checked against the Transfer right on the KanbanLending controller type, so
                // callers need that permission rather than a Picking one.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(),
                    ControllerType.KanbanLending.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    await Picking.CreateValritoTransferPicking(_userService.GetUserId(), _userService.GetUserCompanyId(), HttpContext.Connection.RemoteIpAddress.ToString(),
                        _userService.GetUsername(), loanList).ConfigureAwait(false);

                    resp.Success = true;
                    resp.Message = "Successfully picked for transfer!";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Sends the ids of the listed item serials to MonitorErpApi.DecomSerial, together with the
        /// company, user and the warehouse id from the body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("DecomSerials")]
        [HttpPost]
        public async Task<JsonResult> DecomSerials(JsonItemSerialList serialList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateTransferPicking"
            };

            try
            {
                // Uses the same Transfer right on KanbanLending as the transfer picking action.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(),
                    ControllerType.KanbanLending.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    var erpApi = new MonitorErpApi();
                    var result = await erpApi.DecomSerial(_userService.GetUserCompanyId(), _userService.GetUserId(), serialList.Warehouse.WarehouseId, serialList.ItemSerialList.Select(x => x.ItemSerialId).ToList());

                    // Only the Success flag of the result is read. Whatever else it carries is not
                    // passed on, and the failure is returned without a log entry.
                    if (!result.Success)
                    {
                        resp.Success = false;
                        resp.Message = "Failed to decommission serials";

                        return new JsonResult(resp);
                    }

                    resp.Success = true;
                    resp.Message = "Serials successfully decommissioned";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;

                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
    }
}
