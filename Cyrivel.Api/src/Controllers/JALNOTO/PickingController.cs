/*
 * Serves HTTP endpoints that list picking orders, their detail lines and their serials, record
 * scanned serials as picked, and create shipment orders. Every public action first calls
 * AclHelper.hasApiAccess with the caller's user name, company id, action type, controller type and
 * client IP. It reports the outcome through the Success and Message fields of a JsonResult body
 * rather than through HTTP status codes. Read actions filter a_picking rows by their active,
 * closed, cancelled, issued and picked flags and map them to Json DTOs through navigation
 * properties, which are read while the CyrivelDataEntities context is still open. The update
 * actions match scanned serials, attach them to open picking detail lines and move them to the
 * warehouse's issuance staging bin, handing pallet children to UpdatePalletBin. They then roll the
 * picked quantities up to the picking order and its shipment order.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.JALNOTO
{
    /// <summary>
    /// The [controller] token resolves to "Picking", so every action route below is appended to
    /// api/v1/jalnoto/Picking/. IgnoreApi keeps these actions out of the API explorer even though
    /// each one carries a SwaggerOperation summary.
    /// </summary>
    [Route("api/v1/jalnoto/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class PickingController : ControllerBase
    {

        /// <summary>
        /// Per-request user context: it supplies the user name, user id, company id and company
        /// settings that drive the ACL checks, the audit columns and the debug logging.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Filled by dependency injection. All of the controller's user-dependent behaviour goes
        /// through this single service.
        /// </summary>
        public PickingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists picking orders from every warehouse. IsPicked selects finished or unfinished
        /// picking. IsPacked=true narrows the list to orders that still hold at least one unpacked
        /// picking serial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders regardless location")]
        [Route("GetAllPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllPickingOrders(bool IsPicked, bool IsPacked)
        {

            // The response is always returned with HTTP 200. Callers must read Success, and then
            // Orders or Message.
            var resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            // Read permission on the Picking controller is required. Without it, the query is
            // never run and "Not authenticated!" is returned.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // No warehouse or issued filter applies here, unlike GetAllPickingOrdersByLoc.
                    // Closed and cancelled orders are always excluded.
                    var pickingOrders = await db.a_picking.Where(x => x.IsActive && x.IsPicked == IsPicked && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    if (pickingOrders != null)
                    {
                        var items = new List<JsonItemOrder>();
                        foreach (var pickingOrder in pickingOrders)
                        {
                            // Transfer orders are listed only once they are approved. Non-transfer
                            // orders pass whatever their approval state.
                            if ((pickingOrder.a_order.IsTransfer && pickingOrder.a_order.IsApproved) || (!pickingOrder.a_order.IsTransfer))
                            {
                                JsonItemOrder item = null;
                                // With IsPacked set, an order is listed only while some of its
                                // picking serials are still unpacked. This is the reverse of what
                                // the flag name suggests.
                                if (IsPacked)
                                {
                                    // Inactive detail lines are included in the packing check
                                    // here. Only serial-level IsPacked is examined.
                                    var pickingDetails = pickingOrder.a_picking_detail.ToList();
                                    bool found = false;
                                    foreach (var orderDetail in pickingDetails)
                                    {
                                        // The flags are OR-ed across all detail lines. For
                                        // example, line A with every serial packed and line B with
                                        // one unpacked serial give found = true, so the order is
                                        // listed.
                                        found = found || orderDetail.a_picking_serial.Any(x => !x.IsPacked);
                                    }
                                    if (found)
                                    {
                                        // Only this action and the non-packed branch below fill
                                        // OrderId and Entity. The ByLoc variant returns only
                                        // OrderNo, CreatedDate and Remark.
                                        item = new JsonItemOrder()
                                        {
                                            OrderId = pickingOrder.PickingId,
                                            OrderNo = pickingOrder.RefNo,
                                            CreatedDate = pickingOrder.CreatedDate,
                                            Remark = pickingOrder.Remark,
                                            Entity = pickingOrder.a_order.a_warehouse1.a_entity.Code
                                        };
                                        items.Add(item);
                                    }
                                }
                                else
                                {
                                    // When IsPacked is false, every order that passed the transfer
                                    // check is listed without looking at its serials.
                                    item = new JsonItemOrder()
                                    {
                                        OrderId = pickingOrder.PickingId,
                                        OrderNo = pickingOrder.RefNo,
                                        CreatedDate = pickingOrder.CreatedDate,
                                        Remark = pickingOrder.Remark,
                                        Entity = pickingOrder.a_order.a_warehouse1.a_entity.Code
                                    };
                                    items.Add(item);
                                }
                            }

                        }
                        // An empty list is still reported as Success = true. The "No orders found"
                        // branch runs only if the query result is null.
                        resp.Orders = items;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists picking orders that contain serials whose item serial has a RegradedSerialNo or a
        /// RegradedItemMasterId. Only OrderNo, CreatedDate and Remark are filled.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders regardless location")]
        [Route("GetAllRgrdPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllRgrdPickingOrders()
        {

            var resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            // Uses the same Read permission check as the other listing actions.
            if (AclHelper.hasApiAccess(
            _userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The filter excludes issued orders instead of closed ones, and it ignores the
                    // picked state. A closed order that has not been issued can therefore appear.
                    var pickingOrders = await db.a_picking.Where(x => x.IsActive && !x.IsIssued && !x.IsCancelled).ToListAsync();
                    if (pickingOrders != null)
                    {
                        var items = new List<JsonItemOrder>();
                        foreach (var pickingOrder in pickingOrders)
                        {
                            // Only detail lines that have had something picked (PickedQty > 0) are
                            // searched for regraded serials.
                            var pickingDetails = pickingOrder.a_picking_detail.Where(x => x.PickedQty > 0).ToList();
                            foreach (var orderDetail in pickingDetails)
                            {
                                // A serial counts if either regrade field is set. A serial with
                                // only a new item master and no new serial number still qualifies.
                                var found = orderDetail.a_picking_serial.Any(x => x.a_item_serial.RegradedSerialNo != null || x.a_item_serial.RegradedItemMasterId != null);
                                if (found)
                                {
                                    // One entry is added per qualifying detail line, not per
                                    // order. An order with two such lines appears twice, with
                                    // identical fields.
                                    var item = new JsonItemOrder()
                                    {
                                        OrderNo = pickingOrder.RefNo,
                                        CreatedDate = pickingOrder.CreatedDate,
                                        Remark = pickingOrder.Remark

                                    };
                                    items.Add(item);
                                }
                            }
                        }
                        resp.Success = true;
                        resp.Orders = items;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT with a JsonOrderQuery body. The query supplies the warehouse, IsPicked and IsPacked,
        /// and the results are limited to that warehouse.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders based on selected working warehouse")]
        [Route("GetAllPickingOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllPickingOrdersByLoc(JsonOrderQuery query)
        {

            var resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // StandardHelper.GetWarehouse resolves the posted warehouse to a stored
                    // record. The error message reads query.Warehouse.Code, so a missing Warehouse
                    // object fails here before any message is built.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        // Returning inside the using block still disposes the context.
                        return new JsonResult(resp);
                    }
                    // Compared with GetAllPickingOrders, this filter also excludes issued orders
                    // and matches WarehouseId to the resolved warehouse.
                    var pickingOrders = await db.a_picking.Where(x => x.IsActive && x.IsPicked == query.IsPicked && !x.IsClosed && !x.IsIssued && !x.IsCancelled && x.WarehouseId == wareHouse.WarehouseId).ToListAsync();
                    if (pickingOrders != null)
                    {
                        var items = new List<JsonItemOrder>();
                        foreach (var pickingOrder in pickingOrders)
                        {
                            // Applies the same transfer-approval rule as GetAllPickingOrders.
                            if ((pickingOrder.a_order.IsTransfer && pickingOrder.a_order.IsApproved) || (!pickingOrder.a_order.IsTransfer))
                            {
                                JsonItemOrder item = null;
                                // The packing check is the same as in GetAllPickingOrders: the
                                // order is kept only if any picking serial on any detail line is
                                // still unpacked.
                                if (query.IsPacked)
                                {
                                    var pickingDetails = pickingOrder.a_picking_detail.ToList();
                                    bool found = false;

                                    foreach (var orderDetail in pickingDetails)
                                    {
                                        found = found || orderDetail.a_picking_serial.Any(x => !x.IsPacked);
                                    }

                                    if (found)
                                    {
                                        // OrderId and Entity are left unset here. Clients that
                                        // need the picking id must use GetAllPickingOrders.
                                        item = new JsonItemOrder()
                                        {
                                            OrderNo = pickingOrder.RefNo,
                                            CreatedDate = pickingOrder.CreatedDate,
                                            Remark = pickingOrder.Remark

                                        };
                                        items.Add(item);
                                    }
                                }
                                else
                                {
                                    item = new JsonItemOrder()
                                    {
                                        OrderNo = pickingOrder.RefNo,
                                        CreatedDate = pickingOrder.CreatedDate,
                                        Remark = pickingOrder.Remark

                                    };
                                    items.Add(item);
                                }
                            }
                        }
                        resp.Orders = items;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up a single picking order by its RefNo, in any warehouse, and fills resp.Order
        /// rather than resp.Orders.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input")]
        [Route("GetPickingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrder(string orderNo, bool IsPicked)
        {

            var resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // FirstOrDefaultAsync takes the first row that matches. If two open orders
                    // share a RefNo and IsPicked value, only one of them is returned.
                    var pickingOrder = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && x.IsPicked == IsPicked && !x.IsClosed && !x.IsCancelled);
                    if (pickingOrder != null)
                    {
                        var item = new JsonItemOrder()
                        {
                            OrderNo = pickingOrder.RefNo,
                            CreatedDate = pickingOrder.CreatedDate,
                            Remark = pickingOrder.Remark

                        };
                        // The single result goes into Order. Orders stays unset in this response.
                        resp.Order = item;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Warehouse-scoped version of GetPickingOrder, with the order number, IsPicked and
        /// warehouse all taken from the JsonOrderQuery body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input and selected working location")]
        [Route("GetPickingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderByLoc(JsonOrderQuery query)
        {

            var resp = new JsonItemOrdersResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // An unknown warehouse ends the request with a message naming the posted
                    // warehouse code.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }
                    // RefNo, IsPicked, the open-order flags and the warehouse must all match for
                    // an order to be returned.
                    var pickingOrder = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == query.OrderNo && x.IsActive && x.IsPicked == query.IsPicked && !x.IsClosed && !x.IsCancelled && x.WarehouseId == wareHouse.WarehouseId);
                    if (pickingOrder != null)
                    {
                        var item = new JsonItemOrder()
                        {
                            OrderNo = pickingOrder.RefNo,
                            CreatedDate = pickingOrder.CreatedDate,
                            Remark = pickingOrder.Remark

                        };
                        resp.Order = item;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        // This message is sent for any miss: an unknown RefNo, an order in another
                        // warehouse, a cancelled order or a mismatched IsPicked value.
                        resp.Message = "Order have done picking";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the unpicked detail lines of an order found by RefNo, each with the bin codes in
        /// that warehouse where the SKU is held. The IsPicked argument plays no part in the query.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderDetails(string orderNo, bool IsPicked)
        {

            var resp = new JsonItemOrderDetailsResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The order lookup does not filter on IsPicked. The picked state is checked
                    // separately below so that a specific message can be returned.
                    var order = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (order != null)
                    {
                        // Only orders whose picking is not finished yield details. Finished orders
                        // return "Selected order completed picking".
                        if (!order.IsPicked)
                        {
                            // A line is listed while its remaining quantity is positive. For
                            // example, Qty 10 with PickedQty 7 is listed, and Qty 10 with
                            // PickedQty 10 is not.
                            var orderDetails = order.a_picking_detail.Where(x => x.IsActive && x.Qty - x.PickedQty > 0).ToList();
                            if (orderDetails != null)
                            {
                                var details = new List<JsonItemOrderDetails>();
                                // Every active item-master bin row in the order's warehouse is
                                // fetched once. Each line below then filters this list in memory
                                // by SKU.
                                var binSummaries = await db.a_item_master_bin.Where(x => x.IsActive && x.a_bin.a_zone.WarehouseId == order.WarehouseId).ToListAsync();
                                foreach (var orderDetail in orderDetails)
                                {

                                    // The bin codes for the line's SKU are joined with ", ", so
                                    // bins A1 and B2 become "A1, B2". A SKU with no bin row gets
                                    // an empty string.
                                    var locations = binSummaries.Where(x => x.ItemMasterId == orderDetail.a_order_detail.a_item_master.ItemMasterId).Select(s => s.a_bin.Code).ToList();
                                    // An order detail without a UOM gets an empty ItemUomCode
                                    // instead of null. DetailId carries the picking detail id that
                                    // later calls refer to.
                                    var detail = new JsonItemOrderDetails()
                                    {
                                        OrderNo = order.RefNo,
                                        OrderQty = orderDetail.Qty,
                                        PickedQty = orderDetail.PickedQty,
                                        ItemMasterCode = orderDetail.a_order_detail.a_item_master.Code,
                                        Description = orderDetail.a_order_detail.a_item_master.Description,
                                        ItemUomCode = orderDetail.a_order_detail.a_item_uom != null ? orderDetail.a_order_detail.a_item_uom.Code : string.Empty,
                                        Remark = orderDetail.Remark,
                                        Location = string.Join(", ", locations.ToArray()),
                                        LineNo = orderDetail.a_order_detail.LineNo,
                                        DetailId = orderDetail.PickingDetailId
                                    };
                                    details.Add(detail);
                                }
                                resp.Success = true;
                                resp.Details = details;
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order completed picking";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns picking detail lines for the SKU and line-number pairs listed in
        /// query.DetailList. The whole request fails if any one pair has no open line.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetailsBySku")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderDetailsBySku(JsonOrderQuery query)
        {

            var resp = new JsonItemOrderDetailsResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var details = new List<JsonItemOrderDetails>();
                    // Here OrderNo holds the numeric PickingId, not the RefNo. long.Parse throws
                    // on text that is not a whole number.
                    var orderId = long.Parse(query.OrderNo);
                    // The picking order is matched by id in any warehouse, and only open, active,
                    // uncancelled orders qualify.
                    var order = await db.a_picking.FirstOrDefaultAsync(x => x.PickingId == orderId && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (order != null)
                    {
                        if (!order.IsPicked)
                        {

                            // Each requested pair is handled in list order. A duplicate pair
                            // yields a duplicate entry, because matched lines are not removed.
                            foreach (var queryDetail in query.DetailList)
                            {
                                // The line must have the same SKU code and the same order LineNo,
                                // and it must still have quantity left to pick. Fully picked lines
                                // count as not found.
                                var orderDetail = order.a_picking_detail.FirstOrDefault(x => x.IsActive && x.Qty - x.PickedQty > 0 && x.a_order_detail.a_item_master.Code == queryDetail.ItemMasterCode && x.a_order_detail.LineNo == queryDetail.LineNo);
                                if (orderDetail != null)
                                {
                                    var detail = new JsonItemOrderDetails()
                                    {
                                        DetailId = orderDetail.PickingDetailId,
                                        OrderNo = order.RefNo,
                                        OrderQty = orderDetail.Qty,
                                        PickedQty = orderDetail.PickedQty,
                                        ItemMasterCode = orderDetail.a_order_detail.a_item_master.Code,
                                        Description = orderDetail.a_order_detail.a_item_master.Description,
                                        ItemUomCode = orderDetail.a_order_detail.a_item_uom != null ? orderDetail.a_order_detail.a_item_uom.Code : string.Empty,
                                        Remark = orderDetail.Remark,
                                        LineNo = orderDetail.a_order_detail.LineNo
                                    };
                                    details.Add(detail);
                                }
                                else
                                {
                                    // One unmatched pair discards all earlier matches and returns
                                    // only the error. Location is never filled in this action.
                                    resp.Success = false;
                                    resp.Message = "Detail not found";
                                    return new JsonResult(resp);
                                }
                            }
                            resp.Success = true;
                            resp.Details = details;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order completed picking";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the serials still waiting to be picked on the detail lines chosen by SKU and line
        /// number, using the same numeric-id lookup and all-or-nothing matching as
        /// GetPickingOrderDetailsBySku.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderSerialsBySku")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderSerialsBySku(JsonOrderQuery query)
        {

            var resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var pickingSerials = new List<JsonItemSerial>();
                    // OrderNo is parsed as the PickingId, exactly as in
                    // GetPickingOrderDetailsBySku.
                    var orderId = long.Parse(query.OrderNo);
                    var order = await db.a_picking.FirstOrDefaultAsync(x => x.PickingId == orderId && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (order != null)
                    {
                        if (!order.IsPicked)
                        {

                            foreach (var queryDetail in query.DetailList)
                            {
                                // Uses the same line match as GetPickingOrderDetailsBySku. A line
                                // that is already fully picked is reported as "Detail not found".
                                var orderDetail = order.a_picking_detail.FirstOrDefault(x => x.IsActive && x.Qty - x.PickedQty > 0 && x.a_order_detail.a_item_master.Code == queryDetail.ItemMasterCode && x.a_order_detail.LineNo == queryDetail.LineNo);
                                if (orderDetail != null)
                                {
                                    // Only active picking serials that are not yet picked are
                                    // returned. These are the serials the picker still has to scan
                                    // for the line.
                                    foreach (var pickingSerial in orderDetail.a_picking_serial.Where(x => !x.IsPicked && x.IsActive).ToList())
                                    {
                                        // The regrade fields fall back to the original serial
                                        // number and SKU code when no regrade is recorded. PickQty
                                        // is the quantity assigned on the picking serial, while
                                        // Qty is the item serial's own quantity.
                                        var itemSerial = new JsonItemSerial()
                                        {
                                            ItemSerialId = pickingSerial.ItemSerialId,
                                            SerialNo = pickingSerial.a_item_serial.Serial,
                                            RegradedSerialNo = pickingSerial.a_item_serial.RegradedSerialNo != null ? pickingSerial.a_item_serial.RegradedSerialNo : pickingSerial.a_item_serial.Serial,
                                            EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                            PickQty = pickingSerial.Qty,
                                            IsSpare = pickingSerial.IsSpare,
                                            Qty = pickingSerial.a_item_serial.Qty,
                                            ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                            RegradedItemMasterCode = pickingSerial.a_item_serial.RegradedItemMasterId != null ? pickingSerial.a_item_serial.a_item_master1.Code : pickingSerial.a_item_serial.a_item_master.Code,
                                            Description = pickingSerial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = pickingSerial.a_item_serial.ItemUomId != null ? pickingSerial.a_item_serial.a_item_uom.Code : null,
                                            Location = pickingSerial.a_item_serial.a_bin.Code
                                        };
                                        pickingSerials.Add(itemSerial);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Detail not found";
                                    return new JsonResult(resp);
                                }
                            }
                            resp.Success = true;
                            resp.SerialNos = pickingSerials;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order completed picking";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the serials on an order's active detail lines, found by RefNo, whose IsPicked flag
        /// equals the IsPicked argument. IsPicked=true therefore shows the serials already scanned
        /// on an order that is only partly picked.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetPickingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderSerials(string orderNo, bool IsPicked)
        {

            var resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The picked state is not part of the lookup, so an order whose picking is
                    // finished is found and then rejected with a specific message.
                    var order = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (order != null)
                    {
                        // Once the order is marked picked, neither picked nor unpicked serials can
                        // be listed through this action.
                        if (!order.IsPicked)
                        {
                            // Inactive detail lines are skipped, but the serials below are not
                            // filtered on their own IsActive flag.
                            var orderDetails = order.a_picking_detail.Where(x => x.IsActive).ToList();
                            if (orderDetails != null)
                            {
                                var pickingSerials = new List<JsonItemSerial>();
                                foreach (var orderDetail in orderDetails)
                                {
                                    // The IsPicked argument filters serials here, not orders. For
                                    // example, false lists the serials still to be scanned.
                                    foreach (var pickingSerial in orderDetail.a_picking_serial.Where(x => x.IsPicked == IsPicked).ToList())
                                    {
                                        var itemSerial = new JsonItemSerial()
                                        {
                                            SerialNo = pickingSerial.a_item_serial.Serial,
                                            EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                            Qty = pickingSerial.a_item_serial.Qty,
                                            ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                            Description = pickingSerial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = pickingSerial.a_item_serial.ItemUomId != null ? pickingSerial.a_item_serial.a_item_uom.Code : null,
                                            Location = pickingSerial.a_item_serial.a_bin.Code
                                        };
                                        pickingSerials.Add(itemSerial);
                                    }

                                }
                                resp.Success = true;
                                resp.SerialNos = pickingSerials;
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order completed picking";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Collects serials across several picking orders, named by RefNo in orderQuery.OrderList.
        /// The orders must be fully picked and not yet issued. The serials are filtered by the
        /// query's IsPicked and IsPacked flags.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiPickingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiPickingOrderSerials(JsonOrderQuery orderQuery)
        {

            var resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var pickedSerials = new List<JsonItemSerial>();

                    // Every a_picking row is loaded once, and each requested RefNo is then matched
                    // in memory.
                    List<a_picking> allPickedOrders = await db.a_picking.ToListAsync();
                    // Serials are gathered in OrderList order. One unknown or ineligible RefNo
                    // aborts the whole request and drops the serials already collected.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        // An eligible order is active, already picked, and not issued, closed or
                        // cancelled. An order that is still being picked counts as not found.
                        var order = allPickedOrders.FirstOrDefault(x => x.RefNo == orderNo && x.IsActive && x.IsPicked && !x.IsIssued && !x.IsClosed && !x.IsCancelled);
                        if (order != null)
                        {
                            var orderDetails = order.a_picking_detail.Where(x => x.IsActive).ToList();
                            if (orderDetails != null)
                            {

                                foreach (var orderDetail in orderDetails)
                                {
                                    // Both flags must match. For example, IsPicked=true and
                                    // IsPacked=false return the serials that are picked but still
                                    // waiting to be packed.
                                    foreach (var pickingSerial in orderDetail.a_picking_serial.Where(x => x.IsPicked == orderQuery.IsPicked && x.IsPacked == orderQuery.IsPacked).ToList())
                                    {
                                        var itemSerial = new JsonItemSerial()
                                        {
                                            SerialNo = pickingSerial.a_item_serial.Serial,
                                            EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                            Qty = pickingSerial.a_item_serial.Qty,
                                            ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                            Description = pickingSerial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = pickingSerial.a_item_serial.ItemUomId != null ? pickingSerial.a_item_serial.a_item_uom.Code : null
                                        };
                                        pickedSerials.Add(itemSerial);
                                    }
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found";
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
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the regraded serials on the picked lines of one order found by RefNo. It is the
        /// serial-level companion of GetAllRgrdPickingOrders and uses the same not-issued,
        /// not-cancelled filter.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders regardless location")]
        [Route("GetAllRgrdPickingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetAllRgrdPickingOrderSerials(string orderNo)
        {

            var resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Closed orders and picked state are not checked, so an order is found here
                    // whenever it is active and neither issued nor cancelled.
                    var order = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsIssued && !x.IsCancelled);
                    if (order != null)
                    {
                        var serials = new List<JsonItemSerial>();
                        // Only lines with something already picked are searched, the same rule
                        // GetAllRgrdPickingOrders uses to decide which orders to list.
                        var pickingDetails = order.a_picking_detail.Where(x => x.PickedQty > 0).ToList();
                        foreach (var orderDetail in pickingDetails)
                        {
                            // The serial qualifies on either regrade field. Serials with neither
                            // field set are left out even when they are picked.
                            foreach (var pickingSerial in orderDetail.a_picking_serial.Where(x => x.a_item_serial.RegradedSerialNo != null || x.a_item_serial.RegradedItemMasterId != null).ToList())
                            {
                                // Each unset regrade field falls back to the original value. A
                                // serial regraded only to a new SKU therefore reports its original
                                // serial number in RegradedSerialNo.
                                var serial = new JsonItemSerial()
                                {
                                    SerialNo = pickingSerial.a_item_serial.Serial,
                                    RegradedSerialNo = pickingSerial.a_item_serial.RegradedSerialNo != null ? pickingSerial.a_item_serial.RegradedSerialNo : pickingSerial.a_item_serial.Serial,
                                    EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                    Qty = pickingSerial.a_item_serial.Qty,
                                    ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                    RegradedItemMasterCode = pickingSerial.a_item_serial.RegradedItemMasterId != null ? pickingSerial.a_item_serial.a_item_master1.Code : pickingSerial.a_item_serial.a_item_master.Code,
                                    Description = pickingSerial.a_item_serial.a_item_master.Description,
                                    ItemUomCode = pickingSerial.a_item_serial.ItemUomId != null ? pickingSerial.a_item_serial.a_item_uom.Code : null,
                                    Location = pickingSerial.a_item_serial.a_bin.Code
                                };
                                serials.Add(serial);
                            }
                        }
                        resp.Success = true;
                        resp.SerialNos = serials;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Records a batch of scanned serials against an open picking order, found by RefNo, in the
        /// posted warehouse. Each serial is moved to the issuance staging bin, the picked
        /// quantities are added up, and the picking order and shipment order are closed when
        /// nothing is left to pick.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingOrder")]
        [HttpPost]
        async public Task<JsonResult> UpdatePickingOrder(JsonItemSerialList pickingList)
        {
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // ItemSerialList holds the scanned entries. Each entry is matched by SerialNo,
                    // or by EpcNo when one is given.
                    var serialList = pickingList.ItemSerialList;
                    // All item serials are loaded into memory once. Every scanned entry below is
                    // matched against this list rather than by a new query.
                    var serials = await db.a_item_serial.ToListAsync();
                    // An unknown warehouse ends the request before any order lookup. The company
                    // id used for audit logging comes from that warehouse's entity group.
                    var wareHouse = StandardHelper.GetWarehouse(pickingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + pickingList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // A missing serial list returns "No items found". An empty list reaches the
                    // order lookup and the completion checks without picking anything.
                    if (serialList != null)
                    {
                        // The order must belong to the resolved warehouse and must not be picked
                        // yet. Re-posting to a finished order returns "not found".
                        var order = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == pickingList.OrderNo && x.WarehouseId == wareHouse.WarehouseId && !x.IsPicked && x.IsActive && !x.IsCancelled && !x.IsClosed);
                        if (order != null)
                        {
                            // Picking cannot start unless the warehouse has an issuance staging
                            // bin. The same helper is called again below to fetch the bin id for
                            // each serial.
                            var stagingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, isIssuanceBin: true);
                            if (stagingBinId != null)
                            {
                                foreach (var serial in serialList)
                                {
                                    // EncodedEPC is compared only when EpcNo is supplied, so a
                                    // scan without an EPC never matches on that field. The serial
                                    // must be received, not yet picked, currently in a bin of this
                                    // warehouse, and not disposed, written off or in transit to
                                    // either.
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsPicked && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && !x.IsDisposed && !x.IsWriteOff && !x.IsDisposalTransit && !x.IsWriteOffTransit);
                                    if (sn != null)
                                    {
                                        // The per-serial trace is written only when the user's
                                        // company has EnableDebugMode turned on.
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Picking", "Serial Processing [Serial: " + sn.Serial + "]");
                                        }
                                        // The serial goes to the first active line for its SKU
                                        // that still has quantity to pick. If no such line exists,
                                        // the serial is skipped without an error and the batch
                                        // carries on.
                                        var orderDetail = order.a_picking_detail.FirstOrDefault(x => x.a_order_detail.ItemMasterId == sn.ItemMasterId && x.Qty - x.PickedQty > 0 && x.IsActive);
                                        if (orderDetail != null)
                                        {
                                            //Update picking serial
                                            var pickedSerial = orderDetail.a_picking_serial.FirstOrDefault(x => x.ItemSerialId == sn.ItemSerialId && x.IsActive);
                                            // An existing active picking serial for this item
                                            // serial is reused. A new one is created only when the
                                            // serial was not assigned to the line beforehand.
                                            if (pickedSerial == null)
                                            {
                                                // A new picking serial is created already picked,
                                                // with the item serial's full quantity and the
                                                // current user as both picker and creator.
                                                pickedSerial = new a_picking_serial()
                                                {
                                                    ItemSerialId = sn.ItemSerialId,
                                                    Qty = sn.Qty,
                                                    IsActive = true,
                                                    IsPicked = true,
                                                    PickedBy = _userService.GetUserId(),
                                                    PickedDate = DateTime.Now,
                                                    PickingDetailId = orderDetail.PickingDetailId,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now
                                                };
                                                db.a_picking_serial.Add(pickedSerial);
                                            }
                                            else
                                            {
                                                // A reused picking serial is marked picked by the
                                                // current user. Its assigned Qty is kept unless the
                                                // line is a spare.
                                                pickedSerial.IsPicked = true;
                                                pickedSerial.PickedBy = _userService.GetUserId();
                                                pickedSerial.PickedDate = DateTime.Now;
                                                // A spare line takes the scanned serial's actual
                                                // quantity, replacing whatever quantity was assigned
                                                // earlier.
                                                if (pickedSerial.IsSpare)
                                                {
                                                    pickedSerial.Qty = sn.Qty;
                                                }
                                                db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;
                                                // The reservation is released only in the reuse
                                                // branch, where the serial was set aside in advance
                                                // for this order.
                                                sn.IsReserved = false;
                                                db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                            }
                                            // The picking serial is saved on its own, before the
                                            // serial is moved. No transaction spans the loop, so
                                            // serials processed in earlier iterations stay saved
                                            // if a later one fails.
                                            await db.SaveChangesAsync();

                                            // The current bin and zone are read here, before BinId
                                            // is overwritten below.
                                            var binId = sn.BinId;
                                            var toZoneId = sn.a_bin.ZoneId;
                                            // The serial is marked picked and moved into the
                                            // issuance staging bin. Because of the !IsPicked match
                                            // rule, a second scan of the same serial in a later
                                            // batch is then reported as not found.
                                            sn.IsPicked = true;
                                            sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, isIssuanceBin: true).Value;
                                            db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();
                                            // For a pallet serial, its child serials are moved to
                                            // the same staging bin through UpdatePalletBin, which
                                            // uses a separate context.
                                            if (sn.IsPallet)
                                            {
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }

                                            //Update picking order detail
                                            orderDetail.PickedQty += sn.Qty;
                                            orderDetail.UpdatedBy = _userService.GetUserId();
                                            orderDetail.UpdatedDate = DateTime.Now;

                                            //Update sales order detail
                                            orderDetail.a_order_detail.PickedQty += sn.Qty;
                                            orderDetail.a_order_detail.UpdatedBy = _userService.GetUserId();
                                            orderDetail.a_order_detail.UpdatedDate = DateTime.Now;
                                            db.Entry(orderDetail).State = System.Data.Entity.EntityState.Modified;

                                            // Saves the two increments made above, which add the
                                            // serial's Qty to both the picking detail and the
                                            // order detail PickedQty. For example, Qty 10,
                                            // PickedQty 4 and a serial of 3 give 7. There is no
                                            // cap: Qty 10, PickedQty 8 and a serial of 5 give 13.
                                            await db.SaveChangesAsync();
                                            Logger.Log(compId, "Picking", "Serial Picked [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Picking Order: " + order.RefNo + "; Shipment Order: " + order.a_order.RefNo + "]");
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        return new JsonResult(resp);
                                    }
                                }

                                //Update picking order
                                bool remainingOrderDetails = order.a_picking_detail.Any(x => x.IsActive && x.Qty - x.PickedQty > 0);
                                // The picking order is marked picked only when no active line has
                                // any quantity left. Otherwise it stays open for further batches.
                                if (!remainingOrderDetails)
                                {
                                    order.IsPicked = true;
                                    order.PickedBy = _userService.GetUserId();
                                    order.PickedDate = DateTime.Now;
                                    order.UpdatedBy = _userService.GetUserId();
                                    order.UpdatedDate = DateTime.Now;
                                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    Logger.Log(compId, "Picking", "Picking Order Picked [Order No: " + order.RefNo + "]");
                                }

                                //Update shipment order
                                var shipmentOrder = order.a_order;
                                // The shipment order is checked even when this picking order is
                                // still open. It closes only once every one of its active order
                                // details is fully picked, which can involve other picking orders.
                                if (!shipmentOrder.IsPicked)
                                {
                                    var remainingShipmentOrderDetails = shipmentOrder.a_order_detail.Any(x => x.IsActive && ((x.Qty - x.PickedQty) > 0));
                                    if (!remainingShipmentOrderDetails)
                                    {
                                        shipmentOrder.IsPicked = true;
                                        shipmentOrder.PickedBy = _userService.GetUserId();
                                        // The picked date is the latest UpdatedDate among the
                                        // order details, not the current time. FirstOrDefault
                                        // assumes the order has at least one detail.
                                        shipmentOrder.PickedDate = shipmentOrder.a_order_detail.OrderByDescending(x => x.UpdatedDate).FirstOrDefault().UpdatedDate;
                                        shipmentOrder.UpdatedBy = _userService.GetUserId();
                                        shipmentOrder.UpdatedDate = DateTime.Now;
                                        db.Entry(shipmentOrder).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                        Logger.Log(compId, "Picking", "Order Picked [Order No: " + shipmentOrder.RefNo + "]");
                                    }
                                }

                                // Success is reported even when some serials were skipped because
                                // their SKU had no open line.
                                resp.Success = true;
                                resp.Message = "Picking has been done successfully";
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Issuance bin not found";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Picking order: " + pickingList.OrderNo + " not found";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Handles the route UpdatePickingOrderNoWh by passing the whole batch to
        /// Cyrivel.Core.V2.Logics.Picking. The warehouse id is taken straight from the request,
        /// without the GetWarehouse lookup the other actions use.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingOrderNoWh")]
        [HttpPost]
        async public Task<JsonResult> UpdatePickingOrderNoWh_Dapper(JsonItemSerialList pickingList)
        {
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // IsSerial == false selects the pairing update. Every other IsSerial value goes to
                // the serial update.
                if (pickingList.IsSerial == false)
                {
                    // The user id, company id, IP and user name are passed in explicitly, so the
                    // core logic does not need this controller's user service.
                    Cyrivel.Core.V2.Logics.Picking.UpdatePickingOrderPairing(
                        userId: _userService.GetUserId(),
                        compId: _userService.GetUserCompanyId(),
                        warehouseId: pickingList.Warehouse.WarehouseId,
                        ipAddress: HttpContext.Connection.RemoteIpAddress.ToString(),
                        userName: _userService.GetUsername(),
                        pickingList: pickingList
                    );
                }
                else
                {
                    Cyrivel.Core.V2.Logics.Picking.UpdatePickingOrderSerials(
                        userId: _userService.GetUserId(),
                        compId: _userService.GetUserCompanyId(),
                        warehouseId: pickingList.Warehouse.WarehouseId,
                        ipAddress: HttpContext.Connection.RemoteIpAddress.ToString(),
                        userName: _userService.GetUsername(),
                        pickingList: pickingList
                    );
                }

                // The response reports success once the chosen call returns without throwing.
                // Nothing from the call's outcome is read into the response.
                resp.Success = true;
                resp.Message = "Picking successfully done";
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Handles the route UpdatePickingOrderNoWh_Old. It takes the same batch as
        /// UpdatePickingOrder but finds the order by numeric PickingId in any warehouse. It adjusts
        /// the warehouse, bin and zone summaries, writes bin and zone transactions, and recounts
        /// the picked quantities from the picking serials after the loop.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingOrderNoWh_Old")]
        [HttpPost]
        async public Task<JsonResult> UpdatePickingOrderNoWh(JsonItemSerialList pickingList)
        {
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = pickingList.ItemSerialList;
                    // All item serials are loaded into memory for matching, as in
                    // UpdatePickingOrder.
                    var serials = await db.a_item_serial.ToListAsync();
                    // With automatic change detection off, EF6 notices edits to tracked entities
                    // only when DetectChanges runs. The loop calls it explicitly after each move
                    // and once more before the final save.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var wareHouse = StandardHelper.GetWarehouse(pickingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + pickingList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (serialList != null)
                    {
                        // OrderNo carries the PickingId here. long.Parse throws if it is not
                        // numeric.
                        long orderId = long.Parse(pickingList.OrderNo);
                        // Unlike UpdatePickingOrder, this lookup does not require the order to be
                        // in the posted warehouse.
                        var order = await db.a_picking.FirstOrDefaultAsync(x => x.PickingId == orderId && !x.IsPicked && x.IsActive && !x.IsCancelled && !x.IsClosed);
                        if (order != null)
                        {
                            // The staging bin is checked for the order's own warehouse, not for
                            // the posted one.
                            if (StandardHelper.GetStagingBinLocationId(order.WarehouseId, isIssuanceBin: true) != null)
                            {
                                // One timestamp id, 17 digits down to the millisecond, is shared
                                // by every bin and zone transaction written for this batch, so
                                // they can be grouped together.
                                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                foreach (var serial in serialList)
                                {
                                    // This uses the same match rules as UpdatePickingOrder except
                                    // the bin warehouse condition, so a serial held in another
                                    // warehouse can be picked into this order.
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsDisposed && !x.IsWriteOff && !x.IsDisposalTransit && !x.IsWriteOffTransit);
                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Picking", "Serial Processing [Serial: " + sn.Serial + "]");
                                        }
                                        // The serial goes to the first active line for its SKU
                                        // that still has quantity left. With no such line, the
                                        // serial is skipped silently.
                                        var orderDetail = order.a_picking_detail.FirstOrDefault(x => x.a_order_detail.ItemMasterId == sn.ItemMasterId && x.Qty - x.PickedQty > 0 && x.IsActive);
                                        if (orderDetail != null)
                                        {
                                            //Update picking serial
                                            var pickedSerial = orderDetail.a_picking_serial.FirstOrDefault(x => x.ItemSerialId == sn.ItemSerialId && x.IsActive);
                                            // The existing assigned picking serial is reused when
                                            // present. Otherwise a new one is created.
                                            if (pickedSerial == null)
                                            {
                                                pickedSerial = new a_picking_serial()
                                                {
                                                    ItemSerialId = sn.ItemSerialId,
                                                    Qty = sn.Qty,
                                                    IsActive = true,
                                                    IsPicked = true,
                                                    PickedBy = _userService.GetUserId(),
                                                    PickedDate = DateTime.Now,
                                                    PickingDetailId = orderDetail.PickingDetailId,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now
                                                };
                                                db.a_picking_serial.Add(pickedSerial);
                                                // The new picking serial is saved at once so that
                                                // its PickingSerialId is available to the bin
                                                // transaction recorded below.
                                                await db.SaveChangesAsync();
                                            }
                                            else
                                            {
                                                // A reused picking serial is marked picked. A spare
                                                // line takes the scanned quantity, and the serial's
                                                // reservation is released.
                                                pickedSerial.IsPicked = true;
                                                pickedSerial.PickedBy = _userService.GetUserId();
                                                pickedSerial.PickedDate = DateTime.Now;
                                                if (pickedSerial.IsSpare)
                                                {
                                                    pickedSerial.Qty = sn.Qty;
                                                }
                                                sn.IsReserved = false;
                                            }

                                            // The serial's quantity is taken off the summaries of
                                            // its current warehouse, bin and zone before it moves.
                                            // This assumes ItemMasterId and ItemUomId are set,
                                            // because .Value throws on null.
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                            // The source bin and zone are captured before BinId
                                            // changes, because both transaction records below need
                                            // the old location.
                                            int binId = sn.BinId;
                                            int toZoneId = sn.a_bin.ZoneId;

                                            sn.IsPicked = true;
                                            // The staging bin is looked up for the warehouse that
                                            // holds the serial, which can differ from the order's
                                            // warehouse.
                                            sn.BinId = StandardHelper.GetStagingBinLocationId(sn.a_bin.a_zone.WarehouseId, isIssuanceBin: true).Value;
                                            // DetectChanges records the new BinId. Reloading a_bin
                                            // then makes sn.a_bin point at the staging bin, so the
                                            // zone and warehouse read below belong to the new
                                            // location.
                                            db.ChangeTracker.DetectChanges();
                                            db.Entry(sn).Reference(x => x.a_bin).Load();

                                            // The same quantity is added back at the staging
                                            // location. For example, a serial of 4 moving from bin
                                            // A gives A −4 and staging +4, and the warehouse total
                                            // nets to zero when both bins are in one warehouse.
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            // The bin move is recorded under the batch id. For a
                                            // pallet the package count goes in, and 0 otherwise.
                                            // The move is linked to the picking serial.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Picking", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, binId, sn.BinId, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Picking, pickedSerial.PickingSerialId);

                                            // A zone transaction is written only when the staging
                                            // bin sits in a different zone from the source bin.
                                            if (sn.a_bin.ZoneId != toZoneId)
                                            {
                                                InventoryHelper.UpdateSerialZoneTransaction(transactionId, "Picking", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, toZoneId, sn.a_bin.ZoneId, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty);
                                            }

                                            // Pallet children follow the pallet into the staging
                                            // bin through UpdatePalletBin.
                                            if (sn.IsPallet)
                                            {
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }

                                            Logger.Log(compId, "Picking", "Serial Picked [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Picking Order: " + order.RefNo + "; Shipment Order: " + order.a_order.RefNo + "]");
                                        }
                                    }
                                    else
                                    {
                                        // One unmatched serial ends the batch with an error. The
                                        // final save and the quantity recount below are skipped,
                                        // while anything already saved inside the loop stays
                                        // stored.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                        }
                                        return new JsonResult(resp);
                                    }
                                }

                                // Pending edits are detected once more, and automatic detection is
                                // turned back on before the batch is saved.
                                db.ChangeTracker.DetectChanges();
                                db.Configuration.AutoDetectChangesEnabled = true;
                                await db.SaveChangesAsync();

                                // PickedQty is rebuilt from the serials rather than incremented.
                                // Each active line gets the sum of Qty over its active, picked
                                // picking serials.
                                foreach (var detail in order.a_picking_detail.Where(x => x.IsActive).ToList())
                                {
                                    var pickedQty = detail.a_picking_serial.Where(x => x.IsActive && x.IsPicked).Sum(s => s.Qty);
                                    detail.PickedQty = pickedQty;
                                    // The order detail receives the same total. For example,
                                    // picked serials of 3 and 4 set both the picking detail and
                                    // the order detail to 7.
                                    detail.a_order_detail.PickedQty = pickedQty;
                                    db.Entry(detail).State = System.Data.Entity.EntityState.Modified;
                                    await db.SaveChangesAsync();
                                }

                                //Update picking order
                                bool remainingOrderDetails = order.a_picking_detail.Any(x => x.IsActive && ((x.Qty - x.PickedQty) > 0));
                                // Once no active line has quantity left, the picking order is
                                // marked picked by the current user.
                                if (!remainingOrderDetails)
                                {
                                    order.IsPicked = true;
                                    order.PickedBy = _userService.GetUserId();
                                    order.PickedDate = DateTime.Now;
                                    order.UpdatedBy = _userService.GetUserId();
                                    order.UpdatedDate = DateTime.Now;
                                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    Logger.Log(compId, "Picking", "Picking Order Picked [Order No: " + order.RefNo + "]");
                                }

                                //Update shipment order
                                var mainOrder = order.a_order;
                                // The shipment order closes only when every one of its active
                                // details is fully picked. Its PickedDate is taken from the latest
                                // detail UpdatedDate.
                                if (!mainOrder.IsPicked)
                                {
                                    var remainingMainOrderDetails = mainOrder.a_order_detail.Any(x => x.IsActive && ((x.Qty - x.PickedQty) > 0));
                                    if (!remainingMainOrderDetails)
                                    {
                                        mainOrder.IsPicked = true;
                                        mainOrder.PickedBy = _userService.GetUserId();
                                        mainOrder.PickedDate = mainOrder.a_order_detail.OrderByDescending(x => x.UpdatedDate).FirstOrDefault().UpdatedDate;
                                        mainOrder.UpdatedBy = _userService.GetUserId();
                                        mainOrder.UpdatedDate = DateTime.Now;
                                        db.Entry(mainOrder).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                        Logger.Log(compId, "Picking", "Reservation Order Picked [Order No: " + mainOrder.RefNo + "]");
                                    }
                                }

                                resp.Success = true;
                                resp.Message = "Picking has been done successfully";
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Issuance bin not found";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Picking order: " + pickingList.OrderNo + " not found";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates an a_order with DocType "Generate" in the resolved warehouse and adds one detail
        /// per distinct SKU and UOM pair, all inside a database transaction.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Post picking order to CYRIVEL")]
        [Route("CreateShipmentOrder")]
        [HttpPost]
        async public Task<JsonResult> CreateShipmentOrder(JsonIntegrationOrder order)
        {
            var resp = new JsonBatchResponse();
            LogHelper logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"

            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The transaction covers every save below. Any early return leaves it uncommitted,
                // and disposing an uncommitted EF6 transaction rolls it back.
                using (var db = new CyrivelDataEntities())
                using (var transaction = db.Database.BeginTransaction())
                {
                    // Every item master and UOM row is loaded once. The SKU and UOM codes of each
                    // detail are resolved from these lists in memory.
                    var itemMasterList = await db.a_item_master.ToListAsync();
                    var uomMasterList = await db.a_item_uom.ToListAsync();
                    // The null, empty order number and missing details checks each return a
                    // separate message, and none of them writes anything.
                    if (order != null)
                    {
                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            // An unknown warehouse aborts the request before the order header is
                            // created.
                            var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";
                                return new JsonResult(resp);
                            }
                            if (order.OrderDetails != null)
                            {
                                // The header takes its company from the warehouse's entity group
                                // and its creator from the user service.
                                a_order shipmentOrder = new a_order()
                                {
                                    RefNo = order.OrderNo,
                                    CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
                                    WarehouseId = wareHouse.WarehouseId,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = _userService.GetUserId(),
                                    DocType = "Generate"
                                };
                                // The header is saved first so that its generated OrderId can be
                                // stamped on each detail row.
                                db.a_order.Add(shipmentOrder);
                                await db.SaveChangesAsync();

                                // Details are handled in request order. The first unknown SKU or
                                // UOM aborts the request, and the header saved above is rolled
                                // back with the transaction.
                                foreach (var orderDetail in order.OrderDetails)
                                {
                                    // The SKU code must match an active item master exactly.
                                    var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                    if (itemMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                        return new JsonResult(resp);
                                    }
                                    // The UOM must be active, must have the given code, and must
                                    // belong to that SKU. A code that exists only under another
                                    // SKU is rejected.
                                    var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                    if (uomMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                        return new JsonResult(resp);
                                    }
                                    // Repeated SKU and UOM pairs are merged. For example, requests
                                    // for 5 and then 3 of the same pair produce one line with Qty
                                    // 8.
                                    var existingOrderDetail = shipmentOrder.a_order_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
                                    if (existingOrderDetail == null)
                                    {
                                        // LineNo counts the active lines already on the header, so
                                        // the third distinct pair gets 3. The creator here comes
                                        // from AclHelper.GetUserId on the signed-in name, not from
                                        // the user service.
                                        var itemOrderDetail = new a_order_detail()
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
                                        // Each new line is saved straight away, which also adds it
                                        // to the header's detail collection that the next line's
                                        // LineNo count reads.
                                        db.a_order_detail.Add(itemOrderDetail);
                                        await db.SaveChangesAsync();
                                    }
                                    else
                                    {
                                        existingOrderDetail.Qty += orderDetail.OrderQty;
                                        db.Entry(existingOrderDetail).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }
                                }
                                // The order becomes permanent only here, after every detail has
                                // resolved. On success no Message is set.
                                transaction.Commit();
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order details not found";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order information not found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Moves every child of a pallet serial into the given bin and marks it picked, recursing
        /// into children that are pallets themselves, so nested pallets end up entirely in the
        /// target bin.
        /// </summary>
        private void UpdatePalletBin(Int64 serialId, int binId)
        {
            // Uses its own context and saves independently of the caller's context.
            using (var db = new CyrivelDataEntities())
            {
                // All item serials are loaded, and the direct children are found in memory by
                // ParentSerialId. This repeats at every level of nesting.
                var serials = db.a_item_serial.ToList();
                var serialList = serials.Where(x => x.ParentSerialId == serialId).ToList();
                // Each child is saved as soon as it is changed, so a failure partway through
                // leaves the earlier children already moved.
                foreach (var childSerial in serialList)
                {
                    childSerial.IsPicked = true;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();
                    // Recursion happens only for children flagged as pallets. Each call passes the
                    // same target bin, so every level lands in one place.
                    if (childSerial.IsPallet)
                    {
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }
    }
}
