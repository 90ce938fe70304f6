/*
 * Serves the picking endpoints of a warehouse API. Three read endpoints return the serials
 * attached to picking orders, one passes a picking update to one of two execution paths, one marks
 * scanned serials as picked and rolls the counts up to detail and order, and one creates a
 * shipment order with its lines. Every endpoint first checks the caller with
 * AclHelper.hasApiAccess and answers with a JsonResult whose Success and Message give the outcome;
 * the response is written to the log only when the user's company has debug mode on. Picking
 * orders are found by RefNo and must be active, not closed and not cancelled. The read endpoints
 * filter serials on the IsPicked flag, which UpdatePickingSerial sets to true, so a posted serial
 * moves from the unpicked lists to the picked ones.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.Standard
{

    public partial class PickingController : ControllerBase
    {

        /// <summary>
        /// Returns the unpicked, active serials for the requested lines of one open picking order.
        /// Each entry in query.DetailList picks one picking detail by item code and line number,
        /// and the serials of every matched detail go into one flat list. The response either
        /// carries serials for all requested lines or, if any line fails to match, only an error.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderSerialsBySku")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderSerialsBySku(JsonOrderQuery query)
        {
            var resp = new JsonItemSerialResponse();
            var log = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetAllPickingOrders)
            };

            // Access is checked against the GetAllPickingOrders action of the Picking controller,
            // with the caller's name, company and remote IP.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GetAllPickingOrders.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var pickingSerials = new List<JsonItemSerial>();
                    // Only the first active, open, uncancelled picking with this RefNo is used. If
                    // several rows share a RefNo, the others are ignored.
                    var picking = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == query.OrderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (picking != null)
                    {
                        // A picking already flagged IsPicked is answered with "Selected order
                        // completed picking" and no serials.
                        if (!picking.IsPicked)
                        {
                            foreach (var queryDetail in query.DetailList)
                            {
                                // A detail matches only if it still has quantity left to pick.
                                // With Qty 5 and PickedQty 5 the difference is 0, so that line is
                                // treated as completed or not found.
                                var pickingDetail = picking.a_picking_detail.FirstOrDefault(x =>
                                        x.IsActive && 
                                        x.Qty - x.PickedQty > 0 && 
                                        x.a_order_detail.a_item_master.Code == queryDetail.ItemMasterCode && 
                                        x.a_order_detail.LineNo == queryDetail.LineNo);
                                if (pickingDetail != null)
                                {
                                    // The collection is copied with ToList before the loop. Only
                                    // serials that are still unpicked and active are returned, so
                                    // each call reflects the serials left after earlier
                                    // UpdatePickingSerial posts.
                                    foreach (var pickingSerial in pickingDetail.a_picking_serial.Where(x => !x.IsPicked && x.IsActive).ToList())
                                    {
                                        // DisplayQty converts to the UOM unit only when the
                                        // company enables UOM conversion and the serial has a UOM
                                        // row. With Qty 24 and Multiplier 12 it reports 2;
                                        // otherwise it repeats Qty. LineNo comes from the order
                                        // detail, so callers can map serials back to their request
                                        // lines.
                                        var newPickingSerial = new JsonItemSerial
                                        {
                                            SerialNo = pickingSerial.a_item_serial.Serial,
                                            ItemSerialId = pickingSerial.a_item_serial.ItemSerialId,
                                            BinId = pickingSerial.a_item_serial.BinId,
                                            ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                            ItemUomId = pickingSerial.a_item_serial.ItemUomId,
                                            LineNo = pickingDetail.a_order_detail.LineNo,
                                            EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                            Qty = pickingSerial.Qty,
                                            DisplayQty = _userService.GetUserCompany().EnableUOMConversion && pickingSerial.a_item_serial.a_item_uom != null ?
                                            pickingSerial.Qty / pickingSerial.a_item_serial.a_item_uom.Multiplier : pickingSerial.Qty,
                                            ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                            Description = pickingSerial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = pickingSerial.a_item_serial.ItemUomId != null ? pickingSerial.a_item_serial.a_item_uom.Code : null,
                                        };

                                        pickingSerials.Add(newPickingSerial);
                                    }
                                }
                                else
                                {
                                    // One unmatched line ends the whole request, and serials
                                    // already collected for earlier lines are discarded.
                                    resp.Success = false;
                                    resp.Message = "Selected details has completed picking / Detail not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            // Success is set only after every requested line matched. An empty
                            // DetailList therefore gives Success with an empty list.
                            resp.Success = true;
                            resp.SerialNos = pickingSerials;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Selected order completed picking";
                        }
                    }
                    else
                    {
                        // A missing or closed order is logged in debug mode, but the outer return
                        // still sends the response.
                        resp.Success = false;
                        resp.Message = "No order found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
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
                    log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                }
            }
            return new JsonResult(resp);
        }


        /// <summary>
        /// Returns every serial of one open picking order whose IsPicked flag equals the IsPicked
        /// parameter. Unlike the line-based lookup, it does not check whether the order itself is
        /// flagged as picked, and it does not filter serials by IsActive.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetPickingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderSerials(string orderNo, bool IsPicked)
        {
            var resp = new JsonItemSerialResponse();
            var log = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetAllPickingOrders)
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GetAllPickingOrders.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var picking = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);
                    if (picking != null)
                    {
                        // Only active details with some quantity already picked are scanned. A
                        // detail with PickedQty 0 contributes nothing, even when serials are
                        // requested with IsPicked false.
                        var pickingDetails = picking.a_picking_detail.Where(x => x.IsActive && x.PickedQty > 0).ToList();
                        if(pickingDetails != null)
                        {
                            // When the order exists, the result is Success even if no detail
                            // qualifies; the list is then empty.
                            var resultList = new List<JsonItemSerial>();
                            foreach (var pickingDetail in pickingDetails)
                            {
                                // Serials are selected only by their picked state, so passing
                                // IsPicked true lists what was posted and false lists what remains
                                // on the qualifying details.
                                foreach (var pickingSerial in pickingDetail.a_picking_serial.Where(x => x.IsPicked == IsPicked).ToList())
                                {
                                   // Qty is read from the item serial record, while DisplayQty is
                                   // computed from the picking serial's quantity and, when
                                   // conversion applies, divided by the UOM multiplier. The two
                                   // can therefore differ in value and in unit. OrderId carries
                                   // the PickingId, not an order-table id.
                                   var newPickingSerial = new JsonItemSerial
                                    {
                                        SerialNo = pickingSerial.a_item_serial.Serial,
                                        ItemSerialId = pickingSerial.a_item_serial.ItemSerialId,
                                        BinId = pickingSerial.a_item_serial.BinId,
                                        ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                        ItemUomId = pickingSerial.a_item_serial.ItemUomId,
                                        EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                        Qty = pickingSerial.a_item_serial.Qty,
                                        DisplayQty = _userService.GetUserCompany().EnableUOMConversion && pickingSerial.a_item_serial.a_item_uom != null ?
                                        pickingSerial.Qty / pickingSerial.a_item_serial.a_item_uom.Multiplier : pickingSerial.Qty,
                                       ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                       Description = pickingSerial.a_item_serial.a_item_master.Description,
                                       ItemUomCode = pickingSerial.a_item_serial.ItemUomId != null ? pickingSerial.a_item_serial.a_item_uom.Code : null,
                                       Batch = pickingSerial.a_item_serial.Batch,
                                       OrderId = picking.PickingId
                                    };

                                    resultList.Add(newPickingSerial);
                                }
                            }

                            resp.Success = true;
                            resp.SerialNos = resultList;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No order found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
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
                    log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                }
            }
            return new JsonResult(resp);
        }


        /// <summary>
        /// Collects serials across several picking orders listed in orderQuery.OrderList. Each
        /// order must already be flagged picked and not issued. Serials are filtered on both
        /// IsPicked and IsPacked taken from the query.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiPickingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiPickingOrderSerials(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemSerialResponse();
            var log = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetAllPickingOrders)
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GetAllPickingOrders.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var pickedSerials = new List<JsonItemSerial>();
                    // Every picking row is loaded once, and each order number is then matched in
                    // memory. This avoids a query per order number, at the cost of reading the
                    // whole table.
                    var pickingLists = await db.a_picking.ToListAsync();
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        // An order qualifies only when it is active and picked, and is not yet
                        // issued, closed or cancelled. An order that is still being picked reports
                        // "No order found" here.
                        var picking = pickingLists.FirstOrDefault(x => 
                                    x.RefNo == orderNo &&
                                    x.IsActive && 
                                    x.IsPicked && 
                                    !x.IsIssued && 
                                    !x.IsClosed &&
                                    !x.IsCancelled);
                        if (picking != null)
                        {
                            // Inactive details are skipped, but unlike the single-order variant
                            // there is no PickedQty condition.
                            var pickingDetails = picking.a_picking_detail.Where(x => x.IsActive).ToList();
                            if (pickingDetails != null)
                            {
                                foreach (var pickingDetail in pickingDetails)
                                {
                                    // Both flags must match exactly. For example, IsPicked true
                                    // with IsPacked false returns picked serials still waiting to
                                    // be packed.
                                    foreach (var pickingSerial in pickingDetail.a_picking_serial.Where(x => x.IsPicked == orderQuery.IsPicked && x.IsPacked == orderQuery.IsPacked).ToList())
                                    {
                                        // No DisplayQty is set here; Qty is the item serial's
                                        // stored quantity, and OrderId tells the caller which
                                        // picking each serial belongs to.
                                        var newPickingSerial = new JsonItemSerial
                                        {
                                            SerialNo = pickingSerial.a_item_serial.Serial,
                                            ItemSerialId = pickingSerial.a_item_serial.ItemSerialId,
                                            BinId = pickingSerial.a_item_serial.BinId,
                                            ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                            ItemUomId = pickingSerial.a_item_serial.ItemUomId,
                                            EpcNo = pickingSerial.a_item_serial.EncodedEPC,
                                            Qty = pickingSerial.a_item_serial.Qty,
                                            ItemMasterCode = pickingSerial.a_item_serial.a_item_master.Code,
                                            Description = pickingSerial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = pickingSerial.a_item_serial.ItemUomId != null ? pickingSerial.a_item_serial.a_item_uom.Code : null,
                                            OrderId = picking.PickingId
                                        };
                                        pickedSerials.Add(newPickingSerial);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The first unmatched order number aborts the call, and serials
                            // gathered for earlier orders are not returned.
                            resp.Success = false;
                            resp.Message = "No order found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                            }
                            return new JsonResult(resp);
                        }
                    }
                    // Reached only when every listed order matched. An empty OrderList gives
                    // Success with no serials.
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
                    log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                }
            }
            return new JsonResult(resp);
        }


        /// <summary>
        /// Validates the warehouse, its location and the group named in the request, then hands the
        /// actual posting to one of two helpers. The choice depends on how the Picking transaction
        /// type is configured.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdatePickingOrder(JsonItemSerialList pickingList)
        {
            var resp = new JsonResponse();
            var log = new LogHelper
            {
                Controller = nameof(PickingController),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdatePickingOrder)
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.UpdatePickingOrder.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var company = _userService.GetUserCompany();
                // The picking quantity is derived from the request before any validation, so it is
                // ready for whichever execution path runs.
                var pickingQty = StandardHelper.GetPickingQty(pickingList);
                var warehouse = StandardHelper.GetWarehouse(pickingList.WarehouseCode);
                // The lookups are chained: a location is fetched only for a found warehouse, and
                // the group only once a location exists. Each failure produces its own message.
                if(warehouse != null)
                {
                    var location = StandardHelper.GetWarehouseLocation(warehouse.WarehouseId);
                    if (location != null)
                    {
                        var group = StandardHelper.GetGroup(pickingList.GroupCode);
                        if (group != null)
                        {
                            var userId = _userService.GetUserId();
                            // The system transaction setting for Picking chooses the path. Any
                            // value other than TransactionFlows.Active goes to
                            // ExecutePickingAsync, which also receives the user service and
                            // company.
                            var transactionFlow = StandardHelper.GetSystemTransactionType((int)TransactionType.Picking);
                            if(transactionFlow != (int)TransactionFlows.Active)
                            {
                                return await ExecutePickingAsync(
                                    _userService,
                                    pickingList,
                                    company,
                                    pickingQty,
                                    warehouse,
                                    location,
                                    group,
                                    userId,
                                    log
                                );
                            }
                            else
                            {
                                // In the Active flow, the company's current transaction date is
                                // looked up and passed to ExecutePickingTransactionAsync instead
                                // of the company object.
                                var currentTranDate = StandardHelper.GetCurrentTransactionDate(company.CompanyId);
                                return await ExecutePickingTransactionAsync(
                                    pickingList,
                                    pickingQty,
                                    warehouse,
                                    location,
                                    group,
                                    userId,
                                    currentTranDate,
                                    log
                                );
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Group: " + pickingList.GroupCode + " not found.";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "This warehouse has no valid location.";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Warehouse: " + pickingList.WarehouseCode + " not found.";
                }
                // Only the validation failures reach this point, because both execution paths
                // return directly; this logs those failure responses in debug mode.
                if (company.EnableDebugMode)
                {
                    log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                }
            }
            return new JsonResult(resp);
        }


        /// <summary>
        /// Posts scanned serials as picked. Each entry in pickingList.Details must resolve to an
        /// open picking order, one of its active details, and an unpicked active serial with the
        /// same serial number, EPC and quantity. Each accepted serial updates the detail's picked
        /// total, may complete the detail and its order, refreshes any pending integration record,
        /// and adjusts a matching external picking line.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingSerial")]
        [HttpPut]
        public async Task<JsonResult> UpdatePickingSerial(JsonItemSerialList pickingList)
        {
            var resp = new JsonResponse();
            var log = new LogHelper
            {
                Controller = nameof(PickingController),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdatePickingSerial)
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.UpdatePickingSerial.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var company = _userService.GetUserCompany(); 
                    var userId = _userService.GetUserId();
                    // Unposted integration rows for the user's company are read once, ordered by
                    // id, so a lookup by RefNo later finds the oldest pending row for that order.
                    var orderIntegration = db.a_order_integration.Where(x => !x.IsPosted && x.CompanyId == company.CompanyId).OrderBy(x => x.OrderIntegrationId).ToList();
                    // Changes are only tracked inside the loop and saved once at the end. Any
                    // early return below therefore leaves the whole batch unsaved, including
                    // entries that were already accepted.
                    foreach (var picking in pickingList.Details)
                    {
                        var pickingOrder = db.a_picking.FirstOrDefault(x => 
                        x.RefNo == picking.TransactionNo && 
                        x.IsActive && 
                        !x.IsClosed &&
                        !x.IsCancelled);
                        if (pickingOrder != null)
                        {
                            var pickingDetail = pickingOrder.a_picking_detail.FirstOrDefault(x =>
                                x.a_order_detail.ItemMasterId == picking.ItemMasterId &&
                                x.a_order_detail.LineNo == picking.LineNo &&
                                x.IsActive);
                            if (pickingDetail != null)
                            {
                                // The serial must match on both the serial text and the encoded
                                // EPC, and must not be picked yet. Posting the same serial twice
                                // fails the second time with NoSerial.
                                var pickingSerial = pickingDetail.a_picking_serial.FirstOrDefault(x => 
                                x.a_item_serial.Serial == picking.SerialNo &&
                                x.a_item_serial.EncodedEPC == picking.EpcNo && 
                                x.IsPicked == false && 
                                x.IsActive == true);
                                if (pickingSerial == null)
                                {
                                    return new JsonResult(resp.NoSerial(picking.SerialNo, picking.EpcNo));
                                }
                                // The scanned quantity must equal the quantity reserved on the
                                // picking serial; partial picks of one serial are rejected.
                                if (pickingSerial.Qty != picking.Qty)
                                {
                                    return new JsonResult(resp.SerialQtyMismatch(pickingSerial.Qty, picking.Qty, picking.SerialNo, picking.EpcNo));
                                }

                                // The serial is stamped with the local time and the current user
                                // before the totals are recomputed, so the sum below already
                                // includes it.
                                pickingSerial.IsPicked = true;
                                pickingSerial.PickedDate = DateTime.Now;
                                pickingSerial.PickedBy = userId;
                                db.Entry(pickingSerial).State = System.Data.Entity.EntityState.Modified;

                                // The total counts every serial on this detail flagged picked,
                                // without an IsActive filter. With serials of 4 and 6 picked, the
                                // sum is 10.
                                var pickedQty = pickingDetail.a_picking_serial.Where(x => x.IsPicked == true).Sum(x => x.Qty);

                                // The comparison uses the order detail's quantity. With an order
                                // Qty of 10 and a picked total of 4, only PickedQty changes; a
                                // total of 10 or more also marks the detail completed.
                                if (pickingDetail.a_order_detail.Qty > pickedQty)
                                {
                                    pickingDetail.PickedQty = pickedQty;
                                }
                                else
                                {
                                    pickingDetail.PickedQty = pickedQty;
                                    pickingDetail.IsCompleted = true;
                                    pickingDetail.CompletedDate = DateTime.Now;
                                    // The order is completed only when every active picking detail
                                    // of this picking is completed, so the last line to finish
                                    // closes the order.
                                    if (pickingOrder.a_picking_detail.Where(x => x.IsActive).All(x => x.IsCompleted))
                                    {
                                        pickingDetail.a_order_detail.a_order.IsCompleted = true;
                                        pickingDetail.a_order_detail.a_order.CompletedDate = DateTime.Now;
                                        db.Entry(pickingDetail.a_order_detail.a_order).State = System.Data.Entity.EntityState.Modified;
                                    }
                                    db.Entry(pickingDetail.a_order_detail).State = System.Data.Entity.EntityState.Modified;
                                }
                                
                                // When a pending integration row exists for this order, the UOM
                                // checks must pass before its JSON payload is rebuilt from the
                                // scanned entry.
                                var orderIntegrationDetail = orderIntegration.FirstOrDefault(x => x.RefNo == pickingOrder.RefNo);
                                if (orderIntegrationDetail != null)
                                {
                                    // The integration transaction number is the picking RefNo with
                                    // an "I" prefix, so RefNo SO100 gives ISO100.
                                    var tranNo = "I" + pickingOrder.RefNo;
                                    var uomMaster = StandardHelper.GetItemUomMaster(picking.ItemMasterId, pickingSerial.Qty);
                                    if (uomMaster == null)
                                    {
                                        return new JsonResult(resp.NoMasterUOM());
                                    }
                                    // The UOM code returned for this item and serial quantity must
                                    // equal the UOM code the device sent; otherwise the batch
                                    // stops with a mismatch naming the item code.
                                    if (uomMaster.UomCode != picking.ItemUomCode)
                                    {
                                        return new JsonResult(resp.UomMisMatch(pickingSerial.a_item_serial.a_item_master.Code, picking.ItemUomCode, uomMaster.UomCode));
                                    }
                                    var jsonIntegrationOrder = StandardHelper.CreateJsonIntegrationOrderObject(picking, tranNo);
                                    orderIntegrationDetail.JsonString = JsonConvert.SerializeObject(jsonIntegrationOrder);
                                    // ToBeUpdated is cleared after the JSON string is replaced,
                                    // and the row is marked modified so the single save at the end
                                    // writes it.
                                    orderIntegrationDetail.ToBeUpdated = false;
                                    db.Entry(orderIntegrationDetail).State = System.Data.Entity.EntityState.Modified;
                                }
                                else
                                {
                                    // Without an integration row, the request must come from an
                                    // active registered device whose serial equals
                                    // MobileDeviceSerial. Otherwise the batch ends with
                                    // NoValidDevice.
                                    var mobileScannedDevice = db.c_device.FirstOrDefault(x => x.SerialNo == pickingList.MobileDeviceSerial && x.IsActive);
                                    if (mobileScannedDevice != null)
                                    {
                                    }
                                    else
                                    {
                                        return new JsonResult(resp.NoValidDevice());
                                    }
                                }

                                // Entries that carry an OrderNo also update the external picking
                                // line with the same line number; if no external order or line
                                // matches, this step is skipped without error.
                                if(picking.OrderNo != null)
                                {
                                    var externalPicking = db.a_external_picking.FirstOrDefault(x => x.OrderNo == picking.OrderNo);
                                    if(externalPicking != null)
                                    {
                                        var externalPickingDetail = externalPicking.a_external_picking_detail.FirstOrDefault(x => x.LineNo == picking.LineNo);
                                        if (externalPickingDetail != null)
                                        {
                                            var pickedSerialQty = pickingSerial.Qty;
                                            // The serial quantity moves from waiting to picked.
                                            // For example, PickedQty 2 and WaitingQty 8 with a
                                            // serial of 3 become 5 and 5.
                                            externalPickingDetail.PickedQty += pickedSerialQty;
                                            externalPickingDetail.WaitingQty -= pickedSerialQty;

                                            db.Entry(externalPickingDetail).State = System.Data.Entity.EntityState.Modified;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                return new JsonResult(resp.NoDetail(picking.LineNo, picking.ItemMasterCode));
                            }
                        }
                        else
                        {
                            return new JsonResult(resp.NoOrder());
                        }
                    }
                    // One save writes every change made for the batch. It is reached only when no
                    // entry caused an early return.
                    db.SaveChanges();
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                }
            }

            // In debug mode, the incoming request is logged after any response that reaches the
            // end of the method, but not after the early returns above.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                log.CreateLog(JsonConvert.SerializeObject(pickingList), LogHelper.LOG_INFO);
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Creates a shipment order header from an integration order and adds one order line per
        /// distinct item and UOM pair. Repeated pairs are merged by adding their quantities. All
        /// inserts share one database transaction, which is committed only after every line
        /// validates.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Post picking order to CYRIVEL")]
        [Route("CreateShipmentOrder")]
        [HttpPost]
        public async Task<JsonResult> CreateShipmentOrder(JsonIntegrationOrder order)
        {
            var resp = new JsonBatchResponse();
            var log = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetAllPickingOrders)
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CreateShipmentOrder.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The transaction wraps the header insert and every line insert. Returning before
                // Commit disposes it uncommitted, so the rows saved so far are rolled back.
                using (var db = new CyrivelDataEntities())
                using (var transaction = db.Database.BeginTransaction())
                {
                    // All item masters and UOMs are loaded once and then matched in memory for
                    // each line.
                    var itemMasterList = await db.a_item_master.ToListAsync();
                    var uomMasterList = await db.a_item_uom.ToListAsync();
                    if (order != null)
                    {
                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            // The warehouse is resolved from the order's warehouse object. The
                            // company of the new order is taken from the warehouse's entity group,
                            // not from the calling user.
                            var warehouse = StandardHelper.GetWarehouse(order.Warehouse);
                            if (warehouse != null)
                            {
                                if (order.OrderDetails != null)
                                {
                                    var shipmentOrder = new a_order
                                    {
                                        RefNo = order.OrderNo,
                                        CompanyId = warehouse.a_entity.a_entity_group.CompanyId,
                                        WarehouseId = warehouse.WarehouseId,
                                        IsActive = true,
                                        CreatedDate = DateTime.Now,
                                        CreatedBy = _userService.GetUserId(),
                                        DocType = "Generate",
                                    };

                                    db.a_order.Add(shipmentOrder);
                                    // The header is saved first so that shipmentOrder.OrderId
                                    // holds its generated key before any line references it.
                                    await db.SaveChangesAsync();

                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                        if (itemMaster != null)
                                        {
                                            var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                            if (uomMaster != null)
                                            {
                                                // Lines are merged when the order already has a
                                                // detail with the same item and UOM, so two request
                                                // lines of 5 and 3 for one SKU and UOM become a
                                                // single detail of 8.
                                                var existingDetail = shipmentOrder.a_order_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
                                                if (existingDetail == null)
                                                {
                                                    var shipmentOrderDetail = new a_order_detail
                                                    {
                                                        OrderId = shipmentOrder.OrderId,
                                                        ItemMasterId = itemMaster.ItemMasterId,
                                                        ItemUomId = uomMaster.ItemUomId,
                                                        Qty = orderDetail.OrderQty,
                                                        LineNo = shipmentOrder.a_order_detail.Where(x => x.IsActive).ToList().Count() + 1,
                                                        IsActive = true,
                                                        CreatedDate = DateTime.Now,
                                                        CreatedBy = AclHelper.GetUserId(User.Identity.Name),
                                                    };
                                                    db.a_order_detail.Add(shipmentOrderDetail);
                                                    await db.SaveChangesAsync();
                                                }
                                                else
                                                {
                                                    // Merged quantities are written immediately inside
                                                    // the same transaction, so the next request line
                                                    // sees the updated detail.
                                                    existingDetail.Qty += orderDetail.OrderQty;
                                                    db.Entry(existingDetail).State = System.Data.Entity.EntityState.Modified;
                                                    await db.SaveChangesAsync();
                                                }
                                            }
                                            else
                                            {
                                                // An unknown UOM for the item stops the whole order.
                                                // The header and earlier lines are discarded with
                                                // the uncommitted transaction.
                                                resp.Success = false;
                                                resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            // An unknown or inactive SKU ends the request the same
                                            // way, before any line for it is created.
                                            resp.Success = false;
                                            resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    // Commit happens only after the last line is processed, making
                                    // the header and all lines visible together.
                                    transaction.Commit();
                                    resp.Success = true;
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Order details not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                // A missing warehouse returns at once with the code of the
                                // requested warehouse, without the debug logging used by the other
                                // failures.
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order information not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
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
                    log.CreateLog(JsonConvert.SerializeObject(resp), LogHelper.LOG_INFO);
                }
            }
            return new JsonResult(resp);
        }


    }
}
