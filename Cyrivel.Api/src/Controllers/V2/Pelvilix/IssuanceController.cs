/*
 * Serves the authenticated HTTP endpoints for issuing delivery orders and recording their
 * delivery. These endpoints list open delivery orders for a warehouse, return the serials attached
 * to one or several orders or order details, mark orders as issued serial by serial, and record
 * delivery with a signature and an optional proof image. Every action builds a LogHelper and
 * checks access through AclHelper.hasApiAccess using the caller's username, company id and client
 * IP. It then returns a JsonResult whose Success flag and Message carry the outcome. Several
 * actions delegate to the Issuance logic class, while GetDeliveryOrderSerials,
 * UpdateDeliveryOrderByDoc and CompleteDeliveryOrderByDoc query a CyrivelDataEntities context
 * directly. Issuing subtracts stock from the warehouse, bin, zone and item-master summaries,
 * writes bin transactions and passes pallet flags down to child serials through UpdatePallet.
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
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.Helpers.InventoryHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.AspNetCore.Hosting;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    /// <summary>
    /// The [controller] token drops the "Controller" suffix, so these actions sit under
    /// api/v2/pelvilix/issuance. IgnoreApi keeps them out of the API explorer, and [ApiController]
    /// binds complex parameters such as JsonOrderQuery and JsonItemSerialList from the request
    /// body.
    /// </summary>
    [Route("api/v2/pelvilix/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class IssuanceController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's identity for every action: username, user id, company id and the
        /// company record whose EnableDebugMode decides whether failures are logged.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Used after successful writes to store the request payload together with the action name,
        /// company, user and HttpContext.
        /// </summary>
        private ILocalDataService _localDataService;

        /// <summary>
        /// Only IUserService comes from dependency injection. The local data service is constructed
        /// here with new, so each controller instance gets its own LocalDataService rather than one
        /// from the container.
        /// </summary>
        public IssuanceController(IUserService userService)
        {
            _userService = userService;
            _localDataService = new LocalDataService();
            
        }

        /// <summary>
        /// Lists delivery orders for a warehouse from query-string flags. Access is granted for
        /// either DeliveryOrder or Picking rights. The work is delegated to
        /// Issuance.GetDeliveryOrders, and each result is reduced to ids, reference numbers,
        /// creation date and warehouse codes.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        [HttpGet]
        [Route("GetAllDeliveryOrdersByLoc")]
        public async Task<JsonResult> GetAllDeliveryOrdersByLoc(int warehouseId, bool IsIssuance, bool IsReceiving, bool IsDelivery, bool IsTransfer = false, bool IsPutaway = false )
        {
            // Success and Orders or Message are filled on each branch below, so the response
            // always reports one of the two outcomes.
            var resp = new JsonOrderResponse();
            // The controller label strips the suffix from the type name, so "IssuanceController"
            // becomes "Issuance". The same expression is repeated in each Log call below.
            var Logger = new LogHelper
            {
                Controller = GetType().Name.Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllDeliveryOrdersByLoc"
            };

            // The || short-circuits: the Picking check only runs when the DeliveryOrder check
            // fails. Each check passes the enum names as strings plus the caller's remote IP.
            var isAllowed = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DeliveryOrder.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) ||
                            AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAllowed)
            {
                // The request flags are forwarded in order, except that the sixth argument is
                // always passed as true from this endpoint.
                var deliveryOrders = Issuance.GetDeliveryOrders(warehouseId, IsIssuance, IsReceiving, IsDelivery, IsTransfer, true, IsPutaway);
                resp.Success = true;
                // Each order is looked up by warehouse id to get FromLocation, and a second lookup
                // runs for ToLocation only when DestinationWarehouseId has a value. Otherwise
                // ToLocation stays null. ReservationNo comes from the linked a_order's RefNo.
                resp.Orders = deliveryOrders.Select(x => new JsonOrder
                {
                    OrderId = x.DeliveryOrderId,
                    OrderNo = x.DeliveryRefNo,
                    ReservationNo = x.a_order.RefNo,
                    CreatedDate = x.CreatedDate,
                    FromLocation = StandardHelper.GetWarehouse(x.a_order.WarehouseId).Code,
                    ToLocation = x.a_order.DestinationWarehouseId == null ? null : StandardHelper.GetWarehouse(x.a_order.DestinationWarehouseId.Value).Code,
                }).ToList();
            }
            else
            {
                // A denied check still produces an HTTP 200 JsonResult; callers must read Success
                // and Message rather than the status code.
                resp.Success = false;
                resp.Message = "Not authenticated!";

                // The denial is logged only when the caller's company has EnableDebugMode set;
                // otherwise nothing is recorded.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                }
            }
            // JsonResult serializes whatever resp holds at this point, including null Orders on
            // the denied branch.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns every serial attached to one delivery order, flattened across its details, for
        /// an order that is active, not cancelled and not yet issued. Access is granted for
        /// DeliveryOrder or Picking rights, and the request body supplies the warehouse and
        /// OrderNo.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        [HttpPut]
        [Route("GetDeliveryOrderSerials")]
        public async Task<JsonResult> GetDeliveryOrderSerials(JsonOrderQuery query)
        {
            // JsonItemSerialResponse carries the flat SerialNos list built below.
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = GetType().Name.Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDeliveryOrderSerials"
            };

            // Same either-or access rule as the listing action, with Picking checked only if
            // DeliveryOrder access is refused.
            var isAllowed = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DeliveryOrder.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) ||
                            AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAllowed)
            {
                // The context stays open for the whole lookup because the detail and serial
                // navigation properties are read inside it. Leaving the using block, including by
                // the early return below, disposes it.
                using (var db = new CyrivelDataEntities())
                {
                    // Only the existence of the warehouse is checked here. The order itself is
                    // then matched by reference number and status flags alone.
                    var warehouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (warehouse == null)
                    {
                        resp.Success = false;
                        // On a miss, the message reads the Code from the request's own Warehouse
                        // object, since no warehouse was resolved.
                        resp.Message = $"Warehouse: {query.Warehouse.Code} not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                        }

                        // Returning inside the using block still disposes the context before the
                        // response is sent.
                        return new JsonResult(resp);
                    }

                    // Because IsIssued must be false, an order that was already issued falls
                    // through to the same "not found" message as a missing or cancelled one.
                    var doOrder = await db.a_delivery_order.FirstOrDefaultAsync(x =>
                        x.DeliveryRefNo == query.OrderNo &&
                        x.IsActive && !x.IsCancelled && !x.IsIssued);
                    if (doOrder != null)
                    {
                        var details = new List<JsonItemSerial>();

                        // ToList takes a snapshot of each navigation collection before iterating.
                        // The nested loops then emit one JsonItemSerial per delivery-order serial
                        // across all details.
                        foreach (var item in doOrder.a_delivery_order_detail.ToList())
                        {
                            foreach (var det in item.a_delivery_order_serial.ToList())
                            {
                                // A row is filled from the picking serial's item serial when
                                // PickingSerialId is set. Otherwise it is filled from the packing
                                // record. Example: a packing row whose PackingSerial is "P1" with
                                // TotalPackages 3 yields SerialNo and EpcNo both "P1", Qty 3, and
                                // "Package" for code, description and UOM. IsPackage tests
                                // PackingSerialId rather than PickingSerialId.
                                var serial = new JsonItemSerial()
                                {
                                    OrderNo = doOrder.DeliveryRefNo,
                                    SerialNo = (det.PickingSerialId != null ? det.a_picking_serial.a_item_serial.Serial : det.a_packing_serial.a_packing.PackingSerial),                                      
                                    EpcNo = (det.PickingSerialId != null ? det.a_picking_serial.a_item_serial.EncodedEPC : det.a_packing_serial.a_packing.PackingSerial),
                                    Qty = (det.PickingSerialId != null ? det.a_picking_serial.a_item_serial.Qty : det.a_packing_serial.a_packing.TotalPackages),
                                    ItemMasterCode = (det.PickingSerialId != null ? det.a_picking_serial.a_item_serial.a_item_master.Code : "Package"),
                                    Description = (det.PickingSerialId != null ? det.a_picking_serial.a_item_serial.a_item_master.Description : "Package"),
                                    ItemUomCode = (det.PickingSerialId != null ? det.a_picking_serial.a_item_serial.a_item_uom.Code : "Package"),
                                    IsPackage = (det.PackingSerialId != null ? true: false)
                                };
                                details.Add(serial);
                            }
                        }

                        // Success is set even when the order has no serials, in which case
                        // SerialNos is an empty list.
                        resp.Success = true;
                        resp.SerialNos = details;
                    }
                    else
                    {
                        // Reached for a missing reference number and also for inactive, cancelled
                        // or already-issued orders matching it.
                        resp.Success = false;
                        resp.Message = $"Order: {query.OrderNo} not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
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
                    Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the picking-based serials of several delivery orders named by a comma-separated
        /// id list in query.Orders. The IsPutaway and IsReceiving flags are forwarded to Issuance,
        /// and the results are mapped with quantities adjusted for what was already received.
        /// </summary>
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Authorize]
        [HttpPut]
        [Route("GetMultiDeliveryOrderSerials")]
        public async Task<JsonResult> GetMultiDeliveryOrderSerials(JsonOrderQuery query)
        {
            // JsonSerialResponse carries the richer JsonSerial rows, which include ids and
            // quantities rather than just serial text.
            var resp = new JsonSerialResponse();
            var Logger = new LogHelper
            {
                Controller = GetType().Name.Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiDeliveryOrderSerials"
            };

            // The same either-or check between DeliveryOrder and Picking access applies here.
            var isAllowed = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DeliveryOrder.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) ||
                            AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAllowed)
            {
                // Orders is split on commas and each piece is parsed with int.Parse, so "12,15"
                // becomes [12, 15]. An empty piece such as in "12,,15", a non-numeric piece or a
                // null Orders string throws before Issuance is called.
                var Serials = Issuance.GetDeliveryOrderSerials(query.IsPutaway, query.IsReceiving, query.Orders.Split(",").Select(int.Parse).ToList());

                // A null result and an empty list are treated alike and reported with the "has
                // been received" message.
                if (Serials != null && Serials.Count > 0)
                {
                    // Every row dereferences a_picking_serial, so each returned serial must carry
                    // a picking serial. Qty and OriginalQty use the full picking quantity for
                    // RFID-tracked items and subtract the detail's ReceivedQty otherwise: picking
                    // Qty 10 with ReceivedQty 4 gives 6, or 10 when TrackByRFID is true.
                    // DisplayQty uses the detail Qty instead, and IsRfid maps a null TrackByRFID
                    // to false.
                    resp.SerialNos = Serials.Select(x => new JsonSerial
                    {
                        DetailId =  x.a_delivery_order_detail.DeliveryOrderDetailId,
                        ItemSerialId = x.a_picking_serial.a_item_serial.ItemSerialId,
                        ItemMasterId = x.a_picking_serial.a_item_serial.ItemMasterId,
                        ItemUomId = x.a_picking_serial.a_item_serial.ItemUomId,
                        DeliveryOrderSerialId = x.DeliveryOrderSerialId,
                        OrderNo = x.a_delivery_order_detail.a_delivery_order.DeliveryRefNo,
                        OrderId = x.a_delivery_order_detail.DeliveryOrderId,
                        SerialNo = x.a_picking_serial.a_item_serial.Serial,
                        EpcNo = x.a_picking_serial.a_item_serial.EncodedEPC,
                        OriginalQty = x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID == true ? x.a_picking_serial.Qty : (x.a_picking_serial.Qty - x.a_delivery_order_detail.ReceivedQty),
                        Qty = x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID == true ? x.a_picking_serial.Qty : (x.a_picking_serial.Qty - x.a_delivery_order_detail.ReceivedQty),
                        DisplayQty = FormatHelper.FormatDecimal(x.a_delivery_order_detail.Qty - x.a_delivery_order_detail.ReceivedQty),
                        ItemMasterCode = x.a_picking_serial.a_item_serial.a_item_master.Code,
                        Description = x.a_picking_serial.a_item_serial.a_item_master.Description,
                        IsRfid = x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID == null ? false: x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID.Value
                    }).ToList();
                    // Success is set only after the projection completes, so a failure while
                    // mapping does not leave a half-filled success response.
                    resp.Success = true;
                }
                else
                {
                    // This message is also what a caller sees when the ids match no serials at
                    // all.
                    resp.Success = false;
                    resp.Message = $"Order / Orders has been received";
                }
                
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Same as the multi-order action, but selects by delivery-order detail ids taken from
        /// query.Details. Its log Action is "GetDeliveryOrderSerialsByDetails", which differs from
        /// the route name.
        /// </summary>
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Authorize]
        [HttpPut]
        [Route("GetMultiDeliveryOrderSerialsByDetails")]
        public async Task<JsonResult> GetMultiDeliveryOrderSerialsByDetails(JsonOrderQuery query)
        {
            // The same response type is used as in GetMultiDeliveryOrderSerials, so clients can
            // share one parser for both.
            var resp = new JsonSerialResponse();
            var Logger = new LogHelper
            {
                Controller = GetType().Name.Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDeliveryOrderSerialsByDetails"
            };

            // DeliveryOrder or Picking access is accepted, as in the other read actions.
            var isAllowed = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DeliveryOrder.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) ||
                            AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAllowed)
            {
                // Details is parsed the same way as Orders: comma-separated integers, where an
                // empty, null or non-numeric entry throws.
                var Serials = Issuance.GetDeliveryOrderSerialsByDetails(query.IsPutaway, query.IsReceiving, query.Details.Split(",").Select(int.Parse).ToList());

                if (Serials != null && Serials.Count > 0)
                {
                    // The projection repeats the multi-order mapping field for field; a change to
                    // either quantity rule should be made in both places to keep the two endpoints
                    // consistent.
                    resp.SerialNos = Serials.Select(x => new JsonSerial
                    {
                        DetailId = x.a_delivery_order_detail.DeliveryOrderDetailId,
                        ItemSerialId = x.a_picking_serial.a_item_serial.ItemSerialId,
                        ItemMasterId = x.a_picking_serial.a_item_serial.ItemMasterId,
                        ItemUomId = x.a_picking_serial.a_item_serial.ItemUomId,
                        DeliveryOrderSerialId = x.DeliveryOrderSerialId,
                        OrderNo = x.a_delivery_order_detail.a_delivery_order.DeliveryRefNo,
                        OrderId = x.a_delivery_order_detail.DeliveryOrderId,
                        SerialNo = x.a_picking_serial.a_item_serial.Serial,
                        EpcNo = x.a_picking_serial.a_item_serial.EncodedEPC,
                        OriginalQty = x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID == true ? x.a_picking_serial.Qty : (x.a_picking_serial.Qty - x.a_delivery_order_detail.ReceivedQty),
                        Qty = x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID == true ? x.a_picking_serial.Qty : (x.a_picking_serial.Qty - x.a_delivery_order_detail.ReceivedQty),
                        DisplayQty = FormatHelper.FormatDecimal(x.a_delivery_order_detail.Qty - x.a_delivery_order_detail.ReceivedQty),
                        ItemMasterCode = x.a_picking_serial.a_item_serial.a_item_master.Code,
                        Description = x.a_picking_serial.a_item_serial.a_item_master.Description,
                        IsRfid = x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID == null ? false : x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID.Value
                    }).ToList();
                    resp.Success = true;
                } else
                {
                    // An empty or null result is reported as already received.
                    resp.Success = false;
                    resp.Message = $"Order / Orders has been received";
                }

            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Issues a whole delivery order identified by OrderNo within the request's warehouse. Each
        /// attached serial is marked issued, picking and order progress is updated, and stock is
        /// subtracted from every summary level. The order is then flagged issued, and the payload
        /// is stored through the local data service.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        [HttpPut]
        [Route("UpdateDeliveryOrderByDoc")]
        public async Task<JsonResult> UpdateDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            // JsonBatchResponse returns only Success and Message; no per-serial results are
            // reported.
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = GetType().Name.Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderByDoc"
            };

            // Only DeliveryOrder access is accepted here; Picking rights alone are not enough for
            // this write action.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DeliveryOrder.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The warehouse must resolve before anything is read or written, and its id is
                    // used both to filter the order and to stamp the bin transactions.
                    var warehouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {issueList.Warehouse.Code} not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                        }

                        return new JsonResult(resp);
                    }

                    // Unlike the read endpoint, the order must belong to the resolved warehouse
                    // through its a_order, and it must still be active, not issued and not
                    // cancelled.
                    var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == issueList.OrderNo && x.a_order.WarehouseId == warehouse.WarehouseId && x.IsActive && !x.IsIssued && !x.IsCancelled);
                    if (order != null)
                    {
                        // A 17-character local timestamp down to milliseconds, shared by every bin
                        // transaction written in this call so they can be grouped as one issuance.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // ToList snapshots let entities be modified and saved inside the loops
                        // without iterating a collection that is changing.
                        foreach (var detail in order.a_delivery_order_detail.ToList())
                        {
                            foreach (var doSerial in detail.a_delivery_order_serial.ToList())
                            {
                                // A serial is issued either directly through its picking serial or
                                // indirectly through a packing serial's picking serial. A row with
                                // neither id set is skipped, yet the order is still marked issued
                                // afterwards.
                                if (doSerial.PickingSerialId != null)
                                {
                                    // Records who issued this picking serial and when. This
                                    // IssuedDate is later reused as the order's IssuedDate if this
                                    // serial turns out to be the last one.
                                    doSerial.a_picking_serial.IsIssued = true;
                                    doSerial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                    doSerial.a_picking_serial.IssuedDate = DateTime.Now;

                                    // The item serial's Qty is added to both the picking detail
                                    // and its order detail. Example: a detail with Qty 10 and
                                    // IssuedQty 4 issuing a serial of 6 reaches IssuedQty 10.
                                    doSerial.a_picking_serial.a_picking_detail.IssuedQty += doSerial.a_picking_serial.a_item_serial.Qty;
                                    doSerial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += doSerial.a_picking_serial.a_item_serial.Qty;

                                    var pick = doSerial.a_picking_serial.a_picking_detail.a_picking;
                                    // A picking counts as fully issued once no detail has Qty
                                    // minus IssuedQty above zero. Since IssuedQty was raised just
                                    // above, the current serial is already included: details at
                                    // (10,10) and (5,5) mark it issued, while (10,9) leaves it
                                    // open.
                                    if (!pick.IsIssued)
                                    {
                                        var pendingIssue = pick.a_picking_detail.Any(x => x.Qty - x.IssuedQty > 0);
                                        if (!pendingIssue)
                                        {
                                            pick.IsIssued = true;
                                            pick.IssuedBy = _userService.GetUserId();
                                            pick.IssuedDate = DateTime.Now;
                                        }
                                        // The picking entry is marked Modified whenever it was not
                                        // yet issued, whether or not it became issued on this
                                        // serial.
                                        db.Entry(pick).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // The same completion rule applies one level up, to the order
                                    // that the picking belongs to, using its order details' Qty
                                    // and IssuedQty.
                                    if (!pick.a_order.IsIssued)
                                    {
                                        var pendingIssue = pick.a_order.a_order_detail.Any(x => x.Qty - x.IssuedQty > 0);
                                        if (!pendingIssue)
                                        {
                                            pick.a_order.IsIssued = true;
                                            pick.a_order.IssuedBy = _userService.GetUserId();
                                            pick.a_order.IssuedDate = DateTime.Now;
                                        }
                                        db.Entry(pick).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // The negative quantity subtracts stock. The warehouse, bin
                                    // and zone come from the item serial's bin, not from the
                                    // request warehouse. ItemMasterId and ItemUomId must have
                                    // values, because .Value throws on null.
                                    InventoryHelper.UpdateWarehouseSummary(doSerial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, doSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, doSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -doSerial.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateBinSummary(doSerial.a_picking_serial.a_item_serial.BinId, doSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, doSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -doSerial.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateZoneSummary(doSerial.a_picking_serial.a_item_serial.a_bin.ZoneId, doSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, doSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -doSerial.a_picking_serial.a_item_serial.Qty);
                                    // The company is reached through the chain bin, zone,
                                    // warehouse, entity, entity group, so the item-master summary
                                    // is reduced for the company that owns the stock's location.
                                    InventoryHelper.UpdateItemMasterSummary(doSerial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, doSerial.a_picking_serial.a_item_serial.ItemMasterId.Value, doSerial.a_picking_serial.a_item_serial.ItemUomId.Value, -doSerial.a_picking_serial.a_item_serial.Qty);
                                    // Pallets record their Packages count and other serials record
                                    // 0, which means Packages must have a value for any pallet.
                                    // The transaction is typed Issuance and is linked to this
                                    // DeliveryOrderSerialId for tracing.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Issuance", doSerial.a_picking_serial.a_item_serial.ItemSerialId, (doSerial.a_picking_serial.a_item_serial.IsPallet ? doSerial.a_picking_serial.a_item_serial.Packages.Value : 0), doSerial.a_picking_serial.a_item_serial.BinId, null, doSerial.a_picking_serial.a_item_serial.Qty, warehouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Issuance, doSerial.DeliveryOrderSerialId, null);

                                    // Transfer orders leave the item in transit instead of simply
                                    // gone: IsReceived is cleared and IsTransferTransit set, so a
                                    // later receiving step can pick it up.
                                    doSerial.a_picking_serial.a_item_serial.IsIssued = true;
                                    if (order.a_order.IsTransfer)
                                    {
                                        doSerial.a_picking_serial.a_item_serial.IsReceived = false;
                                        doSerial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                    }

                                    // Pallet contents are flagged through UpdatePallet, which uses
                                    // its own context and saves on its own, independent of this
                                    // one.
                                    if (doSerial.a_picking_serial.a_item_serial.IsPallet)
                                    {
                                        UpdatePallet(doSerial.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                    }
                                    db.Entry(doSerial).State = System.Data.Entity.EntityState.Modified;

                                    // Changes are saved once per serial. If a later serial throws,
                                    // the earlier serials and summaries remain written while the
                                    // order itself stays not issued.
                                    await db.SaveChangesAsync();
                                }
                                else if (doSerial.PackingSerialId != null)
                                {
                                    // This branch mirrors the picking branch step for step but
                                    // reaches the picking serial through the packing serial. Any
                                    // change to the issuing rules must be made in both branches.
                                    doSerial.a_packing_serial.a_picking_serial.IsIssued = true;
                                    doSerial.a_packing_serial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                    doSerial.a_packing_serial.a_picking_serial.IssuedDate = DateTime.Now;

                                    // Issued quantity again comes from the underlying item
                                    // serial's Qty, not from package counts.
                                    doSerial.a_packing_serial.a_picking_serial.a_picking_detail.IssuedQty += doSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty;
                                    doSerial.a_packing_serial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += doSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty;

                                    var pick = doSerial.a_packing_serial.a_picking_serial.a_picking_detail.a_picking;
                                    // This applies the same picking completion check as above: any
                                    // detail with remaining quantity keeps the picking open.
                                    if (!pick.IsIssued)
                                    {
                                        var pendingIssue = pick.a_picking_detail.Any(x => x.Qty - x.IssuedQty > 0);
                                        if (!pendingIssue)
                                        {
                                            pick.IsIssued = true;
                                            pick.IssuedBy = _userService.GetUserId();
                                            pick.IssuedDate = DateTime.Now;
                                        }
                                        db.Entry(pick).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // The same order-level completion check applies, reached
                                    // through the packing serial's picking.
                                    if (!pick.a_order.IsIssued)
                                    {
                                        var pendingIssue = pick.a_order.a_order_detail.Any(x => x.Qty - x.IssuedQty > 0);
                                        if (!pendingIssue)
                                        {
                                            pick.a_order.IsIssued = true;
                                            pick.a_order.IssuedBy = _userService.GetUserId();
                                            pick.a_order.IssuedDate = DateTime.Now;
                                        }
                                        db.Entry(pick).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    // Stock is reduced at warehouse, bin, zone and company level
                                    // using the item serial behind the packing record.
                                    InventoryHelper.UpdateWarehouseSummary(doSerial.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -doSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateBinSummary(doSerial.a_packing_serial.a_picking_serial.a_item_serial.BinId, doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -doSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateZoneSummary(doSerial.a_packing_serial.a_picking_serial.a_item_serial.a_bin.ZoneId, doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -doSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(doSerial.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId.Value, doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId.Value, -doSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                    // The bin transaction shares the call's transactionId and
                                    // records pallet package counts just as the picking branch
                                    // does.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Issuance", doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, (doSerial.a_packing_serial.a_picking_serial.a_item_serial.IsPallet ? doSerial.a_packing_serial.a_picking_serial.a_item_serial.Packages.Value: 0), doSerial.a_packing_serial.a_picking_serial.a_item_serial.BinId, null, doSerial.a_packing_serial.a_picking_serial.a_item_serial.Qty, warehouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Issuance, doSerial.DeliveryOrderSerialId, null);

                                    // Transfer orders put the item in transit here as well,
                                    // matching the picking branch.
                                    doSerial.a_packing_serial.a_picking_serial.a_item_serial.IsIssued = true;
                                    if (order.a_order.IsTransfer)
                                    {
                                        doSerial.a_packing_serial.a_picking_serial.a_item_serial.IsReceived = false;
                                        doSerial.a_packing_serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                    }

                                    // Nested contents of a packed pallet are flagged through the
                                    // same recursive helper.
                                    if (doSerial.a_packing_serial.a_picking_serial.a_item_serial.IsPallet)
                                    {
                                        UpdatePallet(doSerial.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                    }
                                    db.Entry(doSerial).State = System.Data.Entity.EntityState.Modified;

                                    // Each packed serial is also saved individually.
                                    await db.SaveChangesAsync();
                                }
                            }
                        }

                        // The order is marked issued after all serials, including any skipped
                        // rows, have been processed.
                        order.IsIssued = true;
                        order.IssuedBy = _userService.GetUserId();
                        // IssuedDate is copied from the last serial of the last detail, using the
                        // picking serial's date or the packing serial's picking serial's date.
                        // This requires at least one detail whose last serial exists, otherwise
                        // LastOrDefault yields null and the access throws.
                        order.IssuedDate = order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId != null ? order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate : order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate;
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                        // This final save persists only the order's own flags; serial-level work
                        // was already saved inside the loop.
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = $"Order: {issueList.OrderNo} successfully issued";
                        // The original request payload is stored with the action name, after the
                        // database work has succeeded.
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), issueList, _userService.GetUsername(), "UpdateDeliveryOrderByDoc");
                    }
                    else
                    {
                        // Reached when no active, unissued, uncancelled order with this reference
                        // exists in the resolved warehouse.
                        resp.Success = false;
                        resp.Message = $"Order: {issueList.OrderNo} not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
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
                    Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Issues only the delivery-order serials listed in the request by their
        /// DeliveryOrderSerialId, delegating all database work to
        /// Issuance.UpdateDeliveryOrderBySerials. Only DeliveryOrder access is accepted, and no
        /// warehouse lookup is made here.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        [HttpPost]
        [Route("UpdateDeliveryOrderBySerials")]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials(JsonItemSerialList issueList)
        {
            // The batch response reports a single message for the whole list.
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = GetType().Name.Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderBySerials"
            };

            // The same DeliveryOrder-only access rule applies as in UpdateDeliveryOrderByDoc.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DeliveryOrder.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Caller identity and IP are passed down so the logic layer can stamp and log the
                // issuance. ItemSerialList must not be null, since Select is called on it
                // directly.
                Issuance.UpdateDeliveryOrderBySerials(_userService.GetUserId(), _userService.GetUsername(), _userService.GetUserCompanyId(), HttpContext.Connection.RemoteIpAddress.ToString(), issueList.ItemSerialList.Select(x => x.DeliveryOrderSerialId).ToList());

                // Success is set once the Issuance call returns without throwing; no result from
                // that call is inspected here.
                resp.Success = true;
                resp.Message = $"Issuance done successfully";
                // The payload is stored under the action name after the issuance call completes.
                _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), issueList, _userService.GetUsername(), "UpdateDeliveryOrderBySerials");
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);

        }        

        /// <summary>
        /// Records delivery of an order that has already been issued and not yet delivered. It
        /// stores the base64 signature and an optional proof image, sets the delivered flags and
        /// logs the completion for the warehouse's company.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        [HttpPut]
        [Route("CompleteDeliveryOrderByDoc")]
        public async Task<JsonResult> CompleteDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            // As elsewhere, the response carries only Success and Message.
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = GetType().Name.Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CompleteDeliveryOrderByDoc"
            };

            // Delivery completion uses DeliveryOrder access only.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DeliveryOrder.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The resolved warehouse both filters the order and supplies the company id
                    // used for the completion log.
                    var warehouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {issueList.Warehouse.Code} not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                        }

                        return new JsonResult(resp);
                    }

                    // The company is taken from the warehouse's entity group, not from the caller,
                    // so the completion log is filed under the warehouse owner.
                    var compId = warehouse.a_entity.a_entity_group.CompanyId;

                    // Requires IsIssued true and IsDelivered false, so an order can only be
                    // delivered after issuing and only once; a repeat call reports "not found".
                    var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == issueList.OrderNo && x.a_order.WarehouseId == warehouse.WarehouseId && x.IsActive && x.IsIssued && !x.IsDelivered && !x.IsCancelled);
                    if (order != null)
                    {
                        // Save POD
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // Signature is mandatory: Convert.FromBase64String throws on a null value
                        // or on text that is not valid base64, before any flag is changed.
                        order.Signature = Convert.FromBase64String(issueList.Signature);
                        // Image is optional, and an empty or null value leaves any existing Proof
                        // untouched.
                        if (!string.IsNullOrEmpty(issueList.Image))
                        {
                            order.Proof = Convert.FromBase64String(issueList.Image);   
                        }
                        // Delivered flags use the caller's id and the server's local time.
                        order.IsDelivered = true;
                        order.DeliveredBy = _userService.GetUserId();
                        order.DeliveredDate = DateTime.Now;
                        // This completion entry is logged on every success, unlike the error logs,
                        // which depend on EnableDebugMode.
                        Logger.Log(compId, GetType().Name.Replace("Controller", string.Empty), "Delivery Order Completed [Order No: " + order.DeliveryRefNo + "]");
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                        // The signature, proof and delivered flags are written in one save.
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = $"Order: {issueList.OrderNo} successfully delivered";
                        // The request payload is stored with the action name after the save
                        // succeeds.
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), issueList, _userService.GetUsername(), "CompleteDeliveryOrderByDoc");
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = $"Order: {issueList.OrderNo} not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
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
                    Logger.Log(_userService.GetUserCompanyId(), GetType().Name.Replace("Controller", string.Empty), $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Flags every child serial whose ParentSerialId equals serialId as issued, and for
        /// transfers also as in transit, then recurses into children that are themselves pallets.
        /// Example: pallet A holding pallet B holding item C marks B, then the nested call marks C.
        /// Recursion ends when no children remain, so the parent links must not form a loop.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsTransfer)
        {
            // Each call, including each recursive one, opens and disposes its own context, so
            // these saves are independent of the caller's context.
            using (var db = new CyrivelDataEntities())
            {
                // Every a_item_serial row is materialised before filtering by ParentSerialId in
                // memory, so the filter runs in LINQ to Objects rather than in the database.
                var childSerials = db.a_item_serial.ToList().Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    // Both branches set IsIssued. Only transfers additionally clear IsReceived and
                    // set IsTransferTransit, matching what the caller applies to the parent
                    // serial.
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

                    // Each child is saved before descending, so a nested pallet's flags are
                    // written before its own contents are visited.
                    db.SaveChanges();
                    // Only children that are pallets themselves trigger a deeper call, passing the
                    // same IsTransfer value down every level.
                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsTransfer);
                    }
                }
            }
        }
    }
}
