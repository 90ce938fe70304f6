/*
 * Runs the vendor-return workflow over a_misc records whose Type is "VR". It lists a warehouse's
 * open orders and the order lines still to pick, then picks scanned serials into the warehouse's
 * staging bin, then lists the picked serials of several orders and finally issues them. Picking
 * requires an order that is not yet picked, and issuing requires one that is picked, so a record
 * moves from unpicked to picked to issued across these actions. Each action checks
 * AclHelper.hasApiAccess, opens its own CyrivelDataEntities context and reports the outcome
 * through a Success/Message response object instead of an HTTP status code. Exceptions are caught
 * and become Success=false. Debug logging depends on the company's EnableDebugMode flag, while
 * pick, issue and integration events are logged every time. UpdatePallet carries the picked or
 * issued state down through nested child serials.
 */
using JsonDataClass;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    /// <summary>
    /// Hidden from the API explorer, so these routes stay out of generated API documents even
    /// though each action carries a SwaggerOperation attribute.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    [Route("api/v1/garvonia/[controller]")]
    public class ReturnController : ControllerBase
    {
        /// <summary>
        /// Source of the current caller's username, user id, company id and company settings; every
        /// action calls it again wherever it needs a value instead of keeping a copy.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// The user service comes from dependency injection; the controller holds no other state
        /// between calls.
        /// </summary>
        public ReturnController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Returns the VR orders of one warehouse that are active and not issued, filtered by
        /// whether their picked flag equals query.IsPicked, so the same endpoint lists either
        /// orders waiting to be picked or orders waiting to be issued.
        /// </summary>
        [Authorize]
        [Route("GetAllReturnOrdersByLoc")]
        [HttpPut()]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        public async Task<JsonResult> GetAllReturnOrdersByLoc(JsonOrderQuery query)
        {
            // The response starts with Success false, and each branch below sets Success and
            // Message before returning.
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            // A logger is built per request with the caller's IP and username, so every Log call
            // below is stamped with them without passing them again.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                // Access is checked against the Picking action and controller types for this user,
                // company and client IP; when it is refused the reply is "Not authenticated!" and
                // the database is never opened.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(),
                   ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The warehouse in the request is resolved first, because the order query
                        // filters on its WarehouseId; an unknown warehouse returns at once without
                        // touching a_misc.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            return new JsonResult(resp);
                        }
                        // The whole filter runs in the database through the Entity Framework
                        // query, and only the matching rows are brought into memory.
                        var existyingRet = await db.a_misc.Where(x => x.IsActive && x.IsPicked.Value == query.IsPicked && (!x.IsIssued.Value) && x.WarehouseId == wareHouse.WarehouseId && x.Type == "VR").ToListAsync();
                        // ToListAsync yields a list, so when nothing matches the loop adds no
                        // entries and the reply is Success true with an empty Orders list.
                        if (existyingRet != null)
                        {
                            List<JsonItemOrder> itemOrderList = new List<JsonItemOrder>();
                            foreach (var items in existyingRet)
                            {
                                // Only the reference number, creation date and remark are copied
                                // per order; lines and serials are fetched by the other actions.
                                JsonItemOrder itemOrder = new JsonItemOrder()
                                {
                                    OrderNo = items.RefNo,
                                    CreatedDate = items.CreatedDate,
                                    Remark = items.Remark
                                };
                                itemOrderList.Add(itemOrder);
                            }
                            resp.Orders = itemOrderList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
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
                        Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception)
            {
                resp.Success = false;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the active lines of one open VR order that still have quantity left to pick,
        /// looked up by the order's RefNo; the lookup is not limited to a warehouse.
        /// </summary>
        [Authorize]
        [Route("GetReturnOrderDetails")]
        [HttpGet()]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        public async Task<JsonResult> GetReturnOrderDetails(string orderNo, bool IsPicked)
        {
            JsonItemOrderDetailsResponse resp = new JsonItemOrderDetailsResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Picking.ToString(),
                   ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Only an order that is active, not yet picked and not issued is found
                        // here, so a fully picked order gives the same "No order found / Order
                        // completed picking" reply as a reference that does not exist.
                        var deliveryOrder = await db.a_misc.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && (!x.IsPicked.Value) && (!x.IsIssued.Value) && x.Type == "VR");

                        if (deliveryOrder != null)
                        {
                            // Remaining quantity is Qty minus PickedQty; for example a line with
                            // Qty 10 and PickedQty 4 is returned with 6 still to pick, while Qty 5
                            // and PickedQty 5 is left out.
                            var details = deliveryOrder.a_misc_detail.Where(x => x.IsActive && (x.Qty - x.PickedQty) > 0).ToList();

                            // The filtered list is always a list, so an order whose lines are all
                            // picked returns Success true with an empty Details list.
                            if (details != null)
                            {
                                List<JsonItemOrderDetails> detailList = new List<JsonItemOrderDetails>();

                                foreach (var detail in details)
                                {
                                    // ItemUomCode falls back to an empty string when the line has
                                    // no unit of measure, while the item master on the line is
                                    // read directly.
                                    JsonItemOrderDetails item = new JsonItemOrderDetails()
                                    {
                                        OrderNo = deliveryOrder.RefNo,
                                        OrderQty = detail.Qty,
                                        PickedQty = (decimal)detail.PickedQty,
                                        ItemMasterCode = detail.a_item_master.Code,
                                        Description = detail.a_item_master.Description,
                                        ItemUomCode = detail.a_item_uom != null ? detail.a_item_uom.Code : string.Empty,
                                        Remark = detail.Remark,
                                        LineNo = detail.LineNo,
                                    };
                                    detailList.Add(item);
                                }
                                resp.Success = true;
                                resp.Details = detailList;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Details not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No order found / Order completed picking";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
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
                        Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Collects the serials already picked against a list of VR orders so that a client can
        /// show them before issuing; one unknown or ineligible order number fails the whole
        /// request.
        /// </summary>
        [Authorize]
        [Route("GetMultiReturnOrderSerials")]
        [HttpPut()]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        public async Task<JsonResult> GetMultiReturnOrderSerials(JsonOrderQuery orderQuery)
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
                // This action is gated by the Issuance action and controller types, not by
                // Picking.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Issuance.ToString(),
                   ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var itemSerials = new List<JsonItemSerial>();

                        // Every VR record is loaded once, whatever its state, and each requested
                        // order number is then matched in memory against that list.
                        var deliveryOrders = await db.a_misc.Where(x => x.Type == "VR").ToListAsync();

                        // The loop stops at the first order number that does not match, and the
                        // serials gathered for earlier orders are dropped with it.
                        foreach (var orderNo in orderQuery.OrderList)
                        {
                            // An order qualifies only when it is active, picked and not yet
                            // issued.
                            var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.RefNo == orderNo && x.IsActive && (!x.IsIssued.Value) && x.IsPicked.Value && x.Type == "VR");

                            if (deliveryOrder != null)
                            {
                                // Only lines whose picked quantity exactly equals their ordered
                                // quantity contribute serials; for example Qty 10 with PickedQty
                                // 10 is included, while PickedQty 8 or 12 is not.
                                var details = deliveryOrder.a_misc_detail.Where(x => (x.PickedQty - x.Qty) == 0).ToList();

                                foreach (var detail in details)
                                {
                                    // Only active links whose serial still carries the picked flag
                                    // are listed, so serials already issued drop out.
                                    var serials = detail.a_misc_serial.Where(x => x.IsActive && x.a_item_serial.IsPicked).ToList();

                                    if (serials != null)
                                    {
                                        foreach (var serial in serials)
                                        {
                                            JsonItemSerial numbers = new JsonItemSerial()
                                            {
                                                OrderNo = deliveryOrder.RefNo,
                                                SerialNo = serial.a_item_serial.Serial,
                                                EpcNo = serial.a_item_serial.EncodedEPC,
                                                Qty = serial.a_item_serial.Qty,
                                                ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                Description = serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                            };
                                            itemSerials.Add(numbers);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No order found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]", null);
                                }
                                return new JsonResult(resp);
                            }
                        }
                        resp.Success = true;
                        // Results are grouped by SerialNo and the first entry of each group is
                        // kept, so a serial reached through two of the listed orders appears once,
                        // tagged with the first order's number.
                        resp.SerialNos = itemSerials.GroupBy(x => x.SerialNo).Select(x => x.FirstOrDefault()).ToList();
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Picks scanned serials against one VR order. Each serial is linked to a matching order
        /// line, the line's picked quantity is raised, the serial and any pallet children move to
        /// the warehouse's staging bin, and the order is flagged picked once no active line has
        /// quantity left.
        /// </summary>
        [Authorize]
        [Route("UpdatePickingReturnOrder")]
        [HttpPost()]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        public async Task<JsonResult> UpdatePickingReturnOrder(JsonItemSerialList returnList)
        {
            // The response carries only Success and Message; no per-serial result is returned.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "LoanReturn",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateLoan"
            };

            try
            {
                // This action is gated by the Return action and controller types.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Return.ToString(),
                   ControllerType.Return.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var serialList = returnList.ItemSerialList;
                        // The whole a_item_serial table is loaded once and every scanned serial is
                        // matched in memory; the entities stay tracked by this context, so changes
                        // to them are saved by SaveChangesAsync below.
                        var serials = await db.a_item_serial.ToListAsync();

                        // With debug mode on, the full incoming payload is logged as JSON before
                        // any validation.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Incoming Vendor Return: " + JsonConvert.SerializeObject(returnList), null);
                        }

                        var wareHouse = StandardHelper.GetWarehouse(returnList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + returnList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                            }
                            return new JsonResult(resp);
                        }
                        // compId is the company that owns the warehouse, and the pick events below
                        // are logged under it every time, not just in debug mode.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        // The order must match the RefNo in the request and be active, not yet
                        // picked and not issued.
                        var returnOrder = await db.a_misc.FirstOrDefaultAsync(x => x.RefNo == returnList.OrderNo && x.IsActive && (!x.IsPicked.Value) && (!x.IsIssued.Value) && x.Type == "VR");

                        if (returnOrder != null)
                        {
                            if (serialList != null)
                            {
                                DateTime ddd = DateTime.Now;
                                // The transaction id is the local time down to milliseconds as 17
                                // digits, computed once so that every serial picked in this
                                // request shares it.
                                string transactionId = ddd.ToString("yyyyMMddHHmmssfff");

                                foreach (var serial in serialList)
                                {
                                    // A serial matches on its serial number, or on its EPC when
                                    // one is supplied, and must be active, received, not reserved,
                                    // picked or issued, and lying in a bin whose zone belongs to
                                    // the requested warehouse. A serial already picked earlier in
                                    // this same request no longer passes and returns "not found".
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                    &&  x.IsActive && x.IsReceived && (!x.IsReserved)  && (!x.IsPicked) && (!x.IsIssued) && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                                    // Every serial before a failing one has already been saved, so
                                    // a rejection part way through the list leaves the earlier
                                    // picks in place.
                                    if (sn != null)
                                    {
                                        // The first active line with the same item master and unit
                                        // of measure that still has quantity left receives the
                                        // serial.
                                        var orderDetail = returnOrder.a_misc_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && x.ItemUomId == sn.ItemUomId 
                                        && x.IsActive && (x.Qty - x.PickedQty) > 0);

                                        if (orderDetail != null)
                                        {
                                            // The link row records which serial filled which order
                                            // line, copying the serial's current quantity; the
                                            // issuing action later finds the serial's order
                                            // through this row.
                                            a_misc_serial miscSerial = new a_misc_serial()
                                            {
                                                MiscDetailId = orderDetail.MiscDetailId,
                                                ItemSerialId = sn.ItemSerialId,
                                                Qty = sn.Qty,
                                                IsActive = true,
                                                CreatedBy = _userService.GetUserId(),
                                                CreatedDate = DateTime.Now
                                            };

                                            db.a_misc_serial.Add(miscSerial);
                                            // The link is saved straight away so that miscSerial
                                            // has its key before that key is passed to
                                            // UpdateSerialTransaction below.
                                            await db.SaveChangesAsync();

                                            //update corresponding row in return order detail
                                            orderDetail.PickedQty += sn.Qty;
                                            // The line only has to have some quantity left, so a
                                            // serial larger than the remainder overshoots it; for
                                            // example with Qty 10, PickedQty 8 and a serial of 5,
                                            // PickedQty becomes 13.
                                            db.Entry(orderDetail).State = System.Data.Entity.EntityState.Modified;

                                            // For a pallet, every nested child serial is also
                                            // flagged picked and moved to the staging bin, through
                                            // a separate context in UpdatePallet.
                                            if (sn.IsPallet)
                                            {
                                                UpdatePallet(sn.ItemSerialId, false, StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId).Value);
                                            }

                                            // update warehouse summary - substract on
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            // These subtractions must run while sn.BinId still
                                            // holds the source bin, because BinId is replaced with
                                            // the staging bin just below and the add-back then
                                            // uses the new bin.
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                            //mark serial as picked
                                            sn.IsPicked = true;
                                            // The staging bin id for the warehouse is read with
                                            // .Value, so this step assumes the warehouse has one.
                                            sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId).Value;
                                            db.Entry(sn).State = System.Data.Entity.EntityState.Modified;

                                            //update warehouse summary - add back
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            // The add-back posts to the staging bin, so for a
                                            // serial of 5 the source bin ends at -5 and the
                                            // staging bin at +5, while the warehouse and item
                                            // master totals, posted twice with the same keys, net
                                            // to zero.
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                            // One transaction row per serial records the package
                                            // count for pallets or 0 otherwise, and is tagged
                                            // Return5 and tied to the new link row.
                                            InventoryHelper.UpdateSerialTransaction(transactionId, "Loan", sn.ItemSerialId, sn.IsPallet? sn.Packages.Value: 0,
                                                sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Return5, miscSerial.MiscSerialId);
                                            // Each successful pick is logged every time, with
                                            // serial, quantity, SKU, unit and order.
                                            Logger.Log(compId, "Vendor Return", "Serial Picked [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Order: " + returnOrder.RefNo + "]", null);
                                            //if all detail completed picking, mark order as picked
                                            if (!returnOrder.a_misc_detail.Any(x => x.IsActive && (x.Qty - x.PickedQty) > 0))
                                            {
                                                // Once no active line has quantity left, the order
                                                // is flagged picked; any further serials in the same
                                                // list then find no open line and return "Detail not
                                                // found", while the earlier picks stay saved.
                                                returnOrder.IsPicked = true;
                                                returnOrder.UpdatedBy = _userService.GetUserId();
                                                returnOrder.UpdatedDate = DateTime.Now;
                                                db.Entry(returnOrder).State = System.Data.Entity.EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                Logger.Log(compId, "Vendor Return", "Return Order Picked [Order No: " + returnOrder.RefNo + "]", null);
                                            }

                                            // This save writes the line's new PickedQty and the
                                            // serial's new flag and bin, which were only marked
                                            // modified above.
                                            await db.SaveChangesAsync();
                                        }
                                        else
                                        {
                                            // A serial that exists but has no open line of the
                                            // same item and unit on this order stops the request
                                            // here.
                                            resp.Success = false;
                                            resp.Message = "Detail not found";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                                            }
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                                        }
                                        return new JsonResult(resp);
                                    }
                                }
                                // Reached only after every listed serial was picked; an empty list
                                // also ends here with Success true and nothing changed.
                                resp.Message = "Scanned items successfully picked";
                                resp.Success = true;
                            }
                            else
                            {
                                // Only a missing list ends here; an empty list passes through the
                                // loop above.
                                resp.Success = false;
                                resp.Message = "No items found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order: " + returnList.OrderNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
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
                        Logger.Log(_userService.GetUserCompanyId(), "Vendor Return", "Error: [" + resp.Message + "]", null);
                    }
                }

            }
            catch (Exception ex)
            {
                // The caller gets a generic message, while the full exception text is logged only
                // in debug mode.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + LogHelper.GetExceptionMessage(ex) + "]", null);
                }
            }
            return new JsonResult(resp);

        }

        /// <summary>
        /// Issues picked serials against VR orders. Each entry names its own order, so one call can
        /// span several orders. Each serial's order line gets its issued quantity raised, the
        /// serial leaves the inventory summaries, and the order is flagged issued once every active
        /// line is covered. When the company has integration enabled, a fulfilment message per
        /// order is posted in the background.
        /// </summary>
        [Authorize]
        [Route("UpdateReturnOrderBySerials")]
        [HttpPut()]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> UpdateReturnOrderBySerials(JsonItemSerialList issueList)
        {
            // The response carries only Success and Message.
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
                // This action is gated by the Issuance action and controller types.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Issuance.ToString(),
                   ControllerType.Issuance.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Integration payloads are gathered here, one per order RefNo, and posted
                        // after the loop.
                        List<IntegrationModel> integrationModel = new List<IntegrationModel>();
                        var serialList = issueList.ItemSerialList;
                        // All serials and all VR records are loaded once, and each entry is
                        // matched against them in memory.
                        var serials = await db.a_item_serial.ToListAsync();
                        var deliveryOrders = await db.a_misc.Where(x => x.Type == "VR").ToListAsync();

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Vendor Issuance", "Incoming Vendor Issuance: " + JsonConvert.SerializeObject(issueList), null);
                        }

                        // Unlike picking, an unknown warehouse is returned without a debug log
                        // entry.
                        var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + issueList.Warehouse.Code + " not found";
                            return new JsonResult(resp);
                        }
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // The company's integration flag decides whether fulfilment payloads are
                        // built and posted.
                        bool isIntegration = wareHouse.a_entity.a_entity_group.a_company.EnableIntegration;

                        if (serialList != null)
                        {
                            DateTime ddd = DateTime.Now;
                            string transactionId = ddd.ToString("yyyyMMddHHmmssfff");

                            foreach (var serial in serialList)
                            {
                                // The order only has to be active and picked here; whether it is
                                // already issued is checked on the link row below.
                                var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.RefNo == serial.OrderNo && x.IsActive && x.IsPicked.Value);
                                if (deliveryOrder != null)
                                {
                                    // The serial must be active, received, picked and not yet
                                    // issued, and lie in a bin of the requested warehouse, which
                                    // after picking is the staging bin.
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                    && x.IsActive && x.IsReceived && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && (!x.IsIssued) && x.IsPicked);

                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Vendor Issuance", "Serial Processing [Serial: " + sn.Serial + "]"); ;
                                        }

                                        // The serial's link row must point to a line of this same
                                        // order, and that order must still be active, picked and
                                        // not issued; a serial picked for a different order fails
                                        // this step.
                                        var pickedSerial = sn.a_misc_serial.FirstOrDefault(x => x.IsActive && x.a_misc_detail.a_misc.MiscId == deliveryOrder.MiscId 
                                        && x.a_misc_detail.a_misc.IsActive && x.a_misc_detail.a_misc.IsPicked.Value && (!x.a_misc_detail.a_misc.IsIssued.Value));

                                        if (pickedSerial != null)
                                        {
                                            // The link's order line takes the serial's quantity;
                                            // for example with Qty 10, IssuedQty 4 and a serial of
                                            // 6, IssuedQty becomes 10 and the line is covered.
                                            pickedSerial.a_misc_detail.IssuedQty = pickedSerial.a_misc_detail.IssuedQty + sn.Qty;
                                            db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            // update warehouse summary - substract on
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            // On issuing, quantities are only subtracted, with no
                                            // add-back, because the stock leaves the bin, zone,
                                            // warehouse and item master totals.
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                            // The bin transaction records a move from the serial's
                                            // current bin to no bin, with the shared transaction
                                            // id and the Return5 type.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Vendor Issuance", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.BinId,
                                                null, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Return5, pickedSerial.MiscSerialId);

                                            //mark serial as issued
                                            sn.IsIssued = true;
                                            // Pallet children are flagged issued through
                                            // UpdatePallet; their bins are left unchanged.
                                            if (sn.IsPallet)
                                            {
                                                UpdatePallet(sn.ItemSerialId, true, sn.BinId);
                                            }
                                            db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();
                                            // Each issued serial is logged every time, with
                                            // serial, quantity, SKU, unit and order.
                                            Logger.Log(compId, "Vendor Issuance", "Serial Issued [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Order: " + deliveryOrder.RefNo + "]", null);

                                            //if all detail completed issuing, mark order as issued
                                            if (!deliveryOrder.a_misc_detail.Any(x => x.IsActive && (x.Qty - x.IssuedQty) > 0))
                                            {
                                                // Once no active line has issued quantity short of
                                                // its ordered quantity, the order is flagged issued;
                                                // later serials in the same call for this order then
                                                // fail the link check and return "not found".
                                                deliveryOrder.IsIssued = true;
                                                deliveryOrder.UpdatedBy = _userService.GetUserId();
                                                deliveryOrder.UpdatedDate = DateTime.Now;
                                                db.Entry(deliveryOrder).State = System.Data.Entity.EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                Logger.Log(compId, "Vendor Issuance", "Return Order Issued [Order No: " + deliveryOrder.RefNo + "]", null);
                                            }

                                            // Payloads are built only for companies with
                                            // integration enabled, so the list stays empty
                                            // otherwise.
                                            if (isIntegration)
                                            {
                                                // One payload per order is kept, found by matching
                                                // its soid to the order's RefNo.
                                                var integration = integrationModel.FirstOrDefault(x => x.ItemFullfillmentModel.soid == deliveryOrder.RefNo);
                                                if (integration != null)
                                                {
                                                    // Items are keyed by the item master code and their
                                                    // quantities summed; for example two serials of 3
                                                    // and 4 of one SKU give a single item of 7. Removing
                                                    // and re-adding the item moves it to the end of the
                                                    // list.
                                                    var item = integration.ItemFullfillmentModel.items.FirstOrDefault(x => x.item_id == pickedSerial.a_misc_detail.a_item_master.Code);
                                                    if (item != null)
                                                    {
                                                        item.qty += pickedSerial.Qty;
                                                        integration.ItemFullfillmentModel.items.Remove(item);
                                                        integration.ItemFullfillmentModel.items.Add(item);
                                                    }
                                                    else
                                                    {
                                                        // The quantity comes from the link row, which was
                                                        // copied from the serial's quantity when it was
                                                        // picked.
                                                        item = new ItemDetailsModel()
                                                        {
                                                            item_id = pickedSerial.a_misc_detail.a_item_master.Code,
                                                            location = wareHouse.Code,
                                                            qty = pickedSerial.Qty
                                                        };
                                                        integration.ItemFullfillmentModel.items.Add(item);
                                                    }
                                                }
                                                else
                                                {
                                                    // A new order gets a payload with status "shipped",
                                                    // one first item and this request's company and
                                                    // user.
                                                    ItemFullfillmentModel model = new ItemFullfillmentModel()
                                                    {
                                                        soid = deliveryOrder.RefNo,
                                                        status = "shipped"
                                                    };
                                                    ItemDetailsModel detail = new ItemDetailsModel()
                                                    {
                                                        item_id = pickedSerial.a_misc_detail.a_item_master.Code,
                                                        location = wareHouse.Code,
                                                        qty = pickedSerial.Qty
                                                    };
                                                    model.items.Add(detail);

                                                    IntegrationModel integrationMod = new IntegrationModel()
                                                    {
                                                        CompId = compId,
                                                        UserId = _userService.GetUserId(),
                                                        TransactionType = TransactionType.Return5,
                                                        ItemFullfillmentModel = model
                                                    };
                                                    integrationModel.Add(integrationMod);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Vendor Issuance", "Error: [" + resp.Message + "]", null);
                                            }
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Vendor Issuance", "Error: [" + resp.Message + "]", null);
                                        }
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Order not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Vendor Issuance", "Error: [" + resp.Message + "]", null);
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            // post asynchronously to integration 
                            Task.Run(async () =>
                            {
                                // This block is started with Task.Run and not awaited, so the
                                // reply below is sent without waiting for it, and the outcome of
                                // each post is only logged.
                                if (integrationModel.Count != 0 && isIntegration)
                                {
                                    foreach (var model in integrationModel)
                                    {
                                        // Payloads are posted one at a time in list order, each
                                        // waiting for the previous post to finish.
                                        var ret = await IntegrationHelper.PostDataAsync(model);
                                        if (ret.Success)
                                        {
                                            // Integration results are logged whether or not debug
                                            // mode is on, together with the receipt id that comes
                                            // back.
                                            Logger.Log(_userService.GetUserCompanyId(), "API Integration", "Success: [" + ret.Message + "], Receipt: [" + ret.Receipt_Id + "]");
                                        }
                                        else
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "API Integration", "Error: [" + ret.Message + "], Receipt: [" + ret.Receipt_Id + "]");
                                        }
                                    }
                                }
                            });
                            // Success here only means the local issue was saved; it says nothing
                            // about the integration posts, which may still be running.
                            resp.Success = true;
                            resp.Message = "Order successfully issued";
                        }
                        else
                        {
                            // Only a missing list ends here; an empty list reports success with
                            // nothing issued.
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Vendor Issuance", "Error: [" + resp.Message + "]", null);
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
                        Logger.Log(_userService.GetUserCompanyId(), "Vendor Issuance", "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception ex)
            {
                // The caller gets a generic message, while the exception detail is logged only in
                // debug mode.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Vendor Issuance", "Error: [" + LogHelper.GetExceptionMessage(ex) + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Recursively walks the serials whose ParentSerialId points at the given serial. When
        /// picking, it flags each child picked and moves it to binId; when issuing, it flags each
        /// child issued. Each call opens its own context, reloads the serial table and saves every
        /// child at once, so these changes are committed separately from the caller's context.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsIssued, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var serials = db.a_item_serial.ToList();

                // Children are found in memory among every serial in the table.
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    // IsIssued false means the picking path, where children also take the new bin;
                    // true means the issuing path, where only the issued flag changes.
                    if (!IsIssued)
                    {
                        childSerial.IsPicked = true;
                        childSerial.BinId = binId;
                    }
                    else
                    {
                        childSerial.IsIssued = true;
                    }
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    // A child that is itself a pallet is handled by a recursive call, so serials
                    // nested at any depth under the pallet are updated.
                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsIssued, binId);
                    }
                }
            }
        }
    }
}
