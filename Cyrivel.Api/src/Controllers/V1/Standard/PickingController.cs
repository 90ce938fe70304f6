/*
 * Serves the picking-order endpoints of a warehouse API: it lists open picking orders, looks one
 * up by reference number, and returns its outstanding lines with suggested stock serials to pick.
 * Every action follows the same path. It builds a response object and a LogHelper, then asks
 * AclHelper.hasApiAccess whether the current user may proceed, using the name and company id from
 * IUserService and the client IP from HttpContext. It then opens a short-lived CyrivelDataEntities
 * context, queries a_picking rows and maps them into JSON DTOs wrapped in a JsonResult. A refused
 * check gives Success false with "Not authenticated!" rather than an HTTP error status. The ByLoc
 * and BySku variants take a JsonOrderQuery body through PUT and limit results to a warehouse
 * resolved through StandardHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Services;
using JsonDataClass;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    [Route("api/v1/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public partial class PickingController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's identity and company. Username and company id feed the access
        /// check and the log context, and the company record supplies the EnableDebugMode and
        /// EnableUOMConversion switches read below.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service through ASP.NET Core dependency injection. The controller
        /// holds no other field, so each action works only from this service, HttpContext and a
        /// fresh database context.
        /// </summary>
        public PickingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists open picking orders in every warehouse whose picked flag equals IsPicked; an order
        /// counts as open when it is active, not closed and not cancelled. Only OrderId, RefNo (as
        /// OrderNo), CreatedDate and Remark are returned, with no reservation number or location.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders regardless location")]
        [Route("GetAllPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllPickingOrders(bool IsPicked)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            // Log context is filled up front, but in this action it is written only when access is
            // refused and the company has debug mode on.
            LogHelper log = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // Access is checked against the REC action and controller types together with the
            // caller's IP; on refusal no database work happens.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.REC.ToString(), ControllerType.REC.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The context is disposed at the end of this block, so the query and the mapping
                // that reads its entities must finish inside it.
                using (var db = new CyrivelDataEntities())
                {
                    // Filtering runs in the database. IsPicked true returns picked orders that are
                    // still open; false returns orders still waiting to be picked.
                    var picking = await db.a_picking.Where(x => x.IsActive && x.IsPicked == IsPicked && !x.IsClosed && !x.IsCancelled).ToListAsync();

                    if (picking != null)
                    {
                        var orders = new List<JsonItemOrder>();
                        foreach (var item in picking)
                        {
                            var add = new JsonItemOrder()
                            {
                                OrderId = item.OrderId,
                                OrderNo = item.RefNo,
                                CreatedDate = item.CreatedDate,
                                Remark = item.Remark,
                            };

                            orders.Add(add);
                        }

                        resp.Orders = orders;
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

                // Debug logging is a per-company switch, so refused calls are recorded only for
                // companies that turned it on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    log.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Warehouse-scoped list. JsonOrderQuery flags select one of three queries, checked in the
        /// order IsPacked, IsUnpick, then the default. The same order drives the per-row filter
        /// below, so a query with both IsPacked and IsUnpick set behaves as IsPacked.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders based on selected working warehouse")]
        [Route("GetAllPickingOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllPickingOrdersByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            LogHelper log = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.REC.ToString(), ControllerType.REC.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The warehouse is resolved from the warehouse object in the query. When none
                    // matches, the method returns early, and the message quotes
                    // query.Warehouse.Code.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    List<a_picking> picking = null;

                    // Packing mode: the picked state must match query.IsPicked, and issued orders
                    // are also excluded. Whether any serial still needs packing is checked per row
                    // in memory further down.
                    if (query.IsPacked)
                    {
                        picking = await db.a_picking.Where(x => x.IsActive && x.IsPicked == query.IsPicked && !x.IsClosed && !x.IsIssued && !x.IsCancelled && x.WarehouseId == wareHouse.WarehouseId).ToListAsync();
                    }
                    else if (query.IsUnpick)
                    {
                        // Unpick mode ignores IsPicked and IsTransfer. Any open order in the
                        // warehouse that is neither issued nor issued on delivery order is a
                        // candidate, and the per-row check then narrows this to orders holding
                        // picked but unissued quantity.
                        picking = await db.a_picking.Where(x => x.IsActive && !x.IsClosed && !x.IsIssued 
                        && !x.IsIssuedDO && !x.IsCancelled && x.WarehouseId == wareHouse.WarehouseId).ToListAsync();
                    }
                    else
                    {
                        // Default mode also matches the linked order's IsTransfer against the
                        // query, which keeps transfer picking lists and normal picking lists
                        // apart.
                        picking = await db.a_picking.Where(x => x.IsActive && x.IsPicked == query.IsPicked && x.a_order.IsTransfer == query.IsTransfer && !x.IsClosed && !x.IsIssued && !x.IsCancelled && x.WarehouseId == wareHouse.WarehouseId).ToListAsync();
                    }

                    if (picking != null)
                    {
                        var orders = new List<JsonItemOrder>();

                        foreach (var item in picking)
                        {
                            JsonItemOrder add = null;

                            if (query.IsPacked)
                            {
                                // Detail rows and their serials are reached through navigation
                                // properties on the loaded picking entity, which is why this loop
                                // runs inside the open context.
                                var details = item.a_picking_detail.ToList();

                                var allowAdd = false;

                                foreach (var detail in details)
                                {
                                    // allowAdd turns true once any detail has a serial whose
                                    // IsPacked is false. Example: detail A with two packed serials
                                    // and detail B with one unpacked serial gives false, then
                                    // true, so the order is listed; an order whose serials are all
                                    // packed is left out.
                                    allowAdd = allowAdd || detail.a_picking_serial.Any(x => !x.IsPacked);
                                }

                                if (allowAdd)
                                {
                                    add = new JsonItemOrder()
                                    {
                                        OrderId = item.OrderId,
                                        OrderNo = item.RefNo,
                                        CreatedDate = item.CreatedDate,
                                        ReservationNo = item.a_order.RefNo,
                                        Remark = item.Remark,
                                    };

                                    orders.Add(add);
                                }
                            }
                            else if (query.IsUnpick)
                            {
                                // A row qualifies when some active detail has PickedQty above zero
                                // and both IssuedQty and IssuedDOQty are still zero, meaning stock
                                // was picked but none has gone out. For example, PickedQty 5 with
                                // both issued values 0 qualifies, but IssuedQty 2 on that detail
                                // does not.
                                var allowAdd = item.a_picking_detail.Any(x => x.PickedQty > 0 && x.IsActive && x.IssuedQty == 0 && x.IssuedDOQty == 0);
                                if (allowAdd)
                                {
                                    add = new JsonItemOrder()
                                    {
                                        OrderId = item.OrderId,
                                        OrderNo = item.RefNo,
                                        CreatedDate = item.CreatedDate,
                                        ReservationNo = item.a_order.RefNo,
                                        Remark = item.Remark,
                                    };

                                    orders.Add(add);
                                }
                            }
                            else if (query.IsTransfer)
                            {
                                // Reached only in default mode with query.IsTransfer true, where
                                // the query already limited rows to transfer orders. Here the
                                // order must also be approved, so unapproved transfers are dropped
                                // from the list.
                                if (item.a_order.IsTransfer && item.a_order.IsApproved)
                                {
                                    // Location carries the code of the transfer's destination
                                    // warehouse, looked up through StandardHelper once per listed
                                    // row.
                                    add = new JsonItemOrder()
                                    {
                                        OrderId = item.OrderId,
                                        OrderNo = item.RefNo,
                                        CreatedDate = item.CreatedDate,
                                        ReservationNo = item.a_order.RefNo,
                                        Remark = item.Remark,
                                        Location = StandardHelper.GetWarehouse(item.a_order.DestinationWarehouseId.Value).Code
                                    };

                                    orders.Add(add);
                                }

                            }
                            else
                            {
                                // Plain picking rows are listed without any further check, and
                                // they include the linked order's RefNo as ReservationNo.
                                add = new JsonItemOrder()
                                {
                                    OrderId = item.OrderId,
                                    OrderNo = item.RefNo,
                                    CreatedDate = item.CreatedDate,
                                    ReservationNo = item.a_order.RefNo,
                                    Remark = item.Remark,
                                };

                                orders.Add(add);
                            }
                        }

                        // Success is true even when nothing matched; in that case the Orders list
                        // is empty.
                        resp.Orders = orders;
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
        /// Finds one open picking order by reference number and picked state, across all
        /// warehouses. The result goes in resp.Order, not resp.Orders.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input")]
        [Route("GetPickingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrder(string orderNo, bool IsPicked)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            LogHelper log = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.REC.ToString(), ControllerType.REC.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // FirstOrDefaultAsync has no ordering here, so if several open rows share a
                    // RefNo, the one returned depends on the database.
                    var picking = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && x.IsPicked == IsPicked && !x.IsClosed && !x.IsCancelled);

                    if (picking != null)
                    {
                        var add = new JsonItemOrder()
                        {
                            OrderId = picking.OrderId,
                            OrderNo = picking.RefNo,
                            CreatedDate = picking.CreatedDate,
                            Remark = picking.Remark,
                        };


                        resp.Order = add;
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
        /// Same lookup as GetPickingOrder, but limited to the warehouse in the query body. An
        /// unknown warehouse ends the call early, with its code in the message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input and selected working location")]
        [Route("GetPickingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            LogHelper log = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.REC.ToString(), ControllerType.REC.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // Matches only orders in the resolved warehouse, by WarehouseId, with the same
                    // open-state filter as GetPickingOrder.
                    var picking = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == query.OrderNo && x.IsActive && x.IsPicked == query.IsPicked && !x.IsClosed && !x.IsCancelled && x.WarehouseId == wareHouse.WarehouseId);

                    if (picking != null)
                    {
                        var add = new JsonItemOrder()
                        {
                            OrderId = picking.OrderId,
                            OrderNo = picking.RefNo,
                            CreatedDate = picking.CreatedDate,
                            Remark = picking.Remark,
                        };

                        resp.Order = add;
                        resp.Success = true;
                    }
                    else
                    {
                        // This one message covers every miss: a wrong reference, another
                        // warehouse, a picked state that differs from query.IsPicked, or a closed
                        // or cancelled order.
                        resp.Success = false;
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
        /// Returns the outstanding lines of an order that is not yet picked. The order is found by
        /// RefNo among active, open, uncancelled rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderDetails(string orderNo, bool IsPicked)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();

            LogHelper log = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.REC.ToString(), ControllerType.REC.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The picked flag is not part of this filter. It is tested after the lookup,
                    // so an order already picked gets its own "completed picking" message.
                    var order = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);

                    if (order != null)
                    {
                        if (!order.IsPicked)
                        {
                            // Only active lines with quantity still to pick are kept. Qty 10 with
                            // PickedQty 4 leaves 6 and is returned; Qty 10 with PickedQty 10 is
                            // skipped.
                            var orderDetails = order.a_picking_detail.Where(x => x.IsActive && (x.Qty - x.PickedQty) > 0).ToList();

                            if (orderDetails == null)
                            {
                                return new JsonResult(resp);
                            }

                            var details = new List<JsonItemOrderDetails>();

                            foreach (var item in orderDetails)
                            {
                                // OrderQty and PickedQty are returned as stored. When the company
                                // enables UOM conversion and the line has a UOM, the display
                                // values divide by its Multiplier: Qty 24 with Multiplier 12 shows
                                // DisplayQty 2, and PickedQty 12 shows 1. Without a UOM,
                                // Multiplier reports 1 and ItemUomCode is empty.
                                var add = new JsonItemOrderDetails()
                                {
                                    DetailId = item.PickingDetailId,
                                    OrderNo = order.RefNo,
                                    OrderQty = item.Qty,
                                    Multiplier = item.a_order_detail.a_item_uom != null ? item.a_order_detail.a_item_uom.Multiplier : 1,
                                    DisplayQty = _userService.GetUserCompany().EnableUOMConversion && item.a_order_detail.a_item_uom != null ? item.Qty / item.a_order_detail.a_item_uom.Multiplier : item.Qty,
                                    PickedQty = item.PickedQty,
                                    DisplayPickedQty = _userService.GetUserCompany().EnableUOMConversion && item.a_order_detail.a_item_uom != null ? item.PickedQty / item.a_order_detail.a_item_uom.Multiplier : item.PickedQty,
                                    ItemMasterCode = item.a_order_detail.a_item_master.Code,
                                    Description = item.a_order_detail.a_item_master.Description,
                                    ItemUomCode = item.a_order_detail.a_item_uom != null ? item.a_order_detail.a_item_uom.Code : string.Empty,
                                    Remark = item.Remark,
                                    LineNo = item.a_order_detail.LineNo,
                                };

                                details.Add(add);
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
        /// Detail lookup driven by a list of requested lines. Each requested line adds at most one
        /// matching outstanding line, together with serials suggested for picking it. Requested
        /// lines that match nothing are skipped silently, and the call fails only when none match.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetailsBySku")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderDetailsBySku(JsonOrderQuery query)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();

            LogHelper log = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.REC.ToString(), ControllerType.REC.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var details = new List<JsonItemOrderDetails>();

                    var order = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == query.OrderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    // Every item serial is read into memory once. The per-line stock filter and
                    // the pallet-parent lookups below then run against this list instead of
                    // querying again.
                    var allSerials = await db.a_item_serial.ToListAsync();

                    if (order != null)
                    {
                        // Lines are offered only while the order as a whole is not flagged picked;
                        // otherwise the requested list is not examined at all.
                        if (!order.IsPicked)
                        {
                            foreach (var item in query.DetailList)
                            {
                                // A requested line matches on item code, UOM code and order line
                                // number, and it must still have quantity left. A line without a
                                // UOM compares as an empty string, so the request must send an
                                // empty ItemUomCode for it, not null.
                                var orderDetail = order.a_picking_detail.FirstOrDefault(x => x.IsActive && (x.Qty - x.PickedQty) > 0 && x.a_order_detail.a_item_master.Code == item.ItemMasterCode && (x.a_order_detail.a_item_uom != null ? x.a_order_detail.a_item_uom.Code : string.Empty) == item.ItemUomCode && x.a_order_detail.LineNo == item.LineNo);

                                if (orderDetail != null)
                                {
                                    // Unlike GetPickingOrderDetails, this also returns Batch,
                                    // which tells the client the batch that the suggested serials
                                    // are restricted to.
                                    var add = new JsonItemOrderDetails()
                                    {
                                        DetailId = orderDetail.PickingDetailId,
                                        OrderNo = order.RefNo,
                                        OrderQty = orderDetail.Qty,
                                        PickedQty = orderDetail.PickedQty,
                                        ItemMasterCode = orderDetail.a_order_detail.a_item_master.Code,
                                        DisplayQty = _userService.GetUserCompany().EnableUOMConversion && orderDetail.a_order_detail.a_item_uom != null ? orderDetail.Qty / orderDetail.a_order_detail.a_item_uom.Multiplier : orderDetail.Qty,
                                        DisplayPickedQty = _userService.GetUserCompany().EnableUOMConversion && orderDetail.a_order_detail.a_item_uom != null ? orderDetail.PickedQty / orderDetail.a_order_detail.a_item_uom.Multiplier : orderDetail.PickedQty,
                                        Multiplier = orderDetail.a_order_detail.a_item_uom != null ? orderDetail.a_order_detail.a_item_uom.Multiplier : 1,
                                        Description = orderDetail.a_order_detail.a_item_master.Description,
                                        ItemUomCode = orderDetail.a_order_detail.a_item_uom != null ? orderDetail.a_order_detail.a_item_uom.Code : string.Empty,
                                        Remark = orderDetail.Remark,
                                        LineNo = orderDetail.a_order_detail.LineNo,
                                        Batch = orderDetail.Batch
                                    };

                                    // Candidate stock is serials in the picking order's warehouse
                                    // (reached through bin, zone and warehouse) with the same item
                                    // master, already received, and in none of the excluded
                                    // states. Those states are picked, issued, reserved, in
                                    // transit, written off, disposed, missing or pallet.
                                    // Candidates are sorted oldest ReceivedDate first, so older
                                    // stock is suggested first.
                                    var serials = allSerials.Where(x => x.a_bin.a_zone.a_warehouse.WarehouseId == order.WarehouseId && x.ItemMasterId == orderDetail.a_order_detail.ItemMasterId
                                    && x.IsReceived && !x.IsPicked && !x.IsIssued && !x.IsReserved && !x.IsTransferTransit && !x.IsWriteOff && !x.IsTransferTransit
                                    && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsPallet).OrderBy(s => s.ReceivedDate).ToList();

                                    // qty is the amount still to cover; each suggested serial's
                                    // Qty is subtracted from it.
                                    var qty = orderDetail.Qty - orderDetail.PickedQty;

                                    // Allocation is greedy: a serial is added while qty is above
                                    // zero, so the last one can overshoot. Example: 10 outstanding
                                    // with serials of 4, 4 and 4 adds all three (10, then 6, then
                                    // 2, then -2). The loop still visits the remaining serials but
                                    // adds none of them.
                                    foreach (var serial in serials)
                                    {
                                        // When the line names a batch, serials of other batches
                                        // are passed over and do not reduce qty.
                                        if (!string.IsNullOrEmpty(orderDetail.Batch))
                                        {
                                            if (serial.Batch == orderDetail.Batch && qty > 0)
                                            {
                                                // HasPallet is set when the serial has a parent
                                                // serial, and PalletSerial takes that parent's
                                                // Serial from the in-memory list.
                                                var st = new JsonItemSerial()
                                                {
                                                    SerialNo = serial.Serial,
                                                    EpcNo = serial.EncodedEPC,
                                                    Qty = serial.Qty,
                                                    ItemMasterCode = serial.a_item_master.Code,
                                                    ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
                                                    Location = serial.a_bin.Code,
                                                    HasPallet = serial.ParentSerialId != null ? true : false,
                                                    PalletSerial = serial.ParentSerialId != null ? allSerials.FirstOrDefault(x => x.ItemSerialId == serial.ParentSerialId).Serial : null
                                                };

                                                add.SuggestedSerials.Add(st);
                                                qty -= serial.Qty;
                                            }
                                        }
                                        else
                                        {
                                            // Without a batch on the line, every candidate serial
                                            // counts, in oldest-first order.
                                            if (qty > 0)
                                            {
                                                var st = new JsonItemSerial()
                                                {
                                                    SerialNo = serial.Serial,
                                                    EpcNo = serial.EncodedEPC,
                                                    Qty = serial.Qty,
                                                    ItemMasterCode = serial.a_item_master.Code,
                                                    ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
                                                    Location = serial.a_bin.Code,
                                                    HasPallet = serial.ParentSerialId != null ? true : false,
                                                    PalletSerial = serial.ParentSerialId != null ? allSerials.FirstOrDefault(x => x.ItemSerialId == serial.ParentSerialId).Serial : null
                                                };

                                                add.SuggestedSerials.Add(st);
                                                qty -= serial.Qty;
                                            }

                                        }

                                    }

                                    // The line is added even when no serial was suggested for it.
                                    details.Add(add);
                                }
                            }

                            // details is empty when every requested line was missing, inactive or
                            // already fully picked.
                            if (details.Count == 0)
                            {
                                resp.Success = false;
                                resp.Message = "Selected details has completed picking / Detail not found";

                                return new JsonResult(resp);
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
    }
}
