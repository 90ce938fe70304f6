/*
 * Serves the handheld receiving flow: listing open receiving orders with their lines and printed
 * serials, creating and amending orders from integration payloads, pairing new serials ad hoc, and
 * receiving and putting away serials that arrive on transfer delivery orders or discrepancy
 * orders. Each action fills a LogHelper and checks AclHelper.hasApiAccess for an action and
 * controller type before any data work. The pairing, transfer and discrepancy write actions move
 * serials to a staging or chosen bin, post quantity deltas through InventoryHelper and record
 * serial transactions under one timestamp id per request. Pallets pass their changes to child
 * serials through UpdatePalletReceiving and UpdatePalletBin.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core;
using Cyrivel.Core.Development;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Development;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Rennotra
{
    /// <summary>
    /// Actions resolve under api/v2/rennotra/Receiving, because the [controller] token takes the
    /// class name without its Controller suffix. IgnoreApi keeps every action out of the API
    /// explorer, so the SwaggerOperation summaries below do not appear in the generated Swagger
    /// document.
    /// </summary>
    [Route("api/v2/rennotra/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Gives each action the caller's name, id, company id and company settings. Where an
        /// action filters by company or stamps CreatedBy, UpdatedBy, ReceivedBy or similar fields,
        /// the value comes from here and not from the request body.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Only the user service is injected. Every action and pallet helper creates its own
        /// CyrivelDataEntities context and disposes it at the end of its using block, so no context
        /// outlives a call.
        /// </summary>
        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists receiving orders that are active and not yet received, closed or cancelled, in the
        /// slim JsonItemOrder shape. IsCompleted in the reply carries the entity's IsGenerated
        /// flag, not IsReceived, which is false for every order this filter lets through.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns authentication token after successful login")]
        [Route("GetAllReceivingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrders()
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            // Fields are set one by one after construction. In this action Log is called only on
            // an error path and only when the company has EnableDebugMode on, so a normal read
            // leaves no log entry.
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetAllReceivingOrders";

            // Reads need ActionType.Normal on ControllerType.Receiving. A refused check produces
            // no HTTP error status. The body carries Success false and the text Not
            // authenticated!, so clients must inspect Success.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    // All four state flags are filtered in the database query. An order that is
                    // received but still open, or closed but not received, is therefore left out.
                    List<a_receiving> orderList = await db.a_receiving.Where(x => x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    // ToListAsync returns a list even when no row matches, so an empty result
                    // lands in this branch and replies Success true with an empty Orders list.
                    if (orderList != null)
                    {
                        List<JsonItemOrder> orders = new List<JsonItemOrder>();
                        foreach (var item in orderList)
                        {
                            // One JsonItemOrder is built per entity. OrderId is not filled here,
                            // unlike GetAllReceivingOrdersByLoc, so the reference number is the
                            // only key the client gets back.
                            var newOrder = new JsonItemOrder
                            {
                                OrderNo = item.ReceivingRefNo,
                                CreatedDate = item.CreatedDate,
                                Remark = item.Remark,
                                IsClosed = item.IsClosed,
                                IsCompleted = item.IsGenerated,
                                IsPosted = item.IsPosted
                            };

                            orders.Add(newOrder);
                        }

                        resp.Orders = orders;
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Fetches one open order of the caller's company by its reference number. The list's state
        /// flags apply here too, so a received, closed or cancelled order replies No order found
        /// and gets no separate message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrder(string orderNo)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetReceivingOrder";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    // The company id is read into a local before the query because LINQ to
                    // Entities cannot translate a call to the service method inside the
                    // expression. A plain captured value becomes a query parameter.
                    var userCompanyId = _userService.GetUserCompanyId();
                    // Reference number, company and the open-state flags must all match. Only
                    // header fields go into the reply, so the order's lines are not touched.
                    a_receiving order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsClosed && !x.IsCancelled);
                    if (order != null)
                    {

                        JsonItemOrder respOrder = new JsonItemOrder
                        {
                            OrderNo = order.ReceivingRefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                            IsClosed = order.IsClosed,
                            IsCompleted = order.IsGenerated,
                            IsPosted = order.IsPosted
                        };

                        resp.Order = respOrder;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Fetches one order by reference number within a warehouse taken from the query payload.
        /// The order filter leaves out IsClosed, so a closed order that is not yet received is
        /// still returned, with IsClosed true in the reply.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetReceivingOrderByLoc";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    // The warehouse is resolved from the payload's Warehouse object before any
                    // order query. An unknown warehouse therefore ends the request with its own
                    // message and debug log.
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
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

                    // The order must sit in that warehouse and be active, not received and not
                    // cancelled. wareHouse.WarehouseId is captured and sent as a parameter value.
                    a_receiving order = await db.a_receiving.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId && x.ReceivingRefNo == query.OrderNo && x.IsActive && !x.IsReceived && !x.IsCancelled);
                    if (order != null)
                    {
                        JsonItemOrder respOrder = new JsonItemOrder
                        {
                            OrderNo = order.ReceivingRefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                            IsClosed = order.IsClosed,
                            IsCompleted = order.IsGenerated,
                            IsPosted = order.IsPosted
                        };

                        resp.Order = respOrder;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the outstanding lines of one order of the caller's company. The query does not
        /// filter IsReceived, so a received order is still found and then answered with the
        /// completed-receiving message, not Order not found.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetails(string orderNo)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetReceivingOrderDetails";


            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    a_receiving order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (order != null)
                    {

                        // Splits the found order into two cases. A received order replies with a
                        // completed message and no details, and an open order lists its lines.
                        if (!order.IsReceived)
                        {
                            // Lines come from the order's a_receiving_detail navigation property
                            // while the context is still open. Only active lines with Qty above
                            // ReceivedQty are kept, so Qty 10 with ReceivedQty 7 stays and Qty 10
                            // with ReceivedQty 10 is dropped.
                            List<a_receiving_detail> orderDetails = order.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0).ToList();
                            // Where plus ToList yields a list even when nothing is outstanding, so
                            // an active order with no remaining quantity replies Success true with
                            // an empty Details list.
                            if (orderDetails != null)
                            {
                                List<JsonItemOrderDetails> details = new List<JsonItemOrderDetails>();
                                foreach (var item in orderDetails)
                                {
                                    // OrderQty is sent as the quantity still to receive, not the
                                    // ordered total. For Qty 10 and ReceivedQty 7 it is 3, and
                                    // ReceivedQty 7 travels alongside, so the total can be rebuilt
                                    // as 3 + 7.
                                    var newDetail = new JsonItemOrderDetails
                                    {
                                        OrderNo = order.ReceivingRefNo,
                                        OrderQty = item.Qty - item.ReceivedQty,
                                        GeneratedQty = item.GeneratedQty,
                                        ReceivedQty = item.ReceivedQty,
                                        DiscrepancyQty = item.DiscrepancyQty,
                                        ItemMasterId = item.a_item_master.ItemMasterId,
                                        ItemMasterCode = item.a_item_master.Code,
                                        Description = item.a_item_master.Description,
                                        ItemUomCode = item.a_item_uom.Code,
                                        ItemUomId = item.a_item_uom.ItemUomId,
                                        Remark = item.Remark,
                                        LineNo = item.LineNo
                                    };

                                    details.Add(newDetail);
                                }

                                resp.Details = details;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Details not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order/orders completed receiving";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";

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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Flattens the serials of every outstanding line of one order into a single list. The
        /// order filter leaves out IsClosed, so a closed but unreceived order still lists its
        /// pending serials.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderSerials(string orderNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetReceivingOrderSerials";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    a_receiving order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.CompanyId == userCompanyId && x.IsActive && !x.IsReceived && !x.IsCancelled);
                    if (order != null)
                    {

                        // Lines are selected as in GetReceivingOrderDetails: active, with Qty
                        // above ReceivedQty. Serials on a fully received line are not listed even
                        // if some of them are still pending.
                        List<a_receiving_detail> orderDetails = order.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0).ToList();
                        if (orderDetails != null)
                        {
                            List<JsonItemSerial> serialNos = new List<JsonItemSerial>();
                            foreach (var item in orderDetails)
                            {
                                // A serial is listed only if it is active and printed, and not yet
                                // received, put away or marked as a discrepancy. A serial whose
                                // IsPrinted flag is false stays hidden even on an outstanding
                                // line.
                                List<a_receiving_serial> orderSerials = item.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                if (orderSerials != null)
                                {
                                    foreach (var serial in orderSerials)
                                    {
                                        // Qty is taken from the receiving-serial row. Serial
                                        // number, EPC, SKU, description and UOM come from the
                                        // linked item serial and its master rows. ItemSerialId is
                                        // not filled in this shape.
                                        var newDetail = new JsonItemSerial
                                        {
                                            SerialNo = serial.a_item_serial.Serial,
                                            EpcNo = serial.a_item_serial.EncodedEPC,
                                            Qty = serial.Qty,
                                            ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                            Description = serial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                        };

                                        serialNos.Add(newDetail);
                                    }
                                }
                            }

                            // Serials from all lines go into one flat list, with no grouping by
                            // line. An order with nothing pending replies Success true with an
                            // empty list.
                            resp.Success = true;
                            resp.SerialNos = serialNos;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";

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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Selection is delegated to Receiving.GetReceivingOrderSerials with the whole query and
        /// true, and this action only shapes the result. Unlike the single-order version, each
        /// entry also carries ItemSerialId, Weight and Remarks.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerials(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetMultiReceivingOrderSerials";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The helper is called synchronously. Nothing in this async method is awaited, so
                // the whole selection runs on the request thread.
                List<a_receiving_serial> orderSerials = Receiving.GetReceivingOrderSerials(query, true);
                // Success is set to true as soon as access passes, before any result check, so an
                // empty selection still replies as a success.
                resp.Success = true;
                resp.SerialNos = orderSerials.Select(x => new JsonItemSerial()
                {
                    ItemSerialId = x.a_item_serial.ItemSerialId,
                    SerialNo = x.a_item_serial.Serial,
                    EpcNo = x.a_item_serial.EncodedEPC,
                    Qty = x.Qty,
                    ItemMasterCode = x.a_item_serial.a_item_master.Code,
                    Description = x.a_item_serial.a_item_master.Description,
                    ItemUomCode = x.a_item_serial.a_item_uom.Code,
                    Weight = x.a_item_serial.Weight,
                    Remarks = x.a_item_serial.Remark
                }).ToList();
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Gathers printed, pending serials for several orders of one vendor in the caller's
        /// company, narrowed to the SKU and UOM pairs in DetailList. The first requested order that
        /// is missing, closed, cancelled or already received ends the request with an error and
        /// drops the serials gathered so far.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByVendor")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            // The logged action name is GetMultiReceivingOrderSerialsByCode.
            // GetMultiReceivingOrderSerialsGroupByVendor and GetMultiReceivingOrderSerialsByCode
            // use the same string.
            Logger.Action = "GetMultiReceivingOrderSerialsByCode";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    // The vendor is the first active one whose code equals orderQuery.Vendor. No
                    // other field takes part in the match.
                    a_vendor vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.IsActive && x.Code == orderQuery.Vendor);
                    if (vendor == null)
                    {
                        resp.Success = false;
                        resp.Message = "Vendor: " + orderQuery.Vendor + " not found";
                        // A vendor miss returns without a debug log, unlike the order misses
                        // further down.
                        return new JsonResult(resp);
                    }

                    var userCompanyId = _userService.GetUserCompanyId();
                    // Loads every order of this vendor in the caller's company, whatever its
                    // state. The open-state checks for each requested number then run in memory in
                    // the loop.
                    List<a_receiving> orderList = await db.a_receiving.Where(x => x.VendorId == vendor.VendorId && x.CompanyId == userCompanyId).ToListAsync();

                    List<JsonItemSerial> serialNos = new List<JsonItemSerial>();

                    // Orders are handled in the sequence the client sent. A number listed twice is
                    // processed twice, and its serials appear twice in the reply.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        // A closed, cancelled or inactive order counts as not found. A received
                        // one is found and then rejected with the completed message below.
                        a_receiving order = orderList.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                        if (order != null)
                        {
                            if (!order.IsReceived)
                            {
                                // Each DetailList entry names a SKU and UOM pair. A line matches
                                // only when both codes agree and it still has quantity to receive.
                                // The same pair listed twice adds that line's serials twice, and
                                // an empty DetailList adds nothing for the order without raising
                                // an error.
                                foreach (var detail in orderQuery.DetailList)
                                {
                                    List<a_receiving_detail> orderDetails = order.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0 && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();
                                    if (orderDetails != null)
                                    {
                                        foreach (var item in orderDetails)
                                        {
                                            // Same serial filter as the single-order action:
                                            // active and printed, and not received, put away or
                                            // flagged as a discrepancy.
                                            List<a_receiving_serial> orderSerials = item.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                            if (orderSerials != null)
                                            {
                                                foreach (var serial in orderSerials)
                                                {
                                                    var newDetail = new JsonItemSerial
                                                    {
                                                        SerialNo = serial.a_item_serial.Serial,
                                                        EpcNo = serial.a_item_serial.EncodedEPC,
                                                        Qty = serial.Qty,
                                                        ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                        Description = serial.a_item_serial.a_item_master.Description,
                                                        ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                                    };

                                                    serialNos.Add(newDetail);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }

                                // Returning here drops every serial collected for earlier orders
                                // in the list. The reply holds only the error.
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }
                    }

                    // Reached only when every requested order passed. An empty OrderList reaches
                    // it at once and replies Success true with no serials.
                    resp.Success = true;
                    resp.SerialNos = serialNos;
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Same selection as the by-vendor action, but across every vendor of the caller's company,
        /// with results keyed by each order's vendor code in a dictionary. No vendor from the query
        /// narrows the orders here.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsGroupByVendor")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsGroupByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialByVendorResponse resp = new JsonItemSerialByVendorResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetMultiReceivingOrderSerialsByCode";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    // Loads every receiving order of the caller's company in any state. The
                    // per-number state checks happen in memory below.
                    List<a_receiving> orderList = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync();

                    Dictionary<string, List<JsonItemSerial>> serialNos = new Dictionary<string, List<JsonItemSerial>>();

                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        a_receiving order = orderList.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                        if (order != null)
                        {
                            // An order with no vendor is grouped under a blank code, so all
                            // vendorless orders in one request share a single bucket.
                            string vendorCode = order.a_vendor != null ? order.a_vendor.Code : "";

                            if (!order.IsReceived)
                            {
                                foreach (var detail in orderQuery.DetailList)
                                {
                                    List<a_receiving_detail> orderDetails = order.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0 && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();
                                    if (orderDetails != null)
                                    {
                                        foreach (var item in orderDetails)
                                        {
                                            List<a_receiving_serial> orderSerials = item.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                            if (orderSerials != null)
                                            {
                                                foreach (var serial in orderSerials)
                                                {
                                                    var newDetail = new JsonItemSerial
                                                    {
                                                        SerialNo = serial.a_item_serial.Serial,
                                                        EpcNo = serial.a_item_serial.EncodedEPC,
                                                        Qty = serial.Qty,
                                                        ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                        Description = serial.a_item_serial.a_item_master.Description,
                                                        ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                                    };

                                                    // The first serial for a vendor creates its list and
                                                    // later ones append to it, across orders. Two orders
                                                    // of vendor V that contribute 3 and 2 serials give
                                                    // serialNos[V] 5 entries.
                                                    if (serialNos.ContainsKey(vendorCode))
                                                    {
                                                        serialNos[vendorCode].Add(newDetail);
                                                    }
                                                    else
                                                    {
                                                        List<JsonItemSerial> serials = new List<JsonItemSerial>();
                                                        serials.Add(newDetail);
                                                        serialNos.Add(vendorCode, serials);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }

                                // As in the by-vendor action, this return drops the dictionary
                                // built so far. The reply holds only the error.
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }
                    }

                    resp.Success = true;
                    resp.SerialNos = serialNos;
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates a receiving order and its lines from an integration payload. Checks run in a
        /// fixed sequence: payload, order number, warehouse, document type, details, duplicate
        /// number, then each line's SKU and UOM. The header and all lines are written in a single
        /// SaveChangesAsync, so an unknown SKU or UOM on any line returns before anything is
        /// stored.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> CreateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "CreateReceivingOrderDoc";

            // Creating an order needs only ActionType.Normal on Receiving, the same permission the
            // read actions check.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    if (order != null)
                    {
                        // The number must be non-empty. Null and empty are both refused with Order
                        // number not found.
                        if (!String.IsNullOrEmpty(order.OrderNo))
                        {
                            a_warehouse wareHouse = StandardHelper.GetWarehouse(order.Warehouse);
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }
                            // The new order's company comes from the warehouse's entity group, not
                            // from the caller's session.
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            // Only Generate and Stock pass. This check runs after the warehouse
                            // lookup, so a payload with both an unknown warehouse and a bad type
                            // reports the warehouse.
                            if (order.DocType != ReceivingDocType.Generate &&
                                order.DocType != ReceivingDocType.Stock)
                            {
                                resp.Success = false;
                                resp.Message = string.Format("Document type: {0} not found", order.DocType);
                                return new JsonResult(resp);
                            }

                            if (order.OrderDetails != null)
                            {
                                // Every item master and UOM row is loaded once, so each detail
                                // line is matched in memory and not with a query per line.
                                List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();
                                List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();
                                // The duplicate check spans all companies and warehouses. Any
                                // active, non-cancelled order with this number blocks creation,
                                // while a cancelled or inactive order lets the number be used
                                // again.
                                a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && !x.IsCancelled && x.IsActive);
                                if (receivingOrder != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving order: " + order.OrderNo + " already created";
                                    return new JsonResult(resp);
                                }

                                // IsAutoGenerated is set to true for every order made here.
                                // CreatedDate is the server's local time from DateTime.Now.
                                receivingOrder = new a_receiving
                                {
                                    ReceivingRefNo = order.OrderNo,
                                    CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
                                    WarehouseId = wareHouse.WarehouseId,
                                    DocType = order.DocType.ToString(),
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = _userService.GetUserId(),
                                    Remark = order.Remark,
                                    IsAutoGenerated = true
                                };
                                // The header is added before the lines. Lines attached to its
                                // a_receiving_detail collection are then written with it in the
                                // same save.
                                db.a_receiving.Add(receivingOrder);

                                foreach (var orderDetail in order.OrderDetails)
                                {
                                    // The SKU is the first active item master with this code. A
                                    // miss returns before the save, so no part of the order is
                                    // stored.
                                    a_item_master itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                    if (itemMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                        return new JsonResult(resp);
                                    }

                                    // The UOM must belong to the matched SKU. The same UOM code
                                    // under another SKU does not match.
                                    a_item_uom uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                    if (uomMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                        return new JsonResult(resp);
                                    }

                                    // Entries for the same SKU and UOM merge into one line.
                                    // Payload entries of 4 and 6 for one pair give a single line
                                    // with Qty 10, because the second entry finds the line the
                                    // first one added to the in-memory collection.
                                    a_receiving_detail receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                    if (receivingDetail == null)
                                    {
                                        // LineNo is the count of active lines already in the
                                        // collection plus one, so new lines are numbered 1, 2, 3
                                        // in payload order. A merged entry does not take a number.
                                        receivingDetail = new a_receiving_detail
                                        {
                                            ReceivingId = receivingOrder.ReceivingId,
                                            ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = uomMaster.ItemUomId,
                                            Qty = orderDetail.OrderQty,
                                            LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = _userService.GetUserId()
                                        };

                                        receivingOrder.a_receiving_detail.Add(receivingDetail);
                                    }
                                    else
                                    {
                                        // A repeated pair adds its OrderQty to the existing line,
                                        // so the line ends with the sum of every entry sent for
                                        // that pair.
                                        receivingDetail.Qty = receivingDetail.Qty + orderDetail.OrderQty;
                                    }
                                }

                                // One save writes the header and every line. A database error here
                                // propagates out of the action and does not fill resp.
                                await db.SaveChangesAsync();

                                // This log call is not gated by EnableDebugMode, so every created
                                // order leaves an entry.
                                Logger.Log(compId, "Receiving", "Order Creared [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order details not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        // The success text Order created has a leading space. With debug mode on,
                        // it is also logged under an Error: prefix.
                        resp.Success = true;
                        resp.Message = " Order created";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order information not found";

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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Amends, closes or cancels an existing receiving order according to UpdateType. The order
        /// must match number, document type and warehouse and be active, not cancelled, not closed
        /// and not yet generated. Any other order replies not found, so a generated or closed order
        /// cannot be changed here.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "UpdateReceivingOrderDoc";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    if (order != null)
                    {
                        // The warehouse must exist. It also fixes which warehouse the order is
                        // searched in, and which company the change logs are written under.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(order.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (order.DocType != ReceivingDocType.Generate &&
                                order.DocType != ReceivingDocType.Stock)
                        {
                            resp.Success = false;
                            resp.Message = string.Format("Document type: {0} not found", order.DocType);

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        // DocType is compared as a string, matching the enum name that
                        // CreateReceivingOrderDoc stores through ToString.
                        a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.DocType == order.DocType.ToString() && !x.IsCancelled && x.IsActive && !x.IsGenerated && x.WarehouseId == wareHouse.WarehouseId && !x.IsClosed);
                        if (receivingOrder == null)
                        {
                            resp.Success = false;
                            resp.Message = "Receiving order: " + order.OrderNo + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        if (!String.IsNullOrEmpty(order.OrderNo))
                        {
                            // Update replaces the remark and adds quantities, and it does not set
                            // an existing line to the sent value. A line at Qty 10 updated with
                            // OrderQty 5 becomes 15.
                            if (order.UpdateType == UpdateType.Update)
                            {
                                receivingOrder.Remark = order.Remark;
                                receivingOrder.UpdatedDate = DateTime.Now;
                                receivingOrder.UpdatedBy = _userService.GetUserId();

                                // The header is marked Modified explicitly. Automatic change
                                // detection is on in this action, so the line edits made below are
                                // saved as well.
                                db.Entry(receivingOrder).State = EntityState.Modified;

                                if (order.OrderDetails != null)
                                {
                                    // The master tables are loaded only when details are sent. An
                                    // update without details changes just the remark and the audit
                                    // fields.
                                    List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();
                                    List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();


                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        // SKU and UOM are resolved as in creation. An unknown code
                                        // returns before the save, which discards the remark
                                        // change too.
                                        a_item_master itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                            return new JsonResult(resp);
                                        }

                                        a_item_uom uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                            return new JsonResult(resp);
                                        }

                                        a_receiving_detail receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                        if (receivingDetail == null)
                                        {
                                            receivingDetail = new a_receiving_detail
                                            {
                                                ReceivingId = receivingOrder.ReceivingId,
                                                ItemMasterId = itemMaster.ItemMasterId,
                                                ItemUomId = uomMaster.ItemUomId,
                                                Qty = orderDetail.OrderQty,
                                                LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = _userService.GetUserId()
                                            };

                                            // New lines go in through the DbSet and link to the
                                            // existing order by its ReceivingId. That id holds a
                                            // stored value here, because the order was loaded from
                                            // the database.
                                            db.a_receiving_detail.Add(receivingDetail);
                                        }
                                        else
                                        {
                                            receivingDetail.Qty = receivingDetail.Qty + orderDetail.OrderQty;

                                            //cancel order detail
                                            if (orderDetail.IsCancelled)
                                            {
                                                // A cancelled entry still adds its OrderQty to the
                                                // line before deactivating it. A cancellation for a
                                                // pair with no existing line creates a new active
                                                // line instead, because IsCancelled is read only in
                                                // this branch.
                                                receivingDetail.IsActive = false;
                                                receivingDetail.DeactivatedBy = _userService.GetUserId();
                                                receivingDetail.DeactivatedDate = DateTime.Now;
                                            }
                                        }
                                    }
                                }

                                // One save covers the header, new lines, quantity changes and
                                // cancellations.
                                await db.SaveChangesAsync();

                                Logger.Log(compId, "Receiving", "Order Updated [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else if (order.UpdateType == UpdateType.Close)
                            {
                                // Close marks the header. Then, line by line, it deactivates lines
                                // that received nothing, and deactivates every unreceived serial
                                // of every line together with its item serial.
                                receivingOrder.IsClosed = true;
                                receivingOrder.ClosedBy = _userService.GetUserId();
                                receivingOrder.ClosedDate = DateTime.Now;

                                db.Entry(receivingOrder).State = EntityState.Modified;

                                //update serial info
                                foreach (var orderDetail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    // GeneratedQty minus ReceivedQty equals GeneratedQty exactly
                                    // when ReceivedQty is 0. Generated 8 and Received 0 give 8 ==
                                    // 8, so the line is deactivated. Received 3 gives 5, so the
                                    // line stays active.
                                    if ((orderDetail.GeneratedQty - orderDetail.ReceivedQty) == orderDetail.GeneratedQty)
                                    {
                                        //remove if all serial not received
                                        orderDetail.IsActive = false;
                                        orderDetail.DeactivatedBy = _userService.GetUserId();
                                        orderDetail.DeactivatedDate = DateTime.Now;

                                        db.Entry(orderDetail).State = EntityState.Modified;
                                    }

                                    if (orderDetail.a_receiving_serial != null)
                                    {
                                        // Pending serials are deactivated on every line, including
                                        // lines that stay active. A partly received line keeps its
                                        // received serials and loses the rest.
                                        foreach (var orderSerial in orderDetail.a_receiving_serial.Where(x => !x.IsReceived).ToList())
                                        {
                                            //Remove unreceved serials
                                            orderSerial.IsActive = false;
                                            orderSerial.DeactivatedBy = _userService.GetUserId();
                                            orderSerial.DeactivatedDate = DateTime.Now;

                                            // The item serial is changed through the navigation
                                            // property and is not marked Modified. It is still
                                            // saved, because automatic change detection is on in
                                            // this action.
                                            orderSerial.a_item_serial.IsActive = false;

                                            db.Entry(orderSerial).State = EntityState.Modified;
                                        }
                                    }

                                    // The save and the close log run inside the line loop, once
                                    // per line. The header changes are written with the first
                                    // line's save.
                                    await db.SaveChangesAsync();

                                    Logger.Log(compId, "Receiving", "Order Closed [Order No: " + receivingOrder.ReceivingRefNo + "]");
                                }
                            }
                            else if (order.UpdateType == UpdateType.Cancel)
                            {
                                // Cancel deactivates every line and every receiving serial of the
                                // order, whatever their received state, along with the linked item
                                // serials. It saves once after the loop.
                                receivingOrder.IsCancelled = true;
                                receivingOrder.CancelledBy = _userService.GetUserId();
                                receivingOrder.CancelledDate = DateTime.Now;

                                db.Entry(receivingOrder).State = EntityState.Modified;

                                //update serial info
                                foreach (var orderDetail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    orderDetail.IsActive = false;
                                    orderDetail.DeactivatedBy = _userService.GetUserId();
                                    orderDetail.DeactivatedDate = DateTime.Now;

                                    db.Entry(orderDetail).State = EntityState.Modified;

                                    if (orderDetail.a_receiving_serial != null)
                                    {
                                        foreach (var detail in orderDetail.a_receiving_serial.ToList())
                                        {
                                            //remove all
                                            detail.IsActive = false;
                                            detail.DeactivatedBy = _userService.GetUserId();
                                            detail.DeactivatedDate = DateTime.Now;

                                            // Received item serials are deactivated as well. No
                                            // InventoryHelper totals are adjusted in this branch.
                                            detail.a_item_serial.IsActive = false;

                                            db.Entry(detail).State = EntityState.Modified;
                                        }
                                    }
                                }

                                await db.SaveChangesAsync();

                                Logger.Log(compId, "Receiving", "Order Cancelled [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else
                            {
                                // An UpdateType outside Update, Close and Cancel returns here
                                // before any save.
                                resp.Success = false;
                                resp.Message = "Update type: " + order.UpdateType + " not found";
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        // The reply reads Order created for update, close and cancel alike.
                        resp.Success = true;
                        resp.Message = " Order created";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order information not found";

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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists orders for a warehouse id through Receiving.GetReceivingOrders. IsReceiving, type,
        /// lastOrderId and orderPerLoad are passed on as sent, with the last two defaulting to 0,
        /// followed by true. Each entry carries OrderId, unlike GetAllReceivingOrders.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Updates session data if auto login selected")]
        [Route("GetAllReceivingOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc(bool IsReceiving, int WarehouseId, string type, int lastOrderId = 0, int orderPerLoad = 0)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetAllReceivingOrdersByLoc";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The helper is called synchronously, and this action awaits nothing.
                List<a_receiving> orderList = Receiving.GetReceivingOrders(WarehouseId, IsReceiving, type, lastOrderId, orderPerLoad, true);
                // Only a null list from the helper reports No orders found. An empty list replies
                // as a success with no entries.
                if (orderList != null)
                {
                    resp.Orders = orderList.Select(x => new JsonItemOrder()
                            {
                                OrderId = x.ReceivingId,
                                OrderNo = x.ReceivingRefNo,
                                CreatedDate = x.CreatedDate,
                                Remark = x.Remark,
                                IsClosed = x.IsClosed,
                                IsCompleted = x.IsGenerated,
                                IsPosted = x.IsPosted
                            }).ToList();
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
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Shapes lines from Receiving.GetReceivingOrderDetails(query, true, true) into JsonDetail
        /// rows that add remaining and display quantities.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery query)
        {
            JsonDetailResponse resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetMultiReceivingOrderDetails";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                List<a_receiving_detail> orderDetailsList = Receiving.GetReceivingOrderDetails(query, true, true);

                // An empty list is treated like null. Both give a completed message and not a
                // success.
                if (orderDetailsList != null && orderDetailsList.Count > 0)
                {
                    // RemainingQty is Qty minus ReceivedQty, RemainingGenerated is Qty minus
                    // GeneratedQty, and DisplayQty divides the remaining quantity by the UOM
                    // Multiplier. Qty 24, ReceivedQty 12, GeneratedQty 18 and Multiplier 6 give
                    // RemainingQty 12, RemainingGenerated 6 and DisplayQty 2.
                    resp.Details = orderDetailsList.Select(x => new JsonDetail()
                    {
                        DetailId = x.ReceivingDetailId,
                        OrderQty = x.Qty,
                        RemainingQty = (x.Qty - x.ReceivedQty),
                        RemainingGenerated = (x.Qty - x.GeneratedQty),
                        Multiplier = x.a_item_uom.Multiplier,
                        DisplayQty = (x.Qty - x.ReceivedQty) / x.a_item_uom.Multiplier,
                        GeneratedQty = x.GeneratedQty,
                        ReceivedQty = x.ReceivedQty,
                        DiscrepancyQty = x.DiscrepancyQty,
                        ItemMasterId = x.a_item_master.ItemMasterId,
                        ItemMasterCode = x.a_item_master.Code,
                        Description = x.a_item_master.Description,
                        ItemUomId = x.a_item_uom.ItemUomId,
                        ItemUomCode = x.a_item_uom.Code,
                        CtnNo = x.CtnNumber,
                        IsRfid = x.a_item_master.TrackByRFID,
                        Remark = x.Remark,
                        LineNo = x.LineNo
                    }).ToList();
                    resp.Success = true;
                }
                else
                {
                    // The message follows the query flags, with IsUnpair checked first, then
                    // IsReceiving, and otherwise pairing. Nothing is logged on this path, even in
                    // debug mode.
                    resp.Success = false;
                    if (query.IsUnpair)
                    {
                        resp.Message = "Selected order compeleted unpair";
                    }
                    else if (query.IsReceiving)
                    {
                        resp.Message = "Selected order/orders compeleted receivibg";
                    }
                    else
                    {
                        resp.Message = "Selected order compeleted pairing";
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Gated by the Picking action and controller types and logged under Picking, yet it
        /// returns receiving lines for the detail ids listed in details.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetReceivingOrderDetailsBySku")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderDetailsBySku(string details)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Picking";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetReceivingOrderDetailsBySku";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // details is split on commas and each part is parsed with int.Parse, so 4,7,9
                // becomes [4, 7, 9]. A non-numeric part, including one left empty by doubled
                // commas, throws FormatException before the helper runs.
                List<a_receiving_detail> orderDetailsList = Receiving.GetDetailsByCode(details.Split(",").Select(int.Parse).ToList());
                if (orderDetailsList != null & orderDetailsList.Count > 0)
                {
                    resp.Success = true;
                    // The mapping matches GetMultiReceivingOrderDetails, except that
                    // RemainingGenerated is not filled and the element type is
                    // JsonItemOrderDetails.
                    resp.Details = orderDetailsList.Select(x => new JsonItemOrderDetails()
                    {
                        DetailId = x.ReceivingDetailId,
                        OrderQty = x.Qty,
                        RemainingQty = (x.Qty - x.ReceivedQty),
                        Multiplier = x.a_item_uom.Multiplier,
                        DisplayQty = (x.Qty - x.ReceivedQty) / x.a_item_uom.Multiplier,
                        GeneratedQty = x.GeneratedQty,
                        ReceivedQty = x.ReceivedQty,
                        DiscrepancyQty = x.DiscrepancyQty,
                        ItemMasterId = x.a_item_master.ItemMasterId,
                        ItemMasterCode = x.a_item_master.Code,
                        Description = x.a_item_master.Description,
                        ItemUomId = x.a_item_uom.ItemUomId,
                        ItemUomCode = x.a_item_uom.Code,
                        CtnNo = x.CtnNumber,
                        IsRfid = x.a_item_master.TrackByRFID,
                        Remark = x.Remark,
                        LineNo = x.LineNo
                    }).ToList();
                }
                else
                {
                    // No message is set and nothing is logged for an empty result.
                    resp.Success = false;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns serials chosen by Receiving.GetReceivingOrderSerialsByDetail(query, true). Each
        /// is tagged with its detail id, item serial id and receiving-serial id.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByCode")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByCode(JsonOrderQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetMultiReceivingOrderSerialsByCode";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                List<a_receiving_serial> orderSerialList = Receiving.GetReceivingOrderSerialsByDetail(query, true);
                // An empty result is a failure here, unlike GetMultiReceivingOrderSerials, which
                // reports success on an empty result.
                if (orderSerialList.Count > 0)
                {
                    resp.Success = true;
                    // DisplayQty divides the serial's Qty by its UOM Multiplier, so Qty 12 with
                    // Multiplier 6 shows 2.
                    resp.SerialNos = orderSerialList.Select(x => new JsonSerial()
                    {
                        DetailId = x.ReceivingDetailId,
                        ItemSerialId = x.a_item_serial.ItemSerialId,
                        ReceivingSerialId = x.ReceivingSerialId,
                        SerialNo = x.a_item_serial.Serial,
                        EpcNo = x.a_item_serial.EncodedEPC,
                        Qty = x.Qty,
                        DisplayQty = x.Qty / x.a_item_serial.a_item_uom.Multiplier,
                        ItemMasterCode = x.a_item_serial.a_item_master.Code,
                        Description = x.a_item_serial.a_item_master.Description,
                        ItemUomCode = x.a_item_serial.a_item_uom.Code
                    }).ToList();
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Serials not found!";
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Hands receipt of the scanned serials to Receiving.UpdateRennotraReceiving. Then, if the
        /// company's EnableSupportSystem parameter is on, it posts an Inbound event through POCApi.
        /// The reply is success once the helper returns, and an exception from the helper
        /// propagates out of the action.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrder(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "UpdateReceivingOrder";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The helper gets company id, user id, username and client IP along with the
                // payload. Nothing it might return is read.
                Receiving.UpdateRennotraReceiving(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
                 
                // The flag is read for the caller's company on every request.
                var isSupportUrlExist = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.EnableSupportSystem);
                if (isSupportUrlExist)
                {
                    try
                    {
                        POCApi api = new POCApi();
                        // The post carries one EPC, taken from receivingList.ItemSerial. Entries
                        // in ItemSerialList are not included.
                        LeatherWare postData = new LeatherWare
                        {
                            line = "Inbound",
                            process = "Inbound",
                            EPCs =  new List<string> { receivingList.ItemSerial.EpcNo }
                        };
                        // The response is not inspected. Because the catch is empty, a failed post
                        // leaves the reply unchanged.
                        var support = await api.Posting(_userService.GetUserCompanyId(), _userService.GetUserId(), "Inbound", postData);
                    }
                    catch (Exception)
                    {

                    }
                }

                resp.Success = true;
                resp.Message = "Serials have done receiving";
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates new received item serials ad hoc for one SKU and UOM, places each in the
        /// warehouse's receiving staging bin and raises the totals. A number that already exists as
        /// an active serial stops the batch before any serial is created. Otherwise serials are
        /// saved and totalled one at a time.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreatePairingSerial")]
        [HttpPost]
        public async Task<JsonResult> CreatePairingSerial(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "CreatePairingSerial";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Normal.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = receivingList.ItemSerialList;

                    // Every item serial is loaded, so the existence check below runs in memory
                    // over the whole table.
                    List<a_item_serial> serialMasters = await db.a_item_serial.ToListAsync();

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        // The receiving staging bin is resolved once to fail early. Each new
                        // serial resolves it again in its initializer, with the same arguments.
                        int? receivingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true);
                        if (receivingBinId != null)
                        {

                            // SKU and UOM come from the single Master entry, so every serial of
                            // one request is paired to the same product.
                            a_item_master itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemMasterCode && x.IsActive);
                            if (itemMaster != null)
                            {
                                a_item_uom uomMaster = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemUomCode && x.IsActive && x.ItemMasterId == itemMaster.ItemMasterId);
                                if (uomMaster != null)
                                {
                                    // One 17-digit timestamp, year through milliseconds, groups
                                    // every serial of this batch under one transaction id.
                                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                    // Finds the first submitted serial whose number already exists
                                    // as an active item serial. Only Serial is compared, and two
                                    // equal numbers inside the same request both pass.
                                    JsonItemSerial existingSerial = serialList.FirstOrDefault(s => serialMasters.Any(x => x.Serial == s.SerialNo && x.IsActive));
                                    if (existingSerial != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + existingSerial.SerialNo + " already exists";

                                        return new JsonResult(resp);
                                    }
                                    foreach (var serial in serialList)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Pairing Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                                        }

                                        //create serial
                                        a_item_serial newSerial = new a_item_serial
                                        {
                                            Serial = serial.SerialNo,
                                            EncodedEPC = serial.SerialNo,
                                            Qty = serial.Qty,
                                            IsReceived = true,
                                            ReceivedBy = _userService.GetUserId(),
                                            ReceivedDate = DateTime.Now,
                                            BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true).Value,
                                            ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = uomMaster.ItemUomId,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = DateTime.Now,
                                            PrintedCount = 0,
                                            IsActive = true
                                        };

                                        // The new serial gets its own number as EncodedEPC,
                                        // IsReceived true and the staging bin. IsPallet is not set
                                        // in the initializer.
                                        db.a_item_serial.Add(newSerial);

                                        // Each serial is saved before its totals and transaction
                                        // are written. Serials saved before a later failure stay
                                        // created and totalled.
                                        await db.SaveChangesAsync();

                                        //Update summary
                                        InventoryHelper.UpdateWarehouseSummary(StandardHelper.GetWarehouseIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                        // Totals rise by the new serial's Qty at warehouse, bin,
                                        // zone and company level. The warehouse, zone and company
                                        // are looked up from the bin id through StandardHelper,
                                        // not through navigation properties.
                                        InventoryHelper.UpdateBinSummary(newSerial.BinId, newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                        InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                        InventoryHelper.UpdateItemMasterSummary(StandardHelper.GetCompanyIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                        // The transaction passes the new serial id both as the
                                        // serial and as the trailing id, with type
                                        // PairedReceiveAdHocSerialAdded and label Ad-Hoc Pairing.
                                        InventoryHelper.UpdateSerialTransaction(transactionId, "Ad-Hoc Pairing", newSerial.ItemSerialId, newSerial.IsPallet ? newSerial.Packages.Value : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.PairedReceiveAdHocSerialAdded, newSerial.ItemSerialId);
                                    }

                                    resp.Success = true;
                                    resp.Message = "Serials have done receiving";
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Item UOM: " + receivingList.ReceivingDetail.ItemUomCode + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                                    }

                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Item code: " + receivingList.ReceivingDetail.ItemMasterCode + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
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
                                Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Receives serials arriving on transfer delivery orders into this warehouse's receiving
        /// staging bin. A first pass checks every scanned serial. A second pass marks each
        /// delivery-order serial received, updates the item serial's flags, raises the totals at
        /// its new location and records a bin transaction. The delivery order is then marked
        /// received once none of its lines has quantity left.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "UpdateDeliveryOrderReceiving";

            // Transfer receiving is gated by ActionType.Transfer on ControllerType.Transfer, not
            // by the Receiving permission.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(), ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    // Automatic change detection is off, so edits to tracked entities are seen
                    // only after DetectChanges or when an entry is marked Modified. The code
                    // relies on both at the points below.
                    db.Configuration.AutoDetectChangesEnabled = false;

                    List<JsonItemSerial> serialList = receivingList.ItemSerialList;

                    // Whole tables are read once. Every lookup in both passes below is LINQ over
                    // these in-memory lists.
                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                    List<a_delivery_order> deliveryOrders = await db.a_delivery_order.ToListAsync();
                    List<a_packing> packings = await db.a_packing.ToListAsync();
                    List<a_picking_serial> pickedSerials = await db.a_picking_serial.ToListAsync();

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        // One timestamp id covers every serial received in this request.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (JsonItemSerial serial in serialList)
                        {
                            // In the first pass, each serial's delivery order must be active, not
                            // cancelled and belong to a transfer order. A matching item serial,
                            // found by number or by EPC when one is sent, must be active, not
                            // received and still in the warehouse of that delivery order's
                            // a_order. The first failure returns before anything changes.
                            a_delivery_order checkOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);
                            if (checkOrder == null || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == checkOrder.a_order.WarehouseId))
                            {
                                resp.Success = false;
                                // The message names whichever check failed, and the delivery order
                                // is tested first.
                                resp.Message = checkOrder == null ? "Delivery order " + serial.OrderNo + " not found" : "Serial: " + serial.SerialNo + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }
                        }
                        foreach (JsonItemSerial serial in serialList)
                        {
                            a_delivery_order deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);
                            if (deliveryOrder != null)
                            {
                                // Resolved per serial. A warehouse with no receiving staging bin
                                // fails at its first serial, before any save.
                                int? receivingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true);
                                if (receivingBinId != null)
                                {
                                    // Matches as in the first pass. A serial listed twice passes
                                    // that pass both times, but its second occurrence finds it
                                    // already received in memory and returns not found after the
                                    // first occurrence was processed.
                                    a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == deliveryOrder.a_order.WarehouseId);
                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Transfer Receiving", "Serial Processing [Serial: " + sn.Serial + "]");
                                        }
                                        // Takes the first line of the delivery order for this SKU
                                        // with quantity left to receive, without comparing the
                                        // UOM. When no line has room, the serial is skipped
                                        // without an error.
                                        a_delivery_order_detail orderDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && (x.Qty - x.ReceivedQty) > 0);
                                        if (orderDetail != null)
                                        {
                                            a_delivery_order_serial pickedSerial;
                                            // IsPackage comes from the client and chooses the
                                            // link. A loose serial is found through its picking
                                            // serial, and a packaged one through the picking
                                            // serial behind its packing serial.
                                            if (!serial.IsPackage)
                                            {
                                                pickedSerial = orderDetail.a_delivery_order_serial.FirstOrDefault(y => !y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                pickedSerial = orderDetail.a_delivery_order_serial.FirstOrDefault(y => !y.IsReceived && !y.IsPutaway && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }

                                            // When no unreceived, not put away delivery-order
                                            // serial links to this item serial, the item serial is
                                            // left as it was and no error is reported.
                                            if (pickedSerial != null)
                                            {
                                                // The line's ReceivedQty rises by the serial's Qty.
                                                // A line with Qty 10 and ReceivedQty 4 plus a serial
                                                // of 3 reaches 7, leaving 3 to receive.
                                                pickedSerial.a_delivery_order_detail.ReceivedQty += sn.Qty;
                                                pickedSerial.IsReceived = true;
                                                pickedSerial.ReceivedBy = _userService.GetUserId();
                                                pickedSerial.ReceivedDate = DateTime.Now;

                                                // Marked Modified explicitly because detection is
                                                // off. The other edits of this step are registered
                                                // by the DetectChanges calls further on.
                                                db.Entry(pickedSerial).State = EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                //Update summary
                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;
                                                sn.IsReceived = true;

                                                // The bin id before the move is kept as the
                                                // transaction's from-bin.
                                                int originalBin = sn.BinId;
                                                int originalZone = sn.a_bin.ZoneId;
                                                int originalWarehouse = sn.a_bin.a_zone.WarehouseId;
                                                sn.BinId = receivingBinId.Value;
                                                // DetectChanges registers the flag and bin edits on
                                                // sn. The totals and the transaction below read the
                                                // location through sn.a_bin after this call.
                                                db.ChangeTracker.DetectChanges();
                                                // Only increases are posted here. Qty 3 adds 3 to
                                                // the staging bin, its zone and warehouse, and the
                                                // company, and nothing is subtracted from the
                                                // location the serial came from in this action.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                // The bin transaction runs from originalBin to the
                                                // staging bin, typed Received and keyed to the
                                                // delivery-order serial id. Packages is read only
                                                // for pallets.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originalBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Received, pickedSerial.DeliveryOrderSerialId);

                                                Logger.Log(compId, "Transfer Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");

                                                // For a pallet, the children are flagged received
                                                // first and then moved to the same staging bin. Each
                                                // helper runs in its own context.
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
                                            Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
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
                                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                                    }

                                    return new JsonResult(resp);
                                }

                                // Checked after each serial, including a skipped one. Once no line
                                // has Qty above ReceivedQty, the order is marked received. Lines
                                // at 10 of 10 and 5 of 5 complete it, while 9 of 10 keeps it open.
                                bool isPending = deliveryOrder.a_delivery_order_detail.Any(x => (x.Qty - x.ReceivedQty) > 0);
                                if (!isPending)
                                {
                                    deliveryOrder.IsReceived = true;
                                    deliveryOrder.ReceivedBy = _userService.GetUserId();
                                    deliveryOrder.ReceivedDate = DateTime.Now;

                                    db.Entry(deliveryOrder).State = EntityState.Modified;
                                    // Marked Modified and saved at once, so an order can complete
                                    // partway through a batch.
                                    await db.SaveChangesAsync();

                                    Logger.Log(compId, "Transfer Receiving", "Delivery Order Received [Order No: " + deliveryOrder.DeliveryRefNo + "]");
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }

                        }

                        // The final DetectChanges and save write edits still pending after the
                        // last per-serial save, such as the flags and bin of the last item serial.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Putaway into a bin given by number. BinCode is parsed with int.Parse and passed to
        /// Receiving.UpdateSerialBin, so a non-numeric code throws FormatException and no message
        /// is returned. The reply is success once the helper returns.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateSerialBin")]
        [HttpPost]
        public async Task<JsonResult> UpdateSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "UpdateSerialBin";

            // Gated by the Putaway permission, like the transfer and discrepancy putaway actions.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                Receiving.UpdateSerialBin(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), int.Parse(putawayList.BinCode), putawayList);
                resp.Success = true;
                resp.Message = "Serials have done putaway";
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Normal Putaway", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Puts received transfer serials into the bin named by BinCode. It marks their
        /// delivery-order serials put away, moves the location totals, and marks the delivery order
        /// put away once nothing received is left on it.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "UpdateDeliveryOrderSerialBin";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    // Detection is off, as in transfer receiving, so the same pattern of
                    // DetectChanges calls and explicit Modified states applies.
                    db.Configuration.AutoDetectChangesEnabled = false;

                    List<JsonItemSerial> serialList = putawayList.ItemSerialList;

                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                    List<a_delivery_order> deliveryOrders = await db.a_delivery_order.ToListAsync();
                    List<a_packing> packings = await db.a_packing.ToListAsync();

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // Here BinCode is a bin code looked up within this warehouse, whereas
                    // UpdateSerialBin parses it as a number.
                    a_bin bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }

                    if (serialList != null)
                    {
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (JsonItemSerial serial in serialList)
                        {
                            // The first pass rejects a serial only when its delivery order is
                            // found but no received, active item serial in this warehouse matches.
                            // A serial whose order is not found passes and is then skipped in the
                            // second loop, which has no branch for a missing order.
                            if (deliveryOrders.Any(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer) && !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId))
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return new JsonResult(resp);
                            }
                        }
                        foreach (JsonItemSerial serial in serialList)
                        {
                            a_delivery_order deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);
                            if (deliveryOrder != null)
                            {
                                // At this point the item serial must already be received and sit
                                // in this warehouse, which is the state transfer receiving leaves
                                // it in.
                                a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Transfer Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }

                                    // The line is matched by SKU and must have Qty above
                                    // PutawayQty. With no match, the serial is skipped without an
                                    // error.
                                    a_delivery_order_detail orderDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && (x.Qty - x.PutawayQty) > 0);
                                    if (orderDetail != null)
                                    {
                                        a_delivery_order_serial pickedSerial;
                                        if (!serial.IsPackage)
                                        {
                                            // The delivery-order serial must be received and not
                                            // yet put away.
                                            pickedSerial = orderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                        }
                                        else
                                        {
                                            pickedSerial = orderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                        }
                                        if (pickedSerial != null)
                                        {
                                            // PutawayQty on the line grows by the serial's Qty.
                                            pickedSerial.a_delivery_order_detail.PutawayQty += sn.Qty;
                                            pickedSerial.IsPutaway = true;
                                            pickedSerial.PutawayDate = DateTime.Now;
                                            pickedSerial.PutawayBy = _userService.GetUserId();

                                            db.Entry(pickedSerial).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            //update quant
                                            int originalBin = sn.BinId;
                                            int originalZone = sn.a_bin.ZoneId;
                                            // The move posts -Qty at the old bin, zone and
                                            // warehouse, then +Qty at the new ones. Qty 3 moved
                                            // from staging bin S to bin B gives -3 at S and +3 at
                                            // B, and the warehouse nets to zero because both bins
                                            // are in it. Company totals are not touched.
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                            // The second set of totals and the transaction read
                                            // the new location through sn.a_bin after
                                            // DetectChanges.
                                            sn.BinId = bin.BinId;
                                            db.ChangeTracker.DetectChanges();
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                            // The transaction runs from originalBin to the chosen
                                            // bin, typed Putaway and keyed to the delivery-order
                                            // serial id.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originalBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Putaway, pickedSerial.DeliveryOrderSerialId);

                                            Logger.Log(compId, "Transfer Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; Location: " + sn.a_bin.Code + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");

                                            if (sn.IsPallet)
                                            {
                                                // A pallet's children follow it into the bin.
                                                // UpdatePalletBin also settles their pending
                                                // receiving-serial putaways.
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }

                                // Completion is tested only for an order not yet put away that is
                                // received or closed. isCompleted is true while any line has
                                // ReceivedQty above PutawayQty. When it is false, the order is
                                // marked put away and saved.
                                if (!deliveryOrder.IsPutaway)
                                {
                                    if (deliveryOrder.IsReceived || deliveryOrder.IsClosed)
                                    {
                                        bool isCompleted = deliveryOrder.a_delivery_order_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);
                                        if (!isCompleted)
                                        {
                                            deliveryOrder.IsPutaway = true;
                                            deliveryOrder.PutawayDate = DateTime.Now;

                                            db.Entry(deliveryOrder).State = EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }
                                }
                            }
                        }

                        // Writes the edits still pending after the last per-serial save.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        resp.Success = true;
                        resp.Message = "Serials have done putaway";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists discrepancy orders of a warehouse. With IsReceiving set, it lists orders still to
        /// be received. Otherwise it lists orders not yet put away that have at least one serial
        /// received but not put away, each order listed once.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDiscrepancyOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDiscrepancyOrdersByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetAllDiscrepancyOrdersByLoc";

            // Discrepancy listing is gated by the Transfer permission.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(), ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    List<a_discrepancy> orderList = null;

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

                    // With IsReceiving, only orders not yet received, put away, closed or
                    // cancelled are read. Otherwise the query reads orders that are not put away
                    // or cancelled, received and closed ones included.
                    if (query.IsReceiving)
                    {
                        orderList = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();

                    }
                    else
                    {
                        orderList = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                    }

                    if (orderList != null)
                    {
                        List<JsonItemOrder> orders = new List<JsonItemOrder>();
                        if (query.IsReceiving)
                        {
                            // In receiving mode every fetched order is listed as it is.
                            foreach (var item in orderList)
                            {
                                var newOrder = new JsonItemOrder
                                {
                                    OrderNo = item.DiscrepancyRefNo,
                                    CreatedDate = item.CreatedDate,
                                    Remark = item.Remark
                                };

                                orders.Add(newOrder);
                            }
                        }
                        else
                        {
                            foreach (var order in orderList)
                            {
                                // In putaway mode an order is listed only if some line has a
                                // serial received but not put away. The break stops at the first
                                // such line, so each order appears once.
                                foreach (var item in order.a_discrepancy_detail.ToList())
                                {
                                    if (item.a_discrepancy_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                    {
                                        var newOrder = new JsonItemOrder
                                        {
                                            OrderNo = order.DiscrepancyRefNo,
                                            CreatedDate = order.CreatedDate,
                                            Remark = order.Remark
                                        };

                                        orders.Add(newOrder);
                                        break;
                                    }
                                }
                            }
                        }

                        resp.Orders = orders;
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the discrepancy serials of the requested orders that are waiting to be received
        /// (with IsReceiving) or waiting to be put away (otherwise). Each is tagged with its order
        /// number and, for packaged stock, its package serial. The first order that is missing or
        /// in the wrong state ends the request with only the error.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiDiscrepancyOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDiscrepancyOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "GetMultiDiscrepancyOrderSerials";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(), ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    // Every discrepancy order is loaded once, and each requested number is matched
                    // against this list in memory.
                    List<a_discrepancy> orderList = await db.a_discrepancy.ToListAsync();

                    List<JsonItemSerial> serialNos = new List<JsonItemSerial>();

                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        a_discrepancy order = orderList.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsCancelled);
                        if (orderQuery.IsReceiving)
                        {
                            // In receiving mode the order must also be not put away and not
                            // closed. In putaway mode closed orders are accepted.
                            order = orderList.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsClosed && !x.IsCancelled);
                        }
                        else
                        {
                            order = orderList.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive && !x.IsPutaway && !x.IsCancelled);
                        }

                        if (order != null)
                        {
                            if (orderQuery.IsReceiving)
                            {
                                // A received order in receiving mode, or a put away one in putaway
                                // mode, ends the request with its own message.
                                if (order.IsReceived)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed receiving";

                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                if (order.IsPutaway)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed putaway";

                                    return new JsonResult(resp);
                                }
                            }

                            List<a_discrepancy_detail> orderDetails = null;
                            if (orderQuery.IsReceiving)
                            {
                                // Receiving mode keeps lines with DiscrepancyQty above
                                // ReceivedQty, and putaway mode keeps lines with ReceivedQty above
                                // PutawayQty. A line with DiscrepancyQty 5, ReceivedQty 2 and
                                // PutawayQty 1 qualifies in both modes.
                                orderDetails = order.a_discrepancy_detail.Where(x => x.IsActive && (x.DiscrepancyQty - x.ReceivedQty) > 0).ToList();
                            }
                            else
                            {
                                orderDetails = order.a_discrepancy_detail.Where(x => x.IsActive && (x.ReceivedQty - x.PutawayQty) > 0).ToList();
                            }

                            if (orderDetails != null)
                            {
                                foreach (var item in orderDetails)
                                {
                                    List<a_discrepancy_serial> orderSerials = null;

                                    if (orderQuery.IsReceiving)
                                    {
                                        // Serial state follows the mode: not yet received for
                                        // receiving, received but not put away for putaway.
                                        // Serials must be active and not put away in both modes.
                                        orderSerials = item.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && !x.IsReceived).ToList();
                                    }
                                    else
                                    {
                                        orderSerials = item.a_discrepancy_serial.Where(x => x.IsActive && !x.IsPutaway && x.IsReceived).ToList();
                                    }

                                    if (orderSerials != null)
                                    {
                                        foreach (var serial in orderSerials)
                                        {
                                            // Each field comes from the picking serial when the
                                            // delivery-order serial has a PickingSerialId, and
                                            // otherwise from the picking serial behind its packing
                                            // serial. Qty is the item serial's Qty. IsPackage and
                                            // PackageSerial are set when PackingSerialId is
                                            // present.
                                            var newDetail = new JsonItemSerial
                                            {
                                                OrderNo = order.DiscrepancyRefNo,
                                                SerialNo = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                EpcNo = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                Qty = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.Qty : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                ItemMasterCode = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Code : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                Description = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Description : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = serial.a_delivery_order_serial.PickingSerialId != null ? serial.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_uom.Code : serial.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                IsPackage = serial.a_delivery_order_serial.PackingSerialId != null ? true : false,
                                                PackageSerial = serial.a_delivery_order_serial.PackingSerialId != null ? serial.a_delivery_order_serial.a_packing_serial.a_packing.PackingSerial : null
                                            };

                                            serialNos.Add(newDetail);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }
                    }

                    resp.Success = true;
                    resp.SerialNos = serialNos;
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Receives serials listed on discrepancy orders into the receiving staging bin. It follows
        /// the transfer receiving flow but tracks quantities on discrepancy lines and types the bin
        /// transaction as Discrepancy.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderReceiving(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "UpdateDiscrepancyOrderReceiving";

            // Gated by the Transfer permission, like transfer receiving.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Transfer.ToString(), ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    db.Configuration.AutoDetectChangesEnabled = false;

                    List<JsonItemSerial> serialList = receivingList.ItemSerialList;

                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                    List<a_discrepancy> discrepancyOrders = await db.a_discrepancy.ToListAsync();
                    List<a_packing> packings = await db.a_packing.ToListAsync();
                    List<a_picking_serial> pickedSerials = await db.a_picking_serial.ToListAsync();

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (JsonItemSerial serial in serialList)
                        {
                            a_discrepancy checkOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            // In the first pass, the discrepancy order must be active and not
                            // cancelled. The item serial must be active, not received and in the
                            // warehouse of the order behind the discrepancy's delivery order. The
                            // first failure returns before anything changes.
                            if (checkOrder == null || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == checkOrder.a_delivery_order.a_order.WarehouseId))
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
                        foreach (JsonItemSerial serial in serialList)
                        {
                            // The debug processing entry is written before the order lookup, so
                            // one is logged even for a serial that later fails.
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(compId, "Discrepancy Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                            }

                            a_discrepancy discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            if (discrepancyOrder != null)
                            {
                                int? receivingBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true);
                                if (receivingBinId != null)
                                {
                                    a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == discrepancyOrder.a_delivery_order.a_order.WarehouseId);
                                    if (sn != null)
                                    {
                                        // Lines are matched by the SKU of their underlying
                                        // delivery-order line, must be active and must have
                                        // DiscrepancyQty above ReceivedQty. With no match, the
                                        // serial is skipped without an error.
                                        a_discrepancy_detail orderDetail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && (x.IsActive) && (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                        if (orderDetail != null)
                                        {
                                            a_discrepancy_serial discrepancySerial;
                                            // IsPackage chooses the link as in transfer receiving.
                                            // The discrepancy serial's own received flag is not
                                            // part of this lookup.
                                            if (!serial.IsPackage)
                                            {
                                                discrepancySerial = orderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                discrepancySerial = orderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }
                                            if (discrepancySerial != null)
                                            {
                                                discrepancySerial.IsReceived = true;
                                                discrepancySerial.ReceivedDate = DateTime.Now;
                                                discrepancySerial.ReceivedBy = _userService.GetUserId();
                                                // The discrepancy line's ReceivedQty grows by the
                                                // item serial's Qty. DiscrepancyQty 5 with
                                                // ReceivedQty 2 plus a serial of 3 reaches 5,
                                                // completing the line.
                                                discrepancySerial.a_discrepancy_detail.ReceivedQty += sn.Qty;

                                                db.Entry(discrepancySerial).State = EntityState.Modified;

                                                await db.SaveChangesAsync();

                                                //Update summary
                                                sn.IsReceived = true;
                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;

                                                int originalBin = sn.BinId;
                                                int originalZone = sn.a_bin.ZoneId;
                                                int originalWarehouse = sn.a_bin.a_zone.WarehouseId;
                                                // The staging bin is looked up again here instead of
                                                // reusing receivingBinId. Both calls pass the same
                                                // arguments.
                                                sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true).Value;
                                                db.ChangeTracker.DetectChanges();
                                                // As in transfer receiving, only increases are
                                                // posted, at the staging bin, its zone and
                                                // warehouse, and the company.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                // Typed Discrepancy and keyed to the discrepancy
                                                // serial id, with the label Receiving.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originalBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Discrepancy, discrepancySerial.DiscrepancySerialId);

                                                Logger.Log(compId, "Discrepancy Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");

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

                                // When no line has DiscrepancyQty above ReceivedQty, the order is
                                // flagged received. There is no explicit Modified or save here, so
                                // the change is written by the DetectChanges and save at the end
                                // of the batch.
                                bool isPending = discrepancyOrder.a_discrepancy_detail.Any(x => (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                if (!isPending)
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

                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Puts received discrepancy serials into the bin named by BinCode. It marks the
        /// discrepancy serials put away, moves the location totals, and flags the discrepancy order
        /// put away once nothing received is left on it.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper();

            Logger.Controller = "Receiving";
            Logger.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
            Logger.Username = _userService.GetUsername();
            Logger.Action = "UpdateDiscrepancyOrderSerialBin";

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Putaway.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
                {
                    db.Configuration.AutoDetectChangesEnabled = false;

                    List<JsonItemSerial> serialList = putawayList.ItemSerialList;

                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                    List<a_discrepancy> discrepancyOrders = await db.a_discrepancy.ToListAsync();
                    List<a_packing> packings = await db.a_packing.ToListAsync();
                    List<a_picking_serial> pickedSerials = await db.a_picking_serial.ToListAsync();

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // The target bin must exist in this warehouse before any serial is considered.
                    a_bin bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }

                        return new JsonResult(resp);
                    }

                    if (serialList != null)
                    {
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (JsonItemSerial serial in serialList)
                        {
                            // Both a missing discrepancy order and an unmatched serial fail this
                            // first pass, unlike transfer putaway, where a serial with a missing
                            // order passes.
                            bool orderFound = discrepancyOrders.Any(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            if (!orderFound || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId))
                            {
                                resp.Success = false;
                                resp.Message = !orderFound ? "Delivery order " + serial.OrderNo + " not found" : "Serial: " + serial.SerialNo + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }
                        }
                        foreach (JsonItemSerial serial in serialList)
                        {
                            a_discrepancy discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            if (discrepancyOrder != null)
                            {
                                // The item serial must be received and sit in this warehouse.
                                a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Discrepancy Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }
                                    // The line is matched by the SKU of its underlying
                                    // delivery-order line, must be active and must have
                                    // ReceivedQty above PutawayQty.
                                    a_discrepancy_detail orderDetail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && (x.IsActive) && (x.ReceivedQty - x.PutawayQty) > 0);
                                    if (orderDetail != null)
                                    {
                                        a_discrepancy_serial discrepancySerial;
                                        if (!serial.IsPackage)
                                        {
                                            // The discrepancy serial must be received and not yet
                                            // put away.
                                            discrepancySerial = orderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId && x.IsReceived && !x.IsPutaway);
                                        }
                                        else
                                        {
                                            discrepancySerial = orderDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId && x.IsReceived && !x.IsPutaway);
                                        }

                                        if (discrepancySerial != null)
                                        {
                                            discrepancySerial.IsPutaway = true;
                                            discrepancySerial.PutawayDate = DateTime.Now;
                                            discrepancySerial.PutawayBy = _userService.GetUserId();
                                            // The discrepancy line's PutawayQty grows by the
                                            // serial's Qty.
                                            discrepancySerial.a_discrepancy_detail.PutawayQty += sn.Qty;

                                            db.Entry(discrepancySerial).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            //update quant
                                            int originalBin = sn.BinId;
                                            int originalZone = sn.a_bin.ZoneId;
                                            // Same move as transfer putaway: -Qty at the old bin,
                                            // zone and warehouse, then +Qty at the new ones after
                                            // BinId changes. Company totals are not touched.
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                            sn.BinId = bin.BinId;
                                            db.ChangeTracker.DetectChanges();
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                            // Typed Discrepancy and keyed to the discrepancy
                                            // serial id, running from originalBin to the chosen
                                            // bin.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originalBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Discrepancy, discrepancySerial.DiscrepancySerialId);

                                            Logger.Log(compId, "Discrepancy Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Location: " + sn.a_bin.Code + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");

                                            if (sn.IsPallet)
                                            {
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
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                    }

                                    return new JsonResult(resp);
                                }

                                // Completion follows the transfer putaway rule. The flag is only
                                // set here and is written by the final DetectChanges and save.
                                if (!discrepancyOrder.IsPutaway)
                                {
                                    if (discrepancyOrder.IsReceived || discrepancyOrder.IsClosed)
                                    {
                                        bool isCompleted = discrepancyOrder.a_discrepancy_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);
                                        if (!isCompleted)
                                        {
                                            discrepancyOrder.IsPutaway = true;
                                            discrepancyOrder.PutawayDate = DateTime.Now;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }
                        }

                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        resp.Success = true;
                        // The reply text is the same as the receiving action's.
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Marks every serial whose ParentSerialId is serialId as received and clears picked,
        /// issued and transfer-transit, then recurses into child pallets. It leaves bins and totals
        /// alone. It works in its own context and saves each child separately.
        /// </summary>
        private void UpdatePalletReceiving(long serialId)
        {
            using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
            {
                // The whole serial table is read on every call, each recursive one included, and
                // children are filtered in memory.
                List<a_item_serial> serialList = db.a_item_serial.ToList();
                List<a_item_serial> palletEmbededSerialList = serialList.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in palletEmbededSerialList)
                {
                    childSerial.IsReceived = true;
                    childSerial.IsPicked = false;
                    childSerial.IsIssued = false;
                    childSerial.IsTransferTransit = false;

                    db.Entry(childSerial).State = EntityState.Modified;
                    // Automatic change detection is on in this context. Saving per child keeps the
                    // children already saved if a later one fails.
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        // Goes down one level for each child that is itself a pallet, and stops
                        // when a level has no pallet children.
                        UpdatePalletReceiving(childSerial.ItemSerialId);
                    }
                }
            }
        }

        /// <summary>
        /// Moves each child of the pallet to binId. Where the child has a receiving serial that is
        /// received, active and not yet put away, it marks that serial put away, adds its Qty to
        /// the receiving line's PutawayQty, completes the order's putaway when nothing received is
        /// left, and records a Putaway bin transaction. No location totals are posted for the
        /// children.
        /// </summary>
        private void UpdatePalletBin(long serialId, int binId)
        {
            using (Data.Model.CyrivelDataEntities db = new Data.Model.CyrivelDataEntities())
            {
                List<a_item_serial> serialList = db.a_item_serial.ToList();
                List<a_item_serial> palletEmbededSerialList = serialList.Where(x => x.ParentSerialId == serialId).ToList();
                // Each call, recursive ones included, takes its own timestamp id, so children of a
                // nested pallet can be recorded under a different transaction id from their
                // parent.
                string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                foreach (var childSerial in palletEmbededSerialList)
                {
                    // The child's old bin is kept as the transaction's from-bin.
                    int originBin = childSerial.BinId;
                    childSerial.BinId = binId;

                    db.Entry(childSerial).State = EntityState.Modified;
                    db.SaveChanges();

                    // Only the first pending receiving serial of the child is handled. A child
                    // with none is still moved but gets no transaction.
                    a_receiving_serial putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                    if (putawaySerial != null)
                    {
                        putawaySerial.IsPutaway = true;
                        putawaySerial.PutawayBy = _userService.GetUserId();
                        putawaySerial.PutawayDate = DateTime.Now;
                        // The receiving line is reloaded before the addition, so PutawayQty builds
                        // on the stored value and not on one read earlier in this context. A
                        // stored 6 plus Qty 2 gives 8.
                        db.Entry(putawaySerial.a_receiving_detail).Reload();
                        putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;

                        db.Entry(putawaySerial).State = EntityState.Modified;
                        db.SaveChanges();

                        // The order is reached from the reloaded line. It is completed only if not
                        // already put away and either received or closed.
                        a_receiving receivingOrder = putawaySerial.a_receiving_detail.a_receiving;
                        if (!receivingOrder.IsPutaway)
                        {
                            if (receivingOrder.IsReceived || receivingOrder.IsClosed)
                            {
                                // The order finishes when no active line has ReceivedQty above
                                // PutawayQty. An inactive line with 5 received and 0 put away does
                                // not hold it open.
                                bool isPending = receivingOrder.a_receiving_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0 && x.IsActive);
                                if (!isPending)
                                {
                                    receivingOrder.IsPutaway = true;
                                    receivingOrder.PutawayBy = _userService.GetUserId();
                                    receivingOrder.PutawayDate = DateTime.Now;
                                    receivingOrder.UpdatedBy = _userService.GetUserId();
                                    receivingOrder.UpdatedDate = DateTime.Now;

                                    db.Entry(receivingOrder).State = EntityState.Modified;
                                    db.SaveChanges();
                                }
                            }
                        }

                        //update quant
                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", childSerial.ItemSerialId, childSerial.IsPallet ? childSerial.Packages.Value : 0, originBin, childSerial.BinId, childSerial.Qty, childSerial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Putaway, putawaySerial.ReceivingSerialId);
                    }

                    // The recursive call passes the same binId, and it runs whether or not a
                    // receiving serial was found for this child.
                    if (childSerial.IsPallet)
                    {
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }
    }
}
