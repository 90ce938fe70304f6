/*
 * Serves PUT endpoints that move delivery orders through warehouse issuance. The endpoints list
 * orders by workflow stage, list the serials on one or several orders, issue serials and whole
 * orders out of stock, and record delivery with a signature. Each action builds a LogHelper for
 * the caller, checks AclHelper.hasApiAccess for a PUT on the Issuance controller, opens its own
 * CyrivelDataEntities context, and reports through Success and Message on a response object
 * returned as JsonResult. Issuing walks from the delivery order through its detail and
 * delivery-order serial to a picking serial, reached directly or through a packing serial, and
 * finally to the item serial; it adds to IssuedQty on picking and order details, rolls IsIssued up
 * to the picking and the order once nothing is outstanding, decrements stock summaries and writes
 * STOCK_OUT transactions. Pallets go through UpdatePallet to flag their children, and
 * CompleteDeliveryOrderByDoc only finds a delivery order after it has been issued.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    /// <summary>
    /// Resolves under api/v1/garvonia/issuance. IgnoreApi keeps these actions out of API explorer
    /// metadata, so Swagger generation skips them. Every action is an HttpPut even when it only
    /// reads data, and each ACL check below tests the PUT action type to match.
    /// </summary>
    [Route("api/v1/garvonia/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class IssuanceController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's identity and company. Username and company id feed the ACL check
        /// and the logs, user id is stamped into IssuedBy and DeliveredBy, and
        /// GetUserCompany().EnableDebugMode decides whether failures are logged.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service from dependency injection. It is the only state the controller
        /// keeps between calls; every action opens a fresh CyrivelDataEntities context of its own.
        /// </summary>
        public IssuanceController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists delivery orders for one warehouse in the stage chosen by the query flags, tested
        /// in the order IsIssuance, IsDeliver, IsReceiving, then a fallback. Only the first true
        /// flag counts, so a query with both IsIssuance and IsReceiving set returns the issuance
        /// list. The three named stages return one row per order with from and to warehouse codes.
        /// The fallback returns only orders that still hold received but not put-away serials, and
        /// leaves the locations unset.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary="API to login and retrieve token")]
        [Route("GetAllDeliveryOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDeliveryOrdersByLoc(JsonOrderQuery query)
        {
            // Collects Success, Message and Orders. It is returned as JSON on every path, failures
            // included.
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            // Log context for this request. Entries written through it carry the controller,
            // action, client IP and username, alongside the company id passed to each Log call.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllDeliveryOrdersByLoc"
            };

            try
            {
                // Access is checked per user, company, HTTP action type, controller and client IP.
                // A denial returns Success false with "Not authenticated!" instead of an HTTP
                // error status.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PUT.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // Looks up the warehouse from the request's warehouse object. Null means
                        // it could not be resolved, and the action returns at once, echoing the
                        // requested code in the message.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {query.Warehouse.Code} not found";
                            return new JsonResult(resp);
                        }

                        List<a_delivery_order> order = null;

                        // Issuance stage: orders shipped from this warehouse that are not
                        // cancelled, issued or received. IsTransfer on the parent order splits the
                        // list, so transfers and ordinary shipments are listed separately.
                        if (query.IsIssuance)
                        {
                            if (query.IsTransfer)
                            {
                                var getOrder =
                                    await db.a_delivery_order.Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId &&
                                    x.a_order.IsTransfer && !x.IsCancelled && !x.IsIssued && !x.IsReceived).ToListAsync();

                                order = getOrder;
                            }
                            else
                            {
                                var getOrder = await db.a_delivery_order.Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId &&
                                    !x.a_order.IsTransfer && !x.IsCancelled && !x.IsIssued && !x.IsReceived).ToListAsync();

                                order = getOrder;
                            }
                        }
                        else if (query.IsDeliver)
                        {
                            // Delivery stage: non-transfer orders from this warehouse that have
                            // been issued but are neither received nor delivered. These are the
                            // issued, undelivered orders that CompleteDeliveryOrderByDoc looks
                            // for.
                            var getOrder = await db.a_delivery_order.Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId &&
                                    !x.a_order.IsTransfer && !x.IsCancelled && x.IsIssued && !x.IsReceived && !x.IsDelivered).ToListAsync();

                            order = getOrder;
                        }
                        else if (query.IsReceiving)
                        {
                            // Receiving stage matches on the destination warehouse instead of the
                            // source. It lists issued transfers into this warehouse that are
                            // neither closed nor received yet.
                            var getOrder = await db.a_delivery_order.Where(x => x.a_order.DestinationWarehouseId == wareHouse.WarehouseId &&
                                !x.IsCancelled && x.IsIssued && x.a_order.IsTransfer && !x.IsClosed && !x.IsReceived).ToListAsync();

                            order = getOrder;
                        }
                        else
                        {
                            // Fallback: every issued, non-cancelled transfer into this warehouse,
                            // whatever its received or closed state. The putaway filter further
                            // down narrows this list.
                            var getOrder = await db.a_delivery_order.Where(x => x.a_order.DestinationWarehouseId == wareHouse.WarehouseId &&
                                !x.IsCancelled && x.IsIssued && x.a_order.IsTransfer).ToListAsync();

                            order = getOrder;
                        }

                        // ToListAsync returns a list even when nothing matches. A query with no
                        // hits therefore still takes this branch and answers Success with an empty
                        // Orders list.
                        if (order != null)
                        {
                            List<JsonItemOrder> itemOrder = new List<JsonItemOrder>();

                            // For the three named stages each order maps to one row. The warehouse
                            // codes come from extra StandardHelper.GetWarehouse lookups by id, one
                            // or two per order.
                            if (query.IsIssuance || query.IsReceiving || query.IsDeliver)
                            {
                                foreach (var item in order)
                                {
                                    // ToLocation stays null for orders without a destination
                                    // warehouse. The cast of DestinationWarehouseId to int is only
                                    // reached when it has a value.
                                    var orderResult = new JsonItemOrder()
                                    {
                                        OrderNo = item.DeliveryRefNo,
                                        ReservationNo = item.a_order.RefNo,
                                        CreatedDate = item.CreatedDate,
                                        FromLocation = StandardHelper.GetWarehouse(item.a_order.WarehouseId).Code,
                                        ToLocation = item.a_order.DestinationWarehouseId == null ? null : StandardHelper.GetWarehouse((int)item.a_order.DestinationWarehouseId).Code,
                                    };

                                    itemOrder.Add(orderResult);
                                }
                            }
                            else
                            {
                                // Putaway listing: an order is added when any of its details holds
                                // a serial that is received but not yet put away. For example, an
                                // order with detail A (all serials put away) and detail B (one
                                // serial received, not put away) yields one row, found at B.
                                foreach (var item in order)
                                {
                                    foreach (var detail in item.a_delivery_order_detail.ToList())
                                    {
                                        if (detail.a_delivery_order_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                        {
                                            var orderResult = new JsonItemOrder()
                                            {
                                                OrderNo = item.DeliveryRefNo,
                                                ReservationNo = item.a_order.RefNo,
                                                CreatedDate = item.CreatedDate,
                                            };
                                            itemOrder.Add(orderResult);
                                            // Stops scanning this order's details once the order
                                            // has been added. An order with several qualifying
                                            // details therefore still appears only once.
                                            break;
                                        }
                                    }
                                }
                            }

                            resp.Success = true;
                            resp.Orders = itemOrder;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = $"No orders found";

                            // Failures are written to the log only when the caller's company has
                            // debug mode enabled. The response message is returned either way.
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, database errors included, becomes Success false, with the
                // exception's own message sent back to the caller.
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the serials on one delivery order that is still waiting to be issued from the
        /// given warehouse, one row per delivery-order serial across all its details. A row tied to
        /// a picking serial carries the item serial's number, EPC, quantity, item master and UOM. A
        /// row tied to a packing serial describes the package instead: its PackingSerial serves as
        /// both SerialNo and EpcNo, TotalPackages as Qty, and the text "Package" as code,
        /// description and UOM.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDeliveryOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetDeliveryOrderSerials(JsonOrderQuery query)
        {
            // Holds Success, Message and the SerialNos list built below.
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDeliveryOrderSerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PUT.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {query.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                            }

                            return new JsonResult(resp);
                        }

                        // Matches by DeliveryRefNo within the source warehouse and requires the
                        // order to be active, not cancelled and not yet issued. If several rows
                        // share a reference number, the first one the database returns is used.
                        var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == query.OrderNo &&
                            x.a_order.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsCancelled && !x.IsIssued);

                        if (order != null)
                        {
                            List<JsonItemSerial> itemSerials = new List<JsonItemSerial>();

                            foreach (var detail in order.a_delivery_order_detail.ToList())
                            {
                                foreach (var item in detail.a_delivery_order_serial.ToList())
                                {
                                    // Every field is chosen by whether PickingSerialId is set;
                                    // when it is null, the row is read through the packing serial.
                                    // IsPackage is decided separately, from PackingSerialId. For
                                    // example, a serial with PickingSerialId 12 yields IsPackage
                                    // false and the item serial's own code and Qty. One with
                                    // PickingSerialId null and PackingSerialId 7 yields IsPackage
                                    // true and Qty equal to the package's TotalPackages.
                                    var itemResult = new JsonItemSerial()
                                    {
                                        OrderNo = order.DeliveryRefNo,
                                        SerialNo = item.PickingSerialId != null ? item.a_picking_serial.a_item_serial.Serial : item.a_packing_serial.a_packing.PackingSerial,
                                        EpcNo = item.PickingSerialId != null ? item.a_picking_serial.a_item_serial.EncodedEPC : item.a_packing_serial.a_packing.PackingSerial,
                                        Qty = item.PickingSerialId != null ? item.a_picking_serial.a_item_serial.Qty : item.a_packing_serial.a_packing.TotalPackages,
                                        ItemMasterCode = item.PickingSerialId != null ? item.a_picking_serial.a_item_serial.a_item_master.Code : "Package",
                                        Description = item.PickingSerialId != null ? item.a_picking_serial.a_item_serial.a_item_master.Description : "Package",
                                        ItemUomCode = item.PickingSerialId != null ? item.a_picking_serial.a_item_serial.a_item_uom.Code : "Package",
                                        IsPackage = item.PackingSerialId != null ? true : false
                                    };

                                    itemSerials.Add(itemResult);
                                }
                            }

                            resp.Success = true;
                            resp.SerialNos = itemSerials;
                        }
                        else
                        {
                            resp.Success = false;
                            // Reached when no order matches. This includes an order that exists
                            // but is already issued, cancelled, inactive, or shipped from another
                            // warehouse.
                            resp.Message = $"Order: {query.OrderNo} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Gathers serials across the delivery orders named in OrderList, for a putaway, receiving
        /// or pre-issuance list chosen by IsPutaway, then IsReceiving, else the pre-issuance case.
        /// No warehouse is resolved here; each reference must match an order in the caller's
        /// company in the matching state. The first reference that does not match aborts the call
        /// with "No order found", dropping serials already gathered. Results are de-duplicated by
        /// SerialNo at the end.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiDeliveryOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDeliveryOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiDeliveryOrderSerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PUT.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> itemSerials = new List<JsonItemSerial>();

                        // Loads every delivery order into memory, because the filters below call
                        // StandardHelper.GetWarehouse and the user service, which Entity Framework
                        // cannot translate into SQL. All matching then happens with LINQ to
                        // Objects on this list.
                        var deliveryOrders = await db.a_delivery_order.ToListAsync();

                        foreach (var item in orderQuery.OrderList)
                        {
                            a_delivery_order order = null;

                            // Putaway needs an order already issued and received but not put away;
                            // receiving needs one issued but not received; the default needs one
                            // that is none of issued, received or put away. Each case also
                            // requires active, not cancelled, and a source warehouse whose entity
                            // group belongs to the caller's company.
                            if (orderQuery.IsPutaway)
                            {
                                order = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == item && x.IsActive && x.IsIssued && x.IsReceived && !x.IsPutaway && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());
                            }
                            else if (orderQuery.IsReceiving)
                            {
                                order = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == item && x.IsActive && x.IsIssued && !x.IsReceived && !x.IsPutaway && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());
                            }
                            else
                            {
                                order = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == item && x.IsActive && !x.IsIssued && !x.IsReceived && !x.IsPutaway && !x.IsCancelled && StandardHelper.GetWarehouse(x.a_order.WarehouseId).a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId());
                            }                            

                            if (order != null)
                            {
                                // IsReceived is a separate flag from IsReceiving. When it is set
                                // and the matched order is already received, the call ends with a
                                // completion message, and serials collected for earlier references
                                // are not returned.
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
                                    // In putaway mode, an order that is both received and put away
                                    // ends the call the same way, discarding rows gathered so far.
                                    if (order.IsReceived && order.IsPutaway)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed putaway";
                                        return new JsonResult(resp);
                                    }
                                }

                                // Picks serials per detail by stage. Putaway takes received
                                // serials not yet put away; receiving takes unreceived serials
                                // whose picking serial has been issued; the default takes
                                // unreceived serials whose picking serial is not issued yet.
                                // Packed serials reach their picking serial through
                                // a_packing_serial.a_picking_serial.
                                foreach (var detail in order.a_delivery_order_detail.ToList())
                                {
                                    List<a_delivery_order_serial> deliverySerials = null;

                                    if (orderQuery.IsPutaway)
                                    {
                                        deliverySerials = detail.a_delivery_order_serial.Where(x => x.IsReceived && !x.IsPutaway).ToList();
                                    }
                                    else if (orderQuery.IsReceiving)
                                    {
                                        // For example, a serial added through a packing serial
                                        // whose picking serial has IsIssued true, and which itself
                                        // has IsReceived false, is included for receiving. The
                                        // same serial would be excluded from the default
                                        // pre-issuance list.
                                        deliverySerials = detail.a_delivery_order_serial.Where(x => !x.IsReceived && (x.PickingSerialId != null ? x.a_picking_serial.IsIssued : x.a_packing_serial.a_picking_serial.IsIssued)).ToList();
                                    }
                                    else
                                    {
                                        deliverySerials = detail.a_delivery_order_serial.Where(x => !x.IsReceived && !(x.PickingSerialId != null ? x.a_picking_serial.IsIssued : x.a_packing_serial.a_picking_serial.IsIssued)).ToList();
                                    }

                                    if (deliverySerials != null)
                                    {
                                        
                                        foreach (var deliverySerial in deliverySerials)
                                        {
                                            // Packed rows read item data through the packing
                                            // serial's picking serial, so they show the underlying
                                            // item serial rather than the package, with
                                            // PackageSerial naming the package. Regraded fields
                                            // fall back to the originals. With RegradedSerialNo
                                            // null the row repeats Serial, and with
                                            // RegradedItemMasterId set the code comes from
                                            // a_item_master1 instead of a_item_master.
                                            var itemResult = new JsonItemSerial()
                                            {
                                                OrderNo = order.DeliveryRefNo,
                                                SerialNo = deliverySerial.PickingSerialId != null ? deliverySerial.a_picking_serial.a_item_serial.Serial : deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                RegradedSerialNo = deliverySerial.PickingSerialId != null ? (deliverySerial.a_picking_serial.a_item_serial.RegradedSerialNo != null ? deliverySerial.a_picking_serial.a_item_serial.RegradedSerialNo : deliverySerial.a_picking_serial.a_item_serial.Serial) : (deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.RegradedSerialNo != null ? deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.RegradedSerialNo : deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.Serial),
                                                EpcNo = deliverySerial.PickingSerialId != null ? deliverySerial.a_picking_serial.a_item_serial.EncodedEPC : deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                Qty = deliverySerial.PickingSerialId != null ? deliverySerial.a_picking_serial.a_item_serial.Qty : deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                ItemMasterCode = deliverySerial.PickingSerialId != null ? deliverySerial.a_picking_serial.a_item_serial.a_item_master.Code : deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                RegradedItemMasterCode = deliverySerial.PickingSerialId != null ? (deliverySerial.a_picking_serial.a_item_serial.RegradedItemMasterId != null ? deliverySerial.a_picking_serial.a_item_serial.a_item_master1.Code : deliverySerial.a_picking_serial.a_item_serial.a_item_master.Code) : (deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.RegradedItemMasterId != null ? deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master1.Code : deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code),
                                                Description = deliverySerial.PickingSerialId != null ? deliverySerial.a_picking_serial.a_item_serial.a_item_master.Description : deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = deliverySerial.PickingSerialId != null ? deliverySerial.a_picking_serial.a_item_serial.a_item_uom.Code : deliverySerial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                IsPackage = deliverySerial.PackingSerialId != null ? true : false,
                                                PackageSerial = deliverySerial.PackingSerialId != null ? deliverySerial.a_packing_serial.a_packing.PackingSerial : null
                                            };

                                            itemSerials.Add(itemResult);
                                        }                                        
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = $"No order found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                                }

                                return new JsonResult(resp);
                            }
                        }

                        resp.Success = true;
                        // Keeps the first row per SerialNo. A serial reached through two
                        // references in OrderList is therefore returned once, carrying the OrderNo
                        // of the earlier reference. Rows with a null SerialNo group together into
                        // a single row.
                        resp.SerialNos = itemSerials.GroupBy(x => x.SerialNo).Select(g => g.FirstOrDefault()).ToList();
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Issues every serial on one delivery order in a single request, without scanning. For
        /// each delivery-order serial it marks the picking serial issued and adds the item serial's
        /// Qty to the issued totals. It then rolls the picking and parent order up to issued when
        /// nothing is outstanding, decrements stock summaries, writes a STOCK_OUT transaction and
        /// flags the item serial issued, saving after each serial. The delivery order itself is
        /// marked issued at the end.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderByDoc")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderByDoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PUT.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {issueList.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                            }

                            return new JsonResult(resp);
                        }

                        // Only an active, not cancelled, not yet issued order shipped from the
                        // resolved warehouse qualifies. A second call for the same order therefore
                        // reports it as not found.
                        var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == issueList.OrderNo && 
                            x.a_order.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsIssued && !x.IsCancelled);

                        if (order != null)
                        {
                            // One 17-digit local-time stamp, to the millisecond, shared by every
                            // stock-out transaction written in this call so they can be grouped as
                            // one issuance.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            foreach (var detail in order.a_delivery_order_detail.ToList())
                            {
                                foreach (var item in detail.a_delivery_order_serial.ToList())
                                {
                                    // Serials linked directly to a picking serial take this
                                    // branch, and those linked through a packing serial take the
                                    // else-if below. A serial with neither id set is passed over.
                                    if (item.PickingSerialId != null)
                                    {
                                        item.a_picking_serial.IsIssued = true;
                                        item.a_picking_serial.IssuedBy = _userService.GetUserId();
                                        item.a_picking_serial.IssuedDate = DateTime.Now;

                                        // These running totals drive the roll-ups below. For
                                        // example, a picking detail with Qty 10 and IssuedQty 6
                                        // that issues a serial of Qty 4 reaches IssuedQty 10,
                                        // leaving nothing outstanding on that line; the same 4 is
                                        // added to the shipment order's detail.
                                        item.a_picking_serial.a_picking_detail.IssuedQty += item.a_picking_serial.a_item_serial.Qty;
                                        item.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += item.a_picking_serial.a_item_serial.Qty;

                                        var pickingOrder = item.a_picking_serial.a_picking_detail.a_picking;

                                        // The picking becomes issued only when no picking detail
                                        // still has Qty above IssuedQty. Inactive details are
                                        // counted here, whereas UpdateDeliveryOrderBySerials
                                        // counts only active ones. The entry is marked modified
                                        // whether or not the flag flipped.
                                        if (!pickingOrder.IsIssued)
                                        {
                                            var isNotFullyIssued = pickingOrder.a_picking_detail.Any(x => x.Qty - x.IssuedQty > 0);

                                            if (!isNotFullyIssued)
                                            {
                                                pickingOrder.IsIssued = true;
                                                pickingOrder.IssuedBy = _userService.GetUserId();
                                                pickingOrder.IssuedDate = DateTime.Now;
                                            }

                                            db.Entry(pickingOrder).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        // Same roll-up one level up: the shipment order is issued
                                        // once none of its order details has quantity left to
                                        // issue. For example, order details of 5 and 3 with
                                        // IssuedQty 5 and 2 keep the order open until the last
                                        // unit is issued.
                                        if (!pickingOrder.a_order.IsIssued)
                                        {
                                            var isNotFullyIssued = pickingOrder.a_order.a_order_detail.Any(x => x.Qty - x.IssuedQty > 0);

                                            if (!isNotFullyIssued)
                                            {
                                                pickingOrder.a_order.IsIssued = true;
                                                pickingOrder.a_order.IssuedBy = _userService.GetUserId();
                                                pickingOrder.a_order.IssuedDate = DateTime.Now;
                                            }

                                            db.Entry(pickingOrder).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        // Passing the negated quantity decrements stock. A serial
                                        // of Qty 4 takes 4 off the warehouse, bin and zone totals
                                        // for its item master and UOM, located through the bin the
                                        // serial sat in.
                                        InventoryHelper.UpdateWarehouseSummary(item.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, (int)item.a_picking_serial.a_item_serial.ItemMasterId, (int)item.a_picking_serial.a_item_serial.ItemUomId, -item.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Warehouse
                                        InventoryHelper.UpdateBinSummary(item.a_picking_serial.a_item_serial.BinId, (int)item.a_picking_serial.a_item_serial.ItemMasterId, (int)item.a_picking_serial.a_item_serial.ItemUomId, -item.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Bin
                                        InventoryHelper.UpdateZoneSummary(item.a_picking_serial.a_item_serial.a_bin.ZoneId, (int)item.a_picking_serial.a_item_serial.ItemMasterId, (int)item.a_picking_serial.a_item_serial.ItemUomId, -item.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Zone

                                        // The company total uses the company reached through the
                                        // serial's bin, zone, warehouse, entity and entity group,
                                        // not the caller's company id.
                                        InventoryHelper.UpdateItemMasterSummary(item.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)item.a_picking_serial.a_item_serial.ItemMasterId, (int)item.a_picking_serial.a_item_serial.ItemUomId, -item.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Item Master

                                        // Records the stock-out from the serial's bin to no bin
                                        // (null). It passes a package count only for pallets and 0
                                        // otherwise, plus the requesting warehouse, the acting
                                        // user and the delivery-order serial being fulfilled.
                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, $"Issuance", item.a_picking_serial.a_item_serial.ItemSerialId, item.a_picking_serial.a_item_serial.IsPallet ? (int)item.a_picking_serial.a_item_serial.Packages : 0, item.a_picking_serial.a_item_serial.BinId, null, item.a_picking_serial.a_item_serial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", TransactionType.STOCK_OUT, item.DeliveryOrderSerialId);
                                    
                                        item.a_picking_serial.a_item_serial.IsIssued = true;

                                        // For a transfer, the serial leaves this warehouse marked
                                        // not received and in transit, rather than only issued.
                                        if (order.a_order.IsTransfer)
                                        {
                                            item.a_picking_serial.a_item_serial.IsReceived = false;
                                            item.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                        }

                                        // A pallet's child serials, and their own children in
                                        // turn, are flagged through UpdatePallet, which works in
                                        // its own context and saves on its own.
                                        if (item.a_picking_serial.a_item_serial.IsPallet)
                                        {
                                            UpdatePallet(item.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                        }

                                        db.Entry(item).State = System.Data.Entity.EntityState.Modified;
                                        // Each serial is committed as soon as it is processed. An
                                        // exception part-way through leaves the earlier serials
                                        // issued and their stock already decremented, while the
                                        // delivery order stays unissued.
                                        await db.SaveChangesAsync();
                                    }
                                    else if (item.PackingSerialId != null)
                                    {
                                        // Packed serial: the same steps as the branch above,
                                        // reached one hop further through the packing serial's
                                        // picking serial and its item serial.
                                        item.a_packing_serial.a_picking_serial.IsIssued = true;
                                        item.a_packing_serial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                        item.a_packing_serial.a_picking_serial.IssuedDate = DateTime.Now;

                                        item.a_packing_serial.a_picking_serial.a_picking_detail.IssuedQty += item.a_packing_serial.a_picking_serial.a_item_serial.Qty;
                                        item.a_packing_serial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += item.a_packing_serial.a_picking_serial.a_item_serial.Qty;

                                        var pickingOrder = item.a_packing_serial.a_picking_serial.a_picking_detail.a_picking;

                                        if (!pickingOrder.IsIssued)
                                        {
                                            var isNotFullyIssued = pickingOrder.a_picking_detail.Any(x => x.Qty - x.IssuedQty > 0);

                                            if (!isNotFullyIssued)
                                            {
                                                pickingOrder.IsIssued = true;
                                                pickingOrder.IssuedBy = _userService.GetUserId();
                                                pickingOrder.IssuedDate = DateTime.Now;
                                            }

                                            db.Entry(pickingOrder).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        if (!pickingOrder.a_order.IsIssued)
                                        {
                                            var isNotFullyIssued = pickingOrder.a_order.a_order_detail.Any(x => x.Qty - x.IssuedQty > 0);

                                            if (!isNotFullyIssued)
                                            {
                                                pickingOrder.a_order.IsIssued = true;
                                                pickingOrder.a_order.IssuedBy = _userService.GetUserId();
                                                pickingOrder.a_order.IssuedDate = DateTime.Now;
                                            }

                                            db.Entry(pickingOrder).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        InventoryHelper.UpdateWarehouseSummary(item.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, (int)item.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId, (int)item.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId, -item.a_packing_serial.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Warehouse
                                        InventoryHelper.UpdateBinSummary(item.a_packing_serial.a_picking_serial.a_item_serial.BinId, (int)item.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId, (int)item.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId, -item.a_packing_serial.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Bin
                                        InventoryHelper.UpdateZoneSummary(item.a_packing_serial.a_picking_serial.a_item_serial.a_bin.ZoneId, (int)item.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId, (int)item.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId, -item.a_packing_serial.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Zone

                                        InventoryHelper.UpdateItemMasterSummary(item.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)item.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId, (int)item.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId, -item.a_packing_serial.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Item Master

                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, $"Issuance", item.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, item.a_packing_serial.a_picking_serial.a_item_serial.IsPallet ? (int)item.a_packing_serial.a_picking_serial.a_item_serial.Packages : 0, item.a_packing_serial.a_picking_serial.a_item_serial.BinId, null, item.a_packing_serial.a_picking_serial.a_item_serial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", TransactionType.STOCK_OUT, item.DeliveryOrderSerialId);

                                        item.a_packing_serial.a_picking_serial.a_item_serial.IsIssued = true;

                                        if (order.a_order.IsTransfer)
                                        {
                                            item.a_packing_serial.a_picking_serial.a_item_serial.IsReceived = false;
                                            item.a_packing_serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                        }

                                        if (item.a_packing_serial.a_picking_serial.a_item_serial.IsPallet)
                                        {
                                            UpdatePallet(item.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                        }

                                        db.Entry(item).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }
                                }
                            }

                            // The order is marked issued once the loops finish, without rechecking
                            // its serials, since every serial with a picking or packing link has
                            // just been issued.
                            order.IsIssued = true;
                            order.IssuedBy = _userService.GetUserId();
                            // IssuedDate copies the IssuedDate of the picking serial behind the
                            // last serial of the last detail. If the order has no details, or that
                            // detail has no serials, LastOrDefault gives null and the dereference
                            // throws; the catch then reports it after the per-serial saves have
                            // already been made.
                            order.IssuedDate =  order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId == null ? order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate : order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate;
                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                            await db.SaveChangesAsync();

                            resp.Success = true;
                            resp.Message = $"Order: {issueList.OrderNo} successfully issued";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = $"Order: {issueList.OrderNo} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Issues serials one scan at a time across any number of delivery orders. Each entry names
        /// an order and either an item serial (by number or EPC) or a package. The matching picking
        /// serials are issued, totals and roll-ups updated, stock decremented and STOCK_OUT
        /// transactions written, with a save after each step. After each entry, the delivery order
        /// is marked issued if nothing on it remains unissued. For companies with integration
        /// enabled, quantities from non-package entries are grouped per shipment order and posted
        /// in the background.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials(JsonItemSerialList issueList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderBySerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PUT.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // Integration payloads gathered during the loop, one per shipment order
                        // reference.
                        List<IntegrationModel> integrationModels = new List<IntegrationModel>();

                        var serialList = issueList.ItemSerialList;
                        // Loads all item serials, delivery orders and packings into memory,
                        // tracked by this context. Lookups below run over these lists, and edits
                        // to their entities are saved through db.
                        var serials = await db.a_item_serial.ToListAsync();
                        var deliveryOrders = await db.a_delivery_order.ToListAsync();
                        var packageSerials = await db.a_packing.ToListAsync();

                        // In debug mode, the whole request body is logged before any validation.
                        if(_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Incoming Issuance: {JsonConvert.SerializeObject(issueList)}");
                        }

                        var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {issueList.Warehouse.Code} not found";

                            return new JsonResult(resp);
                        }

                        // Company and integration setting come from the warehouse's own company
                        // chain, not from the caller's company id. compId tags the progress logs
                        // and the integration payloads.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        bool isIntegration = wareHouse.a_entity.a_entity_group.a_company.EnableIntegration;

                        // A null list answers "No items found". An empty list skips the loop and
                        // answers success with nothing issued.
                        if (serialList != null)
                        {
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            foreach (var serial in serialList)
                            {


                                // Any entry whose order reference does not match an active,
                                // non-cancelled delivery order ends the request. Entries before it
                                // have already been saved.
                                var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);

                                if (deliveryOrder != null)
                                {
                                    // Once an entry finishes an order and marks it issued, a later
                                    // entry for the same order in the same request lands in the
                                    // else branch below. That ends the request with "completed
                                    // issuance".
                                    if (!deliveryOrder.IsIssued)
                                    {
                                        a_picking order = null;

                                        // Matches on serial number or, only when the entry carries
                                        // an EPC, on encoded EPC. The serial must be active,
                                        // received, picked, not issued, and in a bin of the
                                        // resolved warehouse.
                                        if (!serial.IsPackage)
                                        {
                                            var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && 
                                                x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && !x.IsIssued && x.IsPicked);

                                            if (sn != null)
                                            {
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(compId, "Issuance", $"Serial Processing [Serial: {sn.Serial}]");
                                                }

                                                // Selects the serial's active, picked, unissued
                                                // picking serial whose first delivery-order serial
                                                // on an active, non-cancelled order belongs to this
                                                // delivery order. If a picking serial has no such
                                                // delivery-order serial, FirstOrDefault returns null
                                                // and the member access throws, ending in the
                                                // generic error response.
                                                var pickedSerial = sn.a_picking_serial.FirstOrDefault(x => x.IsActive && x.IsPicked && !x.IsIssued && x.a_delivery_order_serial.FirstOrDefault(a =>
                                                    a.a_delivery_order_detail.a_delivery_order.IsActive && !a.a_delivery_order_detail.a_delivery_order.IsCancelled).a_delivery_order_detail.a_delivery_order.DeliveryOrderId == deliveryOrder.DeliveryOrderId);

                                                if (pickedSerial != null)
                                                {
                                                    pickedSerial.IsIssued = true;
                                                    pickedSerial.IssuedBy = _userService.GetUserId();
                                                    pickedSerial.IssuedDate = DateTime.Now;

                                                    // Uses the item serial's Qty for both issued totals.
                                                    // The save that follows commits the picking serial
                                                    // and these increments before the roll-up checks.
                                                    pickedSerial.a_picking_detail.IssuedQty += sn.Qty;
                                                    pickedSerial.a_picking_detail.a_order_detail.IssuedQty += sn.Qty;
                                                    db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;

                                                    await db.SaveChangesAsync();

                                                    order = pickedSerial.a_picking_detail.a_picking;

                                                    if (!order.IsIssued)
                                                    {
                                                        // Only active picking details count as outstanding.
                                                        // For example, a detail of Qty 6 with IssuedQty 6
                                                        // beside an inactive detail of Qty 2 with IssuedQty
                                                        // 0 still lets the picking become issued.
                                                        var isNotFullyIssued = order.a_picking_detail.Any(x => x.Qty - x.IssuedQty > 0 && x.IsActive);

                                                        if (!isNotFullyIssued)
                                                        {
                                                            order.IsIssued = true;
                                                            order.IssuedBy = _userService.GetUserId();
                                                            order.IssuedDate = DateTime.Now;
                                                        }

                                                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                                                    }

                                                    if (!order.a_order.IsIssued)
                                                    {
                                                        // Same test at shipment-order level, again ignoring
                                                        // inactive order details.
                                                        var isNotFullyIssued = order.a_order.a_order_detail.Any(x => x.Qty - x.IssuedQty > 0 && x.IsActive);

                                                        if (!isNotFullyIssued)
                                                        {
                                                            order.a_order.IsIssued = true;
                                                            order.a_order.IssuedBy = _userService.GetUserId();
                                                            order.a_order.IssuedDate = DateTime.Now;
                                                        }

                                                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                                                    }

                                                    await db.SaveChangesAsync();

                                                    //--------Start Update Inventory--------//
                                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty); //Update Total Qty in Warehouse
                                                    InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty); //Update Total Qty in Bin
                                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty); //Update Total Qty in Zone

                                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty); //Update Total Qty in Item Master

                                                    // Links the stock-out to the first delivery-order
                                                    // serial recorded against this picking serial.
                                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, $"Issuance", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.BinId, null, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", TransactionType.STOCK_OUT, pickedSerial.a_delivery_order_serial.FirstOrDefault().DeliveryOrderSerialId); //Insert Stock Out Transaction

                                                    sn.IsIssued = true;

                                                    if (deliveryOrder.a_order.IsTransfer)
                                                    {
                                                        sn.IsReceived = false;
                                                        sn.IsTransferTransit = true;
                                                    }

                                                    if (sn.IsPallet)
                                                    {
                                                        UpdatePallet(sn.ItemSerialId, deliveryOrder.a_order.IsTransfer);
                                                    }

                                                    db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                                    await db.SaveChangesAsync();

                                                    // Written regardless of debug mode, as a per-serial
                                                    // trail naming the delivery, picking and shipment
                                                    // orders.
                                                    Logger.Log(compId, "Issuance", $"Serial Issued [Serial: {sn.Serial}; Qty: {sn.Qty}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Delivery Order: {deliveryOrder.DeliveryRefNo}; Picking Order: {order.RefNo}; Shipment Order: {order.a_order.RefNo}]");
                                                    //--------End Update Inventory--------//

                                                    if (isIntegration)
                                                    {
                                                        // Integration entries are grouped by shipment order
                                                        // RefNo (soid) and, within it, by the order detail's
                                                        // item master code. For example, two serials of the
                                                        // same item on one shipment with picking quantities
                                                        // 3 and 2 become one line with qty 5.
                                                        var integration = integrationModels.FirstOrDefault(x => x.ItemFullfillmentModel.soid == deliveryOrder.a_order.RefNo);

                                                        if (integration != null)
                                                        {
                                                            var existingItem = integration.ItemFullfillmentModel.items.FirstOrDefault(x => x.item_id == pickedSerial.a_picking_detail.a_order_detail.a_item_master.Code);

                                                            if (existingItem != null)
                                                            {
                                                                // The line's qty grows by the picking serial's Qty,
                                                                // not the item serial's. Removing and re-adding
                                                                // moves the updated line to the end of the items
                                                                // list.
                                                                existingItem.qty += pickedSerial.Qty;
                                                                integration.ItemFullfillmentModel.items.Remove(existingItem);
                                                                integration.ItemFullfillmentModel.items.Add(existingItem);
                                                            }
                                                            else
                                                            {
                                                                var itemModel = new ItemDetailsModel()
                                                                {
                                                                    item_id = pickedSerial.a_picking_detail.a_order_detail.a_item_master.Code,
                                                                    location = wareHouse.Code,
                                                                    qty = pickedSerial.Qty
                                                                };

                                                                integration.ItemFullfillmentModel.items.Add(itemModel);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A new payload is opened with status "shipped". Its
                                                            // transaction type is MOVEMENT when the delivery
                                                            // order's own IsTransfer is set and STOCK_OUT
                                                            // otherwise, while the stock handling above keys on
                                                            // the shipment order's IsTransfer.
                                                            var itemFulFillmentModel = new ItemFullfillmentModel()
                                                            {
                                                                soid = deliveryOrder.a_order.RefNo,
                                                                status = "shipped"
                                                            };

                                                            var items = new ItemDetailsModel()
                                                            {
                                                                item_id = pickedSerial.a_picking_detail.a_order_detail.a_item_master.Code,
                                                                location = wareHouse.Code,
                                                                qty = pickedSerial.Qty
                                                            };

                                                            itemFulFillmentModel.items.Add(items);

                                                            var model = new IntegrationModel()
                                                            {
                                                                CompId = compId,
                                                                UserId = _userService.GetUserId(),
                                                                TransactionType = deliveryOrder.IsTransfer ? TransactionType.MOVEMENT : TransactionType.STOCK_OUT,
                                                                ItemFullfillmentModel = itemFulFillmentModel
                                                            };

                                                            integrationModels.Add(model);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // The serial was found but no picking serial is tied
                                                    // to this delivery order. The request ends, leaving
                                                    // earlier entries saved.
                                                    resp.Success = false;
                                                    resp.Message = $"Picking Serial: {serial.SerialNo} not found";

                                                    if (_userService.GetUserCompany().EnableDebugMode)
                                                    {
                                                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                                                    }

                                                    return new JsonResult(resp);
                                                }
                                            }
                                            else
                                            {
                                                resp.Success = false;
                                                resp.Message = $"Serial: {serial.SerialNo} not found";

                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                                                }

                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            // Package entry: SerialNo is matched against the
                                            // PackingSerial of active packings. Package entries
                                            // add nothing to integrationModels, so they are not
                                            // posted to the integration.
                                            var pck = packageSerials.FirstOrDefault(x => x.PackingSerial == serial.SerialNo && x.IsActive);

                                            if (pck != null)
                                            {
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(compId, "Issuance", $"Serial Processing [Package Serial: {pck.PackingSerial}]");
                                                }

                                                // Issues each active packing serial in the package
                                                // whose first delivery-order serial belongs to this
                                                // delivery order. A package holding nothing for this
                                                // order issues nothing and still continues to the
                                                // completion check.
                                                foreach (var pickedSerial in pck.a_packing_serial.Where(x => x.IsActive && x.a_delivery_order_serial.FirstOrDefault().a_delivery_order_detail.a_delivery_order.DeliveryOrderId == deliveryOrder.DeliveryOrderId).ToList())
                                                {
                                                    pickedSerial.a_picking_serial.IsIssued = true;
                                                    pickedSerial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                                    pickedSerial.a_picking_serial.IssuedDate = DateTime.Now;

                                                    // Totals grow by the underlying item serial's Qty,
                                                    // as in the non-package branch.
                                                    pickedSerial.a_picking_serial.a_picking_detail.IssuedQty += pickedSerial.a_picking_serial.a_item_serial.Qty;
                                                    pickedSerial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += pickedSerial.a_picking_serial.a_item_serial.Qty;
                                                    db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;

                                                    await db.SaveChangesAsync();

                                                    order = pickedSerial.a_picking_serial.a_picking_detail.a_picking;

                                                    if (!order.IsIssued)
                                                    {
                                                        var isNotFullyIssued = order.a_picking_detail.Any(x => x.Qty - x.IssuedQty > 0 && x.IsActive);

                                                        if (!isNotFullyIssued)
                                                        {
                                                            order.IsIssued = true;
                                                            order.IssuedBy = _userService.GetUserId();
                                                            order.IssuedDate = DateTime.Now;

                                                            // In the package branch, the roll-ups also log when
                                                            // a picking or shipment order becomes issued.
                                                            Logger.Log(compId, "Issuance", $"Picking Order Issued [Order No: {order.RefNo}]");
                                                        }

                                                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                                                    }

                                                    if (!order.a_order.IsIssued)
                                                    {
                                                        var isNotFullyIssued = order.a_order.a_order_detail.Any(x => x.Qty - x.IssuedQty > 0 && x.IsActive);

                                                        if (!isNotFullyIssued)
                                                        {
                                                            order.a_order.IsIssued = true;
                                                            order.a_order.IssuedBy = _userService.GetUserId();
                                                            order.a_order.IssuedDate = DateTime.Now;

                                                            Logger.Log(compId, "Issuance", $"Order Issued [Order No: {order.a_order.RefNo}]");
                                                        }

                                                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                                                    }

                                                    await db.SaveChangesAsync();

                                                    //--------Start Update Inventory--------//
                                                    InventoryHelper.UpdateWarehouseSummary(pickedSerial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, (int)pickedSerial.a_picking_serial.a_item_serial.ItemMasterId, (int)pickedSerial.a_picking_serial.a_item_serial.ItemUomId, -pickedSerial.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Warehouse
                                                    InventoryHelper.UpdateBinSummary(pickedSerial.a_picking_serial.a_item_serial.BinId, (int)pickedSerial.a_picking_serial.a_item_serial.ItemMasterId, (int)pickedSerial.a_picking_serial.a_item_serial.ItemUomId, -pickedSerial.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Bin
                                                    InventoryHelper.UpdateZoneSummary(pickedSerial.a_picking_serial.a_item_serial.a_bin.ZoneId, (int)pickedSerial.a_picking_serial.a_item_serial.ItemMasterId, (int)pickedSerial.a_picking_serial.a_item_serial.ItemUomId, -pickedSerial.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Zone

                                                    InventoryHelper.UpdateItemMasterSummary(pickedSerial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)pickedSerial.a_picking_serial.a_item_serial.ItemMasterId, (int)pickedSerial.a_picking_serial.a_item_serial.ItemUomId, -pickedSerial.a_picking_serial.a_item_serial.Qty); //Update Total Qty in Item Master

                                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, $"Issuance", pickedSerial.a_picking_serial.a_item_serial.ItemSerialId, pickedSerial.a_picking_serial.a_item_serial.IsPallet ? (int)pickedSerial.a_picking_serial.a_item_serial.Packages : 0, pickedSerial.a_picking_serial.a_item_serial.BinId, null, pickedSerial.a_picking_serial.a_item_serial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", TransactionType.STOCK_OUT, pickedSerial.a_picking_serial.a_delivery_order_serial.FirstOrDefault().DeliveryOrderSerialId); //Insert Stock Out Transaction

                                                    pickedSerial.a_picking_serial.a_item_serial.IsIssued = true;

                                                    if (deliveryOrder.a_order.IsTransfer)
                                                    {
                                                        pickedSerial.a_picking_serial.a_item_serial.IsReceived = false;
                                                        pickedSerial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                                    }

                                                    if(pickedSerial.a_picking_serial.a_item_serial.IsPallet)
                                                    {
                                                        UpdatePallet(pickedSerial.a_picking_serial.a_item_serial.ItemSerialId, deliveryOrder.a_order.IsTransfer);
                                                    }

                                                    // The item serial gets no explicit Modified mark. It
                                                    // is tracked by this context, so change detection on
                                                    // save persists its flags.
                                                    await db.SaveChangesAsync();

                                                    Logger.Log(compId, "Issuance", $"Serial Issued [Serial: {pickedSerial.a_picking_serial.a_item_serial.Serial}; SKU: {pickedSerial.a_picking_serial.a_item_serial.a_item_master.Code}; UOM: {pickedSerial.a_picking_serial.a_item_serial.a_item_uom.Code}; Delivery Order: {deliveryOrder.DeliveryRefNo}; Picking Order: {order.RefNo}; Shipment Order: {order.a_order.RefNo}]");
                                                    //--------End Update Inventory--------//
                                                }
                                            }
                                            else
                                            {
                                                resp.Success = false;
                                                resp.Message = $"Package: {serial.SerialNo} not found";

                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                                                }

                                                return new JsonResult(resp);
                                            }
                                        }

                                        // Decides whether this entry finished the delivery order.
                                        // A direct serial counts if its picking serial is issued;
                                        // a packed serial counts only if every picking serial in
                                        // its packing is issued. For example, an order with a
                                        // direct serial issued and a package still holding one
                                        // unissued picking serial stays open, and the loop moves
                                        // to the next entry.
                                        bool isAnyNotIssued = false;

                                        foreach (var detail in deliveryOrder.a_delivery_order_detail.ToList())
                                        {
                                            foreach (var id in detail.a_delivery_order_serial.ToList())
                                            {
                                                if (id.PickingSerialId != null)
                                                {
                                                    if (!id.a_picking_serial.IsIssued)
                                                    {
                                                        isAnyNotIssued = true;
                                                        // Leaves only the inner serial loop. The remaining
                                                        // details are still scanned, but the flag stays
                                                        // true.
                                                        break;
                                                    }
                                                }
                                                if (id.PackingSerialId != null)
                                                {
                                                    // OR-accumulates, so a later packed serial cannot
                                                    // clear a true value set earlier.
                                                    isAnyNotIssued |= id.a_packing_serial.a_packing.a_picking_serial.Any(x => !x.IsIssued);
                                                }
                                            }
                                        }

                                        if (isAnyNotIssued)
                                            continue;

                                        // Every serial is issued, so the delivery order is closed.
                                        // IssuedDate is taken from the picking serial behind the
                                        // last serial of the last detail, as in
                                        // UpdateDeliveryOrderByDoc.
                                        deliveryOrder.IsIssued = true;
                                        deliveryOrder.IssuedBy = _userService.GetUserId();
                                        deliveryOrder.IssuedDate = deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId == null ? deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate : deliveryOrder.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate;
                                        db.Entry(deliveryOrder).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        Logger.Log(compId, "Issuance", $"Delivery Order Issued [Order No: {deliveryOrder.DeliveryRefNo}]");
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = $"Selected order/orders completed issuance";
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = $"Order not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                                    }

                                    return new JsonResult(resp);
                                }
                            }

                            // Runs the integration posts on a thread-pool task that is not
                            // awaited. The response is returned without waiting for them, and
                            // their outcome appears only in the log. Payloads are posted one after
                            // another, in the order their shipment orders were first seen.
                            Task.Run(async () =>
                            {
                                if (integrationModels.Count > 0 & isIntegration)
                                {
                                    foreach (var item in integrationModels)
                                    {
                                        var response = await IntegrationHelper.PostDataAsync(item);

                                        if (response.Success)
                                        {
                                            // Both outcomes are logged with the receipt id under
                                            // "API Integration", whether or not debug mode is on.
                                            Logger.Log(_userService.GetUserCompanyId(), "API Integration", $"Success: [{response.Message}], Receipt: [{response.Receipt_Id}]");
                                        }
                                        else
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "API Integration", $"Error: [{response.Message}], Receipt: [{response.Receipt_Id}]");
                                        }
                                    };
                                }
                            });

                            // Success here means every entry was processed, not that any delivery
                            // order became fully issued.
                            resp.Success = true;
                            resp.Message = "Order successfully issued";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                // The caller gets a fixed message. The exception detail, from
                // LogHelper.GetExceptionMessage, reaches the log only in debug mode.
                resp.Message = "Error occured. Please contact administrator!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{LogHelper.GetExceptionMessage(ex)}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Records hand-over of an issued delivery order. It stores the base64-decoded signature,
        /// an optional proof image, and the delivering user and time. It only matches orders
        /// already issued and not yet delivered, so it follows one of the issuance actions, and a
        /// second call for the same order reports not found.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CompleteDeliveryOrderByDoc")]
        [HttpPut]
        public async Task<JsonResult> CompleteDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CompleteDeliveryOrderByDoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.PUT.ToString(), ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {issueList.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                            }

                            return new JsonResult(resp);
                        }

                        // The warehouse's company id, used only to tag the completion log below.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == issueList.OrderNo && x.a_order.WarehouseId == wareHouse.WarehouseId && x.IsActive && x.IsIssued && !x.IsDelivered && !x.IsCancelled);

                        if (order != null)
                        {
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            // Convert.FromBase64String throws on a null or malformed signature.
                            // The catch then returns that exception's message, and nothing is
                            // saved.
                            order.Signature = Convert.FromBase64String(issueList.Signature);

                            // The image is optional. When it is empty or missing, any Proof
                            // already stored is left as is.
                            if (!string.IsNullOrEmpty(issueList.Image))
                            {
                                order.Proof = Convert.FromBase64String(issueList.Image);
                            }

                            order.IsDelivered = true;
                            order.DeliveredBy = _userService.GetUserId();
                            order.DeliveredDate = DateTime.Now;

                            // Logged before the save, so a failing save still leaves this entry in
                            // the log.
                            Logger.Log(compId, "Issuance", $"Delivery Order Completed [Order No: {order.DeliveryRefNo}]");

                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                            await db.SaveChangesAsync();

                            resp.Success = true;
                            resp.Message = $"Order: {issueList.OrderNo} successfully delivered";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = $"Order: {issueList.OrderNo} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Flags every serial whose ParentSerialId is the given pallet as issued, and for transfers
        /// also as not received and in transit, then recurses into any child that is itself a
        /// pallet. For example, pallet P holding carton C1 and pallet C2, where C2 holds I1 and I2,
        /// ends with C1, C2, I1 and I2 flagged. It uses its own context, so copies of these serials
        /// already loaded by the calling action do not see the new flags.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsTransfer)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Reads the whole item-serial table and filters the children in memory. Each
                // recursive call repeats this in a new context.
                var items = db.a_item_serial.ToList();
                var childSerials = items.Where(x => x.ParentSerialId == serialId).ToList();

                foreach (var childSerial in childSerials)
                {
                    // Both branches set IsIssued. A transfer also clears IsReceived and sets
                    // IsTransferTransit, mirroring what the caller did to the pallet itself.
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

                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Each child is saved before its own children are processed. A failure deeper
                    // in the tree therefore leaves the higher levels already flagged.
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsTransfer);
                    }
                }
            }
        }
    }
}
