/*
 * Exposes three endpoints for receiving orders, and each follows the same path: build a LogHelper
 * for the caller, check API access through AclHelper for the action type, open a
 * CyrivelDataEntities context, and return a JsonResult whose Success and Message describe the
 * outcome. GetMultiReceivingOrderSerialsByCode reads the printed serials of open orders that are
 * still waiting, and returns them as JsonItemSerial records. CreateReceivingOrderDoc inserts a new
 * receiving order with detail lines built from SKU and UOM codes. UpdateReceivingOrderDoc edits,
 * closes or cancels an existing order. Both write endpoints stage their changes on one context, so
 * a validation failure that returns before SaveChangesAsync persists nothing.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Returns serials for a list of receiving order numbers, keeping only the SKU/UOM pairs
        /// named in orderQuery.DetailList. Orders are resolved in turn. The first order that is
        /// missing, inactive, closed, cancelled or already received ends the call with a failure
        /// and discards the serials gathered for earlier orders. On success resp.SerialNos holds
        /// every matching serial of every order, and it is an empty list when nothing matches.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByCode")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByCode(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            // Access is checked for the Get action on the Receiving controller, keyed by the
            // caller's username, company and remote IP. A denial skips all database work and
            // returns "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var companyId = _userService.GetUserCompanyId();
                    // Every receiving order of the caller's company is loaded into memory once.
                    // The lookups per order number below then run as LINQ to Objects, and orders
                    // of other companies can never match.
                    var receivingOrders = await db.a_receiving.Where(x => x.CompanyId == companyId).ToListAsync();

                    var serialNos = new List<JsonItemSerial>();

                    // Order numbers are handled in request order, and the same DetailList is
                    // applied to each one. An order number listed twice therefore adds its serials
                    // twice.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        // The first in-memory match is taken. An order that exists but is
                        // inactive, closed or cancelled gets the same "Order not found" reply as
                        // one that does not exist.
                        var receivingOrder = receivingOrders.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);

                        if (receivingOrder != null)
                        {
                            // An order already flagged IsReceived fails the whole request rather
                            // than being skipped.
                            if (!receivingOrder.IsReceived)
                            {
                                foreach (var detail in orderQuery.DetailList)
                                {
                                    // Only active lines with outstanding quantity qualify. A line
                                    // with Qty 10 and ReceivedQty 10 gives 0 and is skipped, while
                                    // ReceivedQty 7 leaves 3 and keeps it. SKU and UOM are
                                    // compared by code through navigation properties, so the
                                    // request needs no internal ids.
                                    var receivingDetails = receivingOrder.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0 && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();

                                    if (receivingDetails != null)
                                    {
                                        foreach (var receivingDetail in receivingDetails)
                                        {
                                            // A serial is returned only when it is active and
                                            // printed, and is not yet received, put away or
                                            // flagged as a discrepancy.
                                            var receivingSerials = receivingDetail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                            if (receivingSerials != null)
                                            {
                                                foreach (var serial in receivingSerials)
                                                {
                                                    var jsonSerial = new JsonItemSerial()
                                                    {
                                                        SerialNo = serial.a_item_serial.Serial
                                                    };

                                                    // When the item serial has no regraded serial
                                                    // number, the original Serial is returned in its
                                                    // place.
                                                    jsonSerial.RegradedSerialNo = serial.a_item_serial.RegradedSerialNo != null ? serial.a_item_serial.RegradedSerialNo : serial.a_item_serial.Serial;
                                                    jsonSerial.EpcNo = serial.a_item_serial.EncodedEPC;
                                                    jsonSerial.Qty = serial.Qty;
                                                    jsonSerial.ItemMasterCode = serial.a_item_serial.a_item_master.Code;
                                                    // The regraded SKU code comes from the
                                                    // a_item_master1 navigation only when
                                                    // RegradedItemMasterId is set. Otherwise the
                                                    // serial's own SKU code is repeated, which mirrors
                                                    // the RegradedSerialNo fallback above.
                                                    jsonSerial.RegradedItemMasterCode =
                                                        serial.a_item_serial.RegradedItemMasterId != null ? serial.a_item_serial.a_item_master1.Code : serial.a_item_serial.a_item_master.Code;
                                                    // Description and ItemUomCode come from the serial's
                                                    // own SKU and UOM, not from the regraded SKU.
                                                    jsonSerial.Description = serial.a_item_serial.a_item_master.Description;
                                                    jsonSerial.Weight = serial.a_item_serial.Weight;
                                                    jsonSerial.Remarks = serial.a_item_serial.Remark;
                                                    jsonSerial.ItemUomCode = serial.a_item_serial.a_item_uom.Code;

                                                    serialNos.Add(jsonSerial);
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
                                }

                                // Returning here drops the serials already collected for earlier
                                // orders in OrderList.
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }

                            return new JsonResult(resp);
                        }
                    }

                    // Reached only when every order number resolved to an open order that is not
                    // yet received.
                    resp.SerialNos = serialNos;
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates a receiving order from an integration payload. It first validates the order
        /// number, warehouse, document type and detail list, and rejects a reference number already
        /// held by an active, non-cancelled order. It then builds the header and one detail line
        /// per distinct SKU/UOM pair, summing the quantities of repeated pairs: lines A/EA 5 and
        /// A/EA 3 become a single line with Qty 8. An unknown SKU or UOM returns before
        /// SaveChangesAsync, so the header and any lines added so far are never persisted.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> CreateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            var resp = new JsonBatchResponse();
            // The logger is used only after a successful save, to record the created order.
            var Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateReceivingOrderDoc"
            };

            // Creation requires the Create action right on the Receiving controller.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    if (order != null)
                    {
                        // A null or empty OrderNo fails with "Order number not found" before the
                        // warehouse is looked up.
                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            // The warehouse is resolved by StandardHelper from the payload's
                            // warehouse object. The failure message below reads
                            // order.Warehouse.Code, so that path expects order.Warehouse to be
                            // set.
                            var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                }
                                return new JsonResult(resp);
                            }

                            // The owning company is taken from the warehouse's entity group, not
                            // from the caller. It is stored on the new order and used for the log
                            // entry.
                            var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            // Only the ASN and PO document types are accepted. The enum value is
                            // later stored by its name in DocType.
                            if (order.DocType != ReceivingDocType.ASN && order.DocType != ReceivingDocType.PO)
                            {
                                resp.Success = false;
                                resp.Message = string.Format("Document type: {0} not found", order.DocType);

                                return new JsonResult(resp);
                            }

                            // A null detail list fails, but an empty list passes and creates a
                            // header with no lines.
                            if (order.OrderDetails != null)
                            {
                                // All SKUs and UOMs are loaded once, so each detail lookup below
                                // is an in-memory search rather than one query per line.
                                var itemMasterList = await db.a_item_master.ToListAsync();
                                var uomMasterList = await db.a_item_uom.ToListAsync();
                                // The duplicate check is not limited to a company or warehouse.
                                // Any active, non-cancelled order with this reference number
                                // blocks creation, including a closed one.
                                var receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && !x.IsCancelled && x.IsActive);

                                if (receivingOrder != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving order: " + order.OrderNo + " already created";
                                    return new JsonResult(resp);
                                }

                                // The header is built from the warehouse's company and ids plus
                                // the caller's user id, and starts active with no received, closed
                                // or cancelled flags set here.
                                receivingOrder = new a_receiving()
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

                                // Adding the header to the context first lets the header and all
                                // of its lines be inserted by the single SaveChangesAsync below.
                                db.a_receiving.Add(receivingOrder);

                                foreach (var orderDetail in order.OrderDetails)
                                {
                                    // SKUs are matched by code and active flag only, and the first
                                    // active SKU with that code is used.
                                    var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);

                                    if (itemMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                        return new JsonResult(resp);
                                    }

                                    // The UOM must belong to the chosen SKU, so a valid UOM code
                                    // that is set up under a different SKU is rejected.
                                    var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);

                                    if (uomMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                        return new JsonResult(resp);
                                    }

                                    // The search covers lines added earlier in this loop, which is
                                    // how repeated SKU/UOM pairs merge into one line.
                                    var receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                    if (receivingDetail == null)
                                    {
                                        // LineNo is the count of active lines so far plus one.
                                        // Distinct pairs are therefore numbered 1, 2, 3 in the
                                        // order they first appear in the payload.
                                        receivingDetail = new a_receiving_detail()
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
                                        // A repeated pair adds its OrderQty to the existing line
                                        // instead of creating a second line.
                                        receivingDetail.Qty += orderDetail.OrderQty;
                                    }
                                }

                                // One save persists the header and all of its lines together.
                                await db.SaveChangesAsync();

                                // The log entry is written only after the save succeeds, under the
                                // warehouse's company.
                                Logger.Log(compId, "Receiving", "Order Creared [Order No: " + receivingOrder.ReceivingRefNo + "]");

                                resp.Success = true;
                                resp.Message = " Order created";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order details not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order information not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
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
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Changes an existing receiving order according to order.UpdateType. Update rewrites the
        /// remark and merges detail lines. Close flags the order closed and retires lines and
        /// serials that were never received. Cancel retires every line and serial. The target must
        /// match the reference number, document type, warehouse and caller's company, and must be
        /// active, not cancelled, not closed and not generated. An unknown update type fails
        /// without saving anything.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrderDoc"
            };

            // Requires the Update action right on the Receiving controller.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    if (order != null)
                    {
                        var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }
                            return new JsonResult(resp);
                        }

                        // As in creation, the log company comes from the warehouse rather than
                        // from the caller.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (order.DocType != ReceivingDocType.ASN && order.DocType != ReceivingDocType.PO)
                        {
                            resp.Success = false;
                            resp.Message = string.Format("Document type: {0} not found", order.DocType);

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }
                            return new JsonResult(resp);
                        }


                        var userCompanyId = _userService.GetUserCompanyId();
                        // All filters run in the database. DocType is compared with the enum name,
                        // which matches how CreateReceivingOrderDoc stores it. An order that is
                        // already closed, cancelled or flagged IsGenerated cannot be updated,
                        // closed or cancelled again.
                        var receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.DocType == order.DocType.ToString() && !x.IsCancelled && x.IsActive && !x.IsGenerated && x.WarehouseId == wareHouse.WarehouseId && !x.IsClosed && x.CompanyId == userCompanyId);

                        if (receivingOrder == null)
                        {
                            resp.Success = false;
                            resp.Message = "Receiving order: " + order.OrderNo + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }
                            return new JsonResult(resp);
                        }

                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            if (order.UpdateType == UpdateType.Update)
                            {
                                receivingOrder.Remark = order.Remark;
                                receivingOrder.UpdatedDate = DateTime.Now;
                                receivingOrder.UpdatedBy = _userService.GetUserId();

                                // Setting the entry state to Modified marks every column of the
                                // header for saving, not only the three columns assigned above.
                                db.Entry(receivingOrder).State = EntityState.Modified;

                                if (order.OrderDetails != null)
                                {
                                    // As in creation, SKUs and UOMs are cached once for the
                                    // lookups inside the loop.
                                    var itemMasterList = await db.a_item_master.ToListAsync();
                                    var uomMasterList = await db.a_item_uom.ToListAsync();

                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);

                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                            return new JsonResult(resp);
                                        }

                                        // The UOM must belong to the matched SKU, exactly as in
                                        // CreateReceivingOrderDoc.
                                        var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);

                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                            return new JsonResult(resp);
                                        }

                                        // Matching ignores IsActive, so a deactivated line with
                                        // the same SKU and UOM is found and changed instead of a
                                        // new line being added.
                                        var receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                        if (receivingDetail == null)
                                        {
                                            // LineNo follows the same rule as in
                                            // CreateReceivingOrderDoc: the count of active lines
                                            // plus one.
                                            receivingDetail = new a_receiving_detail()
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

                                            db.a_receiving_detail.Add(receivingDetail);
                                        }
                                        else
                                        {
                                            // OrderQty is added to the existing Qty rather than
                                            // assigned to it, so 10 plus 5 gives 15. The sum is
                                            // applied even when the entry also cancels the line.
                                            receivingDetail.Qty += orderDetail.OrderQty;

                                            // IsCancelled is read only for lines that already
                                            // exist. A cancelled entry with no matching line still
                                            // creates a new active line above.
                                            if (orderDetail.IsCancelled)
                                            {
                                                receivingDetail.IsActive = false;
                                                receivingDetail.DeactivatedBy = _userService.GetUserId();
                                                receivingDetail.DeactivatedDate = DateTime.Now;
                                            }
                                        }
                                    }
                                }

                                // Header and line changes are saved together. An unknown SKU or
                                // UOM returns before this point and leaves the order unchanged.
                                await db.SaveChangesAsync();

                                Logger.Log(compId, "Receiving", "Order Updated [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else if (order.UpdateType == UpdateType.Close)
                            {
                                receivingOrder.IsClosed = true;
                                receivingOrder.ClosedBy = _userService.GetUserId();
                                receivingOrder.ClosedDate = DateTime.Now;

                                db.Entry(receivingOrder).State = EntityState.Modified;

                                // ToList takes a snapshot of the lines, so their entity states can
                                // be changed while iterating.
                                foreach (var orderDetail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    // The test reduces to ReceivedQty == 0. With GeneratedQty 10
                                    // and ReceivedQty 0 it reads 10 == 10 and the line is
                                    // deactivated. With ReceivedQty 4 it reads 6 == 10 and the
                                    // line stays active.
                                    if (orderDetail.GeneratedQty - orderDetail.ReceivedQty == orderDetail.GeneratedQty)
                                    {
                                        orderDetail.IsActive = false;
                                        orderDetail.DeactivatedBy = _userService.GetUserId();
                                        orderDetail.DeactivatedDate = DateTime.Now;

                                        db.Entry(orderDetail).State = EntityState.Modified;
                                    }

                                    if (orderDetail.a_receiving_serial != null)
                                    {
                                        // Only serials not yet received are retired, and received
                                        // serials keep their state. The linked a_item_serial is
                                        // deactivated as well, and it is saved through change
                                        // detection because only the receiving serial's entry is
                                        // marked Modified.
                                        foreach (var serial in orderDetail.a_receiving_serial.Where(x => !x.IsReceived).ToList())
                                        {
                                            serial.IsActive = false;
                                            serial.DeactivatedBy = _userService.GetUserId();
                                            serial.DeactivatedDate = DateTime.Now;
                                            serial.a_item_serial.IsActive = false;

                                            db.Entry(serial).State = EntityState.Modified;
                                        }
                                    }
                                }

                                // One save persists the closed header, the retired lines and the
                                // retired serials.
                                await db.SaveChangesAsync();

                                Logger.Log(compId, "Receiving", "Order Closed [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else if (order.UpdateType == UpdateType.Cancel)
                            {
                                receivingOrder.IsCancelled = true;
                                receivingOrder.CancelledBy = _userService.GetUserId();
                                receivingOrder.CancelledDate = DateTime.Now;

                                db.Entry(receivingOrder).State = EntityState.Modified;

                                // Unlike Close, Cancel retires every line and every serial,
                                // whether it was received or not.
                                foreach (var orderDetail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    orderDetail.IsActive = false;
                                    orderDetail.DeactivatedBy = _userService.GetUserId();
                                    orderDetail.DeactivatedDate = DateTime.Now;

                                    db.Entry(orderDetail).State = EntityState.Modified;

                                    if (orderDetail.a_receiving_serial != null)
                                    {
                                        foreach (var serial in orderDetail.a_receiving_serial.ToList())
                                        {
                                            serial.IsActive = false;
                                            serial.DeactivatedBy = _userService.GetUserId();
                                            serial.DeactivatedDate = DateTime.Now;
                                            serial.a_item_serial.IsActive = false;

                                            db.Entry(serial).State = EntityState.Modified;
                                        }
                                    }
                                }

                                await db.SaveChangesAsync();

                                Logger.Log(compId, "Receiving", "Order Cancelled [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else
                            {
                                // An update type other than Update, Close or Cancel returns here
                                // with nothing saved.
                                resp.Success = false;
                                resp.Message = "Update type: " + order.UpdateType + " not found";
                                return new JsonResult(resp);
                            }

                            // Shared success path for the Update, Close and Cancel branches.
                            resp.Success = true;
                            resp.Message = " Order created";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order information not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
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
                }
            }

            return new JsonResult(resp);
        }
    }
}
