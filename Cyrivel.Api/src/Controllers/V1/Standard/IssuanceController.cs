/*
 * Serves the warehouse issuance workflow over HTTP PUT: it lists delivery orders by stage, lists
 * the serials inside them, issues stock either for a whole order or serial by serial, and records
 * proof of delivery. Each action builds a LogHelper, then passes an access check in
 * AclHelper.hasApiAccess that uses the caller's user name, company id and remote IP; a refusal
 * answers "Not authenticated!". Each action then opens its own CyrivelDataEntities context and
 * resolves the request's warehouse with StandardHelper.GetWarehouse before it reads any orders.
 * Issuing follows each delivery order serial row to its picking serial, either directly or through
 * a packing serial. It adds the item quantity to the picking and shipment order details and flags
 * a picking or shipment order as issued once no detail has quantity left. It writes a serial bin
 * transaction and marks the item serial issued, or in transit for transfers, and UpdatePallet
 * recurses through pallet children.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// Each action's own Route segment is appended to this prefix, so for example
    /// GetAllDeliveryOrdersByLoc is reached at api/v1/Issuance/GetAllDeliveryOrdersByLoc. IgnoreApi
    /// keeps the whole controller out of the API explorer and Swagger output.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class IssuanceController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's identity and company settings. Every action reads user name, user
        /// id, company id or the company record (EnableDebugMode, EnableUOMConversion) through it,
        /// rather than taking them from the request body.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service from ASP.NET Core dependency injection; the controller keeps
        /// no other state between requests.
        /// </summary>
        public IssuanceController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Returns the delivery orders of a warehouse for the requested stage
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDeliveryOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDeliveryOrdersByLoc(JsonOrderQuery query)
        {
            // The single response object for this action. Every branch below sets Success and
            // either Orders or Message on it, and it is wrapped in a JsonResult on return.
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            // Carries controller, action, user and client IP so that any log line written through
            // it is tagged with who made the request and from where.
            var Logger = new LogHelper { Controller = "Issuance", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllDeliveryOrdersByLoc" };
            // Read endpoints in this controller check the "view" action on the issuance controller
            // type. The write endpoints further down check "Update" instead, so a user can be
            // allowed to list orders without being allowed to issue them.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.view.ToString(), ControllerType.issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Navigation properties such as a_order and a_delivery_order_detail are read after
                // the queries below run, so all mapping has to stay inside this using block while
                // the context is alive.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // GetWarehouse receives the warehouse object from the request and returns null
                    // when it matches nothing. The early return then echoes the requested Code
                    // back in the message.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // Placeholder value only; each branch of the stage selection below assigns a
                    // fresh query result to it.
                    var deliveryOrders = new List<a_delivery_order>();

                    // The stage is chosen by the first true flag in the order IsIssuance,
                    // IsDeliver, IsReceiving, with anything else treated as the putaway listing. A
                    // query that sets both IsIssuance and IsReceiving is therefore answered as
                    // issuance.
                    if (query.IsIssuance)
                    {
                        // Issuance is split on the parent order's transfer flag. Both branches
                        // match the source warehouse and require the delivery order to be not
                        // cancelled, not issued and not received, so they differ only in which
                        // kind of order they return.
                        if (query.IsTransfer)
                        {
                            // Transfer orders waiting to be issued from this warehouse.
                            deliveryOrders = await db.a_delivery_order.Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId && x.a_order.IsTransfer && !x.IsCancelled && !x.IsIssued && !x.IsReceived ).ToListAsync();
                        }
                        else
                        {
                            // Non-transfer orders waiting to be issued from this warehouse.
                            deliveryOrders = await db.a_delivery_order.Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId && !x.a_order.IsTransfer && !x.IsCancelled && !x.IsIssued && !x.IsReceived).ToListAsync();
                        }
                    }
                    else if (query.IsDeliver)
                    {
                        // Delivery stage: non-transfer orders from this warehouse that are already
                        // issued but neither received nor delivered, which is the state
                        // CompleteDeliveryOrderByDoc later requires.
                        deliveryOrders = await db.a_delivery_order.Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId && !x.a_order.IsTransfer && !x.IsCancelled && x.IsIssued && !x.IsReceived && !x.IsDelivered).ToListAsync();
                    }
                    else if (query.IsReceiving)
                    {
                        // Receiving is matched on the destination warehouse, not the source. Only
                        // issued transfer orders that are not closed and not yet received qualify.
                        deliveryOrders = await db.a_delivery_order.Where(x => x.a_order.DestinationWarehouseId == wareHouse.WarehouseId && !x.IsCancelled && x.IsIssued && x.a_order.IsTransfer && !x.IsClosed && !x.IsReceived).ToListAsync();
                    }
                    else
                    {
                        // Putaway listing: issued transfer orders bound for this warehouse,
                        // whatever their received or closed state. The per-serial check further
                        // down decides which of them are actually listed.
                        deliveryOrders = await db.a_delivery_order.Where(x => x.a_order.DestinationWarehouseId == wareHouse.WarehouseId && !x.IsCancelled && x.IsIssued && x.a_order.IsTransfer ).ToListAsync();
                    }

                    // ToListAsync yields a list, so an empty result still takes the success branch
                    // and returns an empty Orders list rather than the "No orders found" message.
                    if (deliveryOrders != null)
                    {
                        var orders = new List<JsonItemOrder>();

                        // The three named stages map each delivery order to exactly one entry. The
                        // putaway listing instead lists an order only when it holds serials
                        // waiting for putaway.
                        if (query.IsIssuance || query.IsReceiving || query.IsDeliver)
                        {
                            foreach (var order in deliveryOrders)
                            {
                                // FromLocation and ToLocation are warehouse codes fetched with one
                                // extra GetWarehouse call per order. ToLocation stays null for
                                // orders without a destination warehouse, which is the usual case
                                // for non-transfer orders.
                                var locItem = new JsonItemOrder
                                {
                                    OrderId = order.DeliveryOrderId,
                                    OrderNo = order.DeliveryRefNo,
                                    ReservationNo = order.a_order.RefNo,
                                    CreatedDate = order.CreatedDate,
                                    FromLocation = StandardHelper.GetWarehouse(order.a_order.WarehouseId).Code,
                                    ToLocation = order.a_order.DestinationWarehouseId == null ? null : StandardHelper.GetWarehouse(order.a_order.DestinationWarehouseId.Value).Code
                                };

                                orders.Add(locItem);
                            }
                        } else
                        {
                            // Putaway entries carry no location codes, only order identity and
                            // creation date.
                            foreach (var order in deliveryOrders)
                            {
                                foreach(var detail in order.a_delivery_order_detail.ToList())
                                {
                                    // A detail qualifies when any of its serial rows is received
                                    // but not yet put away.
                                    if(detail.a_delivery_order_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                    {
                                        var locItem = new JsonItemOrder
                                        {
                                            OrderId = order.DeliveryOrderId,
                                            OrderNo = order.DeliveryRefNo,
                                            ReservationNo = order.a_order.RefNo,
                                            CreatedDate = order.CreatedDate
                                        };

                                        orders.Add(locItem);
                                        // The break leaves the detail loop after the first
                                        // qualifying detail, so each order appears at most once.
                                        // For example, an order whose three details all hold
                                        // received, unputaway serials yields one entry, not three.
                                        break;
                                    }    
                                }    
                            }    
                        }    

                        resp.Success = true;
                        resp.Orders = orders;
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
        /// Returns the serials of a delivery order that is not yet issued
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDeliveryOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetDeliveryOrderSerials(JsonOrderQuery query)
        {
            // Response that carries the serial list for a single order.
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            var Logger = new LogHelper { Controller = "Issuance", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetDeliveryOrderSerials" };
            // Same "view" check as the order listing, since this endpoint only reads.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.view.ToString(), ControllerType.issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The warehouse must resolve or the call stops here, but the order lookup
                    // below does not filter on it.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // Picks the first active, uncancelled, not-yet-issued delivery order with the
                    // requested reference number; the warehouse is not part of the filter.
                    var deliveryOrder = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == query.OrderNo && x.IsActive && !x.IsCancelled && !x.IsIssued );
                    if (deliveryOrder != null)
                    {
                        var serials = new List<JsonItemSerial>();

                        // Each serial row of each detail becomes one output entry, so the result
                        // length equals the total number of serial rows on the order.
                        foreach (var detail in deliveryOrder.a_delivery_order_detail.ToList())
                        {
                            foreach(var orderSerial in detail.a_delivery_order_serial.ToList())
                            {
                                // A row without PickingSerialId is treated as a package:
                                // ItemSerialId, ItemMasterId, ItemUomId and BinId become 0,
                                // SerialNo and EpcNo both take the packing's PackingSerial, Qty
                                // takes TotalPackages, and the three code fields read "Package".
                                // For example, a package row for packing P with 5 packages gives
                                // SerialNo = EpcNo = P and Qty = 5. IsPackage is taken from
                                // PackingSerialId.
                                var itemSerial = new JsonItemSerial
                                {
                                    OrderNo = deliveryOrder.DeliveryRefNo,
                                    ItemSerialId = orderSerial.PickingSerialId == null ? 0 : orderSerial.a_picking_serial.a_item_serial.ItemSerialId,
                                    ItemMasterId = orderSerial.PickingSerialId == null ? 0 : orderSerial.a_picking_serial.a_item_serial.ItemMasterId,
                                    ItemUomId = orderSerial.PickingSerialId == null ? 0 : orderSerial.a_picking_serial.a_item_serial.ItemUomId,
                                    BinId = orderSerial.PickingSerialId == null ? 0 : orderSerial.a_picking_serial.a_item_serial.BinId,
                                    SerialNo = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_packing.PackingSerial : orderSerial.a_picking_serial.a_item_serial.Serial,
                                    EpcNo = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_packing.PackingSerial : orderSerial.a_picking_serial.a_item_serial.EncodedEPC,
                                    Qty = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_packing.TotalPackages : orderSerial.a_picking_serial.a_item_serial.Qty,
                                    ItemMasterCode = orderSerial.PickingSerialId == null ? "Package" : orderSerial.a_picking_serial.a_item_serial.a_item_master.Code,
                                    Description = orderSerial.PickingSerialId == null ? "Package" : orderSerial.a_picking_serial.a_item_serial.a_item_master.Description,
                                    ItemUomCode = orderSerial.PickingSerialId == null ? "Package" : orderSerial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                    IsPackage = orderSerial.PackingSerialId == null ? false : true
                                };

                                serials.Add(itemSerial);
                            }    
                        }

                        // Success is set even when the order has no details, in which case
                        // SerialNos is empty.
                        resp.Success = true;
                        resp.SerialNos = serials;
                    }
                    else
                    {
                        resp.Success = false;
                        // Reached both when no order has that number and when the matching order
                        // is already issued, cancelled or inactive.
                        resp.Message = "Order: " + query.OrderNo + " not found";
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
        /// Returns selected picking order serials
        /// </summary>        
        /// <returns></returns>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiDeliveryOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDeliveryOrderSerials(JsonOrderQuery orderQuery)
        {
            // Response that carries the combined serial list for every order in the request's
            // OrderList.
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            var Logger = new LogHelper { Controller = "Issuance", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiDeliveryOrderSerials" };
            // A "view" check; this endpoint changes no data.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.view.ToString(), ControllerType.issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Collects serials across all requested orders; it is only returned if every
                    // order number is found.
                    var itemSerials = new List<JsonItemSerial>();

                    // Loads every delivery order into memory so the filters below run as LINQ to
                    // Objects. That is what lets them call StandardHelper.GetWarehouse and the
                    // user service inside the predicates.
                    var deliveryOrders = await db.a_delivery_order.ToListAsync();
                                       
                    // Order numbers are handled in turn. The first one that does not match returns
                    // "No order found", and the serials already collected for earlier numbers are
                    // dropped.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        a_delivery_order deliveryOrder = null;                        

                        // The flags are tested in the order IsPutaway, IsReceiving, then issuance.
                        // Putaway needs the order issued and received but not put away, receiving
                        // needs it issued but not received, and issuance needs it not issued.
                        // Every variant also requires the order to be active and not cancelled.
                        if (orderQuery.IsPutaway)
                        {
                            deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == orderNo && x.IsActive && x.IsIssued && x.IsReceived && !x.IsPutaway && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());
                        }
                        else if(orderQuery.IsReceiving)
                        {
                            deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == orderNo && x.IsActive && x.IsIssued && !x.IsReceived && !x.IsPutaway && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());
                        }
                        else
                        {
                            // Each of the three filters also requires the company of the source
                            // warehouse's entity group to equal the caller's company, so orders
                            // from other companies are reported as not found.
                            deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == orderNo && x.IsActive && !x.IsIssued && !x.IsReceived && !x.IsPutaway && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());
                        }

                        if(deliveryOrder != null)
                        {
                            // IsReceived is a separate request flag from IsReceiving. When it is
                            // set, a matched order that is already received ends the whole request
                            // with a completion message.
                            if (orderQuery.IsReceived)
                            {
                                if (deliveryOrder.IsReceived)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed receiving";

                                    return new JsonResult(resp);
                                }
                            }    
                            else if(orderQuery.IsPutaway)
                            {
                                if (deliveryOrder.IsReceived && deliveryOrder.IsPutaway)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed putaway";

                                    return new JsonResult(resp);
                                }
                            }    

                            // For each detail, the serial rows chosen follow the same stage flags
                            // as the order filter above.
                            foreach (var detail in deliveryOrder.a_delivery_order_detail.ToList())
                            {
                                List<a_delivery_order_serial> orderSerials = null;

                                if (orderQuery.IsPutaway)
                                {
                                    // Putaway: rows already received and not yet put away.
                                    orderSerials = detail.a_delivery_order_serial.Where(x => x.IsReceived && !x.IsPutaway).ToList();
                                }
                                else if(orderQuery.IsReceiving)
                                {
                                    // Receiving: rows not yet received whose picking serial is
                                    // already issued. For package rows the issued flag is read
                                    // through the packing serial's own picking serial.
                                    orderSerials = detail.a_delivery_order_serial.Where(x => !x.IsReceived && (x.PickingSerialId != null ? x.a_picking_serial.IsIssued : x.a_packing_serial.a_picking_serial.IsIssued)).ToList();
                                }
                                else
                                {
                                    // Issuance: rows not yet received whose picking serial is not
                                    // yet issued, which is the negation of the receiving test.
                                    orderSerials = detail.a_delivery_order_serial.Where(x => !x.IsReceived && !(x.PickingSerialId != null ? x.a_picking_serial.IsIssued : x.a_packing_serial.a_picking_serial.IsIssued)).ToList();
                                }

                                if (orderSerials != null)
                                {
                                    // Unlike GetDeliveryOrderSerials, package rows here report the
                                    // packed item's own Serial, Batch, EncodedEPC, Qty and codes,
                                    // reached through a_packing_serial.a_picking_serial, plus the
                                    // packing's serial as PackageSerial. ItemSerialId,
                                    // ItemMasterId, ItemUomId and BinId are still 0 for package
                                    // rows. PickingId comes from the picking detail on either
                                    // path.
                                    foreach (var orderSerial in orderSerials)
                                    {
                                        // RegradedSerialNo falls back to Serial when no regraded
                                        // serial exists. RegradedItemMasterCode reads
                                        // a_item_master1 when RegradedItemMasterId is set and
                                        // a_item_master otherwise. DisplayQty equals Qty when the
                                        // company has UOM conversion off or the item has no UOM;
                                        // otherwise it is Qty divided by the UOM Multiplier. For
                                        // example, Qty 24 with Multiplier 12 gives DisplayQty 2.
                                        var itemSerial = new JsonItemSerial
                                        {
                                            OrderNo = deliveryOrder.DeliveryRefNo,
                                            OrderId = deliveryOrder.DeliveryOrderId,
                                            PickingId = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_picking_detail.PickingId : orderSerial.a_picking_serial.a_picking_detail.PickingId,                                            
                                            ItemSerialId = orderSerial.PickingSerialId == null ? 0 : orderSerial.a_picking_serial.a_item_serial.ItemSerialId,
                                            ItemMasterId = orderSerial.PickingSerialId == null ? 0 : orderSerial.a_picking_serial.a_item_serial.ItemMasterId,
                                            Batch = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.Batch : orderSerial.a_picking_serial.a_item_serial.Batch,
                                            ItemUomId = orderSerial.PickingSerialId == null ? 0 : orderSerial.a_picking_serial.a_item_serial.ItemUomId,
                                            BinId = orderSerial.PickingSerialId == null ? 0 : orderSerial.a_picking_serial.a_item_serial.BinId,
                                            SerialNo = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.Serial : orderSerial.a_picking_serial.a_item_serial.Serial,
                                            RegradedSerialNo = orderSerial.PickingSerialId != null ? orderSerial.a_picking_serial.a_item_serial.RegradedSerialNo != null ? orderSerial.a_picking_serial.a_item_serial.RegradedSerialNo : orderSerial.a_picking_serial.a_item_serial.Serial : orderSerial.a_packing_serial.a_picking_serial.a_item_serial.RegradedSerialNo != null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.RegradedSerialNo : orderSerial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                            EpcNo = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC : orderSerial.a_picking_serial.a_item_serial.EncodedEPC,
                                            Qty = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty : orderSerial.a_picking_serial.a_item_serial.Qty,
                                            DisplayQty = _userService.GetUserCompany().EnableUOMConversion == false || (orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId : orderSerial.a_picking_serial.a_item_serial.ItemUomId) == null ? orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty : orderSerial.a_picking_serial.a_item_serial.Qty : orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty / orderSerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Multiplier : orderSerial.a_picking_serial.a_item_serial.Qty / orderSerial.a_picking_serial.a_item_serial.a_item_uom.Multiplier,
                                            ItemMasterCode = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code : orderSerial.a_picking_serial.a_item_serial.a_item_master.Code,                                            
                                            RegradedItemMasterCode = orderSerial.PickingSerialId != null ? orderSerial.a_picking_serial.a_item_serial.RegradedItemMasterId != null ? orderSerial.a_picking_serial.a_item_serial.a_item_master1.Code : orderSerial.a_picking_serial.a_item_serial.a_item_master.Code : orderSerial.a_packing_serial.a_picking_serial.a_item_serial.RegradedItemMasterId != null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master1.Code : orderSerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                            Description = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description : orderSerial.a_picking_serial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = orderSerial.PickingSerialId == null ? orderSerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom?.Code : orderSerial.a_picking_serial.a_item_serial.a_item_uom?.Code,
                                            IsPackage = orderSerial.PackingSerialId == null ? false : true,
                                            PackageSerial = orderSerial.PackingSerialId == null ? null : orderSerial.a_packing_serial.a_packing.PackingSerial
                                        };

                                        itemSerials.Add(itemSerial);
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
                    // Keeps the first entry per SerialNo. For example, an OrderList of ["D1",
                    // "D1"] gathers each serial of D1 twice, and grouping returns each serial
                    // once.
                    resp.SerialNos = itemSerials.GroupBy(x => x.SerialNo).Select(x => x.FirstOrDefault()).ToList();                    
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
        /// Issues all serials of a delivery order
        /// </summary>
        /// <param name="issueList"></param>
        /// <returns></returns>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderByDoc")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            // Response reporting whether the whole order was issued.
            JsonBatchResponse resp = new JsonBatchResponse();

            var Logger = new LogHelper { Controller = "Issuance", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDeliveryOrderByDoc" };
            // A write operation, so the check asks for the "Update" action rather than "view".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // With the company's debug mode on, the full incoming payload is serialized
                    // with Json.NET into the log before any lookups run.
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Incoming Issuance: " + JsonConvert.SerializeObject(issueList));

                    // The warehouse is needed here both for the order filter and as the warehouse
                    // id on each serial bin transaction below.
                    var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + issueList.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");

                        return new JsonResult(resp);
                    }

                    // The order must originate from this warehouse and be active, not issued and
                    // not cancelled. The request's serial list is not consulted: every serial row
                    // on the order gets issued.
                    var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == issueList.OrderNo && x.a_order.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsIssued && !x.IsCancelled);
                    if (order != null)
                    {
                        // A 17-digit id made of year, month, day, 24-hour hour, minute, second and
                        // millisecond of local time. Every serial bin transaction written in this
                        // call shares it, so they can be grouped as one movement.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Both loops iterate over ToList copies because SaveChangesAsync runs
                        // inside the inner loop.
                        foreach (var detail in order.a_delivery_order_detail.ToList())
                        {
                            foreach (var serialOrder in detail.a_delivery_order_serial.ToList())
                            {
                                // Rows that point straight at a picking serial take this branch;
                                // rows that point at a packing serial take the else branch; rows
                                // with neither are passed over.
                                if (serialOrder.PickingSerialId != null)
                                {
                                    serialOrder.a_picking_serial.IsIssued = true;
                                    serialOrder.a_picking_serial.IssuedBy = _userService.GetUserId();
                                    serialOrder.a_picking_serial.IssuedDate = DateTime.Now;
                                    // The item serial's quantity is added to the picking detail
                                    // and to its shipment order detail. For example, a detail with
                                    // Qty 10 and IssuedQty 6 issuing a serial of Qty 4 reaches
                                    // IssuedQty 10, so it no longer counts as outstanding.
                                    serialOrder.a_picking_serial.a_picking_detail.IssuedQty += serialOrder.a_picking_serial.a_item_serial.Qty;
                                    serialOrder.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += serialOrder.a_picking_serial.a_item_serial.Qty;

                                    var picking = serialOrder.a_picking_serial.a_picking_detail.a_picking;

                                    if (!picking.IsIssued)
                                    {
                                        // The picking becomes issued only when no detail has Qty -
                                        // IssuedQty above zero. A detail that was over-issued
                                        // leaves a negative remainder, and that also counts as
                                        // complete.
                                        var anyNotIssued = picking.a_picking_detail.Any(x => (x.Qty - x.IssuedQty) > 0);
                                        if (!anyNotIssued)
                                        {
                                            picking.IsIssued = true;
                                            picking.IssuedBy = _userService.GetUserId();
                                            picking.IssuedDate = DateTime.Now;
                                        }

                                        // Flags the picking as modified so the save below writes
                                        // its issued fields.
                                        db.Entry(picking).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    if (!picking.a_order.IsIssued)
                                    {
                                        // Same completion rule, applied to the shipment order over
                                        // its order details.
                                        var anyNotIssued = picking.a_order.a_order_detail.Any(x => (x.Qty - x.IssuedQty) > 0);
                                        if (!anyNotIssued)
                                        {
                                            picking.a_order.IsIssued = true;
                                            picking.a_order.IssuedBy = _userService.GetUserId();
                                            picking.a_order.IssuedDate = DateTime.Now;
                                        }

                                        db.Entry(picking).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // Stock is reduced by the serial's Qty at warehouse, bin, zone
                                    // and company level, in that order. ItemMasterId.Value and
                                    // ItemUomId.Value require both to be set on the item serial.
                                    InventoryHelper.UpdateWarehouseSummary(serialOrder.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, serialOrder.a_picking_serial.a_item_serial.ItemMasterId.Value, serialOrder.a_picking_serial.a_item_serial.ItemUomId.Value, -serialOrder.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateBinSummary(serialOrder.a_picking_serial.a_item_serial.BinId, serialOrder.a_picking_serial.a_item_serial.ItemMasterId.Value, serialOrder.a_picking_serial.a_item_serial.ItemUomId.Value, -serialOrder.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateZoneSummary(serialOrder.a_picking_serial.a_item_serial.a_bin.ZoneId, serialOrder.a_picking_serial.a_item_serial.ItemMasterId.Value, serialOrder.a_picking_serial.a_item_serial.ItemUomId.Value, -serialOrder.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(serialOrder.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, serialOrder.a_picking_serial.a_item_serial.ItemMasterId.Value, serialOrder.a_picking_serial.a_item_serial.ItemUomId.Value, -serialOrder.a_picking_serial.a_item_serial.Qty);

                                    // Records the issuance movement: pallets pass their Packages
                                    // count and other serials pass 0. The source is the serial's
                                    // bin with no destination bin, and the record is linked to
                                    // this delivery order serial row.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Issuance", serialOrder.a_picking_serial.a_item_serial.ItemSerialId, serialOrder.a_picking_serial.a_item_serial.IsPallet ? serialOrder.a_picking_serial.a_item_serial.Packages.Value :0 , serialOrder.a_picking_serial.a_item_serial.BinId, null, serialOrder.a_picking_serial.a_item_serial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Issuance, serialOrder.DeliveryOrderSerialId, null, null);

                                    // For transfers the item is also marked not received and in
                                    // transit, so the destination warehouse's receiving listings
                                    // pick it up.
                                    serialOrder.a_picking_serial.a_item_serial.IsIssued = true;

                                    if (order.a_order.IsTransfer)
                                    {
                                        serialOrder.a_picking_serial.a_item_serial.IsReceived = false;
                                        serialOrder.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                        serialOrder.a_picking_serial.a_item_serial.UpdatedDate = DateTime.Now;
                                    }

                                    // A pallet's children are flagged the same way through
                                    // UpdatePallet, which commits them in its own context.
                                    if (serialOrder.a_picking_serial.a_item_serial.IsPallet)
                                    {
                                        UpdatePallet(serialOrder.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                    }

                                    db.Entry(serialOrder).State = System.Data.Entity.EntityState.Modified;
                                    // Saving after every row means rows processed before a failure
                                    // stay saved even if later rows fail.
                                    await db.SaveChangesAsync();
                                }
                                else
                                {
                                    // Package rows repeat the picking-serial path, except each
                                    // value is reached through a_packing_serial.a_picking_serial.
                                    if (serialOrder.PackingSerialId != null)
                                    {
                                        serialOrder.a_packing_serial.a_picking_serial.IsIssued = true;
                                        serialOrder.a_packing_serial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                        serialOrder.a_packing_serial.a_picking_serial.IssuedDate = DateTime.Now;
                                        serialOrder.a_packing_serial.a_picking_serial.a_picking_detail.IssuedQty += serialOrder.a_packing_serial.a_picking_serial.a_item_serial.Qty;
                                        serialOrder.a_packing_serial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += serialOrder.a_packing_serial.a_picking_serial.a_item_serial.Qty;

                                        var picking = serialOrder.a_packing_serial.a_picking_serial.a_picking_detail.a_picking;

                                        if (!picking.IsIssued)
                                        {
                                            var anyNotIssued = picking.a_picking_detail.Any(x => (x.Qty - x.IssuedQty) > 0);
                                            if (!anyNotIssued)
                                            {
                                                picking.IsIssued = true;
                                                picking.IssuedBy = _userService.GetUserId();
                                                picking.IssuedDate = DateTime.Now;
                                            }

                                            db.Entry(picking).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        if (!picking.a_order.IsIssued)
                                        {
                                            var anyNotIssued = picking.a_order.a_order_detail.Any(x => (x.Qty - x.IssuedQty) > 0);
                                            if (!anyNotIssued)
                                            {
                                                picking.a_order.IsIssued = true;
                                                picking.a_order.IssuedBy = _userService.GetUserId();
                                                picking.a_order.IssuedDate = DateTime.Now;
                                            }

                                            db.Entry(picking).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        // The same four summary reductions as the direct branch,
                                        // using the packed item's bin, zone, warehouse and
                                        // company.
                                        InventoryHelper.UpdateWarehouseSummary(serialOrder.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -serialOrder.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateBinSummary(serialOrder.a_packing_serial.a_picking_serial.a_item_serial.BinId, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -serialOrder.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateZoneSummary(serialOrder.a_packing_serial.a_picking_serial.a_item_serial.a_bin.ZoneId, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -serialOrder.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateItemMasterSummary(serialOrder.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -serialOrder.a_packing_serial.a_picking_serial.a_item_serial.Qty);

                                        // The transaction is still linked to the delivery order
                                        // serial row, not to the packing.
                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Issuance", serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.IsPallet ? serialOrder.a_packing_serial.a_picking_serial.a_item_serial.Packages.Value : 0, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.BinId, null, serialOrder.a_packing_serial.a_picking_serial.a_item_serial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Issuance, serialOrder.DeliveryOrderSerialId, null, null);

                                        serialOrder.a_packing_serial.a_picking_serial.a_item_serial.IsIssued = true;

                                        if (order.a_order.IsTransfer)
                                        {
                                            serialOrder.a_packing_serial.a_picking_serial.a_item_serial.IsReceived = false;
                                            serialOrder.a_packing_serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                            serialOrder.a_packing_serial.a_picking_serial.a_item_serial.UpdatedDate = DateTime.Now;
                                        }

                                        if (serialOrder.a_packing_serial.a_picking_serial.a_item_serial.IsPallet)
                                        {
                                            // The transfer flag comes from the delivery order's
                                            // parent order, so children follow the same transit
                                            // state as their pallet.
                                            UpdatePallet(serialOrder.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                        }

                                        // Saved per row, as in the direct branch.
                                        db.Entry(serialOrder).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }
                                }
                            }
                        }

                        // The order is flagged issued after the loops finish, regardless of how
                        // many rows were actually issued.
                        order.IsIssued = true;
                        order.IssuedBy = _userService.GetUserId();
                        // IssuedDate is copied from the last serial row of the last detail: its
                        // picking serial's IssuedDate for a direct row, or its packing serial's
                        // picking serial's IssuedDate for a package row.
                        order.IssuedDate = (order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId != null) ? order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate : order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate;

                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                        // Final save for the order header; the serial rows were already committed
                        // inside the loops.
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Order: " + issueList.OrderNo + " successfully issued";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order: " + issueList.OrderNo + " not found";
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
        /// API to update delivery order
        /// </summary>
        /// <param name="issueList"></param>
        /// <returns></returns>
        [Authorize]
        [SwaggerOperation(Summary = "API to update delivery order")]
        [Route("UpdateDeliveryOrderBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials(JsonItemSerialList issueList)
        {
            // Response reporting the outcome of issuing the listed serials.
            JsonBatchResponse resp = new JsonBatchResponse();

            var Logger = new LogHelper { Controller = "Issuance", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDeliveryOrderBySerials" };
            // Another "Update" check, as for whole-order issuance.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // With automatic change detection off, property edits on tracked entities are
                    // picked up only when their state is set explicitly or at the DetectChanges
                    // call near the end. That call is what commits the picking, order and item
                    // flags changed inside the loop.
                    db.Configuration.AutoDetectChangesEnabled = false;

                    // Entries may name single serials or packages (IsPackage). Each one carries
                    // its delivery order number, and OrderId, PickingId, BinId and ItemMasterId
                    // are also used for the audit and summary work below.
                    var serialList = issueList.ItemSerialList;

                    // Item serials, delivery orders and packings are each loaded in full so the
                    // matching in the loop runs in memory.
                    var serials = await db.a_item_serial.ToListAsync();
                    var deliveryOrders = await db.a_delivery_order.ToListAsync();
                    var packageSerials = await db.a_packing.ToListAsync();

                    // Holds before-and-after JSON snapshots of every affected order detail row.
                    // Old values are captured before issuing, and new values are filled in by the
                    // background task after the commit.
                    var orderTran = new List<OrderTransactionModel>();
                    // Caller details are copied into locals so the background task below works
                    // from plain values instead of the request's user service and HttpContext.
                    int userId = _userService.GetUserId();
                    string userName = _userService.GetUsername();
                    int compId = _userService.GetUserCompanyId();
                    string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Incoming Issuance: " + JsonConvert.SerializeObject(issueList));

                    var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + issueList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // A null serial list answers "No items found"; an empty list goes through and
                    // reports success without issuing anything.
                    if (serialList != null)
                    {
                        try
                        {
                            // Snapshots are read with Dapper on the raw connection of a separate
                            // context, so they reflect the database as it stands before any change
                            // in this call is saved.
                            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                            {
                                // Dapper multi-mapping: each joined row is split at the
                                // DeliveryOrderDetailId column into a header and a detail. The "in
                                // @Orders" list is expanded from the OrderId values in the
                                // request.
                                var orders = conn.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order>("select * from a_delivery_order a inner join a_delivery_order_detail b on a.deliveryorderid = b.deliveryorderid where a.deliveryorderid in @Orders",
                                (header, detail) =>
                                {
                                    // Each row arrives with its own header instance, so at this
                                    // point every header holds just one detail; the grouping below
                                    // merges them.
                                    header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                    header.a_delivery_order_detail.Add(detail);
                                    return header;
                                }, new { Orders = issueList.ItemSerialList.Select(x => x.OrderId) }, null, true, splitOn: "DeliveryOrderDetailId").ToList();

                                if (orders != null)
                                {
                                    // Headers are grouped by order id, keeping the first one and
                                    // collecting each row's single detail, deduplicated by detail
                                    // id. For example, order 5 with details 11 and 12 comes back
                                    // as two rows and ends as one header holding [11, 12].
                                    var orderList = orders.GroupBy(x => x.DeliveryOrderId).Select(g =>
                                    {
                                        var grp = g.First();
                                        grp.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).GroupBy(a => a.DeliveryOrderDetailId).Select(v => { return v.First(); }).ToList();
                                        return grp;
                                    }).ToList();

                                    if (orderList.Count > 0)
                                    {
                                        // Each delivery order detail is stored as serialized JSON
                                        // under its detail id, tagged Delivery.
                                        orderTran = orderList.Select(x => new OrderTransactionModel { TransactionId = x.DeliveryOrderId, OrderType = OrderType.Delivery, TransactionDetail = x.a_delivery_order_detail.Select(d => new OrderTransactionDetailModel { DetailId = d.DeliveryOrderDetailId, JsonOldValue = JsonConvert.SerializeObject(d) }).ToList() }).ToList();
                                    }

                                    // Picking orders are looked up from the PickingId values in
                                    // the request, with the same row-per-detail mapping.
                                    var pickings = conn.Query<a_picking, a_picking_detail, a_picking>("select * from a_picking a inner join a_picking_detail b on a.pickingid = b.pickingid where a.pickingid in @Orders",
                                                (header, detail) =>
                                                {
                                                    header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                                    header.a_picking_detail.Add(detail);
                                                    return header;
                                                }, new { Orders = issueList.ItemSerialList.Select(x => x.PickingId) }, null, true, splitOn: "PickingDetailId").ToList();

                                    if (pickings != null)
                                    {
                                        var pickingList = pickings.GroupBy(x => x.PickingId).Select(g =>
                                        {
                                            var grp = g.First();
                                            grp.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).GroupBy(a => a.PickingDetailId).Select(v => { return v.First(); }).ToList();
                                            return grp;
                                        }).ToList();

                                        if (pickingList.Count > 0)
                                        {
                                            // Picking details are stored with the Picking tag,
                                            // after the delivery entries.
                                            orderTran.AddRange(pickingList.Select(x => new OrderTransactionModel { TransactionId = x.PickingId, OrderType = OrderType.Picking, TransactionDetail = x.a_picking_detail.Select(d => new OrderTransactionDetailModel { DetailId = d.PickingDetailId, JsonOldValue = JsonConvert.SerializeObject(d) }).ToList() }).ToList());
                                        }

                                        // Shipment orders are reached through the OrderId of the
                                        // pickings just loaded, which is why this query sits
                                        // inside the pickings block.
                                        var sOrders = conn.Query<a_order, a_order_detail, a_order>("select * from a_order a inner join a_order_detail b on a.orderid = b.orderid where a.orderid in @Orders",
                                                 (header, detail) =>
                                                 {
                                                     header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                                     header.a_order_detail.Add(detail);
                                                     return header;
                                                 }, new { Orders = pickingList.Select(x => x.OrderId) }, null, true, splitOn: "OrderDetailId").ToList();

                                        if (sOrders != null)
                                        {
                                            var orders2 = sOrders.GroupBy(x => x.OrderId).Select(g =>
                                            {
                                                var grp = g.First();
                                                grp.a_order_detail = g.Select(p => p.a_order_detail.Single()).GroupBy(a => a.OrderDetailId).Select(v => { return v.First(); }).ToList();
                                                return grp;
                                            }).ToList();

                                            if (orders2.Count > 0)
                                            {
                                                // Shipment order details complete the snapshot with
                                                // the Shipment tag.
                                                orderTran.AddRange(orders2.Select(x => new OrderTransactionModel { TransactionId = x.OrderId, OrderType = OrderType.Shipment, TransactionDetail = x.a_order_detail.Select(d => new OrderTransactionDetailModel { DetailId = d.OrderDetailId, JsonOldValue = JsonConvert.SerializeObject(d) }).ToList() }).ToList());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure while snapshotting is logged and swallowed, so issuing
                            // goes on with whatever entries orderTran already holds.
                            Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex));
                        }

                        // Shared by every serial bin transaction written for this request, in the
                        // same 17-digit format as whole-order issuance.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Entries are processed in request order, and any failure returns at once.
                        // Changes already saved by the SaveChangesAsync calls inside the loop
                        // remain in the database.
                        foreach (var serial in serialList)
                        {
                            // The delivery order is matched only by reference number among active,
                            // uncancelled orders.
                            var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            if (deliveryOrder != null)
                            {
                                // An order already fully issued stops the request with a
                                // completion message, even if earlier entries in the list were
                                // processed.
                                if (!deliveryOrder.IsIssued)
                                {
                                    if (!serial.IsPackage)
                                    {
                                        // The item is matched on Serial, or on EncodedEPC when the
                                        // entry has an EpcNo. It must be received, active, picked,
                                        // not yet issued and sitting in a bin whose zone belongs
                                        // to the requested warehouse.
                                        var item = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && !x.IsIssued && x.IsPicked);
                                        if (item != null)
                                        {
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                                Logger.Log(compId, "Issuance", "Serial Processing [Serial: " + item.Serial + "]");

                                            // Of the item's picking serials, the one chosen must
                                            // be active, picked and not issued, and its first
                                            // active, uncancelled delivery order link must point
                                            // to this delivery order.
                                            var pickedSerial = item.a_picking_serial.FirstOrDefault(x => x.IsActive && x.IsPicked && !x.IsIssued && x.a_delivery_order_serial.FirstOrDefault(a => a.a_delivery_order_detail.a_delivery_order.IsActive && !a.a_delivery_order_detail.a_delivery_order.IsCancelled).a_delivery_order_detail.a_delivery_order.DeliveryOrderId == deliveryOrder.DeliveryOrderId);
                                            if (pickedSerial != null)
                                            {
                                                pickedSerial.IsIssued = true;
                                                pickedSerial.IssuedBy = _userService.GetUserId();
                                                pickedSerial.IssuedDate = DateTime.Now;
                                                // The issued quantity is added to both the picking
                                                // detail and the shipment order detail, as in
                                                // whole-order issuance.
                                                pickedSerial.a_picking_detail.IssuedQty += item.Qty;
                                                pickedSerial.a_picking_detail.a_order_detail.IssuedQty += item.Qty;

                                                db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;
                                                // The picking serial is marked and saved here. The
                                                // picking and order flags set below wait for the
                                                // DetectChanges and save after the loop.
                                                await db.SaveChangesAsync();

                                                var picking = pickedSerial.a_picking_detail.a_picking;

                                                if (!picking.IsIssued)
                                                {
                                                    // Unlike whole-order issuance, only active details
                                                    // count when deciding whether the picking is
                                                    // complete.
                                                    var anyNotIssued = picking.a_picking_detail.Any(x => (x.Qty - x.IssuedQty) > 0 && x.IsActive);
                                                    if (!anyNotIssued)
                                                    {
                                                        picking.IsIssued = true;
                                                        picking.IssuedBy = _userService.GetUserId();
                                                        picking.IssuedDate = DateTime.Now;
                                                    }
                                                }

                                                if (!picking.a_order.IsIssued)
                                                {
                                                    // Same active-only completion rule for the shipment
                                                    // order.
                                                    var anyNotIssued = picking.a_order.a_order_detail.Any(x => (x.Qty - x.IssuedQty) > 0 && x.IsActive);
                                                    if (!anyNotIssued)
                                                    {
                                                        picking.a_order.IsIssued = true;
                                                        picking.a_order.IssuedBy = _userService.GetUserId();
                                                        picking.a_order.IssuedDate = DateTime.Now;
                                                    }
                                                }

                                                // Single serials post no stock summary deltas in
                                                // this loop; the background task refreshes summaries
                                                // for the request's item and bin pairs instead. The
                                                // transaction links the picking serial's first
                                                // delivery order serial row.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Issuance", item.ItemSerialId, item.IsPallet ? item.Packages.Value : 0, item.BinId, null, item.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Issuance, pickedSerial.a_delivery_order_serial.FirstOrDefault().DeliveryOrderSerialId, null, null);

                                                item.IsIssued = true;

                                                // Transfer orders put the item in transit and clear
                                                // its received flag, matching whole-order issuance.
                                                if (deliveryOrder.a_order.IsTransfer)
                                                {
                                                    item.IsReceived = false;
                                                    item.IsTransferTransit = true;
                                                    item.UpdatedDate = DateTime.Now;
                                                }

                                                if (item.IsPallet)
                                                {
                                                    UpdatePallet(item.ItemSerialId, deliveryOrder.a_order.IsTransfer);
                                                }

                                                // This line is logged for each issued serial whether
                                                // or not debug mode is on.
                                                Logger.Log(compId, "Issuance", "Serial Issued [Serial: " + item.Serial + "; Qty: " + item.Qty.ToString() + "; SKU: " + item.a_item_master.Code + "; UOM: " + item.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "; Picking Order: " + picking.RefNo + "; Shipment Order: " + picking.a_order.RefNo + "]");
                                            }
                                            else
                                            {
                                                // No eligible picking serial for this delivery order
                                                // ends the request.
                                                resp.Success = false;
                                                resp.Message = "Picking Serial: " + serial.SerialNo + " not found";
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");

                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            // No eligible item serial in this warehouse ends the
                                            // request.
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found";

                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        // For packages, SerialNo is matched against the
                                        // PackingSerial of an active packing.
                                        var packageSerial = packageSerials.FirstOrDefault(x => x.PackingSerial == serial.SerialNo && x.IsActive);
                                        if (packageSerial != null)
                                        {
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                                Logger.Log(compId, "Issuance", "Serial Processing [Package Serial: " + packageSerial.PackingSerial + "]");

                                            // Selects the active packing serial rows whose first
                                            // delivery order serial belongs to this delivery
                                            // order; every one of them is issued in the loop that
                                            // follows.
                                            var pickedSerials = packageSerial.a_packing_serial.Where(x => x.IsActive && x.a_delivery_order_serial.FirstOrDefault().a_delivery_order_detail.a_delivery_order.DeliveryOrderId == deliveryOrder.DeliveryOrderId).ToList();

                                            foreach (var pickedSerial in pickedSerials)
                                            {
                                                // Each packed item follows the single-serial steps,
                                                // except that the entity marked modified is the
                                                // packing serial row rather than the picking serial.
                                                pickedSerial.a_picking_serial.IsIssued = true;
                                                pickedSerial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                                pickedSerial.a_picking_serial.IssuedDate = DateTime.Now;
                                                pickedSerial.a_picking_serial.a_picking_detail.IssuedQty += pickedSerial.a_picking_serial.a_item_serial.Qty;
                                                pickedSerial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += pickedSerial.a_picking_serial.a_item_serial.Qty;

                                                db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                var picking = pickedSerial.a_picking_serial.a_picking_detail.a_picking;

                                                if (!picking.IsIssued)
                                                {
                                                    // Only active details count, as in the single-serial
                                                    // path.
                                                    var anyNotIssued = picking.a_picking_detail.Any(x => (x.Qty - x.IssuedQty) > 0 && x.IsActive);
                                                    if (!anyNotIssued)
                                                    {
                                                        picking.IsIssued = true;
                                                        picking.IssuedBy = _userService.GetUserId();
                                                        picking.IssuedDate = DateTime.Now;

                                                        // Picking and shipment completion are logged here,
                                                        // while the single-serial path logs them only inside
                                                        // the per-serial line.
                                                        Logger.Log(compId, "Issuance", "Picking Order Issued [Order No: " + picking.RefNo + "]");
                                                    }
                                                }

                                                if (!picking.a_order.IsIssued)
                                                {
                                                    var anyNotIssued = picking.a_order.a_order_detail.Any(x => (x.Qty - x.IssuedQty) > 0 && x.IsActive);
                                                    if (!anyNotIssued)
                                                    {
                                                        picking.a_order.IsIssued = true;
                                                        picking.a_order.IssuedBy = _userService.GetUserId();
                                                        picking.a_order.IssuedDate = DateTime.Now;

                                                        Logger.Log(compId, "Issuance", "Order Issued [Order No: " + picking.a_order.RefNo + "]");
                                                    }
                                                }

                                                // Unlike single serials, packed items do post the
                                                // four stock summary reductions here.
                                                InventoryHelper.UpdateWarehouseSummary(pickedSerial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, pickedSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, pickedSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -pickedSerial.a_picking_serial.a_item_serial.Qty);
                                                InventoryHelper.UpdateBinSummary(pickedSerial.a_picking_serial.a_item_serial.BinId, pickedSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, pickedSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -pickedSerial.a_picking_serial.a_item_serial.Qty);
                                                InventoryHelper.UpdateZoneSummary(pickedSerial.a_picking_serial.a_item_serial.a_bin.ZoneId, pickedSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, pickedSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -pickedSerial.a_picking_serial.a_item_serial.Qty);
                                                InventoryHelper.UpdateItemMasterSummary(pickedSerial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, pickedSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, pickedSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -pickedSerial.a_picking_serial.a_item_serial.Qty);

                                                // The transaction links the first delivery order
                                                // serial row of the packed item's picking serial.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Issuance", pickedSerial.a_picking_serial.a_item_serial.ItemSerialId, pickedSerial.a_picking_serial.a_item_serial.IsPallet ? pickedSerial.a_picking_serial.a_item_serial.Packages.Value : 0, pickedSerial.a_picking_serial.a_item_serial.BinId, null, pickedSerial.a_picking_serial.a_item_serial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Issuance, pickedSerial.a_picking_serial.a_delivery_order_serial.FirstOrDefault().DeliveryOrderSerialId, null, null);

                                                pickedSerial.a_picking_serial.a_item_serial.IsIssued = true;

                                                if (deliveryOrder.a_order.IsTransfer)
                                                {
                                                    pickedSerial.a_picking_serial.a_item_serial.IsReceived = false;
                                                    pickedSerial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                                    pickedSerial.a_picking_serial.a_item_serial.UpdatedDate = DateTime.Now;
                                                }

                                                if (pickedSerial.a_picking_serial.a_item_serial.IsPallet)
                                                {
                                                    UpdatePallet(pickedSerial.a_picking_serial.a_item_serial.ItemSerialId, deliveryOrder.a_order.IsTransfer);
                                                }


                                                Logger.Log(compId, "Issuance", "Serial Issued [Serial: " + pickedSerial.a_picking_serial.a_item_serial.Serial + "; SKU: " + pickedSerial.a_picking_serial.a_item_serial.a_item_master.Code + "; UOM: " + pickedSerial.a_picking_serial.a_item_serial.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "; Picking Order: " + picking.RefNo + "; Shipment Order: " + picking.a_order.RefNo + "]");
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Package: " + serial.SerialNo + " not found";

                                            return new JsonResult(resp);
                                        }
                                    }

                                    // After each entry, the whole delivery order is checked again
                                    // to see whether anything on it is still waiting to be issued.
                                    var isPendingIssue = false;

                                    foreach (var detail in deliveryOrder.a_delivery_order_detail.ToList())
                                    {
                                        foreach (var orderSerial in detail.a_delivery_order_serial.ToList())
                                        {
                                            // A direct row is pending when its picking serial is
                                            // not issued. The break leaves only the inner loop,
                                            // and the flag, once true, stays true.
                                            if (orderSerial.PickingSerialId != null && !orderSerial.a_picking_serial.IsIssued)
                                            {
                                                isPendingIssue = true;
                                                break;
                                            }

                                            if (orderSerial.PackingSerialId != null)
                                            {
                                                // A package row is pending when any picking serial
                                                // held by the package is not issued. The |= keeps
                                                // any earlier true result.
                                                isPendingIssue |= orderSerial.a_packing_serial.a_packing.a_picking_serial.Any(x => !x.IsIssued);
                                            }
                                        }
                                    }

                                    // With nothing pending, the order becomes issued, taking its
                                    // IssuedDate from the last serial row of the last detail just
                                    // as whole-order issuance does.
                                    if (!isPendingIssue)
                                    {
                                        deliveryOrder.IsIssued = true;
                                        deliveryOrder.IssuedBy = _userService.GetUserId();
                                        deliveryOrder.IssuedDate = (deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId != null) ? deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate : deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate;

                                        Logger.Log(compId, "Issuance", "Delivery Order Issued [Order No: " + deliveryOrder.DeliveryRefNo + "]");
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed issuance";
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order not found";

                                return new JsonResult(resp);
                            }
                        }

                        // Pushes every property edit made inside the loop into the change tracker
                        // before the single save that commits them.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();

                        #region orderTran

                        // This task is started and not awaited, so the response is sent without
                        // waiting for it. It opens its own connection and works from the captured
                        // locals and from orderTran.
                        Task.Run(async () =>
                        {
                            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                            {
                                try
                                {
                                    // Reloads the same delivery orders after the commit to capture
                                    // their new state.
                                    var orders = conn.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order>("select * from a_delivery_order a inner join a_delivery_order_detail b on a.deliveryorderid = b.deliveryorderid where a.deliveryorderid in @Orders",
                                    (header, detail) =>
                                    {
                                        header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                        header.a_delivery_order_detail.Add(detail);
                                        return header;
                                    }, new { Orders = issueList.ItemSerialList.Select(x => x.OrderId) }, null, true, splitOn: "DeliveryOrderDetailId").ToList();

                                    if (orders != null)
                                    {
                                        var orderList = orders.GroupBy(x => x.DeliveryOrderId).Select(g =>
                                        {
                                            var grp = g.First();
                                            grp.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).GroupBy(a => a.DeliveryOrderDetailId).Select(v => { return v.First(); }).ToList();
                                            return grp;
                                        }).ToList();

                                        if (orderList.Count > 0)
                                        {
                                            foreach (var order in orderList)
                                            {
                                                // Each reloaded detail is paired with its snapshot
                                                // by id and order type. JsonNewValue is filled in,
                                                // and IsEdited becomes true when the two JSON
                                                // strings differ; for example, an IssuedQty change
                                                // from 6 to 10 changes the string.
                                                var transOrder = orderTran.FirstOrDefault(x => x.TransactionId == order.DeliveryOrderId && x.OrderType == OrderType.Delivery);
                                                if (transOrder != null)
                                                {
                                                    foreach (var detail in order.a_delivery_order_detail.ToList())
                                                    {
                                                        var transDetail = transOrder.TransactionDetail.FirstOrDefault(x => x.DetailId == detail.DeliveryOrderDetailId);
                                                        if (transDetail != null)
                                                        {
                                                            transDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                                            transDetail.IsEdited = transDetail.JsonOldValue.Equals(transDetail.JsonNewValue) ? false : true;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Picking orders are reloaded and compared the same way.
                                        var pickings = conn.Query<a_picking, a_picking_detail, a_picking>("select * from a_picking a inner join a_picking_detail b on a.pickingid = b.pickingid where a.pickingid in @Orders",
                                                    (header, detail) =>
                                                    {
                                                        header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                                        header.a_picking_detail.Add(detail);
                                                        return header;
                                                    }, new { Orders = issueList.ItemSerialList.Select(x => x.PickingId) }, null, true, splitOn: "PickingDetailId").ToList();

                                        if (pickings != null)
                                        {
                                            var pickingList = pickings.GroupBy(x => x.PickingId).Select(g =>
                                            {
                                                var grp = g.First();
                                                grp.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).GroupBy(a => a.PickingDetailId).Select(v => { return v.First(); }).ToList();
                                                return grp;
                                            }).ToList();

                                            if (pickingList.Count > 0)
                                            {
                                                foreach (var order in pickingList)
                                                {
                                                    var transOrder = orderTran.FirstOrDefault(x => x.TransactionId == order.PickingId && x.OrderType == OrderType.Picking);
                                                    if (transOrder != null)
                                                    {
                                                        foreach (var detail in order.a_picking_detail.ToList())
                                                        {
                                                            var transDetail = transOrder.TransactionDetail.FirstOrDefault(x => x.DetailId == detail.PickingDetailId);
                                                            if (transDetail != null)
                                                            {
                                                                transDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                                                transDetail.IsEdited = transDetail.JsonOldValue.Equals(transDetail.JsonNewValue) ? false : true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Shipment orders are reloaded through the reloaded
                                            // pickings' OrderId values, then compared the same
                                            // way.
                                            var sOrders = conn.Query<a_order, a_order_detail, a_order>("select * from a_order a inner join a_order_detail b on a.orderid = b.orderid where a.orderid in @Orders",
                                                     (header, detail) =>
                                                     {
                                                         header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                                         header.a_order_detail.Add(detail);
                                                         return header;
                                                     }, new { Orders = pickingList.Select(x => x.OrderId) }, null, true, splitOn: "OrderDetailId").ToList();

                                            if (sOrders != null)
                                            {
                                                var orders2 = sOrders.GroupBy(x => x.OrderId).Select(g =>
                                                {
                                                    var grp = g.First();
                                                    grp.a_order_detail = g.Select(p => p.a_order_detail.Single()).GroupBy(a => a.OrderDetailId).Select(v => { return v.First(); }).ToList();
                                                    return grp;
                                                }).ToList();

                                                if (orders2.Count > 0)
                                                {
                                                    foreach (var order in orders2)
                                                    {
                                                        var transOrder = orderTran.FirstOrDefault(x => x.TransactionId == order.OrderId && x.OrderType == OrderType.Shipment);
                                                        if (transOrder != null)
                                                        {
                                                            foreach (var detail in order.a_order_detail.ToList())
                                                            {
                                                                var transDetail = transOrder.TransactionDetail.FirstOrDefault(x => x.DetailId == detail.OrderDetailId);
                                                                if (transDetail != null)
                                                                {
                                                                    transDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                                                    transDetail.IsEdited = transDetail.JsonOldValue.Equals(transDetail.JsonNewValue) ? false : true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // The audit record is written only when at least one
                                            // snapshot entry exists.
                                            if (orderTran.Count > 0)
                                                await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran, userId, userName, ipAddress, compId, OperationType.Put);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Audit failures are logged and do not stop the summary
                                    // refresh below.
                                    Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex));
                                }

                                // The summary refresh runs outside the audit try block, so it
                                // still runs after an audit failure.
                                var summaryList = new List<SummaryModel>();

                                // Loads each bin named in the request together with its zone.
                                var bins = conn.Query<a_bin, a_zone, a_bin>("select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds",
                                (bin, zone) =>
                                {
                                    bin.a_zone = zone;
                                    return bin;
                                }, new { BinIds = issueList.ItemSerialList.Select(x => x.BinId) }, null, true, splitOn: "ZoneId").ToList();

                                // One summary entry is made per distinct ItemMasterId and BinId
                                // pair, and Bin is null when the id was not found. For example,
                                // three serials of item 7 in bin 3 plus one of item 7 in bin 4
                                // give two entries.
                                summaryList.AddRange(issueList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(f => new SummaryModel
                                {
                                    Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId),
                                    ItemMasterId = f.FirstOrDefault().ItemMasterId
                                }).ToList());

                                if (summaryList != null && summaryList.Count > 0)
                                {
                                    // Hands the pairs and the caller's company to the summary
                                    // helper.
                                    Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaryList, compId);

                                }
                            }
                        });
                        #endregion

                        // Success is reported once the main save has completed; the audit and
                        // summary work may still be running.
                        resp.Success = true;
                        resp.Message = "Order successfully issued";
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
        /// Completes delivery of an issued delivery order with signature and optional proof image
        /// </summary>
        /// <param name="issueList"></param>
        /// <returns></returns>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CompleteDeliveryOrderByDoc")]
        [HttpPut]
        public async Task<JsonResult> CompleteDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            // Response reporting whether the delivery was recorded.
            JsonBatchResponse resp = new JsonBatchResponse();

            var Logger = new LogHelper { Controller = "Issuance", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "CompleteDeliveryOrderByDoc" };
            // Another "Update" check, since this endpoint changes the order.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + issueList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // The company id used for logging is taken from the warehouse's entity group,
                    // not from the caller.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // The order must come from this warehouse and be active, already issued, not
                    // yet delivered and not cancelled, which are the same conditions as the
                    // delivery stage listing.
                    var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == issueList.OrderNo && x.a_order.WarehouseId == wareHouse.WarehouseId && x.IsActive && x.IsIssued && !x.IsDelivered && !x.IsCancelled);
                    if (order != null)
                    {
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // The signature is required and must be valid base64;
                        // Convert.FromBase64String throws on null or malformed input. The proof
                        // image is decoded only when present.
                        order.Signature = Convert.FromBase64String(issueList.Signature);
                        if(!string.IsNullOrEmpty(issueList.Image))
                            order.Proof = Convert.FromBase64String(issueList.Image);

                        // Delivery is stamped with the caller's id and the current local time.
                        order.IsDelivered = true;
                        order.DeliveredBy = _userService.GetUserId();
                        order.DeliveredDate = DateTime.Now;

                        Logger.Log(compId, "Issuance", "Delivery Order Completed [Order No: " + order.DeliveryRefNo + "]");

                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                        // Only the order header changes here; serials and stock are left as they
                        // were at issuance.
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Order: " + issueList.OrderNo + " successfully delivered";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order: " + issueList.OrderNo + " not found";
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
        /// Marks every item serial whose ParentSerialId is serialId as issued, and for transfers
        /// also as in transit and not received. Children that are pallets recurse, so nesting of
        /// any depth is covered. For example, pallet A holding pallet B with cartons C1 and C2
        /// marks B, then C1 and C2 in the nested call.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsTransfer)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Each call, recursive ones included, opens a new context and reloads the whole
                // item serial table.
                var serials = db.a_item_serial.ToList();

                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();

                foreach (var childSerial in childSerials)
                {
                    // Both branches set IsIssued. Only transfers also change the received, transit
                    // and updated fields.
                    if (!IsTransfer)
                    {
                        childSerial.IsIssued = true;
                    }
                    else
                    {
                        childSerial.IsIssued = true;
                        childSerial.IsReceived = false;
                        childSerial.IsTransferTransit = true;
                        childSerial.UpdatedDate = DateTime.Now;
                    }

                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Each child is committed before recursing, so a failure deeper in the tree
                    // leaves the children already handled saved.
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        // The same transfer flag is passed down, so the whole tree ends in one
                        // consistent state.
                        UpdatePallet(childSerial.ItemSerialId, IsTransfer);
                    }
                }
            }
        }
    }
}
