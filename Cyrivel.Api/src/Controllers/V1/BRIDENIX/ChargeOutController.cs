/*
 * Charges out a posted list of scanned serials from one warehouse. In a single request it writes a
 * shipment order, a picking order and a delivery order, all already issued, along with their
 * detail lines, plus one picking serial and one delivery serial per matched serial. The action
 * checks API access, resolves the warehouse and loads item serials. It then walks the posted list
 * in order, creating the three order headers on the first match and saving after every step so
 * each new row's key is available to the next. Each matched serial has its quantity reduced and a
 * loan transaction recorded, and the touched bin and item pairs go to a background summary update
 * after the loop.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    /// <summary>
    /// Controller for the charge-out endpoint; its only dependency is the user service, which
    /// supplies the caller's name, id, company and company settings.
    /// </summary>
    [ApiController]
    [Route("api/v1/bridenix/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)] //HIDES FROM SWAGGER
    public class ChargeOutController : ControllerBase
    {
        private readonly IUserService _userService;
        /// <summary>
        /// Stores the injected user service; the action reads the current user through it.
        /// </summary>
        public ChargeOutController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Handles posts to api/v1/bridenix/ChargeOut/CreateChargeOut and answers with a JSON batch
        /// response whose Success and Message fields carry the outcome, including for access,
        /// warehouse and serial failures.
        /// </summary>
        [Authorize]
        [Route("CreateChargeOut")]
        [HttpPost]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        public async Task<JsonResult> CreateChargeOut(JsonItemSerialList loanList)
        {
            var resp = new JsonBatchResponse();

            // Log context reused for the per-serial debug and charge-out entries; the client IP
            // and username are captured once at the start of the request.
            var Logger = new LogHelper
            {
                Controller = "ChargeOut",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateChargeOut"
            };

            // Access is checked against the picking controller with the Put action for this user,
            // company and client IP; when it fails, nothing is read or written and the response
            // reports not authenticated.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Put.ToString(), ControllerType.PickingController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = loanList.ItemSerialList;
                    // Loads the entire serial table into memory once; every posted serial is
                    // matched against this list, and entries changed later in the loop stay
                    // tracked by the same context.
                    var serials = await db.a_item_serial.ToListAsync();

                    // Collects the bin and item of each charged-out serial so inventory summaries
                    // can be refreshed after the loop.
                    var summaries = new List<SummaryModel>();
                    var wareHouse = StandardHelper.GetWarehouse(loanList.Warehouse);
                    // An unknown warehouse ends the request before any record is created; the
                    // message uses the posted warehouse code.
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {loanList.Warehouse.Code} not found";
                        _ = _userService.GetUserCompany().EnableDebugMode;

                        return new JsonResult(resp);
                    }

                    // The company used for the order, for the reference number prefixes and for
                    // logging is taken from the warehouse's entity group, not from the calling
                    // user.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // A null list is reported as no items; an empty list skips the loop, creates
                    // no orders and still reports success.
                    if (serialList != null)
                    {
                        // The shipment order is built already picked and issued because picking,
                        // delivery and issue all happen in this one call; it is only added to the
                        // database when the first serial matches.
                        var order = new a_order
                        {
                            CompanyId = compId,
                            WarehouseId = wareHouse.WarehouseId,
                            IsTransfer = false,
                            IsApproved = false,
                            IsRejected = false,
                            DocType = "Auto",
                            IsActive = true,
                            IsReserved = false,
                            IsPicked = true,
                            IsIssuedDO = true,
                            IsIssued = true,
                            IsCancelled = false,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now,
                            PickedBy = _userService.GetUserId(),
                            PickedDate = DateTime.Now,
                            IssuedBy = _userService.GetUserId(),
                            IssuedDate = DateTime.Now,
                            Remark = loanList.Remark,
                        };

                        var pickingorder = new a_picking
                        {
                            WarehouseId = wareHouse.WarehouseId,
                            DocType = "Auto",
                            IsActive = true,
                            IsPicked = true,
                            IsIssuedDO = true,
                            IsIssued = true,
                            IsClosed = false,
                            IsCancelled = false,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now,
                            PickedBy = _userService.GetUserId(),
                            PickedDate = DateTime.Now,
                            IssuedBy = _userService.GetUserId(),
                            IssuedDate = DateTime.Now,
                        };

                        // The delivery order is marked issued, received and put away at creation,
                        // so it carries no pending receiving state.
                        var deliveryorder = new a_delivery_order
                        {
                            IsTransfer = false,
                            IsActive = true,
                            IsIssued = true,
                            IsReceived = true,
                            IsPutaway = true,
                            IsLoan = false,
                            IsReturn = false,
                            IsClosed = false,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now,
                            IssuedBy = _userService.GetUserId(),
                            IssuedDate = DateTime.Now,
                            ReceivedBy = _userService.GetUserId(),
                            ReceivedDate = DateTime.Now,
                            PutawayDate = DateTime.Now,
                        };


                        // One transaction id, a timestamp down to milliseconds, is shared by every
                        // serial transaction in this request so they can be grouped together.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in serialList)
                        {
                            // A serial matches by serial number, or by encoded EPC when the posted
                            // EPC is present, and must be active, received, not reserved, not
                            // picked, not issued, and in a bin whose zone belongs to the resolved
                            // warehouse. The first match in the loaded list wins.
                            var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsReserved && !x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                            if (sn != null)
                            {
                                // Per-serial processing is logged only when the company has debug
                                // mode enabled; the charge-out entry further down is written for
                                // every matched serial.
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(compId, "Loan", $"Serial Processing [Serial: {sn.Serial}]", null);
                                #region SHIPMENT ORDERS

                                // An empty RefNo means this is the first matched serial, so the
                                // three headers are numbered and saved here once per request.
                                if (String.IsNullOrEmpty(order.RefNo))
                                {
                                    string code;
                                    int count;
                                    //ADD SHIPMENT ORDER
                                    code = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.ShipmentOrderCode, null);

                                    var datetime = DateTime.Now.ToString("yyyyMM");
                                    // Reference numbers run per month: the count of existing refs
                                    // containing the yyyyMM string, plus one, becomes the
                                    // sequence. Both branches yield count plus one, so with 12
                                    // matching refs the next sequence is 13.
                                    count = db.a_order.Where(x => x.RefNo.Contains(datetime)).Count();
                                    if (count == 0)
                                        count = 1;
                                    else
                                        count = count + 1;

                                    // The sequence is left padded to four digits and appended to
                                    // the configured prefix, or to ORD when none is set; sequence
                                    // 13 gives the prefix, the month string and 0013.
                                    order.RefNo = code != null ? $"{code}{datetime}{count.ToString().PadLeft(4, '0')}" : $"ORD{datetime}{count.ToString().PadLeft(4, '0')}";
                                    db.a_order.Add(order);

                                    code = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.PickingOrderCode, null);
                                    // Picking orders are numbered the same way against their own
                                    // table, with PCK as the fallback prefix.
                                    count = db.a_picking.Where(x => x.RefNo.Contains(datetime)).Count();
                                    if (count == 0)
                                        count = 1;
                                    else
                                        count = count + 1;
                                    pickingorder.OrderId = order.OrderId;
                                    pickingorder.RefNo = code != null ? $"{code}{datetime}{count.ToString().PadLeft(4, '0')}" : $"PCK{datetime}{count.ToString().PadLeft(4, '0')}";
                                    db.a_picking.Add(pickingorder);

                                    code = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DeliveryOrderCode, null);
                                    // Delivery orders use the same monthly count against
                                    // DeliveryRefNo, with DO as the fallback prefix.
                                    count = db.a_delivery_order.Where(x => x.DeliveryRefNo.Contains(datetime)).Count();
                                    if (count == 0)
                                        count = 1;
                                    else
                                        count = count + 1;
                                    deliveryorder.OrderId = order.OrderId;
                                    deliveryorder.DeliveryRefNo = code != null ? $"{code}{datetime}{count.ToString().PadLeft(4, '0')}" : $"DO{datetime}{count.ToString().PadLeft(4, '0')}";
                                    db.a_delivery_order.Add(deliveryorder);
                                    // One save persists all three headers, giving them the keys
                                    // used by the detail rows below.
                                    await db.SaveChangesAsync();
                                }
                                #endregion

                                #region ORDER DETAILS
                                // The search runs over the tracked order's own detail collection,
                                // so a second serial of the same item and UOM in this request adds
                                // to the existing line instead of creating another.
                                var orderdetail = order.a_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && x.ItemUomId == sn.ItemUomId && x.IsActive);
                                a_picking_detail pickingdetail;
                                if (orderdetail != null)
                                {
                                    // Each order detail created below gets exactly one picking
                                    // detail, so the first one is the line to update.
                                    pickingdetail = orderdetail.a_picking_detail.FirstOrDefault();
                                    #region UPDATE ORDER DETAIL

                                    // All four quantities move together by the posted quantity
                                    // because ordering, picking, delivery and issuing happen in
                                    // the same call.
                                    orderdetail.Qty += serial.Qty;
                                    orderdetail.PickedQty += serial.Qty;
                                    orderdetail.IssuedDOQty += serial.Qty;
                                    orderdetail.IssuedQty += serial.Qty;
                                    db.Entry(orderdetail).State = EntityState.Modified;

                                    pickingdetail.Qty += serial.Qty;
                                    pickingdetail.PickedQty += serial.Qty;
                                    pickingdetail.IssuedDOQty += serial.Qty;
                                    pickingdetail.IssuedQty += serial.Qty;
                                    db.Entry(pickingdetail).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    #endregion
                                }
                                else
                                {
                                    #region ADD ORDER DETAIL
                                    orderdetail = new a_order_detail
                                    {
                                        OrderId = order.OrderId,
                                        ItemMasterId = sn.ItemMasterId.Value,
                                        ItemUomId = sn.ItemUomId.Value,
                                        LineNo = order.a_order_detail.Count() + 1,
                                        Qty = serial.Qty,
                                        PickedQty = serial.Qty,
                                        IssuedDOQty = serial.Qty,
                                        IssuedQty = serial.Qty,
                                        IsActive = true,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = DateTime.Now,
                                    };
                                    db.a_order_detail.Add(orderdetail);
                                    // Saved immediately so the new order detail id exists before
                                    // the picking detail references it.
                                    await db.SaveChangesAsync();

                                    pickingdetail = new a_picking_detail
                                    {
                                        Qty = serial.Qty,
                                        PickedQty = serial.Qty,
                                        IssuedDOQty = serial.Qty,
                                        IssuedQty = serial.Qty,
                                        IsActive = true,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = DateTime.Now,
                                        OrderDetailId = orderdetail.OrderDetailId,
                                        PickingId = pickingorder.PickingId
                                    };
                                    db.a_picking_detail.Add(pickingdetail);
                                    // Saved so the picking detail id is available for the picking
                                    // serial below.
                                    await db.SaveChangesAsync();

                                    #endregion
                                }
                                #endregion

                                #region PICKING SERIAL
                                // Records the serial as picked on the picking detail, using the
                                // posted quantity rather than the serial's full quantity.
                                var pickingserial = new a_picking_serial
                                {
                                    ItemSerialId = sn.ItemSerialId,
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPicked = true,
                                    PickedBy = _userService.GetUserId(),
                                    PickedDate = DateTime.Now,
                                    PickingDetailId = pickingdetail.PickingDetailId,
                                    CreatedBy = _userService.GetUserId(),
                                    CreatedDate = DateTime.Now
                                };
                                db.a_picking_serial.Add(pickingserial);
                                // Saved so the picking serial id can link the delivery serial.
                                await db.SaveChangesAsync();
                                #endregion

                                #region DELIVERY ORDER DETAIL
                                // Delivery detail lines are matched by item only, while order
                                // details also match by UOM.
                                var deliverydetail = deliveryorder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId);
                                if (deliverydetail != null)
                                {
                                    #region UPDATE DELIVERY DETAIL
                                    deliverydetail.Qty += serial.Qty;
                                    deliverydetail.ReceivedQty += serial.Qty;
                                    deliverydetail.LoanQty += serial.Qty;
                                    db.Entry(deliverydetail).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    #endregion
                                }
                                else
                                {
                                    #region ADD DELIVERY DETAIL
                                    deliverydetail = new a_delivery_order_detail
                                    {
                                        DeliveryOrderId = deliveryorder.DeliveryOrderId,
                                        ItemMasterId = sn.ItemMasterId.Value,
                                        Qty = serial.Qty,
                                        ReceivedQty = serial.Qty,
                                    };
                                    db.a_delivery_order_detail.Add(deliverydetail);
                                    // Saved so the delivery detail id exists for the delivery
                                    // serial.
                                    await db.SaveChangesAsync();
                                    #endregion
                                }
                                #endregion

                                #region DELIVERY ORDER SERIAL
                                var deliveryserial = new a_delivery_order_serial
                                {
                                    DeliveryOrderDetailId = deliverydetail.DeliveryOrderDetailId,
                                    PickingSerialId = pickingserial.PickingSerialId,
                                    IsReceived = true,
                                    ReceivedBy = _userService.GetUserId(),
                                    ReceivedDate = DateTime.Now,
                                };
                                db.a_delivery_order_serial.Add(deliveryserial);
                                // Saved so the delivery serial id can be passed to the inventory
                                // transaction.
                                await db.SaveChangesAsync();
                                #endregion

                                // Records a loan transaction against the delivery serial; pallets
                                // pass their package count, other serials pass 0.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Loan", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, serial.Qty,
                                wareHouse.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Loan, deliveryserial.DeliveryOrderSerialId, null, null, null);

                                Logger.Log(compId, "Charge Out", $"Serial Charge Out [Serial: {sn.Serial}; Qty: {serial.Qty}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Delivery Order: {deliveryorder.DeliveryRefNo}; Picking Order: {pickingorder.RefNo}; Shipment Order: {order.RefNo}]", null);
                                #region V2
                                // Only the bin and item are kept; duplicates are collapsed before
                                // the summary update.
                                summaries.Add(new SummaryModel
                                {
                                    Bin = sn.a_bin,
                                    ItemMasterId = sn.ItemMasterId
                                });
                                #endregion
                                #region UPDATE SERIAL

                                // Serials can be charged out partially. Starting at 5 with a
                                // posted quantity of 2, 3 remains and the serial can still match a
                                // later posted entry. Posting 5 brings it to 0, marks it picked
                                // and issued and clears its item and UOM, so it no longer matches.
                                sn.Qty -= serial.Qty;
                                if (sn.Qty == 0)
                                {
                                    sn.IsIssued = true;
                                    sn.IsPicked = true;
                                    sn.ItemMasterId = null;
                                    sn.ItemUomId = null;
                                }
                                db.Entry(sn).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                                #endregion
                            }
                            else
                            {
                                // An unmatched serial ends the request at once; serials processed
                                // before it have already been saved and stay charged out.
                                resp.Success = false;
                                resp.Message = $"Serial: {serial.SerialNo} not found";
                                _ = _userService.GetUserCompany().EnableDebugMode;
                                return new JsonResult(resp);
                            }
                        }
                        #region ASYNC TASK    
                        // The summary refresh runs on a background task that is not awaited, so
                        // the response returns without waiting for it, and any exception from it
                        // is caught and dropped rather than reaching the caller.
                        Task.Run(async () =>
                        {
                            try
                            {
                                // Groups by bin and item so each pair is refreshed once even when
                                // several serials shared it.
                                var list = summaries.GroupBy(x => new { x.Bin, x.ItemMasterId })
                                .Select(grp => new SummaryModel
                                {
                                    Bin = grp.Key.Bin,
                                    ItemMasterId = grp.Key.ItemMasterId,
                                }).ToList();
                                Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(list, compId);
                            }
                            catch (Exception)
                            {

                            }
                        });
                        #endregion

                        // Reached only when every posted serial matched.
                        resp.Success = true;
                        resp.Message = "Scanned items successfully charged out";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = $"No items found";
                        _ = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }

            // Reached for success, the no-items case and failed access; the warehouse and serial
            // failures return earlier.
            return new JsonResult(resp);
        }
    }
}
