/*
 * Serves the handheld return flow under api/v2/ocean, reading and updating return orders held in
 * a_misc rows, their a_misc_detail lines and the a_misc_serial rows under them, through a new
 * CyrivelDataEntities context per request. A client lists the open orders of a warehouse and
 * fetches the lines still outstanding for chosen order ids. It then fetches the unsynced serials
 * under chosen detail ids and posts the serials it returned. That last step marks the serials
 * synced and rolls picked quantities and order completion up from them. Every action checks Read
 * access on the ReturnItem controller for the caller's username, company and IP. Failures give
 * Success false with a message, which is logged only when the company has EnableDebugMode on.
 */
using dtos = JsonDataClass.V2;
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Data.Model;
using Swashbuckle.AspNetCore.Annotations;
using JsonDataClass;
using Cyrivel.Core.Logics;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using System.Collections.Generic;
using System.Data.Entity;
using cyrivelCore = Cyrivel.Core.V2;
using cyrivelLogic = Cyrivel.Core.V2.Logics;

namespace Cyrivel.Api.Controllers.V2.Ocean
{
    [Route("api/v2/ocean/[controller]")]
    [ApiController]
    public class ReturnController : ControllerBase
    {
        #region Declaration

        private readonly IUserService _userService;

        #endregion

        #region Constructor

        public ReturnController(IUserService userService)
        {
            _userService = userService;
        }

        #endregion

        #region Action(HttpMethods)

