/*
 * Serves the warehouse issuance flow over HTTP PUT. It lists delivery orders for a warehouse,
 * returns the serials on one or several delivery orders, and marks delivery orders and their
 * picked serials as issued. Every endpoint first asks AclHelper for access using the caller's
 * username, company id and client IP. When access is refused it answers with Success false and
 * "Not authenticated!". Issuing works upward through the records: a picking serial is flagged,
 * picking detail and order detail IssuedQty grow, and a picking or shipment order becomes issued
 * once no detail has quantity left. A delivery order becomes issued when its serials are done.
 * Stock summaries drop by each serial's quantity, and pallets pass the change down to their child
 * serials through UpdatePallet.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.JALNOTO
{
    /// <summary>
    /// Actions resolve to api/v1/jalnoto/Issuance/&lt;route&gt; because [controller] takes the
    /// class name without its Controller suffix. IgnoreApi keeps these actions out of the generated
    /// API description.
    /// </summary>
    [Route("api/v1/jalnoto/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class IssuanceController : ControllerBase
    {
        /// <summary>
        /// Per-request user context. Every action reads the username, user id, company id or
        /// company record from it, and the same values feed access checks, audit fields and company
        /// filters.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// The user service is supplied through constructor injection; the controller holds no
        /// other state.
        /// </summary>
        public IssuanceController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists delivery orders for one warehouse in one of three modes picked from the query
        /// flags. IsIssuance is tested first, then IsReceiving; with neither set the putaway-style
        /// branch runs. Each result carries only the order number and created date.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDeliveryOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDeliveryOrdersByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllDeliveryOrdersByLoc"
            };

            // The boolean returned here gates the whole action. The action-type and
            // controller-type arguments are enum names passed as strings.
            bool hasAccess = AclHelper.hasApiAccess(
                _userService.GetUsername(),
                _userService.GetUserCompanyId(),
                ActionType.action.ToString(),
                ControllerType.Issuance.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString());

            if (hasAccess)
            {
                // A fresh Entity Framework context per call, disposed when the block ends. The
                // navigation properties used below are read while it is still open.
                using (var db = new CyrivelDataEntities())
                {
                    // The warehouse is resolved from the request's Warehouse object, and a null
                    // result is reported as "not found" by its Code.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {query.Warehouse.Code} not found";

                        return new JsonResult(resp);
                    }

                    // The three branches below fill this list. ToListAsync returns a list that may
                    // be empty, so an empty query result still takes the success path with an
                    // empty Orders list.
                    List<a_delivery_order> orders = null;

                    // Issuance mode looks at orders leaving this warehouse: the parent order's
                    // source WarehouseId matches, and the delivery order is not cancelled, not
                    // issued and not received yet.
                    if (query.IsIssuance)
                    {
                        var getOrders = await db.a_delivery_order
                            .Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId && 
                            !x.IsCancelled && !x.IsIssued && !x.IsReceived).ToListAsync();
                        orders = getOrders;
                    }
                    else if (query.IsReceiving)
                    {
                        // Receiving mode looks at inbound transfers: the parent order's
                        // destination warehouse is this one, it is a transfer, and the delivery
                        // order is issued but neither closed nor received.
                        var getOrders = await db.a_delivery_order
                            .Where(x => x.a_order.DestinationWarehouseId == wareHouse.WarehouseId && 
                            !x.IsCancelled && x.IsIssued && x.a_order.IsTransfer && !x.IsClosed && !x.IsReceived).ToListAsync();
                        orders = getOrders;
                    }
                    else
                    {
                        // Default mode takes every issued transfer headed to this warehouse,
                        // closed or received or not. The loop further down narrows the list to
                        // orders that still hold a received serial awaiting putaway.
                        var getOrders = await db.a_delivery_order
                            .Where(x => x.a_order.DestinationWarehouseId == wareHouse.WarehouseId && 
                            !x.IsCancelled && x.IsIssued && x.a_order.IsTransfer).ToListAsync();
                        orders = getOrders;
                    }

                    if (orders != null)
                    {
                        var orderList = new List<JsonItemOrder>();
                        // The issuance and receiving modes need no further filtering, so each
                        // fetched order maps straight to one JsonItemOrder.
                        if (query.IsIssuance || query.IsReceiving)
                        {
                            foreach (var order in orders)
                            {
                                var io = new JsonItemOrder
                                {
                                    OrderNo = order.DeliveryRefNo,
                                    CreatedDate = order.CreatedDate
                                };

                                orderList.Add(io);
                            }

                        }
                        else
                        {
                            // Each order is added only if at least one of its details has a serial
                            // that is received but not put away.
                            foreach (var order in orders)
                            {
                                    foreach(var detail in order.a_delivery_order_detail.ToList())
                                    {
                                        // The order qualifies as soon as any serial on this detail
                                        // has IsReceived true and IsPutaway false.
                                        if(detail.a_delivery_order_serial.Any(x => x.IsReceived && x.IsPutaway == false))
                                        {
                                            var io = new JsonItemOrder
                                            {
                                                OrderNo = order.DeliveryRefNo,
                                                CreatedDate = order.CreatedDate
                                            };

                                            orderList.Add(io);
                                            // Leaving the detail loop after the first match adds
                                            // each order at most once. An order with two
                                            // qualifying details still yields one entry.
                                            break;
                                        }
                                    }   
                            }

                        }

                        // Success is set even when orderList is empty, so callers should check the
                        // list rather than the flag to see whether anything matched.
                        resp.Success = true;
                        resp.Orders = orderList;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = $"No orders found";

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

        /// <summary>
        /// Returns every serial on one delivery order that is active, not cancelled and not issued
        /// yet. Item serials and package serials are returned side by side, with the package rows
        /// filled in from the packing record.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDeliveryOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetDeliveryOrderSerials(JsonOrderQuery query)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDeliveryOrderSerials"
            };

            // The same access gate as the other actions. A refusal skips all database work.
            bool hasAccess = AclHelper.hasApiAccess(
                _userService.GetUsername(),
                _userService.GetUserCompanyId(),
                ActionType.action.ToString(),
                ControllerType.Issuance.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString());

            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The warehouse only has to exist for the request to proceed; the order lookup
                    // below does not filter on it.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {query.Warehouse.Code} not found";

                        _ = _userService.GetUserCompany().EnableDebugMode;

                        return new JsonResult(resp);
                    }

                    // Matches on DeliveryRefNo alone, among active, not cancelled and not yet
                    // issued orders. If two orders share the reference, FirstOrDefaultAsync
                    // returns whichever the query yields first.
                    var order = await db.a_delivery_order.FirstOrDefaultAsync(
                            x => x.DeliveryRefNo == query.OrderNo && x.IsActive && !x.IsCancelled &&
                            x.IsIssued == false);
                    if (order != null)
                    {
                        var itemSerials = new List<JsonItemSerial>();

                        // Details and their serials are copied with ToList before iterating, so
                        // the lazy navigation collections are read once each.
                        foreach (var detail in order.a_delivery_order_detail.ToList())
                        {
                            foreach (var serial in detail.a_delivery_order_serial.ToList())
                            {
                                // PickingSerialId decides the shape of each row. With a picking
                                // serial, the serial, EPC, quantity, SKU, description and UOM come
                                // from the item serial. Without one, the row describes a package:
                                // the packing serial fills both SerialNo and EpcNo, Qty is the
                                // package count, and the three code fields read "Package".
                                // IsPackage follows PackingSerialId separately.
                                var serialItem = new JsonItemSerial
                                {
                                    OrderNo = order.DeliveryRefNo,
                                    SerialNo = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.Serial : serial.a_packing_serial.a_packing.PackingSerial,
                                    EpcNo = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.EncodedEPC : serial.a_packing_serial.a_packing.PackingSerial,
                                    Qty = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.Qty : serial.a_packing_serial.a_packing.TotalPackages,
                                    ItemMasterCode = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.a_item_master.Code : "Package",
                                    Description = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.a_item_master.Description : "Package",
                                    ItemUomCode = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.a_item_uom.Code : "Package",
                                    IsPackage = serial.PackingSerialId.HasValue
                                };

                                itemSerials.Add(serialItem);
                            }

                        }

                        // On success the flat list holds one entry per delivery order serial
                        // across all details, in detail order.
                        resp.Success = true;
                        resp.SerialNos = itemSerials;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = $"Order: {query.OrderNo} not found";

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

        /// <summary>
        /// Collects serials across several delivery orders named in OrderList, using the same three
        /// modes as elsewhere: putaway, receiving, or issuance by default. Every order must match
        /// or the whole call fails. The combined list is then reduced to one entry per serial
        /// number.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiDeliveryOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDeliveryOrderSerials(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiDeliveryOrderSerials"
            };

            bool hasAccess = AclHelper.hasApiAccess(
                _userService.GetUsername(),
                _userService.GetUserCompanyId(),
                ActionType.action.ToString(),
                ControllerType.Issuance.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString());

            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Shared across all requested orders; it is filled in request order and
                    // deduplicated at the end.
                    var itemSerials = new List<JsonItemSerial>();
                    // The whole delivery order table is loaded so the filters below run in memory.
                    // That lets them call StandardHelper.GetWarehouse and the user service as
                    // ordinary C# for each candidate row.
                    var orders = await db.a_delivery_order.ToListAsync();

                    // Processes the requested numbers in the order sent. The first number that
                    // matches no order ends the request, and serials gathered for earlier numbers
                    // are dropped.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        a_delivery_order order = null;
                        // Putaway mode wants orders that are issued and received but not put away.
                        // In every mode the order's source warehouse must belong to an entity
                        // group whose CompanyId equals the caller's company, which limits results
                        // to the caller's own company.
                        if (orderQuery.IsPutaway)
                        {
                            order = orders.FirstOrDefault(
                            x => x.DeliveryRefNo == orderNo && x.IsActive && x.IsIssued && x.IsReceived && x.IsPutaway == false && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());
                        }
                        else if (orderQuery.IsReceiving)
                        {
                            // Receiving mode wants issued orders that are neither received nor put
                            // away.
                            order = orders.FirstOrDefault(
                            x => x.DeliveryRefNo == orderNo && x.IsActive && x.IsIssued && x.IsReceived == false && x.IsPutaway == false && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());
                        }
                        else
                        {
                            // Default issuance mode wants orders that are not issued, received or
                            // put away.
                            order = orders.FirstOrDefault(
                            x => x.DeliveryRefNo == orderNo && x.IsActive && x.IsIssued == false && x.IsReceived == false && x.IsPutaway == false && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());

                        }

                        // A null order means the number failed the mode filter, the company
                        // filter, or both. All three cases share the "No order found" reply below.
                        if (order != null)
                        {
                            // This reads the query's IsReceived flag, which is separate from
                            // IsReceiving. In the putaway branch the order filter already requires
                            // IsReceived, so a query with both IsReceived and IsPutaway set always
                            // stops here with the "completed receiving" message.
                            if (orderQuery.IsReceived)
                            {
                                if (order.IsReceived)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed receiving";

                                    return new JsonResult(resp);
                                }
                            }
                            else if (orderQuery.IsPutaway)
                            {
                                if (order.IsReceived && order.IsPutaway)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed putaway";


                                    return new JsonResult(resp);
                                }
                            }

                            // The serials taken from each detail depend on the mode. Package rows
                            // are resolved through the packing serial's own picking serial.
                            foreach (var detail in order.a_delivery_order_detail.ToList())
                            {
                                List<a_delivery_order_serial> serials = null;
                                // Putaway takes serials already received but not yet put away.
                                if (orderQuery.IsPutaway)
                                {
                                    serials = detail.a_delivery_order_serial.Where(x => x.IsReceived && x.IsPutaway == false).ToList();
                                }
                                else if (orderQuery.IsReceiving)
                                {
                                    // Receiving takes serials not received whose picking serial is
                                    // already issued, following the packing serial's picking
                                    // serial for package rows.
                                    serials = detail.a_delivery_order_serial.Where(x => !x.IsReceived && (x.PickingSerialId.HasValue ? x.a_picking_serial.IsIssued : x.a_packing_serial.a_picking_serial.IsIssued)).ToList();
                                }
                                else
                                {
                                    // Issuance is the mirror of receiving: serials not received
                                    // whose picking serial has not been issued yet.
                                    serials = detail.a_delivery_order_serial.Where(x => !x.IsReceived && !(x.PickingSerialId.HasValue ? x.a_picking_serial.IsIssued : x.a_packing_serial.a_picking_serial.IsIssued)).ToList();
                                }

                                if (serials != null)
                                {
                                    foreach (var serial in serials)
                                    {
                                        // Each selected serial becomes one JsonItemSerial, read
                                        // through the direct picking serial or through the packing
                                        // serial's picking serial. RegradedSerialNo falls back to
                                        // Serial when no regraded number is stored.
                                        // RegradedItemMasterCode uses a_item_master1 when
                                        // RegradedItemMasterId is set and the base item master
                                        // code otherwise. PackageSerial is filled only for package
                                        // rows.
                                        var serialItem = new JsonItemSerial
                                        {
                                            OrderNo = order.DeliveryRefNo,
                                            ItemSerialId = serial.PickingSerialId.HasValue ? serial.a_picking_serial.ItemSerialId : serial.a_packing_serial.a_picking_serial.ItemSerialId,
                                            ItemMasterId = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.a_item_master.ItemMasterId : serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.ItemMasterId,
                                            DeliveryOrderSerialId = serial.DeliveryOrderSerialId,
                                            SerialNo = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.Serial : serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                            RegradedSerialNo = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.RegradedSerialNo != null ? serial.a_picking_serial.a_item_serial.RegradedSerialNo : serial.a_picking_serial.a_item_serial.Serial :
                                                        serial.a_packing_serial.a_picking_serial.a_item_serial.RegradedSerialNo != null ? serial.a_packing_serial.a_picking_serial.a_item_serial.RegradedSerialNo : serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                            EpcNo = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.EncodedEPC : serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                            Qty = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.Qty : serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                            ItemMasterCode = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.a_item_master.Code : serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                            RegradedItemMasterCode = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.RegradedItemMasterId.HasValue ? serial.a_picking_serial.a_item_serial.a_item_master1.Code : serial.a_picking_serial.a_item_serial.a_item_master.Code :
                                                        serial.a_packing_serial.a_picking_serial.a_item_serial.RegradedItemMasterId.HasValue ? serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master1.Code : serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                            Description = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.a_item_master.Description : serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = serial.PickingSerialId.HasValue ? serial.a_picking_serial.a_item_serial.a_item_uom.Code : serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                            IsPackage = serial.PackingSerialId.HasValue,
                                            PackageSerial = serial.PackingSerialId.HasValue ? serial.a_packing_serial.a_packing.PackingSerial : null
                                        };

                                        itemSerials.Add(serialItem);
                                    }
                                }

                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = $"No order found";

                            _ = _userService.GetUserCompany().EnableDebugMode;

                            return new JsonResult(resp);
                        }
                    }

                    resp.Success = true;
                    // Keeps the first entry for each SerialNo. If serial S sits on both order A
                    // and order B, and A was requested first, one entry with OrderNo A is
                    // returned. A repeated order number in OrderList is collapsed the same way.
                    resp.SerialNos = itemSerials.GroupBy(x => x.SerialNo).Select(x => x.FirstOrDefault()).ToList();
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


        /// <summary>
        /// Issues a whole delivery order by its document number. Only OrderNo and Warehouse are
        /// read from the request, and every serial on the order is issued whatever serial list was
        /// sent. Each serial is saved as soon as it is processed, then the order header is saved
        /// last.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderByDoc")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderByDoc"
            };

            bool hasAccess = AclHelper.hasApiAccess(
                _userService.GetUsername(),
                _userService.GetUserCompanyId(),
                ActionType.action.ToString(),
                ControllerType.Issuance.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString());

            if (hasAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The warehouse must resolve; unlike the single-order read, it is also used to
                    // filter the order lookup below.
                    var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {issueList.Warehouse.Code} not found";

                        _ = _userService.GetUserCompany().EnableDebugMode;

                        return new JsonResult(resp);
                    }

                    // Only an active, not cancelled, not yet issued order whose parent order ships
                    // from this warehouse can be issued here.
                    var order = await db.a_delivery_order.FirstOrDefaultAsync(
                        x => x.DeliveryRefNo == issueList.OrderNo && x.a_order.WarehouseId == wareHouse.WarehouseId && x.IsActive && x.IsIssued == false
                        && !x.IsCancelled);

                    if (order != null)
                    {
                        // Walks every detail and serial of the order. Rows with a picking serial
                        // go through the first branch; rows with only a packing serial go through
                        // the second.
                        foreach (var detail in order.a_delivery_order_detail.ToList())
                        {
                            foreach (var serialI in detail.a_delivery_order_serial.ToList())
                            {
                                // A row with PickingSerialId set is issued through its own picking
                                // serial.
                                if (serialI.PickingSerialId != null)
                                {
                                    // The picking serial records who issued it and when, using
                                    // server local time.
                                    serialI.a_picking_serial.IsIssued = true;
                                    serialI.a_picking_serial.IssuedBy = _userService.GetUserId();
                                    serialI.a_picking_serial.IssuedDate = DateTime.Now;
                                    // The item serial's quantity is added to both the picking
                                    // detail and the order detail. For example, Qty 5 on a picking
                                    // detail with Qty 10 and IssuedQty 5 brings IssuedQty to 10,
                                    // leaving nothing to issue there.
                                    serialI.a_picking_serial.a_picking_detail.IssuedQty += serialI.a_picking_serial.a_item_serial.Qty;
                                    serialI.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += serialI.a_picking_serial.a_item_serial.Qty;

                                    // The picking order owning this picking detail is checked
                                    // next, so it can be closed once fully issued.
                                    var pickOrder = serialI.a_picking_serial.a_picking_detail.a_picking;

                                    // The picking order becomes issued only when no picking detail
                                    // still has Qty greater than IssuedQty. This check counts
                                    // inactive details as well.
                                    if (!pickOrder.IsIssued)
                                    {
                                        var checkedDetails = pickOrder.a_picking_detail.Any(x => (x.Qty - x.IssuedQty) > 0);

                                        if (!checkedDetails)
                                        {
                                            pickOrder.IsIssued = true;
                                            pickOrder.IssuedBy = _userService.GetUserId();
                                            pickOrder.IssuedDate = DateTime.Now;
                                        }

                                        db.Entry(pickOrder).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // The shipment order above the picking order follows the same
                                    // rule over its order details.
                                    if (!pickOrder.a_order.IsIssued)
                                    {
                                        var checkedDetails = pickOrder.a_order.a_order_detail.Any(x => (x.Qty - x.IssuedQty) > 0);

                                        if (!checkedDetails)
                                        {
                                            pickOrder.a_order.IsIssued = true;
                                            pickOrder.a_order.IssuedBy = _userService.GetUserId();
                                            pickOrder.a_order.IssuedDate = DateTime.Now;
                                        }

                                        db.Entry(pickOrder).State = System.Data.Entity.EntityState.Modified;
                                    }
                                    // Stock leaves the warehouse, bin, zone and company-wide item
                                    // summaries by the item serial quantity, passed as a negative
                                    // value. ItemMasterId and ItemUomId are nullable and read with
                                    // .Value, so both must be set on the item serial.
                                    InventoryHelper.UpdateWarehouseSummary(
                                        serialI.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, serialI.a_picking_serial.a_item_serial.ItemMasterId.Value, serialI.a_picking_serial.a_item_serial.ItemUomId.Value, -serialI.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateBinSummary(serialI.a_picking_serial.a_item_serial.BinId, serialI.a_picking_serial.a_item_serial.ItemMasterId.Value, serialI.a_picking_serial.a_item_serial.ItemUomId.Value, -serialI.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateZoneSummary(
                                        serialI.a_picking_serial.a_item_serial.a_bin.ZoneId, serialI.a_picking_serial.a_item_serial.ItemMasterId.Value, serialI.a_picking_serial.a_item_serial.ItemUomId.Value, -serialI.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(serialI.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId,
                                        serialI.a_picking_serial.a_item_serial.ItemMasterId.Value, serialI.a_picking_serial.a_item_serial.ItemUomId.Value, -serialI.a_picking_serial.a_item_serial.Qty);
                                    // The item serial itself is flagged issued after the summaries
                                    // are adjusted.
                                    serialI.a_picking_serial.a_item_serial.IsIssued = true;

                                    // For a transfer the item serial is marked in transit and not
                                    // received, so it can be received at the destination
                                    // warehouse.
                                    if (order.a_order.IsTransfer)
                                    {
                                        serialI.a_picking_serial.a_item_serial.IsReceived = false;
                                        serialI.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                    }

                                    // A pallet passes the issue, and transfer state when relevant,
                                    // to every serial nested under it. UpdatePallet uses its own
                                    // context and commits before this context saves.
                                    if (serialI.a_picking_serial.a_item_serial.IsPallet)
                                    {
                                        UpdatePallet(serialI.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                    }

                                    // The delivery order serial entry is marked modified. The
                                    // navigated entities were changed through tracked properties
                                    // and are picked up by SaveChangesAsync as well.
                                    db.Entry(serialI).State = System.Data.Entity.EntityState.Modified;
                                    // Saving inside the loop commits each serial as it is
                                    // processed. If a later serial throws, the earlier ones stay
                                    // issued.
                                    await db.SaveChangesAsync();
                                }
                                else if (serialI.PackingSerialId != null)
                                {
                                    // Package rows reach the picked item through packing serial,
                                    // then picking serial, and then repeat the same issue,
                                    // quantity, closure and summary steps as the branch above.
                                    serialI.a_packing_serial.a_picking_serial.IsIssued = true;
                                    serialI.a_packing_serial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                    serialI.a_packing_serial.a_picking_serial.IssuedDate = DateTime.Now;
                                    // Quantity added here comes from the item serial under the
                                    // packing serial's picking serial.
                                    serialI.a_packing_serial.a_picking_serial.a_picking_detail.IssuedQty += serialI.a_packing_serial.a_picking_serial.a_item_serial.Qty;
                                    serialI.a_packing_serial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += serialI.a_packing_serial.a_picking_serial.a_item_serial.Qty;

                                    var pickOrder = serialI.a_packing_serial.a_picking_serial.a_picking_detail.a_picking;

                                    if (!pickOrder.IsIssued)
                                    {
                                        var checkedDetails = pickOrder.a_picking_detail.Any(x => (x.Qty - x.IssuedQty) > 0);

                                        if (!checkedDetails)
                                        {
                                            pickOrder.IsIssued = true;
                                            pickOrder.IssuedBy = _userService.GetUserId();
                                            pickOrder.IssuedDate = DateTime.Now;
                                        }

                                        db.Entry(pickOrder).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    if (!pickOrder.a_order.IsIssued)
                                    {
                                        var checkedDetails = pickOrder.a_order.a_order_detail.Any(x => (x.Qty - x.IssuedQty) > 0);

                                        if (!checkedDetails)
                                        {
                                            pickOrder.a_order.IsIssued = true;
                                            pickOrder.a_order.IssuedBy = _userService.GetUserId();
                                            pickOrder.a_order.IssuedDate = DateTime.Now;
                                        }

                                        db.Entry(pickOrder).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // Summaries drop by the packed item's quantity at the bin and
                                    // zone where that item serial is stored.
                                    InventoryHelper.UpdateWarehouseSummary(
                                        serialI.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -serialI.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateBinSummary(serialI.a_packing_serial.a_picking_serial.a_item_serial.BinId, serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -serialI.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateZoneSummary(
                                        serialI.a_packing_serial.a_picking_serial.a_item_serial.a_bin.ZoneId, serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -serialI.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(serialI.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId,
                                        serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -serialI.a_packing_serial.a_picking_serial.a_item_serial.Qty);

                                    // Same transfer and pallet handling as the picking branch,
                                    // applied to the packed item serial.
                                    serialI.a_packing_serial.a_picking_serial.a_item_serial.IsIssued = true;

                                    if (order.a_order.IsTransfer)
                                    {
                                        serialI.a_packing_serial.a_picking_serial.a_item_serial.IsReceived = false;
                                        serialI.a_packing_serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                    }

                                    if (serialI.a_packing_serial.a_picking_serial.a_item_serial.IsPallet)
                                    {
                                        UpdatePallet(serialI.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                    }

                                    db.Entry(serialI).State = System.Data.Entity.EntityState.Modified;
                                    // Each package row is committed separately, in the same way as
                                    // picking rows.
                                    await db.SaveChangesAsync();
                                }
                            }
                        }

                        // The header is marked issued only after every serial has been processed
                        // and saved.
                        order.IsIssued = true;
                        order.IssuedBy = _userService.GetUserId();
                        // IssuedDate is copied from the last serial of the last detail, through
                        // its picking or packing path. The order must have at least one detail,
                        // and that last detail at least one serial; otherwise LastOrDefault
                        // returns null and the lookup throws.
                        order.IssuedDate = order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId != null ? order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate :
                            order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate;

                        // The final save commits the header flags; the serial changes were already
                        // saved inside the loop.
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                        await db.SaveChangesAsync();

                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = $"Order: {issueList.OrderNo} not found";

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

        /// <summary>
        /// Served under the route UpdateDeliveryOrderBySerials. Issues the delivery order serials
        /// whose ids come in ItemSerialList, using Dapper for reads and Dapper Plus bulk writes
        /// instead of tracked entities. Issued quantities are recomputed from serial sums rather
        /// than added up. IssuanceDetail is read without a null check, so it must be present.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials_Dapper(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderBySerials"
            };

            bool hasAccess = AclHelper.hasApiAccess(
                _userService.GetUsername(),
                _userService.GetUserCompanyId(),
                ActionType.action.ToString(),
                ControllerType.Issuance.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString());

            if (hasAccess)
            {
                // Only the connection taken from a new context is held by this using block. Every
                // Dapper query and Dapper Plus bulk operation below runs over it.
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    // The Dapper Plus context carries the entity mappings set up just below, and
                    // every bulk call uses them.
                    using (var dapperCtx = new DapperPlusContext(conn))
                    {
                        // A 17-digit yyyyMMddHHmmssfff timestamp that labels every serial
                        // transaction written by this request.
                        var transId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // trans gathers one movement record per serial, and balances gathers one
                        // summary delta per bin and item.
                        var logResults = new List<string>();
                        var trans = new List<TransactionModel>();
                        var balances = new List<SummaryModel>();

                        // Remain null unless an export container or a delivery vehicle is actually
                        // needed.
                        a_container container = null;

                        a_vehicle vehicle = null;

                        _ = _userService.GetUserCompany().EnableDebugMode;

                        // Container rows get their generated ContainerId on insert or merge. The
                        // details collection is ignored for the container row itself, and
                        // AfterAction then copies the new id into each detail before
                        // ThenBulkInsert writes them.
                        dapperCtx.Entity<a_container>().Identity(x => x.ContainerId).Ignore(x => x.a_container_detail).AfterAction((e, x) =>
                        {
                            if (e == DapperPlusActionKind.Insert || e == DapperPlusActionKind.Merge)
                            {
                                x.a_container_detail.ToList().ForEach(s => s.ContainerId = x.ContainerId);
                            }

                        });

                        // The vehicle mapping works the same way: after the vehicle is inserted or
                        // merged, its VehicleId is copied onto each delivery order attached to it,
                        // so ThenBulkUpdate stores the link.
                        dapperCtx.Entity<a_vehicle>().Identity(x => x.VehicleId).Ignore(x => x.a_delivery_order).AfterAction((e, x) =>
                        {
                            if (e == DapperPlusActionKind.Insert || e == DapperPlusActionKind.Merge)
                            {
                                x.a_delivery_order.ToList().ForEach(s => s.VehicleId = x.VehicleId);
                            }

                        });

                        // The joins run from each delivery order serial through picking, order,
                        // item serial, bin and zone. The picking serial join is an inner join, so
                        // rows whose PickingSerialId is null, which are package-only rows, are
                        // left out of this method.
                        string getSerials = "select * from a_delivery_order_serial a inner join a_delivery_order_detail b on a.DeliveryOrderDetailId = b.DeliveryOrderDetailId " +
                            "inner join a_picking_serial c on c.PickingSerialId = a.PickingSerialId inner join a_picking_detail d on d.PickingDetailId = c.PickingDetailId " +
                            "inner join a_order_detail e on e.OrderDetailId = d.OrderDetailId inner join a_order f on f.OrderId = e.OrderId inner join a_item_serial g on g.ItemSerialId = c.ItemSerialId inner join a_bin h on h.BinId = g.BinId " +
                            "inner join a_zone i on i.ZoneId = h.ZoneId where a.DeliveryOrderSerialId in @Serials";

                        // The type array, the object indexes in the callback and the splitOn
                        // column list must stay in the same order. Each splitOn name marks the
                        // first column of the next type, and the Serials list is expanded into the
                        // IN clause.
                        var serialDic = conn.Query(getSerials,
                            new Type[] { typeof(a_delivery_order_serial), typeof(a_delivery_order_detail), typeof(a_picking_serial), typeof(a_picking_detail), typeof(a_order_detail), typeof(a_order), typeof(a_item_serial), typeof(a_bin), typeof(a_zone) },
                            (objects) =>
                            {
                                // Indexes 0 to 8 follow the type array above.
                                var deliveryOrderSerial = (a_delivery_order_serial)objects[0];
                                var deliveryOrderDetail = (a_delivery_order_detail)objects[1];

                                var pickingSerial = (a_picking_serial)objects[2];
                                var pickingDetail = (a_picking_detail)objects[3];

                                var orderDetail = (a_order_detail)objects[4];
                                var order = (a_order)objects[5];

                                var itemSerial = (a_item_serial)objects[6];
                                var bin = (a_bin)objects[7];
                                var zone = (a_zone)objects[8];

                                // Links the separate objects into one graph so later code can walk
                                // from a serial to its order, item serial, bin and zone. Query
                                // buffers by default, so serialDic keeps these same linked objects
                                // every time it is enumerated.
                                var buildResults = deliveryOrderSerial;
                                buildResults.a_delivery_order_detail = deliveryOrderDetail;

                                buildResults.a_picking_serial = pickingSerial;
                                pickingSerial.a_picking_detail = pickingDetail;
                                pickingSerial.a_item_serial = itemSerial;
                                itemSerial.a_bin = bin;
                                bin.a_zone = zone;

                                pickingDetail.a_order_detail = orderDetail;
                                orderDetail.a_order = order;

                                return buildResults;
                            }, new
                            {
                                Serials = issueList.ItemSerialList.Select(x => x.DeliveryOrderSerialId).ToList()
                            }, splitOn: "DeliveryOrderDetailId, PickingSerialId, PickingDetailId, OrderDetailId, OrderId, ItemSerialId, BinId, ZoneId"
                        );

                        // For export shipments, an active container with the same container
                        // number, seal and internal seal is reused; otherwise a new one is
                        // prepared in memory only.
                        if (issueList.IssuanceDetail.IsExport)
                        {
                            container = conn.Query<a_container>("select * from a_container where IsActive and ContainerNo = @Container and SealNo = @Seal and InternalSealNo = @Internal", new
                            {
                                Container = issueList.IssuanceDetail.ContainerNo,
                                Seal = issueList.IssuanceDetail.SealNo,
                                Internal = issueList.IssuanceDetail.InnerSealNo
                            }).FirstOrDefault();

                            if (container == null)
                            {
                                // The new container is not written yet; BulkMerge further down
                                // inserts it and assigns its identity.
                                container = new a_container
                                {
                                    IsActive = true,
                                    ContainerNo = issueList.IssuanceDetail.ContainerNo,
                                    SealNo = issueList.IssuanceDetail.SealNo,
                                    InternalSealNo = issueList.IssuanceDetail.InnerSealNo,
                                    CreatedBy = _userService.GetUserId(),
                                    CreatedDate = DateTime.Now
                                };
                            }
                            else
                            {
                                // A reused container only gets its update audit fields refreshed.
                                container.UpdatedDate = DateTime.Now;
                                container.UpdatedBy = _userService.GetUserId();
                            }
                        }

                        // Each fetched serial is issued in memory. Quantities are not added up
                        // here; they are recomputed from the database after the bulk update.
                        foreach (var serial in serialDic)
                        {
                            serial.a_picking_serial.IsIssued = true;
                            serial.a_picking_serial.IssuedBy = _userService.GetUserId();
                            serial.a_picking_serial.IssuedDate = DateTime.Now;

                            // The item serial is flagged issued together with its picking serial.
                            serial.a_picking_serial.a_item_serial.IsIssued = true;

                            // Transfer orders leave the item serial in transit and not received at
                            // the destination.
                            if (serial.a_picking_serial.a_picking_detail.a_order_detail.a_order.IsTransfer)
                            {
                                serial.a_picking_serial.a_item_serial.IsReceived = false;
                                serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                            }

                            // For exports every serial gets a container detail row. Its
                            // ContainerId is filled by the AfterAction mapping when the container
                            // is merged.
                            if (issueList.IssuanceDetail.IsExport)
                            {
                                var cDetail = new a_container_detail
                                {
                                    DeliveryOrderSerialId = serial.DeliveryOrderSerialId,
                                    CreatedBy = _userService.GetUserId(),
                                    CreatedDate = DateTime.Now
                                };

                                container.a_container_detail.Add(cDetail);
                            }

                        }

                        // Writes the issued flags on delivery order serials, picking serials, item
                        // serials, picking details and order details in one pass. This must run
                        // before the reloads below, which read IsIssued back from the database to
                        // recompute quantities.
                        dapperCtx.BulkUpdate(serialDic).AlsoBulkUpdate(x => x.a_picking_serial, x => x.a_picking_serial.a_item_serial, x => x.a_picking_serial.a_picking_detail, x => x.a_picking_serial.a_picking_detail.a_order_detail);

                        if (container != null)
                        {
                            // Merge inserts or updates the container and then inserts its new
                            // details, with ContainerId copied in by the AfterAction mapping.
                            dapperCtx.BulkMerge(container).ThenBulkInsert(x => x.a_container_detail);
                        }

                        // Reloads every delivery order touched by this request, with all of its
                        // picking-backed serials, including ones not in the request. Package-only
                        // serials again fall out through the inner join.
                        string getOrders = "select * from a_delivery_order a inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId " +
                            "inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId " +
                            "where a.DeliveryOrderId in @OrderId";

                        // Dapper returns one row per delivery order serial and builds new header
                        // and detail objects for each row.
                        var deliveryOrderRows = conn.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>(getOrders,
                            (header, dtl, orderSerial, pckserial) =>
                            {
                                // Each row's header and detail receive exactly one child here. The
                                // regrouping below relies on that and reads the child with
                                // Single().
                                header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                header.a_delivery_order_detail.Add(dtl);
                                dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                                dtl.a_delivery_order_serial.Add(orderSerial);
                                orderSerial.a_picking_serial = pckserial;
                                return header;
                            }, new
                            {
                                OrderId = serialDic.Select(x => x.a_delivery_order_detail.DeliveryOrderId).ToList()
                            }, splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId").ToList();

                        // Folds rows into one header per DeliveryOrderId with one detail per
                        // DeliveryOrderDetailId, each holding all its serials. For example, one
                        // detail with three serials gives three rows, which fold into one order,
                        // one detail and three serials.
                        var deliveryOrders = deliveryOrderRows.GroupBy(x => x.DeliveryOrderId).Select(g =>
                        {
                            var firstOrder = g.First();
                            firstOrder.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList().GroupBy(a => a.DeliveryOrderDetailId).Select(v =>
                            {
                                var firstDetail = v.First();
                                if (firstDetail.a_delivery_order_serial.Count != 0)
                                {
                                    firstDetail.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                                }
                                return firstDetail;
                            }).ToList();
                            return firstOrder;
                        }).ToList();

                        // Loads the shipment orders behind the touched picking orders, with their
                        // order details, pickings, picking details and every picking serial. The
                        // parameter is called OrderId but carries PickingId values.
                        string getShipmentOrders = "select * from a_order a inner join a_order_detail b on a.orderid = b.orderid inner join a_picking c on a.orderid = c.orderid " +
                            "inner join a_picking_detail d on b.orderdetailid = d.orderdetailid inner join a_picking_serial e on d.pickingdetailid = e.pickingdetailid where c.pickingid in @OrderId";

                        // One row per picking serial again, each with its own new parent objects.
                        var orderRows = conn.Query<a_order, a_order_detail, a_picking, a_picking_detail, a_picking_serial, a_order>(getShipmentOrders,
                            (shipOrder, orddtl, pckorder, pckdtl, pckserial) =>
                            {
                                // Each row's parents get exactly one child per collection, so the
                                // regrouping below can read them with Single().
                                shipOrder.a_order_detail = shipOrder.a_order_detail ?? new List<a_order_detail>();
                                shipOrder.a_order_detail.Add(orddtl);
                                shipOrder.a_picking = shipOrder.a_picking ?? new List<a_picking>();
                                shipOrder.a_picking.Add(pckorder);
                                pckorder.a_picking_detail = pckorder.a_picking_detail ?? new List<a_picking_detail>();
                                pckorder.a_picking_detail.Add(pckdtl);
                                pckdtl.a_picking_serial = pckdtl.a_picking_serial ?? new List<a_picking_serial>();
                                pckdtl.a_picking_serial.Add(pckserial);
                                return shipOrder;
                            }, new
                            {
                                OrderId = serialDic.Select(x => x.a_picking_serial.a_picking_detail.PickingId).ToList()
                            }, splitOn: "OrderDetailId, PickingId, PickingDetailId, PickingSerialId").ToList();

                        // Regroups rows into one shipment order per OrderId. Order details are
                        // deduplicated by OrderDetailId, keeping the first; pickings, picking
                        // details and their serials are nested by their ids.
                        var orders = orderRows.GroupBy(x => x.OrderId).Select(g =>
                        {
                            var firstOrder = g.First();
                            // Repeated order detail rows, one per serial, collapse to a single
                            // object per OrderDetailId.
                            firstOrder.a_order_detail = g.Select(f => f.a_order_detail.Single()).GroupBy(l => l.OrderDetailId).Select(c => c.First()).ToList();
                            firstOrder.a_picking = g.Select(p => p.a_picking.Single()).ToList().GroupBy(a => a.PickingId).Select(v =>
                            {
                                var firstPicking = v.First();
                                firstPicking.a_picking_detail = v.Select(d => d.a_picking_detail.Single()).GroupBy(e => e.PickingDetailId).Select(k =>
                                {
                                    var firstPickDetail = k.First();
                                    firstPickDetail.a_picking_serial = k.Select(z => z.a_picking_serial.Single()).ToList();
                                    return firstPickDetail;
                                }).ToList();
                                return firstPicking;
                            }).ToList();
                            return firstOrder;
                        }).ToList();

                        // Only active pickings not yet issued are recomputed. Pickings already
                        // issued keep their stored quantities and flags.
                        foreach (var shipmentOrder in orders)
                        {
                            foreach (var picking in shipmentOrder.a_picking.Where(x => x.IsActive && !x.IsIssued).ToList())
                            {
                                // Inactive picking details are skipped and keep their stored
                                // IssuedQty.
                                foreach (var detail in picking.a_picking_detail.Where(x => x.IsActive).ToList())
                                {
                                    // IssuedQty is the sum of Qty over active, picked, issued
                                    // serials. Two issued serials of 4 and 6 give 10, which
                                    // replaces the stored value instead of adding to it.
                                    var issuedQty = detail.a_picking_serial.Where(x => x.IsActive && x.IsPicked && x.IsIssued).Sum(a => a.Qty);

                                    detail.IssuedQty = issuedQty;
                                    // The matching order detail gets the same total. When several
                                    // picking details point to one order detail, the last one
                                    // processed sets it.
                                    shipmentOrder.a_order_detail.FirstOrDefault(x => x.OrderDetailId == detail.OrderDetailId).IssuedQty = issuedQty;
                                }

                                // A picking is issued only when every detail is active and has
                                // nothing left; one inactive detail keeps it open.
                                if (picking.a_picking_detail.All(s => (s.Qty - s.IssuedQty) <= 0 && s.IsActive))
                                {
                                    picking.IsIssued = true;
                                    picking.IssuedBy = _userService.GetUserId();
                                    picking.IssuedDate = DateTime.Now;
                                }
                            }

                            // The shipment order closes under the same rule over its order
                            // details, checked once its pickings are done.
                            if (shipmentOrder.a_order_detail.All(s => (s.Qty - s.IssuedQty) <= 0 && s.IsActive))
                            {
                                shipmentOrder.IsIssued = true;
                                shipmentOrder.IssuedBy = _userService.GetUserId();
                                shipmentOrder.IssuedDate = DateTime.Now;
                            }
                        }

                        // A delivery order starts as issued, and the flag is then ANDed with every
                        // detail. It stays true only if every picking-backed serial on it is
                        // issued and active.
                        foreach (var deliveryOrder in deliveryOrders)
                        {
                            deliveryOrder.IsIssued = true;
                            foreach (var det in deliveryOrder.a_delivery_order_detail.ToList())
                            {
                                deliveryOrder.IsIssued &= det.a_delivery_order_serial.All(x => x.a_picking_serial.IsIssued && x.a_picking_serial.IsActive);
                            }

                            // Only delivery orders that just became fully issued get shipping
                            // data, audit fields and a log line.
                            if (deliveryOrder.IsIssued)
                            {
                                // Export orders are flagged as oversea shipments; their container
                                // link comes from the container details.
                                if (issueList.IssuanceDetail.IsExport)
                                {
                                    deliveryOrder.IsOverseaShipment = true;
                                }
                                else
                                {
                                    // The vehicle is looked up or created at most once per
                                    // request, and every completed non-export delivery order is
                                    // attached to that one vehicle.
                                    if (vehicle == null)
                                    {
                                        // An active vehicle whose Code matches the requested
                                        // vehicle number is reused.
                                        vehicle = conn.Query<a_vehicle>("select * from a_vehicle where Code = @Vehicle and IsActive", new
                                        {
                                            Vehicle = issueList.IssuanceDetail.VehicleNo
                                        }).FirstOrDefault();

                                        // With no match, a vehicle is prepared in memory under the
                                        // caller's company and inserted later by BulkMerge.
                                        if (vehicle == null)
                                        {
                                            vehicle = new a_vehicle
                                            {
                                                Code = issueList.IssuanceDetail.VehicleNo,
                                                Description = "Generated",
                                                IsActive = true,
                                                CreatedBy = _userService.GetUserId(),
                                                CreatedDate = DateTime.Now,
                                                CompanyId = _userService.GetUserCompanyId()
                                            };
                                        }
                                    }

                                    // Attaching the order to the vehicle lets the AfterAction
                                    // mapping copy VehicleId onto it after the vehicle is merged.
                                    vehicle.a_delivery_order.Add(deliveryOrder);

                                }

                                deliveryOrder.IssuedBy = _userService.GetUserId();
                                deliveryOrder.IssuedDate = DateTime.Now;
                                logResults.Add($"Delivery order [{deliveryOrder.DeliveryRefNo}] issuance completed by {_userService.GetUsername()}!");
                            }
                        }

                        // One Issue transaction per serial. It records the item serial, the picked
                        // quantity, the origin bin, zone and warehouse, and the delivery order
                        // serial id as its reference.
                        trans.AddRange(serialDic.Select(y => new TransactionModel
                        {
                            ItemSerialId = y.a_picking_serial.a_item_serial.ItemSerialId,
                            ItemMasterId = y.a_picking_serial.a_item_serial.ItemMasterId,
                            Qty = y.a_picking_serial.Qty,
                            WarehouseId = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                            OriginBin = y.a_picking_serial.a_item_serial.a_bin.BinId,
                            OriginZone = y.a_picking_serial.a_item_serial.a_bin.a_zone.ZoneId,
                            OriginWarehouse = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                            TransactionType = TransactionType.Issue,
                            TransactionId = y.DeliveryOrderSerialId
                        }).ToList());


                        // Stock deltas are grouped by bin and item master. Two serials of the same
                        // item in one bin with quantities 3 and 2 give a single entry of -5. These
                        // totals use the item serial quantity, while the transactions above use
                        // the picking serial quantity.
                        balances.AddRange(serialDic.Select(x => x.a_picking_serial.a_item_serial).GroupBy(
                            x => new { x.BinId, x.ItemMasterId }).Select(
                                s => new SummaryModel
                                {
                                    Bin = s.FirstOrDefault().a_bin,
                                    ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                    TotalQty = -s.Sum(a => a.Qty)
                                }).ToList());

                        // The fully qualified V2 helpers record the transactions under transId and
                        // apply the summary deltas for the caller's company.
                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransaction(transId, trans, _userService.GetUserId());
                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(balances, _userService.GetUserCompanyId());

                        // Saves the recomputed quantities and issued flags on shipment orders,
                        // order details, pickings and picking details.
                        dapperCtx.BulkUpdate(orders).AlsoBulkUpdate(x => x.a_order_detail.ToList(), x => x.a_picking.ToList(), x => x.a_picking.SelectMany(y => y.a_picking_detail).ToList());

                        // For non-export requests, delivery orders are written only through the
                        // vehicle, so only the orders that completed and were attached to it get
                        // saved. If none completed, the vehicle stays null and nothing more is
                        // written.
                        if (!issueList.IssuanceDetail.IsExport)
                        {
                            if (vehicle != null)
                            {
                                dapperCtx.BulkMerge(vehicle).ThenBulkUpdate(x => x.a_delivery_order);
                            }
                        }
                        else
                        {
                            // For exports, every regrouped delivery order is updated with its
                            // recomputed IsIssued. The container and its details are then merged
                            // in the same chain.
                            dapperCtx.BulkUpdate(deliveryOrders).BulkMerge(container).AlsoBulkMerge(x => x.a_container_detail);
                        }

                        // Success is reported even when no delivery order became fully issued;
                        // partial issuance still counts.
                        resp.Success = true;
                        resp.Message = "Order successfully issued";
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

        /// <summary>
        /// Served under the route UpdateDeliveryOrderBySerials_Old. Issues the serials or packages
        /// in the request one by one through Entity Framework. Automatic change detection is off,
        /// so some edits are saved at once through explicit entity states, and the rest wait for
        /// the DetectChanges call at the end.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderBySerials_Old")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderBySerials"
            };

            bool hasAccess = AclHelper.hasApiAccess(
                _userService.GetUsername(),
                _userService.GetUserCompanyId(),
                ActionType.action.ToString(),
                ControllerType.Issuance.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString());

            if (hasAccess)
            {
                // One context covers the whole request; the tables loaded below stay tracked in
                // it.
                using (var db = new CyrivelDataEntities())
                {
                    // With auto-detection off, SaveChangesAsync does not see property edits on its
                    // own. Entities set to Modified are saved at once, and every other edit waits
                    // for the DetectChanges call before the final save.
                    db.Configuration.AutoDetectChangesEnabled = false;

                    // Each entry names its delivery order, its serial or package number, and
                    // whether it is a package.
                    var serialList = issueList.ItemSerialList;
                    // These tables are loaded in full, before the warehouse check, so the lookups
                    // below are in-memory LINQ over snapshots taken at this point.
                    var serials = await db.a_item_serial.ToListAsync();
                    var deliveryOrders = await db.a_delivery_order.ToListAsync();
                    var deliveryOrderSerials = await db.a_delivery_order_serial.ToListAsync();
                    var packageSerials = await db.a_packing.ToListAsync();
                    var containerList = await db.a_container.ToListAsync();

                    var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {issueList.Warehouse.Code} not found";

                        return new JsonResult(resp);
                    }

                    // The warehouse's company id is used as the company for every log entry in
                    // this request.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // A null list fails with "No items found". An empty list skips the loop and
                    // still reports success.
                    if (serialList != null)
                    {
                        // A 17-digit yyyyMMddHHmmssfff timestamp shared by every bin transaction
                        // recorded in this request.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // Entries are handled in order, and each can end the request early.
                        // Changes saved for earlier entries stay committed.
                        foreach (var serial in serialList)
                        {

                            // Each entry finds its own delivery order by DeliveryRefNo, so one
                            // request can cover several orders.
                            var deliveryOrder = deliveryOrders.FirstOrDefault(
                            x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);

                            if (deliveryOrder != null)
                            {
                                // Naming an order that is already issued stops the whole request.
                                // That includes an order completed by an earlier entry of the same
                                // request.
                                if (deliveryOrder.IsIssued)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed issuance";

                                    return new JsonResult(resp);
                                }

                                // Item entries go through item serial matching; package entries
                                // take the else branch and issue everything inside the package.
                                if (!serial.IsPackage)
                                {
                                    // The serial matches by serial number, or by encoded EPC when
                                    // one is sent. It must be received, active, picked and not yet
                                    // issued.
                                    var sn = serials.FirstOrDefault(
                                        x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.IsIssued == false && x.IsPicked == true);
                                    if (sn != null)
                                    {
                                        // This extra trace is written only when the caller's
                                        // company has debug mode on.
                                        if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(
                                        compId, "Issuance", $"Serial Processing [Serial: {sn.Serial}]", null);


                                        // Picks the active, picked, not yet issued picking serial
                                        // whose first active, non-cancelled delivery order serial
                                        // belongs to this delivery order. A picking serial with no
                                        // such delivery order serial makes FirstOrDefault return
                                        // null and the lookup throws.
                                        var pickedSerial = sn.a_picking_serial
                                            .FirstOrDefault(x => x.IsActive && x.IsPicked && x.IsIssued == false && x.a_delivery_order_serial.FirstOrDefault(a => a.a_delivery_order_detail.a_delivery_order.IsActive && !a.a_delivery_order_detail.a_delivery_order.IsCancelled).a_delivery_order_detail.a_delivery_order.DeliveryOrderId == deliveryOrder.DeliveryOrderId);

                                        // Not finding a picking serial on this order ends the
                                        // request with a "not found" reply.
                                        if (pickedSerial != null)
                                        {
                                            // The picking serial records the issue with the
                                            // current user and local time.
                                            pickedSerial.IsIssued = true;

                                            pickedSerial.IssuedBy = _userService.GetUserId();
                                            pickedSerial.IssuedDate = DateTime.Now;

                                            // The picking serial quantity is added to both the
                                            // picking detail and its order detail.
                                            pickedSerial.a_picking_detail.IssuedQty += pickedSerial.Qty;
                                            pickedSerial.a_picking_detail.a_order_detail.IssuedQty += pickedSerial.Qty;

                                            // Only the picking serial is marked modified, so this
                                            // save writes it. The IssuedQty changes on the detail
                                            // entities are written later, after DetectChanges.
                                            db.Entry(pickedSerial).State = EntityState.Modified;

                                            await db.SaveChangesAsync();

                                            // The picking order owning this serial's detail,
                                            // checked next for completion.
                                            var order = pickedSerial.a_picking_detail.a_picking;

                                            // A picking order closes when no active detail has
                                            // quantity left. With details at 10 of 10 and 3 of 5,
                                            // the second still has 2 open, so the order stays
                                            // open.
                                            if (!order.IsIssued)
                                            {
                                                var checkDetails = order.a_picking_detail.Any(x => (x.Qty - x.IssuedQty) > 0 && x.IsActive);

                                                if (!checkDetails)
                                                {
                                                    order.IsIssued = true;
                                                    order.IssuedBy = _userService.GetUserId();
                                                    order.IssuedDate = DateTime.Now;
                                                }
                                            }
                                            // The shipment order closes under the same rule over
                                            // its active order details.
                                            if (!order.a_order.IsIssued)
                                            {
                                                var checkDetails = order.a_order.a_order_detail.Any(x => (x.Qty - x.IssuedQty) > 0 && x.IsActive);

                                                if (!checkDetails)
                                                {
                                                    order.a_order.IsIssued = true;
                                                    order.a_order.IssuedBy = _userService.GetUserId();
                                                    order.a_order.IssuedDate = DateTime.Now;
                                                }
                                            }

                                            // Stock drops by the item serial quantity in the
                                            // warehouse, bin, zone and company item summaries.
                                            // ItemMasterId and ItemUomId must both be set.
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId,
                                                sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                            // Records an Issue bin transaction. The package count
                                            // is sent for pallets and 0 otherwise. The reference
                                            // is the first delivery order serial of the picked
                                            // serial.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Issuance", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.BinId, null, sn.Qty,
                                                wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Issue, pickedSerial.a_delivery_order_serial.FirstOrDefault().DeliveryOrderSerialId);


                                            // The item serial is marked issued in memory; it is
                                            // saved together with the other edits after
                                            // DetectChanges.
                                            sn.IsIssued = true;

                                            // Transfer orders leave the serial not received and in
                                            // transit.
                                            if (deliveryOrder.a_order.IsTransfer)
                                            {
                                                sn.IsReceived = false;
                                                sn.IsTransferTransit = true;
                                            }
                                            // A pallet's child serials are issued recursively in a
                                            // separate context that commits immediately.
                                            if (sn.IsPallet)
                                            {
                                                UpdatePallet(sn.ItemSerialId, deliveryOrder.a_order.IsTransfer);
                                            }

                                            // For exports, the container comes from the snapshot
                                            // loaded at the start, matched on container number,
                                            // seal and internal seal.
                                            if (issueList.IssuanceDetail.IsExport)
                                            {
                                                var container = containerList.FirstOrDefault(
                                                x => x.IsActive && x.ContainerNo == issueList.IssuanceDetail.ContainerNo && x.SealNo == issueList.IssuanceDetail.SealNo && x.InternalSealNo == issueList.IssuanceDetail.InnerSealNo);

                                                // A new container is saved at once so its generated
                                                // ContainerId can go on the detail row below.
                                                if (container == null)
                                                {
                                                    container = new a_container
                                                    {
                                                        IsActive = true,
                                                        ContainerNo = issueList.IssuanceDetail.ContainerNo,
                                                        SealNo = issueList.IssuanceDetail.SealNo,
                                                        InternalSealNo = issueList.IssuanceDetail.InnerSealNo,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now
                                                    };

                                                    db.a_container.Add(container);
                                                    await db.SaveChangesAsync();

                                                    Logger.Log(compId, "Issuance",
                                                        $"New Container [Container Number: {container.ContainerNo}" +
                                                        $"Seal Number: {container.SealNo}]", null);
                                                }
                                                else
                                                {
                                                    // An existing container's audit fields are updated
                                                    // in memory and saved with the final DetectChanges
                                                    // pass.
                                                    container.UpdatedDate = DateTime.Now;
                                                    container.UpdatedBy = _userService.GetUserId();
                                                }

                                                // The container detail links to the delivery order
                                                // serial whose PickingSerialId matches the issued
                                                // picking serial, found in the preloaded snapshot.
                                                var cDetail = new a_container_detail
                                                {
                                                    ContainerId = container.ContainerId,
                                                    DeliveryOrderSerialId = deliveryOrderSerials.FirstOrDefault(x => x.PickingSerialId == pickedSerial.PickingSerialId).DeliveryOrderSerialId,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now
                                                };

                                                db.a_container_detail.Add(cDetail);

                                                Logger.Log(compId, "Issuance",
                                                        $"Container Update [Container Number: {container.ContainerNo}" +
                                                        $"Seal Number: {container.SealNo}" +
                                                        $"Serial: {sn.Serial}]", null);
                                            }

                                            Logger.Log(compId, "Issuance",
                                                   $"Serial Issued [Serial: {sn.Serial}; Qty: {sn.Qty}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Delivery Order: {deliveryOrder.DeliveryRefNo}; Picking Order: {order.RefNo}; Shipment Order: {order.a_order.RefNo}]", null);

                                        }
                                        else
                                        {
                                            // No open picking serial for this delivery order ends
                                            // the request; serials already saved in this request
                                            // stay issued.
                                            resp.Success = false;
                                            resp.Message = $"Picking Serial: {serial.SerialNo} not found";

                                            _ = _userService.GetUserCompany().EnableDebugMode;

                                            return new JsonResult(resp);
                                        }

                                        // Scans every serial on the delivery order for anything
                                        // still unissued, either a direct picking serial or any
                                        // picking serial inside a packed package.
                                        bool checkFlag = false;
                                        foreach (var detail in deliveryOrder.a_delivery_order_detail.ToList())
                                        {
                                            foreach (var serialI in detail.a_delivery_order_serial.ToList())
                                            {
                                                if (serialI.PickingSerialId != null)
                                                {
                                                    if (!serialI.a_picking_serial.IsIssued)
                                                    {
                                                        checkFlag = true;
                                                        // The break only leaves the inner serial loop. The
                                                        // outer loop goes on, but the flag stays true,
                                                        // because it is only ever set to true or ORed.
                                                        break;
                                                    }
                                                }
                                                // A packing-backed row counts as pending while any
                                                // picking serial in its package is not yet issued.
                                                if (serialI.PackingSerialId != null)
                                                {
                                                    checkFlag |= serialI.a_packing_serial.a_packing.a_picking_serial.Any(x => !x.IsIssued);
                                                }

                                            }
                                        }

                                        // While serials remain, processing moves on to the next
                                        // entry and this delivery order stays open.
                                        if (checkFlag)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            // Once complete, an export order is flagged as an
                                            // oversea shipment instead of getting a vehicle.
                                            if (issueList.IssuanceDetail.IsExport)
                                            {
                                                deliveryOrder.IsOverseaShipment = true;
                                            }
                                            else
                                            {
                                                // Looks up an active vehicle by the requested
                                                // vehicle number. Unlike the bulk method, this
                                                // lookup runs each time an order completes.
                                                var vehicle = await db.a_vehicle.FirstOrDefaultAsync(
                                                    x => x.Code == issueList.IssuanceDetail.VehicleNo && x.IsActive);

                                                if (vehicle == null)
                                                {
                                                    // A missing vehicle is created under the company of
                                                    // the delivery order's parent order and saved at
                                                    // once so VehicleId is available.
                                                    vehicle = new a_vehicle
                                                    {
                                                        Code = issueList.IssuanceDetail.VehicleNo,
                                                        Description = "Generated",
                                                        IsActive = true,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        CompanyId = deliveryOrder.a_order.CompanyId
                                                    };

                                                    db.a_vehicle.Add(vehicle);
                                                    await db.SaveChangesAsync();

                                                    Logger.Log(compId, "Issuance",
                                                        $"New Vehicle [Vehicle Number: {vehicle.Code}]", null);
                                                }

                                                // The vehicle link is set in memory and saved with
                                                // the final DetectChanges pass.
                                                deliveryOrder.VehicleId = vehicle.VehicleId;

                                                Logger.Log(compId, "Issuance",
                                                    $"Vehicle Assign [Order No: {deliveryOrder.DeliveryRefNo}" +
                                                    $"Vehicle Number: {vehicle.Code}]", null);
                                            }

                                            // The delivery order is closed by the current user.
                                            // The flag and the link are written at the final save.
                                            deliveryOrder.IsIssued = true;
                                            deliveryOrder.IssuedBy = _userService.GetUserId();
                                            // IssuedDate comes from the last serial of the last
                                            // detail, through its picking or packing path. That
                                            // detail must have at least one serial.
                                            deliveryOrder.IssuedDate = deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId != null ? deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate :
                                                deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate;

                                            Logger.Log(compId, "Issuance",
                                                $"Delivery Order Issued [Order No: {deliveryOrder.DeliveryRefNo}]", null);

                                            continue;
                                        }

                                    }
                                    else
                                    {
                                        // An item entry whose serial or EPC matched no eligible
                                        // item serial ends the request.
                                        resp.Success = false;
                                        resp.Message = $"Serial: {serial.SerialNo} not found";

                                        _ = _userService.GetUserCompany().EnableDebugMode;

                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    // Packages match on PackingSerial equal to the sent serial
                                    // number, among active packings only.
                                    var package = packageSerials.FirstOrDefault(
                                        x => x.PackingSerial == serial.SerialNo && x.IsActive);

                                    if (package != null)
                                    {
                                        _ = _userService.GetUserCompany().EnableDebugMode;
                                        // Each loop item is a packing serial; its a_picking_serial
                                        // is the record that gets issued.
                                        foreach (var pickedSerial in package.a_packing_serial.ToList())
                                        {
                                            // Every picking serial in the package is issued,
                                            // whether or not it was issued before.
                                            pickedSerial.a_picking_serial.IsIssued = true;

                                            pickedSerial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                            pickedSerial.a_picking_serial.IssuedDate = DateTime.Now;

                                            // The item serial quantity, not the picking serial
                                            // quantity, is added to the picking detail and order
                                            // detail here.
                                            pickedSerial.a_picking_serial.a_picking_detail.IssuedQty += pickedSerial.a_picking_serial.a_item_serial.Qty;
                                            pickedSerial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += pickedSerial.a_picking_serial.a_item_serial.Qty;

                                            // The picking order of each packed item is checked for
                                            // completion, exactly as in the item path.
                                            var order = pickedSerial.a_picking_serial.a_picking_detail.a_picking;

                                            if (!order.IsIssued)
                                            {
                                                // Closes the picking order when no active detail has
                                                // quantity left, then logs that.
                                                var checkDetails = order.a_picking_detail.Any(x => (x.Qty - x.IssuedQty) > 0 && x.IsActive);

                                                if (!checkDetails)
                                                {
                                                    order.IsIssued = true;
                                                    order.IssuedBy = _userService.GetUserId();
                                                    order.IssuedDate = DateTime.Now;

                                                    Logger.Log(compId, "Issuance",
                                                        $"Picking Order Issued [Order No: {order.RefNo}]", null);
                                                }

                                                // The picking order is marked modified so its flags
                                                // go out with the next save.
                                                db.Entry(order).State = EntityState.Modified;
                                            }
                                            // The shipment order closes under the same
                                            // active-detail rule and is logged.
                                            if (!order.a_order.IsIssued)
                                            {
                                                var checkDetails = order.a_order.a_order_detail.Any(x => (x.Qty - x.IssuedQty) > 0 && x.IsActive);

                                                if (!checkDetails)
                                                {
                                                    order.a_order.IsIssued = true;
                                                    order.a_order.IssuedBy = _userService.GetUserId();
                                                    order.a_order.IssuedDate = DateTime.Now;

                                                    Logger.Log(compId, "Issuance",
                                                        $"Order Issued [Order No: {order.a_order.RefNo}]", null);
                                                }

                                                db.Entry(order).State = EntityState.Modified;
                                            }

                                            // Stock drops by each packed item serial's quantity at
                                            // the place where that item serial is stored.
                                            InventoryHelper.UpdateWarehouseSummary(
                                                pickedSerial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, pickedSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, pickedSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -pickedSerial.a_picking_serial.a_item_serial.Qty);
                                            InventoryHelper.UpdateBinSummary(pickedSerial.a_picking_serial.a_item_serial.BinId, pickedSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, pickedSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -pickedSerial.a_picking_serial.a_item_serial.Qty);
                                            InventoryHelper.UpdateZoneSummary(
                                                pickedSerial.a_picking_serial.a_item_serial.a_bin.ZoneId, pickedSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, pickedSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -pickedSerial.a_picking_serial.a_item_serial.Qty);
                                            InventoryHelper.UpdateItemMasterSummary(pickedSerial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId,
                                                pickedSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, pickedSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -pickedSerial.a_picking_serial.a_item_serial.Qty);

                                            // One Issue bin transaction per packed item, using the
                                            // package count for pallets and the first delivery
                                            // order serial of its picking serial as reference.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Issuance", pickedSerial.a_picking_serial.a_item_serial.ItemSerialId, pickedSerial.a_picking_serial.a_item_serial.IsPallet ? pickedSerial.a_picking_serial.a_item_serial.Packages.Value : 0, pickedSerial.a_picking_serial.a_item_serial.BinId, null, pickedSerial.a_picking_serial.a_item_serial.Qty,
                                                wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Issue, pickedSerial.a_picking_serial.a_delivery_order_serial.FirstOrDefault().DeliveryOrderSerialId);

                                            // Same issued, transfer and pallet handling as for
                                            // single items.
                                            pickedSerial.a_picking_serial.a_item_serial.IsIssued = true;

                                            if (deliveryOrder.a_order.IsTransfer)
                                            {
                                                pickedSerial.a_picking_serial.a_item_serial.IsReceived = false;
                                                pickedSerial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                            }

                                            if (pickedSerial.a_picking_serial.a_item_serial.IsPallet)
                                            {
                                                UpdatePallet(pickedSerial.a_picking_serial.a_item_serial.ItemSerialId, deliveryOrder.a_order.IsTransfer);
                                            }

                                            // The packing serial entry is marked modified and
                                            // saved here, once per packed item.
                                            db.Entry(pickedSerial).State = EntityState.Modified;

                                            await db.SaveChangesAsync();

                                            // Each packed item gets its own container detail row
                                            // when exporting.
                                            if (issueList.IssuanceDetail.IsExport)
                                            {
                                                var container = containerList.FirstOrDefault(
                                                x => x.IsActive && x.ContainerNo == issueList.IssuanceDetail.ContainerNo && x.SealNo == issueList.IssuanceDetail.SealNo && x.InternalSealNo == issueList.IssuanceDetail.InnerSealNo);

                                                if (container == null)
                                                {
                                                    container = new a_container
                                                    {
                                                        IsActive = true,
                                                        ContainerNo = issueList.IssuanceDetail.ContainerNo,
                                                        SealNo = issueList.IssuanceDetail.SealNo,
                                                        InternalSealNo = issueList.IssuanceDetail.InnerSealNo,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now
                                                    };

                                                    db.a_container.Add(container);
                                                    await db.SaveChangesAsync();

                                                    Logger.Log(compId, "Issuance",
                                                        $"New Container [Container Number: {container.ContainerNo}" +
                                                        $"Seal Number: {container.SealNo}]", null);
                                                }
                                                else
                                                {
                                                    // Here an existing container's audit changes are
                                                    // saved at once, which the item path leaves for the
                                                    // final save.
                                                    container.UpdatedDate = DateTime.Now;
                                                    container.UpdatedBy = _userService.GetUserId();
                                                    db.Entry(container).State = EntityState.Modified;
                                                    await db.SaveChangesAsync();
                                                }

                                                // The container detail links to the delivery order
                                                // serial whose PackingSerialId matches this packing
                                                // serial.
                                                var cDetail = new a_container_detail
                                                {
                                                    ContainerId = container.ContainerId,
                                                    DeliveryOrderSerialId = deliveryOrderSerials.FirstOrDefault(x => x.PackingSerialId == pickedSerial.PackingSerialId).DeliveryOrderSerialId,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now
                                                };

                                                db.a_container_detail.Add(cDetail);
                                                await db.SaveChangesAsync();

                                                Logger.Log(compId, "Issuance",
                                                        $"Container Update [Container Number: {container.ContainerNo}" +
                                                        $"Seal Number: {container.SealNo}" +
                                                        $"Serial: {pickedSerial.a_picking_serial.a_item_serial.Serial}]", null);
                                            }

                                            Logger.Log(compId, "Issuance",
                                                   $"Serial Issued [Serial: {pickedSerial.a_picking_serial.a_item_serial.Serial}; SKU: {pickedSerial.a_picking_serial.a_item_serial.a_item_master.Code}; UOM: {pickedSerial.a_picking_serial.a_item_serial.a_item_uom.Code}; Delivery Order: {deliveryOrder.DeliveryRefNo}; Picking Order: {order.RefNo}; Shipment Order: {order.a_order.RefNo}]", null);
                                        }
                                    }
                                    else
                                    {
                                        // An unknown or inactive package number ends the request.
                                        resp.Success = false;
                                        resp.Message = $"Package: {serial.SerialNo} not found";

                                        _ = _userService.GetUserCompany().EnableDebugMode;

                                        return new JsonResult(resp);
                                    }

                                    // The same completion check as in the item path, run after the
                                    // whole package is issued.
                                    bool packFlag = false;
                                    foreach (var detail in deliveryOrder.a_delivery_order_detail.ToList())
                                    {
                                        foreach (var serialP in detail.a_delivery_order_serial.ToList())
                                        {
                                            if (serialP.PickingSerialId != null)
                                            {
                                                if (!serialP.a_picking_serial.IsIssued)
                                                {
                                                    packFlag = true;
                                                    break;
                                                }
                                            }
                                            if (serialP.PackingSerialId != null)
                                            {
                                                packFlag |= serialP.a_packing_serial.a_packing.a_picking_serial.Any(x => !x.IsIssued);
                                            }

                                        }
                                    }

                                    // Orders with serials still pending stay open, and the next
                                    // entry is processed.
                                    if (packFlag)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        // A completed order gets export or vehicle data, issue
                                        // audit fields and a log line, the same as in the item
                                        // path.
                                        if (issueList.IssuanceDetail.IsExport)
                                        {
                                            deliveryOrder.IsOverseaShipment = true;
                                        }
                                        else
                                        {
                                            // Vehicle lookup and creation mirror the item path,
                                            // with the new vehicle saved at once.
                                            var vehicle = await db.a_vehicle.FirstOrDefaultAsync(
                                            x => x.Code == issueList.IssuanceDetail.VehicleNo && x.IsActive);

                                            if (vehicle == null)
                                            {
                                                vehicle = new a_vehicle
                                                {
                                                    Code = issueList.IssuanceDetail.VehicleNo,
                                                    Description = "Generated",
                                                    IsActive = true,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now,
                                                    CompanyId = deliveryOrder.a_order.CompanyId
                                                };

                                                db.a_vehicle.Add(vehicle);
                                                await db.SaveChangesAsync();

                                                Logger.Log(compId, "Issuance",
                                                    $"New Vehicle [Vehicle Number: {vehicle.Code}]", null);
                                            }

                                            deliveryOrder.VehicleId = vehicle.VehicleId;

                                            Logger.Log(compId, "Issuance",
                                                $"Vehicle Assign [Order No: {deliveryOrder.DeliveryRefNo}" +
                                                $"Vehicle Number: {vehicle.Code}]", null);
                                        }

                                        deliveryOrder.IsIssued = true;
                                        deliveryOrder.IssuedBy = _userService.GetUserId();
                                        // IssuedDate again comes from the last serial on the last
                                        // detail.
                                        deliveryOrder.IssuedDate = deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId != null ? deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate :
                                            deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate;

                                        Logger.Log(compId, "Issuance",
                                            $"Delivery Order Issued [Order No: {deliveryOrder.DeliveryRefNo}]", null);

                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // An entry whose order number matches no active, non-cancelled
                                // delivery order ends the request.
                                resp.Success = false;
                                resp.Message = $"Order not found";

                                _ = _userService.GetUserCompany().EnableDebugMode;

                                return new JsonResult(resp);
                            }
                        }


                        // Collects every edit that was not marked Modified, such as detail
                        // quantities, item serial flags, delivery order state, vehicle links and
                        // container audit fields, then writes them in one save.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();

                        // Reaching here means every entry was handled without an early return.
                        resp.Success = true;
                        resp.Message = "Order successfully issued";


                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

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

        /// <summary>
        /// Passes an issue down a pallet tree. Every item serial whose ParentSerialId is serialId
        /// is marked issued; when IsTransfer is set it is also marked not received and in transit.
        /// Child pallets are handled recursively, so the parent links must form a tree for the
        /// recursion to end.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsTransfer)
        {
            // Uses its own context, so its saves commit apart from the caller's context and do not
            // wait for the caller's save.
            using (var db = new CyrivelDataEntities())
            {
                // The whole item serial table is loaded on every call, including every recursive
                // call. Children are then filtered in memory.
                var itemSerialList = db.a_item_serial.ToList();
                var childSerials = itemSerialList.Where(x => x.ParentSerialId == serialId).ToList();

                foreach (var childSerial in childSerials.ToList())
                {
                    // Both branches set IsIssued; only transfers also change the receiving and
                    // transit flags.
                    if (!IsTransfer)
                    {
                        childSerial.IsIssued = true;
                    }
                    else
                    {
                        childSerial.IsIssued = true;
                        childSerial.IsReceived = false;
                        childSerial.IsTransferTransit = true;
                    }

                    // Each child is saved before recursing, so a child pallet's own children are
                    // updated after it is stored.
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    // With pallet P holding pallet C, which holds items I1 and I2, the call for P
                    // updates C, and the nested call for C updates I1 and I2.
                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsTransfer);
                    }
                }
            }
        }
    }
}
