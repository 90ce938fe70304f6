/*
 * Backs handheld picking screens. Read actions look up picking orders, their detail lines and
 * their serials. Write actions unpick scanned serials, build shipment orders from integration
 * payloads, and pass posted picking and transfer picking to the Picking logic class. Each action
 * checks access rights first, then fills a response object's Success and Message and returns it as
 * JSON; most failure branches write a log entry only when the caller's company has debug mode on.
 * The actions that delegate to Picking surround the call with unawaited integration log entries
 * when the company has integration enabled. Several lookups open a fresh context per request, load
 * whole tables and filter in memory, and UpdatePalletBin applies a bin move recursively to a
 * pallet's children.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    [Route("api/v2/pelvilix/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class PickingController : ControllerBase
    {
        private readonly IUserService _userService;
        /// <summary>
        /// Built in the constructor rather than injected; it stores request bodies after successful
        /// writes.
        /// </summary>
        private ILocalDataService _localDataService;

        public PickingController(IUserService userService)
        {
            _userService = userService;
            _localDataService = new LocalDataService();
        }         

        #region Picking Order        
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders regardless location")]
        [Route("GetAllPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllPickingOrders(bool IsPicked)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            // Used only for error entries, and only when the company has debug mode on.
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // Every action here checks access first. Read actions ask for Get rights on the Order
            // resource for this user, company and client IP.
            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // An empty result still takes the success path with an empty Orders list,
                    // since ToListAsync returns a list rather than null.
                    var pickingOrderList = await db.a_picking.Where(x => x.IsActive && x.IsPicked == IsPicked && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    if (pickingOrderList != null)
                    {
                        List<JsonItemOrder> pickingOrders = new List<JsonItemOrder>();
                        foreach (a_picking pickingOrder in pickingOrderList)
                        {
                            JsonItemOrder order = new JsonItemOrder
                            {
                                OrderNo = pickingOrder.RefNo,
                                CreatedDate = pickingOrder.CreatedDate,
                                Remark = pickingOrder.Remark
                            };
                            pickingOrders.Add(order);
                        }

                        resp.Orders = pickingOrders;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders based on selected working warehouse")]
        [Route("GetAllPickingOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllPickingOrdersByLoc(int warehouseId, bool IsPack, bool IsUnPick, bool IsTransfer)
        {
            JsonOrderResponse resp = new JsonOrderResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var pickingOrderList = Picking.GetPickingOrders(warehouseId, IsPack, IsUnPick, IsTransfer);
                resp.Success = true;
                // ReservationNo comes from the picking's linked order, so a picking with no linked
                // order makes this projection throw.
                resp.Orders = pickingOrderList.Select(x => new JsonOrder()
                {
                    OrderId = x.PickingId,
                    OrderNo = x.RefNo,
                    CreatedDate = x.CreatedDate,
                    ReservationNo = x.a_order.RefNo,
                    Remark = x.Remark
                }).ToList();
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input")]
        [Route("GetPickingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrder(string orderNo, bool IsPicked)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The picked flag must equal IsPicked, so the same order number is found or
                    // missed depending on that flag.
                    var pickingOrder = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && x.IsPicked == IsPicked && !x.IsClosed && !x.IsCancelled);
                    if (pickingOrder != null)
                    {
                        JsonItemOrder order = new JsonItemOrder
                        {
                            OrderNo = pickingOrder.RefNo,
                            CreatedDate = pickingOrder.CreatedDate,
                            Remark = pickingOrder.Remark
                        };
                        resp.Order = order;

                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }     

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input and selected working location")]
        [Route("GetPickingOrderByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // query.Warehouse is read for the not-found message, so it must be present in
                    // the body.
                    var wareHouse = Core.Helpers.StandardHelper.GetWarehouse(query.Warehouse);
        
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // Same lookup as GetPickingOrder, narrowed to the resolved warehouse, with the
                    // picked flag taken from the query.
                    var pickingOrder = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == query.OrderNo && x.IsActive && x.IsPicked == query.IsPicked && !x.IsClosed && !x.IsCancelled && x.WarehouseId == wareHouse.WarehouseId);
                    if (pickingOrder != null)
                    {
                        JsonItemOrder order = new JsonItemOrder
                        {
                            OrderNo = pickingOrder.RefNo,
                            CreatedDate = pickingOrder.CreatedDate,
                            Remark = pickingOrder.Remark
                        };
                        resp.Order = order;

                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        // Every miss reports this one message and writes no debug entry, whether
                        // the number is unknown, the warehouse differs or the picked flag does not
                        // match.
                        resp.Message = "Order have done picking";                      
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
        #endregion

        #region Picking Order Details
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderDetails(long orderNo)
        {
            // orderNo here is a numeric picking id passed to Picking.GetPickingDetails. A null or
            // empty result is reported as completed picking.
            JsonDetailResponse resp = new JsonDetailResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var pickingDetailList = Picking.GetPickingDetails(orderNo);
                if (pickingDetailList != null && pickingDetailList.Count != 0)
                {
                    resp.Success = true;
                    // OrderQty and RemainingQty stay in base units, while DisplayQty is in the
                    // order line's UOM. With Qty 24, PickedQty 6 and Multiplier 12, the client
                    // gets DisplayQty 2 and RemainingQty 18. PickedQty and DisplayPickedQty are
                    // sent as 0 whatever has been picked.
                    resp.Details = pickingDetailList.Select(x => new JsonDetail()
                    {
                        DetailId = x.PickingDetailId,
                        OrderQty = x.Qty,
                        Multiplier = x.a_order_detail.a_item_uom.Multiplier,
                        DisplayQty = x.Qty / x.a_order_detail.a_item_uom.Multiplier,
                        PickedQty = 0,
                        DisplayPickedQty = 0,
                        RemainingQty = x.Qty - x.PickedQty,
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
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetailsBySku")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderDetailsBySku(string details)
        {
            // details is a comma-separated list of picking detail ids: "12,15" becomes [12, 15].
            JsonDetailResponse resp = new JsonDetailResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // int.Parse throws on an empty or non-numeric entry such as the middle one in
                // "12,,15", and nothing in this action catches it.
                var detailIds = details.Split(",").Select(int.Parse).ToList();
                var pickingDetailList = Picking.GetPickingDetailsByCode(detailIds);
                if (pickingDetailList != null & pickingDetailList.Count != 0)
                {
                    resp.Success = true;
                    // Unlike GetPickingOrderDetails, RemainingQty here is in UOM units. Qty 24,
                    // PickedQty 12 and Multiplier 12 give DisplayQty 2 and RemainingQty 1. IsRfid
                    // falls back to false when the item master leaves TrackByRFID unset.
                    resp.Details = pickingDetailList.Select(x => new JsonDetail()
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
                        IsRfid = x.a_order_detail.a_item_master.TrackByRFID == null ? false : x.a_order_detail.a_item_master.TrackByRFID
                    }).ToList();
                }
                else
                {
                    // An empty result fails without a message.
                    resp.Success = false;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderSerialsBySku")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderSerialsBySku(string details)
        {
            // Takes the same comma-separated detail ids as GetPickingOrderDetailsBySku, but
            // returns the serials that Picking.GetPickingSerialsByCode records against those
            // details.
            JsonSerialResponse resp = new JsonSerialResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var detailIds = details.Split(",").Select(int.Parse).ToList();
                var pickingSerials = Picking.GetPickingSerialsByCode(detailIds);
                if (pickingSerials != null && pickingSerials.Count != 0)
                {
                    resp.Success = true;
                    // Qty comes from the picking serial row, not from the item serial. DisplayQty
                    // divides it by the serial's own UOM multiplier, so a row with Qty 24 on a UOM
                    // with multiplier 6 shows 4.
                    resp.SerialNos = pickingSerials.Select(x => new JsonSerial()
                    {
                        ItemSerialId = x.a_item_serial.ItemSerialId,
                        SerialNo = x.a_item_serial.Serial,
                        EpcNo = x.a_item_serial.EncodedEPC,
                        Qty = x.Qty,
                        ItemUomCode = x.a_item_serial.ItemUomId != null ? x.a_item_serial.a_item_uom.Code : null,
                        DisplayQty = x.Qty / x.a_item_serial.a_item_uom.Multiplier,
                        ItemMasterCode = x.a_item_serial.a_item_master.Code,
                        Description = x.a_item_serial.a_item_master.Description
                    }).ToList();
                }
                else
                {
                    resp.Success = false;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetPickingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderSerials(string orderNo, bool IsPicked)
        {
            // The order is found without regard to its own picked flag; IsPicked filters the
            // picking serial rows instead.
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var pickingOrder = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (pickingOrder != null)
                    {
                        // Only active details with something picked contribute. Where with ToList
                        // yields an empty list rather than null, so an order with nothing picked
                        // returns success with no serials.
                        var orderDetails = pickingOrder.a_picking_detail.Where(x => x.IsActive && x.PickedQty > 0).ToList();
                        if (orderDetails != null)
                        {
                            List<JsonItemSerial> pickedSerials = new List<JsonItemSerial>();
                            foreach (var orderDetail in orderDetails)
                            {
                                foreach (var pickingSerial in orderDetail.a_picking_serial.Where(x => x.IsPicked == IsPicked).ToList())
                                {
                                    // Qty here is the item serial's quantity, not the picking
                                    // serial row's quantity used by GetPickingOrderSerialsBySku.
                                    JsonItemSerial serial = new JsonItemSerial
                                    {
                                        SerialNo = pickingSerial.a_item_serial.Serial,
                                        EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                        Qty = pickingSerial.a_item_serial.Qty,
                                        ItemUomCode = pickingSerial.a_item_serial.ItemUomId != null ? pickingSerial.a_item_serial.a_item_uom.Code : null,
                                        ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                        Description = pickingSerial.a_item_serial.a_item_master.Description,
                                        
                                    };
                                    pickedSerials.Add(serial);
                                }
                            }

                            resp.Success = true;
                            resp.SerialNos = pickedSerials;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiPickingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiPickingOrderSerials(JsonOrderQuery orderQuery)
        {            
            // Collects serials across several orders named in the query body, using PUT only to
            // carry that body.
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> pickedSerials = new List<JsonItemSerial>();
                    // Loads every picking and resolves each requested number in memory.
                    var pickingOrderList = await db.a_picking.ToListAsync();

                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        // Each order must be active, picked and not yet issued, and neither closed
                        // nor cancelled.
                        var pickingOrder = pickingOrderList.FirstOrDefault(x => x.RefNo == orderNo && x.IsActive && x.IsPicked && !x.IsIssued && !x.IsClosed && !x.IsCancelled);
                        if (pickingOrder != null)
                        {
                            var orderDetails = pickingOrder.a_picking_detail.Where(x => x.IsActive).ToList();
                            if (orderDetails != null)
                            {
                                foreach (var orderDetail in orderDetails)
                                {
                                    // Serial rows are filtered by both the picked and the packed
                                    // flag from the query.
                                    foreach (var pickingSerial in orderDetail.a_picking_serial.Where(x => x.IsPicked == orderQuery.IsPicked && x.IsPacked == orderQuery.IsPacked).ToList())
                                    {
                                        JsonItemSerial serial = new JsonItemSerial
                                        {
                                            SerialNo = pickingSerial.a_item_serial.Serial,
                                            EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                            Qty = pickingSerial.a_item_serial.Qty,
                                            ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                            Description = pickingSerial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = pickingSerial.a_item_serial.a_item_uom.Code
                                        };
                                        pickedSerials.Add(serial);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // One ineligible number fails the whole request and discards the
                            // serials gathered for earlier numbers. For OrderList [A, B] with B
                            // already issued, the client gets "No order found" and no serials.
                            resp.Success = false;
                            resp.Message = "No order found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                            }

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
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
        #endregion

        #region Post data and upload
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdatePickingOrder(JsonItemSerialList pickingList)
        {
            // Hands a posted picking to Picking: pairing logic when IsSerial is false, serial
            // logic otherwise.
            JsonBatchResponse resp = new();
            LogHelper Logger = new()
            {
                Controller = ControllerType.Picking.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePelvilixTransferPicking",
                CompId = _userService.GetUserCompanyId(),
            };

            // When integration is on, the incoming payload is logged on the thread pool without
            // awaiting. The request neither waits for that write nor sees its failures.
            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.Inbound.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Incoming Picking {JsonConvert.SerializeObject(pickingList)}"
                    });                   
                });
            }

            // Posting picking needs Update rights on the Order resource.
            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(),
                ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                if (!pickingList.IsSerial)
                {
                    // The pairing path returns its own response, which replaces resp entirely.
                    resp = Picking.UpdatePelvilixPickingOrderPairing(_userService.GetUserId(), _userService.GetUserCompanyId(),
                        pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                }
                else
                {
                    // The serial path returns nothing here, so success is reported whenever the
                    // call finishes without throwing.
                    Picking.UpdatePickingOrderSerials(_userService.GetUserId(), _userService.GetUserCompanyId(),
                        pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                    resp.Success = true;
                    resp.Message = "Picking successfully done";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            // A second unawaited entry under the outgoing label, written after processing whatever
            // the access result; it serializes pickingList.
            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.Inbound.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Outgoing Picking {JsonConvert.SerializeObject(pickingList)}"
                    });
                });
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingSerial")]
        [HttpPut]
        public async Task<JsonResult> UpdatePickingSerial(JsonItemSerialList pickingList)
        {
            // Reverses picking for the scanned serials of one order in the given warehouse. Each
            // matched picking serial is retired and its quantity taken back off its detail line.
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(),
             ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = pickingList.ItemSerialList;
                    var itemSerialList = await db.a_item_serial.ToListAsync();
                    var wareHouse = Core.Helpers.StandardHelper.GetWarehouse(pickingList.Warehouse);

                    // An unknown warehouse ends the request before any picking row is read.
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + pickingList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    int companyId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (serialList != null)
                    {
                        // The order must be in this warehouse, active, not cancelled or closed,
                        // and not flagged as fully picked.
                        var order = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == pickingList.OrderNo && x.WarehouseId == wareHouse.WarehouseId && !x.IsPicked && x.IsActive && !x.IsCancelled && !x.IsClosed);
                        if (order != null)
                        {
                            // Success starts true and any missing serial turns it false, but the
                            // loop keeps going. Found serials are still unpicked, and Message
                            // names the last serial that was missing.
                            resp.Success = true;
                            foreach (var serial in serialList)
                            {
                                // Queried in the database for each serial. The row must be active
                                // and picked, must not be packed, issued or issued on a DO, and
                                // must belong to a picking with this order's reference number.
                                var pickingSerial = await db.a_picking_serial.FirstOrDefaultAsync(x => (x.a_item_serial.Serial == serial.SerialNo || (serial.EpcNo != null && x.a_item_serial.EncodedEPC == serial.EpcNo))
                                && x.IsActive && x.IsPicked && !x.IsPacked && !x.IsIssued && !x.IsIssuedDO && x.a_picking_detail.a_picking.RefNo == order.RefNo);
                                if (pickingSerial != null)
                                {
                                    // The picking serial record is retired, with who and when
                                    // recorded, rather than deleted.
                                    pickingSerial.IsActive = false;
                                    pickingSerial.IsPicked = false;
                                    pickingSerial.DeactivatedBy = _userService.GetUserId();
                                    pickingSerial.DeactivatedDate = DateTime.Now;

                                    // Clearing the item serial's picked flag lets it be picked
                                    // again.
                                    pickingSerial.a_item_serial.IsPicked = false;

                                    // The detail's picked total drops by the whole serial
                                    // quantity: PickedQty 30 minus a serial of 10 leaves 20. The
                                    // order is also reopened as not fully picked.
                                    pickingSerial.a_picking_detail.PickedQty -= pickingSerial.a_item_serial.Qty;
                                    pickingSerial.a_picking_detail.a_picking.IsPicked = false;

                                    // Only the picking serial is marked Modified explicitly. The
                                    // item serial, detail and order edits are saved by the same
                                    // call through the context's change tracking.
                                    db.Entry(pickingSerial).State = System.Data.Entity.EntityState.Modified;
                                    await db.SaveChangesAsync();
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Picking serial: " + serial.SerialNo + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                                    }
                                }
                            }

                            // The success message is set only when every scanned serial was found;
                            // otherwise the last not-found message stays.
                            if (resp.Success)
                            {
                                resp.Message = "Scanned serials has been unpicked successfully";
                            }
                            
                            // The request is stored even when some serials were not found.
                            _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), pickingList, _userService.GetUsername(), "UpdatePickingSerial");
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Picking order: " + pickingList.OrderNo + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Post picking order to CYRIVEL")]
        [Route("CreateShipmentOrder")]
        [HttpPost]
        public async Task<JsonResult> CreateShipmentOrder(JsonIntegrationOrder order)
        {
            // Creates an a_order header and its lines from an integration payload inside one
            // database transaction.
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // Any exception, from the lookups, the saves or the transaction, becomes a failure
            // whose message is the exception text.
            try
            {
                if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Order.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Nothing is kept unless Commit is reached. Each early return disposes the
                    // transaction uncommitted, which rolls back the header and any lines already
                    // saved, so a bad SKU on the third line leaves no order behind.
                    using (var db = new CyrivelDataEntities())
                    using (var transaction = db.Database.BeginTransaction())
                    {
                        // The SKU and UOM tables are loaded once and searched in memory for every
                        // line.
                        var itemMasterList = await db.a_item_master.ToListAsync();
                        var uomMasterList = await db.a_item_uom.ToListAsync();

                        if (order != null)
                        {
                            // An empty or missing order number fails before the warehouse is
                            // resolved.
                            if (!string.IsNullOrEmpty(order.OrderNo))
                            {
                                var wareHouse = Core.Helpers.StandardHelper.GetWarehouse(order.Warehouse);
                                if (wareHouse == null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                                    return new JsonResult(resp);
                                }

                                if (order.OrderDetails != null)
                                {
                                    // The header is saved at once, so its generated OrderId exists
                                    // for the lines. DocType is fixed to "Generate".
                                    a_order shipmentOrder = new a_order
                                    {
                                        RefNo = order.OrderNo,
                                        CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
                                        WarehouseId = wareHouse.WarehouseId,
                                        IsActive = true,
                                        CreatedDate = DateTime.Now,
                                        CreatedBy = _userService.GetUserId(),
                                        DocType = "Generate"
                                    };
                                    db.a_order.Add(shipmentOrder);
                                    await db.SaveChangesAsync();

                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        // A SKU matches by code among active item masters only.
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";

                                            return new JsonResult(resp);
                                        }

                                        // The UOM must match by code and belong to the SKU just
                                        // found, so the same UOM code on another SKU does not
                                        // count.
                                        var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";

                                            return new JsonResult(resp);
                                        }

                                        // Lines with the same SKU and UOM are merged: two request
                                        // lines of 5 and 3 for one SKU and UOM give a single
                                        // detail of 8.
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
                                                CreatedBy = Core.Helpers.AclHelper.GetUserId(User.Identity.Name)
                                            };
                                            db.a_order_detail.Add(shipmentOrderDetail);
                                            await db.SaveChangesAsync();
                                        }
                                        else
                                        {
                                            // A repeated SKU and UOM only raises the existing
                                            // line's quantity; no new line number is used.
                                            shipmentOrderDetail.Qty += orderDetail.OrderQty;
                                            db.Entry(shipmentOrderDetail).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }

                                    // Commit comes before the request is stored, so the stored
                                    // copy is written only for a committed order.
                                    transaction.Commit();
                                    _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), order, _userService.GetUsername(), "CreateShipmentOrder");
                                    resp.Success = true;
                                }
                                else
                                {
                                    // An order with no detail list fails, and the transaction is
                                    // disposed without commit.
                                    resp.Success = false;
                                    resp.Message = "Order details not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order number not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order information not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), ControllerType.Picking.ToString(), "Error: [Error: [" + Core.Helpers.LogHelper.GetExceptionMessage(ex) + "]]");
                }
            }

            return new JsonResult(resp);
        }
        #endregion

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateTransferPicking")]
        [HttpPost]
        public async Task<JsonResult> CreateTransferPicking(JsonItemSerialList pickingList)
        {
            // Delegates transfer picking to Picking.CreatePelvilixTransferPicking after a Post
            // check on the Transfer resource, and returns its response unchanged.
            JsonBatchResponse resp = new();
            LogHelper Logger = new()
            {
                Controller = ControllerType.Picking.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePelvilixTransferPicking",
                CompId = _userService.GetUserCompanyId()
            };

            // With integration on, the incoming payload is logged under the transfer picking type
            // without the request waiting.
            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.TransferPicking.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Incoming Transfer Picking {JsonConvert.SerializeObject(pickingList)}"
                    });
                });
            }

            // Transfer actions ask for Post rights on the Transfer resource rather than Update on
            // Order.
            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Post.ToString(),
                ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = Picking.CreatePelvilixTransferPicking(_userService.GetUserId(), _userService.GetUserCompanyId(),
                    HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            // Unlike UpdatePickingOrder, the outgoing entry here serializes the response rather
            // than the request.
            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.TransferPicking.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Outgoing Transfer Picking {JsonConvert.SerializeObject(resp)}"
                    });
                });
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateTransferPicking_V2")]
        [HttpPost]
        public async Task<JsonResult> CreateTransferPicking_V2(JsonItemSerialList pickingList)
        {
            // Same flow as CreateTransferPicking, with the work done by
            // Picking.CreatePelvilixTransferPicking_V2.
            JsonBatchResponse resp = new();
            LogHelper Logger = new()
            {
                Controller = ControllerType.Picking.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePelvilixTransferPicking",
                CompId = _userService.GetUserCompanyId()
            };

            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.TransferPicking.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Incoming Transfer Picking {JsonConvert.SerializeObject(pickingList)}"
                    });
                });
            }

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Post.ToString(),
                ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The _V2 logic takes the same arguments as the first version and its response
                // replaces resp.
                resp = Picking.CreatePelvilixTransferPicking_V2(_userService.GetUserId(), _userService.GetUserCompanyId(),
                    HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.TransferPicking.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Outgoing Transfer Picking {JsonConvert.SerializeObject(resp)}"
                    });
                });
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateSubWhTransferPicking")]
        [HttpPost]
        public async Task<JsonResult> CreateSubWhTransferPicking(JsonItemSerialList pickingList)
        {
            // Sub-warehouse variant: same access check and logging, with the work done by
            // Picking.CreatePelvilixSubWarehouseTransferPicking and Sub-WH in the log labels.
            JsonBatchResponse resp = new();
            LogHelper Logger = new()
            {
                Controller = ControllerType.Picking.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePelvilixTransferPicking",
                CompId = _userService.GetUserCompanyId()
            };

            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.TransferPicking.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Incoming Sub-WH Transfer Picking {JsonConvert.SerializeObject(pickingList)}"
                    });
                });
            }

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Post.ToString(),
            ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // No warehouse id is passed separately here; the logic receives only the user,
                // company, client IP, user name and payload.
                resp = Picking.CreatePelvilixSubWarehouseTransferPicking(_userService.GetUserId(), _userService.GetUserCompanyId(),
                    HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.TransferPicking.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Outgoing Sub-WH Transfer Picking {JsonConvert.SerializeObject(resp)}"
                    });
                });
            }

            return new JsonResult(resp);
        }

        [Middleware.Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateSubWhTransferPicking_V2")]
        [HttpPost]
        public async Task<JsonResult> CreateSubWhTransferPicking_V2(JsonItemSerialList pickingList)
        {
            // Sub-warehouse variant of the _V2 call, with the same access check and the same
            // unawaited incoming and outgoing log entries.
            JsonBatchResponse resp = new();
            LogHelper Logger = new()
            {
                Controller = ControllerType.Picking.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePelvilixTransferPicking",
                CompId = _userService.GetUserCompanyId()
            };

            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.TransferPicking.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Incoming Sub-WH Transfer Picking {JsonConvert.SerializeObject(pickingList)}"
                    });
                });
            }

            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Post.ToString(),
            ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Its response replaces resp and is what the outgoing log entry serializes.
                resp = Picking.CreatePelvilixSubWarehouseTransferPicking_V2(_userService.GetUserId(), _userService.GetUserCompanyId(),
                    HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            if (_userService.GetUserCompany().EnableIntegration)
            {
                _ = Task.Run(async () =>
                {
                    await Logger.LogWithConnAsync(TransactionType.TransferPicking.ToString(), new List<string>
                        {
                        $"Pelvilix HHT Outgoing Sub-WH Transfer Picking {JsonConvert.SerializeObject(resp)}"
                    });
                });
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Marks each serial under the given pallet, at any depth, as picked and moves it to binId;
        /// the received and issued flags are left as they are. Each call opens its own context,
        /// loads the whole serial table, and saves each child separately before recursing into
        /// child pallets.
        /// </summary>
        void UpdatePalletBin(long serialId, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var itemSerialList = db.a_item_serial.ToList();
                var childSerialList = itemSerialList.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerialList)
                {
                    childSerial.IsPicked = true;
                    childSerial.BinId = binId;

                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }
    }
}