        /// <summary>
        /// Lists the open return orders of one warehouse as id, reference number, creation date and
        /// remark.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("GetAllReturnOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllReturnOrdersByLoc(int warehouseId)
        {
            var resp = new JsonDataClass.V2.JsonOrderResponse();
            // The logger carries controller, client IP, username and action for the entries
            // written below, and it is called only when the company's debug mode is on.
            var Logger = new LogHelper()
            {
                Controller = "Return",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllReturnOrdersByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.ReturnItem.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Only active rows not yet synced in the requested warehouse count as open
                        // return orders; an empty result gives Success false with "No orders
                        // found".
                        var miscList = await db.a_misc.Where(x => x.IsActive && !x.IsSynced && x.WarehouseId == warehouseId).ToListAsync();
                        if (miscList != null && miscList.Count > 0)
                        {
                            var lstorders = new List<JsonDataClass.V2.JsonOrder>();
                            foreach (var o in miscList)
                            {
                                JsonDataClass.V2.JsonOrder jo = new JsonDataClass.V2.JsonOrder
                                {
                                    OrderId = o.MiscId,
                                    OrderNo = o.RefNo,
                                    CreatedDate = o.CreatedDate,
                                    Remark = o.Remark
                                };
                                lstorders.Add(jo);
                            }
                            resp.Orders = lstorders;
       
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the access check, the query or the mapping yields Success
                // false here instead of propagating out of the action.
                resp.Success = false;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Takes the order ids in the request body and returns only the lines that still have
        /// quantity left to return.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("GetReturnOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetReturnOrderDetails(JsonDataClass.JsonOrderQuery query)
        {
            var resp = new JsonDataClass.V2.JsonDetailResponse();
            var Logger = new LogHelper()
            {
                Controller = "Return",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReturnOrderDetails"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.ReturnItem.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Orders is a comma-separated id string, so "12,15" becomes [12, 15]; a
                        // non-numeric or empty entry makes long.Parse throw, and the catch below
                        // turns that into a failed response carrying the exception message.
                        var orderIds = query.Orders.Split(',').Select(long.Parse).ToList();
                        // Inactive or already synced orders are excluded, which is why the empty
                        // case reports the order as missing or as having finished picking.
                        var miscList = await db.a_misc.Where(x => orderIds.Contains(x.MiscId) && x.IsActive && !x.IsSynced).ToListAsync();
                        if (miscList != null && miscList.Count > 0)
                        {
                            // A line is kept only while it still has quantity outstanding: with
                            // Qty 5 and PickedQty null the remainder is 5 and the line is listed,
                            // while PickedQty 5 leaves 0 and drops it.
                            var miscDetailList = miscList.SelectMany(x => x.a_misc_detail).Where(x => x.IsActive && (x.Qty - (x.PickedQty ?? 0)) > 0).ToList();
                            if (miscDetailList != null && miscDetailList.Count > 0)
                            {
                                // Mapping runs inside the using block, so the context is still
                                // open when the item master and UOM of each line are read; a line
                                // without a UOM gets an empty code.
                                resp.Details = miscDetailList.Select(x => new JsonDataClass.V2.JsonDetail
                                {
                                    OrderId = x.MiscId,
                                    DisplayQty = x.Qty,
                                    PickedQty = x.PickedQty ?? 0,
                                    ItemMasterCode = x.a_item_master.Code,
                                    Description = x.a_item_master.Description,
                                    ItemUomCode = x.a_item_uom != null ? x.a_item_uom.Code : string.Empty,
                                    Remark = x.Remark,
                                    LineNo = x.LineNo,
                                    DetailId = x.MiscDetailId
                                }).ToList();
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Details not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found / Order completed picking";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the unsynced serials under the given detail ids, with the item, UOM, batch, bin
        /// and EPC data of each serial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("GetReturnOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetReturnOrderSerials(JsonDataClass.JsonOrderQuery query)
        {
            var resp = new JsonDataClass.V2.JsonSerialResponse();
            var Logger = new LogHelper()
            {
                Controller = "Return",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetReturnOrderSerials"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.ReturnItem.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Details is a comma-separated list of detail ids parsed the same way; this
                    // action has no try block, so a parse failure propagates out of it.
                    var detailIds = query.Details.Split(',').Select(long.Parse).ToList();
                    // The id filter, the SelectMany over a_misc_serial and the unsynced filter are
                    // composed into one query before ToList, returning every unsynced serial row
                    // under the chosen details.
                    var detailList = db.a_misc_detail.Where(x => detailIds.Contains(x.MiscDetailId)).SelectMany(i => i.a_misc_serial).Where(j => !j.IsSynced).ToList();
                    if (detailList != null && detailList.Count > 0)
                    {
                        // ReceivingSerialId is filled with the a_misc_serial key and OrderId with
                        // the parent detail's MiscId. With UOM conversion on, DisplayQty is the
                        // stored quantity divided by the serial's UOM multiplier, so Qty 24 with
                        // Multiplier 12 shows as 2; with conversion off, Qty is shown as it is.
                        resp.SerialNos = detailList.Select(x => new JsonDataClass.V2.JsonSerial
                        {
                            DetailId = x.MiscDetailId,
                            BinId = x.a_item_serial.BinId,
                            ItemSerialId = x.a_item_serial.ItemSerialId,
                            ReceivingSerialId = x.MiscSerialId,
                            SerialNo = x.a_item_serial.Serial,
                            EpcNo = x.a_item_serial.EncodedEPC,
                            Qty = x.Qty,
                            DisplayQty = FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? x.Qty / x.a_item_serial.a_item_uom.Multiplier : x.Qty),
                            ItemMasterCode = x.a_item_serial.a_item_master.Code,
                            Description = x.a_item_serial.a_item_master.Description,
                            ItemMasterId = x.a_item_serial.ItemMasterId,
                            ItemUomId = x.a_item_serial.ItemUomId,
                            ItemUomCode = x.a_item_serial.a_item_uom.Code,
                            Batch = x.a_item_serial.Batch,
                            OrderId = x.a_misc_detail.MiscId
                        }).ToList();
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Confirms the serials the client returned and rolls the result up to the lines and orders
        /// that hold them.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReturnOrderBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateReturnOrderBySerials(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = "Return",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReturnOrderBySerials"
            };

            // The update is gated by the same Read permission as the read actions above.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.ReturnItem.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Order ids come from each posted serial; orders are loaded whatever their
                    // active or synced state, and no match returns "No order found".
                    var orderIds = from o in issueList.ItemSerialList select o.OrderId;
                    var miscList = await db.a_misc.Where(x => orderIds.Contains(x.MiscId)).ToListAsync();

                    if (miscList != null && miscList.Count > 0)
                    {
                        // A serial row is marked synced when it is active and its ItemSerialId
                        // appears anywhere in the posted list, across all the loaded orders; its
                        // item serial goes back to received, with the picked and issued flags
                        // cleared.
                        miscList.SelectMany(d => d.a_misc_detail).SelectMany(x => x.a_misc_serial).Where(x => x.IsActive && issueList.ItemSerialList.Any(y => y.ItemSerialId == x.ItemSerialId)).ToList().ForEach(i =>
                        {
                            i.IsSynced = true;
                            i.SyncedBy = _userService.GetUserId();
                            // Timestamps use DateTime.Now, the server's local time.
                            i.SyncedDate = DateTime.Now;
                            i.a_item_serial.IsReceived = true;
                            i.a_item_serial.IsPicked = false;
                            i.a_item_serial.IsIssued = false;
                        });

                        // PickedQty is recomputed from scratch as the sum of active, synced serial
                        // quantities, so this step must run after the serials are marked above;
                        // synced serials of 2 and 3 give a PickedQty of 5.
                        miscList.SelectMany(d => d.a_misc_detail).ToList().ForEach(x =>
                        {
                            x.PickedQty = x.a_misc_serial.Where(i => i.IsActive && i.IsSynced).Sum(i => i.Qty);
                        });

                        // An order becomes synced only when every line's PickedQty equals its Qty;
                        // Enumerable.All is true on an empty set, so an order with no detail lines
                        // is marked synced too.
                        miscList.ForEach(x =>
                        {
                            if (x.a_misc_detail.All(d => d.PickedQty == d.Qty))
                            {
                                x.IsSynced = true;
                                x.SyncedBy = _userService.GetUserId();
                                x.SyncedDate = DateTime.Now;
                            }
                        });

                        // Each order is set to Modified, and a single SaveChangesAsync then writes
                        // the changes made above through this context.
                        miscList.ForEach(o => { db.Entry(o).State = EntityState.Modified; });
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Serials returned successfully";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
        #endregion
    }
}
