/*
 * Three receiving endpoints for discrepancy orders in a warehouse: one lists open orders, one
 * lists the serials still to be received or put away for chosen orders, and one records serials as
 * received into the warehouse's staging bin. Each endpoint follows the same path: an ACL check for
 * the caller, then a check that the warehouse resolved from the request belongs to the caller's
 * company, then the work, with every failure turned into a JSON response with Success false and a
 * message. The IsReceiving flag on the query chooses between the receiving view (not yet received)
 * and the put-away view (received but not put away). The lists from the first two endpoints give
 * the order numbers and serials that a client sends back to the update endpoint. Error logging
 * happens only when the company has debug mode on.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Lists the discrepancy orders in a warehouse that are still open for the stage chosen by
        /// query.IsReceiving. Each order is returned with only its reference number, creation date
        /// and remark.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDiscrepancyOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDiscrepancyOrdersByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            // A new logger is built for each request and tagged with the controller, the action,
            // the caller's IP and the username, so every log line from this call can be traced to
            // it.
            LogHelper Logger = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllDiscrepancyOrdersByLoc" };
            try
            {
                // The ACL check uses the user, the company, the Access action on the Receiving
                // controller and the client IP. When it fails, the method answers "Not
                // authenticated!" and never touches the database.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // A warehouse that exists but belongs to another company is handled the
                        // same way as one that does not exist. Both get the "not found" reply, so
                        // no data from another company is returned.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse != null && wareHouse.a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId())
                        {
                            List<a_discrepancy> discrepancyOrders = null;
                            // Receiving mode keeps only orders that are active and not received,
                            // put away, closed or cancelled. Put-away mode drops the IsReceived
                            // and IsClosed conditions, so orders that are fully received or closed
                            // still qualify as long as they are not put away or cancelled.
                            if (query.IsReceiving)
                            {
                                discrepancyOrders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();
                            }
                            else
                            {
                                discrepancyOrders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                            }
                            if (discrepancyOrders != null)
                            {
                                List<JsonItemOrder> pl = new List<JsonItemOrder>();
                                // In receiving mode every order found by the query is listed. In
                                // put-away mode an order is also filtered by its serials, because
                                // an order that has received nothing yet has nothing to put away.
                                if (query.IsReceiving)
                                {
                                    foreach (a_discrepancy po in discrepancyOrders)
                                    {
                                        JsonItemOrder poj = new JsonItemOrder { OrderNo = po.DiscrepancyRefNo, CreatedDate = po.CreatedDate, Remark = po.Remark };
                                        pl.Add(poj);

                                    }
                                }
                                else
                                {
                                    // An order is listed once when one of its detail lines holds a
                                    // received but not put-away serial.
                                    foreach (a_discrepancy po in discrepancyOrders)
                                    {
                                        // The detail lines are copied with ToList before the loop.
                                        // Each line is then checked through its own serial
                                        // collection.
                                        foreach (a_discrepancy_detail d in po.a_discrepancy_detail.ToList())
                                        {
                                            // Example: an order with two lines, where the first
                                            // line's serials are all unreceived and the second has
                                            // one serial with IsReceived true and IsPutaway false.
                                            // The first line gives false, the second gives true,
                                            // and the order is added once.
                                            bool validToList = d.a_discrepancy_serial.Any(x => x.IsReceived && !x.IsPutaway);
                                            if (validToList)
                                            {
                                                JsonItemOrder poj = new JsonItemOrder { OrderNo = po.DiscrepancyRefNo, CreatedDate = po.CreatedDate, Remark = po.Remark };
                                                pl.Add(poj);
                                                // The break stops the scan of the remaining detail
                                                // lines, so an order with several qualifying lines
                                                // still shows up only once in the list.
                                                break;
                                            }
                                        }
                                    }
                                }
                                // An empty list is still a success. A warehouse with no matching
                                // orders returns Success true and no entries.
                                resp.Orders = pl;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No orders found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try, including database errors, becomes a failed
                // response carrying the exception message. The HTTP result is still a normal
                // JsonResult.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// For each order number in orderQuery.OrderList, returns the serials that can be handled
        /// next: unreceived serials in receiving mode, or received but not put-away serials in
        /// put-away mode. Serials from all the listed orders are merged into a single list.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiDiscrepancyOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDiscrepancyOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            LogHelper Logger = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiDiscrepancyOrderSerials" };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(orderQuery.Warehouse);
                        // This guard returns early, unlike the nested form used by the list
                        // endpoint. The null-conditional on Warehouse means a request without a
                        // warehouse gets a "not found" message with an empty code instead of
                        // another error at this point.
                        if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + orderQuery.Warehouse?.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Every discrepancy order in the warehouse is loaded once. Each requested
                        // order number is then looked up in memory rather than with one query per
                        // number.
                        List<a_discrepancy> discrepancyOrders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId).ToListAsync();
                        List<JsonItemSerial> sl = new List<JsonItemSerial>();
                        foreach (string orderNo in orderQuery.OrderList)
                        {
                            var discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsCancelled);
                            // In receiving mode an order that is already received still passes
                            // this lookup, because IsReceived is not part of it. That lets the
                            // check below reject it with a specific message instead of "Order not
                            // found".
                            if (orderQuery.IsReceiving)
                            {
                                discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsClosed && !x.IsCancelled);
                            }
                            else
                            {
                                discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
                            }
                            if (discrepancyOrder != null)
                            {
                                if (orderQuery.IsReceiving)
                                {
                                    // One order in the list that has already finished receiving
                                    // makes the whole request fail. The serials gathered for
                                    // earlier orders are discarded.
                                    if (discrepancyOrder.IsReceived)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed receiving";
                                        return new JsonResult(resp);
                                    };
                                }
                                else
                                {
                                    if (discrepancyOrder.IsPutaway)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed putaway";
                                        return new JsonResult(resp);
                                    };
                                }
                                List<a_discrepancy_detail> discrepancyOrderDetails = null;
                                // A detail line is included only if it still has quantity left for
                                // the stage. Example: DiscrepancyQty 5 and ReceivedQty 3 leave 2
                                // to receive, so the line is included in receiving mode. In
                                // put-away mode, ReceivedQty 3 and PutawayQty 3 leave 0, so the
                                // line is skipped.
                                if (orderQuery.IsReceiving)
                                {
                                    discrepancyOrderDetails = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive && x.DiscrepancyQty - x.ReceivedQty > 0).ToList();
                                }
                                else
                                {
                                    discrepancyOrderDetails = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive && x.ReceivedQty - x.PutawayQty > 0).ToList();
                                }
                                if (discrepancyOrderDetails != null)
                                {
                                    foreach (a_discrepancy_detail order_detail in discrepancyOrderDetails)
                                    {
                                        List<a_discrepancy_serial> discrepancyOrderSerials = null;
                                        // Serials are filtered by the same stage. Receiving takes
                                        // active serials that are neither received nor put away,
                                        // and put-away takes active serials that are received and
                                        // not yet put away.
                                        if (orderQuery.IsReceiving)
                                        {
                                            discrepancyOrderSerials = order_detail.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && !x.IsReceived).ToList();
                                        }
                                        else
                                        {
                                            discrepancyOrderSerials = order_detail.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && x.IsReceived).ToList();
                                        }

                                        if (discrepancyOrderSerials != null)
                                        {
                                            foreach (a_discrepancy_serial s in discrepancyOrderSerials)
                                            {
                                                // A delivery-order serial reaches its item serial in
                                                // one of two ways: directly through a picking serial
                                                // when PickingSerialId is set, or otherwise through
                                                // a packing serial and then its picking serial.
                                                // Serial, EPC, quantity, item code, description and
                                                // UOM all come from the item serial on whichever
                                                // path applies. IsPackage and PackageSerial depend
                                                // only on PackingSerialId.
                                                JsonItemSerial sn = new JsonItemSerial
                                                {
                                                    OrderNo = discrepancyOrder.DiscrepancyRefNo,
                                                    SerialNo = s.a_delivery_order_serial.PickingSerialId != null ? s.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial : s.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                    EpcNo = s.a_delivery_order_serial.PickingSerialId != null ? s.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC : s.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                    Qty = s.a_delivery_order_serial.PickingSerialId != null ? s.a_delivery_order_serial.a_picking_serial.a_item_serial.Qty : s.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                    ItemMasterCode = s.a_delivery_order_serial.PickingSerialId != null ? s.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Code : s.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                    Description = s.a_delivery_order_serial.PickingSerialId != null ? s.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Description : s.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                    ItemUomCode = s.a_delivery_order_serial.PickingSerialId != null ? s.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_uom.Code : s.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                    IsPackage = s.a_delivery_order_serial.PackingSerialId != null ? true : false,
                                                    PackageSerial = s.a_delivery_order_serial.PackingSerialId != null ? s.a_delivery_order_serial.a_packing_serial.a_packing.PackingSerial : null,
                                                };
                                                sl.Add(sn);
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                                // An order number that does not match an eligible order stops the
                                // request at once. The serials collected for earlier order numbers
                                // are not returned.
                                resp.Success = false;
                                resp.Message = "Order not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }

                        // Success is set only after every requested order has been resolved. An
                        // empty OrderList therefore gives Success true with an empty SerialNos
                        // list.
                        resp.Success = true;
                        resp.SerialNos = sl;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Marks the submitted serials as received against their discrepancy orders, moves each
        /// item serial into the warehouse's staging bin, and updates the warehouse, bin, zone and
        /// item summaries and the serial history. Once every detail line is covered, the order
        /// itself is flagged as received.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            LogHelper Logger = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDiscrepancyOrderReceiving" };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        //Prepare the lists
                        db.Configuration.AutoDetectChangesEnabled = false;
                        List<JsonItemSerial> serialList = receivingList.ItemSerialList;
                        // These whole tables are loaded into memory, and all later lookups in this
                        // method are in-memory LINQ over these lists, not database queries.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        List<a_discrepancy> discrepancyOrders = await db.a_discrepancy.ToListAsync();
                        List<a_packing> packages = await db.a_packing.ToListAsync();
                        List<a_picking_serial> pickingSerials = await db.a_picking_serial.ToListAsync();

                        a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                        if (wareHouse != null && wareHouse.a_entity.a_entity_group.CompanyId == _userService.GetUserCompanyId())
                        {
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                            if (serialList != null)
                            {
                                // All serials in one request share this transaction id. It is the
                                // local time to the millisecond as seventeen digits, with no
                                // separators, and it groups their history rows written by
                                // UpdateSerialBinTransaction.
                                string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                // The first pass checks every submitted serial before any change
                                // is made. An unknown order, or a serial that is not active, not
                                // yet received and sitting in a bin of the warehouse on the
                                // discrepancy's delivery order, rejects the whole batch with
                                // nothing written.
                                foreach (JsonItemSerial serial in serialList)
                                {
                                    a_discrepancy checkOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsCancelled);
                                    if (checkOrder == null || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == false && x.IsActive == true && x.a_bin.a_zone.WarehouseId == checkOrder.a_delivery_order.a_order.WarehouseId))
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
                                // The second pass makes the changes. Saves happen per serial
                                // inside this loop, so an error that returns early here leaves the
                                // serials already processed saved.
                                foreach (JsonItemSerial serial in serialList)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Discrepancy Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                                    }

                                    // Orders are matched by reference, warehouse and active,
                                    // uncancelled state; a missing order stops the whole request
                                    // with an error before any serial is saved.
                                    a_discrepancy discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsCancelled);
                                    if (discrepancyOrder != null)
                                    {
                                        // The staging bin is looked up again for each serial. If
                                        // it cannot be resolved, the request stops with "Receiving
                                        // bin not found".
                                        int? stagingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false);
                                        if (stagingBinId != null)
                                        {
                                            // This uses the same match as the first pass: a serial
                                            // number or, when given, an EPC match, on an active
                                            // and unreceived item serial. Because sn.IsReceived is
                                            // set to true further down, a serial listed twice in
                                            // the same request is not found the second time and
                                            // ends the loop with "Serial not found".
                                            a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == false && x.IsActive == true && x.a_bin.a_zone.WarehouseId == discrepancyOrder.a_delivery_order.a_order.WarehouseId);
                                            if (sn != null)
                                            {
                                                // The first active detail line for the serial's item
                                                // that still has quantity to receive is chosen.
                                                // Example: two lines for the same item, the first
                                                // with DiscrepancyQty 4 and ReceivedQty 4, the
                                                // second with 6 and 2. The first is skipped and the
                                                // second is used. If no line qualifies, the serial
                                                // is passed over without an error.
                                                a_discrepancy_detail discrepancyOrderDetail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive && x.DiscrepancyQty - x.ReceivedQty > 0);
                                                if (discrepancyOrderDetail != null)
                                                {
                                                    a_discrepancy_serial discrepancySerial;
                                                    // The client's IsPackage flag decides the link to
                                                    // follow. A loose serial is matched through the
                                                    // delivery-order serial's picking serial, and a
                                                    // packaged serial through its packing serial's
                                                    // picking serial. The null-conditional makes entries
                                                    // without that link simply fail to match.
                                                    if (!serial.IsPackage)
                                                    {
                                                        discrepancySerial = discrepancyOrderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                                    }
                                                    else
                                                    {
                                                        discrepancySerial = discrepancyOrderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                                    }

                                                    if (discrepancySerial != null)
                                                    {
                                                        // The discrepancy serial is stamped as received by
                                                        // the current user, and the serial's own quantity is
                                                        // added to the detail's ReceivedQty. That running
                                                        // total is what later decides whether the line and
                                                        // the order are complete.
                                                        discrepancySerial.IsReceived = true;
                                                        discrepancySerial.ReceivedDate = DateTime.Now;
                                                        discrepancySerial.ReceivedBy = _userService.GetUserId();
                                                        discrepancySerial.a_discrepancy_detail.ReceivedQty += sn.Qty;
                                                        db.Entry(discrepancySerial).State = EntityState.Modified;
                                                        // This save runs per serial.
                                                        await db.SaveChangesAsync();

                                                        // Receiving moves the item serial out of any earlier
                                                        // state. It becomes received and is no longer
                                                        // picked, issued or in transfer transit.
                                                        sn.IsReceived = true;
                                                        sn.ReceivedDate = DateTime.Now;
                                                        sn.ReceivedBy = _userService.GetUserId();
                                                        sn.IsPicked = false;
                                                        sn.IsIssued = false;
                                                        sn.IsTransferTransit = false;
                                                        // The old bin is saved before the move so that the
                                                        // history entry below can record both the source bin
                                                        // and the destination bin.
                                                        int fromBinId = sn.BinId;

                                                        // The staging bin is looked up with the same
                                                        // arguments that passed the null check above.
                                                        sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false).Value;
                                                        // DetectChanges has to run before the reference load
                                                        // so that the context sees the new BinId. The bin
                                                        // load then brings the staging bin in, and the zone,
                                                        // warehouse and company used by the summary updates
                                                        // are read from that new bin.
                                                        db.ChangeTracker.DetectChanges();
                                                        db.Entry(sn).Reference(x => x.a_bin).Load();
                                                        //Update warehouse summary
                                                        InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        //Update bin summary
                                                        InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        //Update zone summary
                                                        InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        //Update item summary
                                                        InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                        //Update item history
                                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet == true ? sn.Packages.Value : 0, fromBinId, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.DISCREPANCY, discrepancySerial.DiscrepancySerialId);

                                                        // This log line is written on every successful
                                                        // receipt, whether or not debug mode is on. It
                                                        // records the serial, quantity, SKU, UOM and order
                                                        // reference.
                                                        Logger.Log(compId, "Discrepancy Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");
                                                        // For a pallet, receiving and the move to the
                                                        // staging bin are also applied at pallet level,
                                                        // using the item serial id and the new bin id.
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


                                        // This check runs after every serial, not once per order,
                                        // so an order is closed as soon as its last open quantity
                                        // is received. Example: one line with DiscrepancyQty 10
                                        // and ReceivedQty 6; receiving a serial with Qty 4 raises
                                        // ReceivedQty to 10, no line has a positive remainder, and
                                        // the order is flagged received. The check looks at every
                                        // detail line, active or not.
                                        bool validToCompleteReceiving = discrepancyOrder.a_discrepancy_detail.Any(x => (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                        if (!validToCompleteReceiving)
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
                                // The final save persists the changes not already written per
                                // serial, such as the item serial updates and the order's received
                                // flag. It runs only after every serial has been processed without
                                // an early return.
                                db.ChangeTracker.DetectChanges();
                                await db.SaveChangesAsync();
                                resp.Success = true;
                                resp.Message = "Serials have done receiving";
                            }
                            else
                            {
                                // A request whose ItemSerialList is null ends here with "No items
                                // found". An empty, non-null list instead passes both loops and is
                                // reported as a success.
                                resp.Success = false;
                                resp.Message = "No items found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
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
            }
            catch (Exception ex)
            {
                // An exception thrown part-way through, for example from the summary helpers, is
                // reported as a failed response. Any per-serial saves made before it remain in the
                // database.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }
    }
}
