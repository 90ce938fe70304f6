/*
 * Lists open discrepancy orders for a warehouse and expands chosen discrepancy orders into the
 * serials they still hold, through two PUT endpoints. Both take a JsonOrderQuery whose IsReceiving
 * flag picks one of two stages: receiving (serials not yet received) or putaway (serials received
 * but not yet put away). The OrderNo values returned by the list endpoint are DiscrepancyRefNo
 * values, which is what the serial endpoint matches against OrderList. Each endpoint checks the
 * ACL, opens its own CyrivelDataEntities context, and returns a response carrying Success and
 * Message. Failures are logged only when the user's company has EnableDebugMode set.
 */
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using JsonDataClass;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Cyrivel.Core;
using System.Transactions;
using MongoDB.Driver;
using MQTTnet.Protocol;
using Microsoft.AspNetCore.Http;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Requires both the [Authorize] attribute and the AclHelper check below, which is keyed on
        /// user, company, the Receiving action, the Orders controller and client IP.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDiscrepancyOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDiscrepancyOrdersByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemOrdersResponse();
            // Built before the try block so the catch handler can log with the same controller,
            // IP, user and action context.
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetAllDiscrepancyOrdersByLoc)
            };
            try
            {
                // A failed ACL check does not throw; it falls to the else branch and returns
                // Success false with "Not authenticated!".
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Receiving.ToString(),  ControllerType.Orders.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The context stays open for the whole method because the putaway branch reads
                    // a_discrepancy_detail and a_discrepancy_serial navigation collections after
                    // the query has run.
                    using (var db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        List<a_discrepancy> orders = null;
                        // An unknown warehouse ends the request early, and the message echoes the
                        // requested warehouse code.
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Receiving mode wants orders where nothing has finished yet, so it also
                        // excludes received and closed orders. Putaway mode keeps received and
                        // closed orders as long as they are not fully put away.
                        if (query.IsReceiving)
                        {
                            orders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();
                        }
                        else
                        {
                            orders = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                        }
                        
                        if (orders != null)
                        {
                            var listOrders = new List<JsonItemOrder>();
                            // In receiving mode every order that passed the filter is returned as
                            // is.
                            if (query.IsReceiving)
                            {
                                foreach (var item in orders)
                                {
                                    var receivedOrder = new JsonItemOrder
                                    {
                                        OrderNo = item.DiscrepancyRefNo,
                                        CreatedDate = item.CreatedDate,
                                        Remark = item.Remark,
                                    };
                                    listOrders.Add(receivedOrder);
                                }
                            }
                            else
                            {
                                // In putaway mode an order is listed only if at least one of its
                                // details has a serial that is received but not put away. For
                                // example, an order whose serials are all still unreceived is left
                                // out even though the order itself passed the filter.
                                foreach (var order in orders)
                                {
                                    foreach (var discrepancyDetail in order.a_discrepancy_detail.ToList())
                                    {
                                        if (discrepancyDetail.a_discrepancy_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                        {
                                            var receivedOrder = new JsonItemOrder
                                            {
                                                OrderNo = order.DiscrepancyRefNo,
                                                CreatedDate = order.CreatedDate,
                                                Remark = order.Remark,
                                            };
                                            listOrders.Add(receivedOrder);
                                            // Stops scanning the remaining details once one match
                                            // is found, so each order appears at most once in the
                                            // list.
                                            break;
                                        }
                                    }
                                }
                            }
                            // An empty list still counts as success; the client gets Success true
                            // with no orders.
                            resp.Orders = listOrders;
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
        /// Returns one JsonItemSerial per outstanding serial across all order numbers in OrderList,
        /// in request order. It is all or nothing: one bad order number discards whatever was
        /// collected for earlier ones.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiDiscrepancyOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDiscrepancyOrderSerials(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetMultiDiscrepancyOrderSerials)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Receiving.ToString(), ControllerType.Orders.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Loads every a_discrepancy row once, across all warehouses, and then
                        // matches each requested order number in memory rather than querying per
                        // order.
                        var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                        var serialList = new List<JsonItemSerial>();
                        foreach (var orderNo in orderQuery.OrderList)
                        {
                            var discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsCancelled);
                            // The receiving filter does not exclude received orders, so a received
                            // order is still found here and then rejected with a specific message
                            // below instead of "Order not found".
                            if (orderQuery.IsReceiving)
                            {
                                discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive &&!x.IsPutaway && !x.IsClosed && !x.IsCancelled);
                            }
                            else
                            {
                                discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
                            }
                            if (discrepancyOrder != null)
                            {
                                if (orderQuery.IsReceiving)
                                {
                                    // Returns right away without logging, even in debug mode, and
                                    // without any serials gathered so far.
                                    if (discrepancyOrder.IsReceived)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed receiving";
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    if (discrepancyOrder.IsPutaway)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Selected order/orders completed putaway";
                                        return new JsonResult(resp);
                                    }
                                }
                               
                                List<a_discrepancy_detail> discrepancyDetails = null;
                                // Keeps only details with quantity still outstanding for the
                                // stage. For example, DiscrepancyQty 10 and ReceivedQty 7 leaves 3
                                // to receive, so the detail is kept. ReceivedQty 7 and PutawayQty
                                // 7 leaves 0 to put away, so that detail is skipped in putaway
                                // mode.
                                if (orderQuery.IsReceiving)
                                {
                                    discrepancyDetails = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive && x.DiscrepancyQty - x.ReceivedQty > 0).ToList();
                                }
                                else
                                {
                                    discrepancyDetails = discrepancyOrder.a_discrepancy_detail.Where(x => x.IsActive && x.ReceivedQty - x.PutawayQty > 0).ToList();
                                }
                                if (discrepancyDetails != null)
                                {
                                    foreach (var discrepancyDetail in discrepancyDetails)
                                    {
                                        List<a_discrepancy_serial> discrepancySerials = null;
                                        // The serial filter mirrors the quantity filter:
                                        // unreceived serials for receiving, received ones for
                                        // putaway. Put-away serials are excluded in both modes.
                                        if(orderQuery.IsReceiving)
                                        {
                                            discrepancySerials = discrepancyDetail.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && !x.IsReceived).ToList();
                                        }
                                        else
                                        {
                                            discrepancySerials = discrepancyDetail.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && x.IsReceived).ToList();
                                        }

                                        if (discrepancySerials != null)
                                        {
                                            foreach (var discrepancySerial in discrepancySerials)
                                            {
                                                // Every serial field comes from the underlying
                                                // a_item_serial. When the delivery order serial has
                                                // a PickingSerialId, it is reached through that
                                                // picking serial. Otherwise it is reached through
                                                // the packing serial's own picking serial. IsPackage
                                                // and PackageSerial depend only on PackingSerialId,
                                                // so a row with both ids set takes its item data
                                                // from the picking path but is still flagged as a
                                                // package.
                                                var itemSerial = new JsonItemSerial
                                                {
                                                    OrderNo = discrepancyOrder.DiscrepancyRefNo,
                                                    SerialNo = discrepancySerial.a_delivery_order_serial.PickingSerialId != null ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                    EpcNo = discrepancySerial.a_delivery_order_serial.PickingSerialId != null ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                    Qty = discrepancySerial.a_delivery_order_serial.PickingSerialId != null ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.Qty : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                    ItemMasterCode = discrepancySerial.a_delivery_order_serial.PickingSerialId != null ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Code : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                    Description = discrepancySerial.a_delivery_order_serial.PickingSerialId != null ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Description : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                    ItemUomCode= discrepancySerial.a_delivery_order_serial.PickingSerialId != null ? discrepancySerial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_uom.Code : discrepancySerial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                    IsPackage = discrepancySerial.a_delivery_order_serial.PackingSerialId != null ? true : false,
                                                    PackageSerial = discrepancySerial.a_delivery_order_serial.PackingSerialId != null ? discrepancySerial.a_delivery_order_serial.a_packing_serial.a_packing.PackingSerial : null
                                                };
                                                serialList.Add(itemSerial);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A number in OrderList that matches no active, uncancelled, not
                                // put-away order aborts the whole request.
                                resp.Success = false;
                                resp.Message = "Order not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }
                        // Reached only when every requested order number resolved, and also when
                        // OrderList is empty, which gives Success true with no serials.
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
            // The same JsonResult is used for the success, ACL failure and exception paths; only
            // the early exits above return elsewhere.
            return new JsonResult(resp);
        }
    }
}
