/*
 * Applies a change to an open receiving order of type ADJ or TR, chosen by the request's
 * UpdateType: UPDATE edits the remark and merges item lines, CLOSE marks the order closed, and
 * CANCEL marks it cancelled. Checks run in order: API access, a non-null body, the warehouse and
 * that it belongs to the caller's company, the document type, and finally the order lookup. Each
 * failed check sets Success false and returns early. All changes in a branch are tracked on one
 * CyrivelDataEntities context and written by a single SaveChangesAsync at the end of that branch.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using MySql.Data.MySqlClient;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// POST endpoint that takes the order body as JSON and always answers with a
        /// JsonBatchResponse, carrying both errors and success in Success and Message rather than
        /// in HTTP status codes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrderDoc([FromBody] JsonIntegrationOrder order)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // The logger is built before the access check, so its username and client IP are taken
            // from the request for every call, whether or not access is later granted.
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrderDoc",
            };

            // Access depends on the user's name, company, the POST action on the Receiving
            // controller, and the caller's IP address; if it is refused, the method skips to the
            // "Not authenticated!" response at the end.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.POST.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    if (order != null)
                    {
                        // The warehouse is looked up from the request's warehouse data, and its
                        // owning company is then reached through the warehouse's entity and entity
                        // group.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }

                            return new JsonResult(resp);
                        }

                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        // A warehouse owned by another company gets the same message as a missing
                        // one, so the caller cannot tell the two cases apart.
                        if (compId != _userService.GetUserCompanyId())
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                            return new JsonResult(resp);
                        }

                        // Only ADJ and TR documents can be changed here; any other DocType is
                        // refused before the database is queried for the order.
                        if (order.DocType != ReceivingDocType.ADJ && order.DocType != ReceivingDocType.TR)
                        {
                            resp.Success = false;
                            resp.Message = $"Document type: {order.DocType} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }

                            return new JsonResult(resp);
                        }

                        // The order must match the reference number, the document type as a
                        // string, and the warehouse, and it must be active, not generated, not
                        // cancelled and not closed. An order that is already closed or cancelled
                        // therefore comes back as "not found".
                        a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.DocType == order.DocType.ToString() && !x.IsCancelled && x.IsActive &&
                            !x.IsGenerated && x.WarehouseId == wareHouse.WarehouseId && !x.IsClosed);

                        if (receivingOrder == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Receiving order: {order.OrderNo} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{ resp.Message }]");
                            }

                            return new JsonResult(resp);
                        }

                        // An empty OrderNo is rejected here, after the lookup, with its own "Order
                        // number not found" message.
                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            // An UpdateType other than UPDATE, CLOSE or CANCEL is refused.
                            if (order.UpdateType == UpdateType.UPDATE)
                            {
                                receivingOrder.Remark = order.Remark;
                                receivingOrder.UpdatedDate = DateTime.Now;
                                receivingOrder.UpdatedBy = _userService.GetUserId();

                                // The header is marked Modified but not saved here; if a line
                                // fails validation below, the method returns before
                                // SaveChangesAsync, and neither the remark nor any line change is
                                // written.
                                db.Entry(receivingOrder).State = System.Data.Entity.EntityState.Modified;

                                if (order.OrderDetails != null)
                                {
                                    // Every item master and UOM row is loaded once, before the
                                    // loop, so each line is matched in memory rather than by its
                                    // own query.
                                    var itemMasterList = await db.a_item_master.ToListAsync();
                                    var itemUomList = await db.a_item_uom.ToListAsync();

                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        // An item counts only if it is active and has at least one
                                        // UOM owned by the caller's company. The first unknown SKU
                                        // ends the whole request.
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive && x.a_item_uom.Any(u => u.CompanyId == compId));

                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = $"SKU: {orderDetail.ItemMasterCode} not found";

                                            return new JsonResult(resp);
                                        }

                                        // The UOM must be active and belong to the item master
                                        // just found, so a UOM code valid for another item is
                                        // rejected.
                                        var uomMaster = itemUomList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);

                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = $"UOM: {orderDetail.ItemUomCode} not found";

                                            return new JsonResult(resp);
                                        }

                                        // A line is matched on the item and UOM pair alone,
                                        // without checking IsActive, so a line deactivated earlier
                                        // is picked up and changed here instead of a new line
                                        // being added.
                                        var existingOrderDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                        if (existingOrderDetail == null)
                                        {
                                            // A new line is numbered from the count of active
                                            // lines: with three active lines it gets LineNo 4. Its
                                            // IsCancelled flag is not consulted, so the line is
                                            // always created active.
                                            existingOrderDetail = new a_receiving_detail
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

                                            db.a_receiving_detail.Add(existingOrderDetail);
                                        }
                                        else
                                        {
                                            // The quantity is added to the quantity already on the
                                            // line, not put in its place: a line of 5 with
                                            // OrderQty 3 becomes 8.
                                            existingOrderDetail.Qty = existingOrderDetail.Qty + orderDetail.OrderQty;

                                            // The cancel flag only deactivates the line; the
                                            // quantity added just above is still kept on it.
                                            if (orderDetail.IsCancelled)
                                            {
                                                existingOrderDetail.IsActive = false;
                                                existingOrderDetail.DeactivatedBy = _userService.GetUserId();
                                                existingOrderDetail.DeactivatedDate = DateTime.Now;
                                            }

                                            db.Entry(existingOrderDetail).State = System.Data.Entity.EntityState.Modified;
                                        }
                                    }
                                }

                                // One save writes the header and every line change together, after
                                // every line has passed validation.
                                await db.SaveChangesAsync();
                                Logger.Log(compId, "Receiving", $"Order Updated [Order No: {receivingOrder.ReceivingRefNo}]");
                            }
                            else if (order.UpdateType == UpdateType.CLOSE)
                            {
                                // Closing flags only the header; lines are deactivated one by one
                                // below according to what has been received.
                                receivingOrder.IsClosed = true;
                                receivingOrder.ClosedBy = _userService.GetUserId();
                                receivingOrder.ClosedDate = DateTime.Now;

                                db.Entry(receivingOrder).State = System.Data.Entity.EntityState.Modified;

                                //Order Details
                                foreach (var ordDet in receivingOrder.a_receiving_detail.ToList())
                                {
                                    // The test holds only when ReceivedQty is 0. With GeneratedQty
                                    // 10 and ReceivedQty 0, 10 - 0 equals 10, so the line is
                                    // deactivated; with ReceivedQty 4, 6 is not 10, so the line
                                    // stays active.
                                    if (ordDet.GeneratedQty - ordDet.ReceivedQty == ordDet.GeneratedQty)
                                    {
                                        ordDet.IsActive = false;
                                        ordDet.DeactivatedBy = _userService.GetUserId();
                                        ordDet.DeactivatedDate = DateTime.Now;

                                        db.Entry(ordDet).State = System.Data.Entity.EntityState.Modified;
                                    }

                                    if (ordDet.a_receiving_serial != null)
                                    {
                                        // Closing deactivates only serials not yet received.
                                        // Cancelling, further down, deactivates every serial on
                                        // the line.
                                        foreach (var serials in ordDet.a_receiving_serial.Where(x => !x.IsReceived).ToList())
                                        {
                                            serials.IsActive = false;
                                            serials.DeactivatedBy = _userService.GetUserId();
                                            serials.DeactivatedDate = DateTime.Now;

                                            // The linked item serial is switched off as well. It
                                            // is changed through the tracked navigation property,
                                            // so the save below picks it up without a state being
                                            // set for it.
                                            serials.a_item_serial.IsActive = false;

                                            db.Entry(serials).State = EntityState.Modified;
                                        }
                                    }
                                }

                                await db.SaveChangesAsync();
                                Logger.Log(compId, "Receiving", $"Order Closed [Order No: {receivingOrder.ReceivingRefNo}]");
                            }
                            else if (order.UpdateType == UpdateType.CANCEL)
                            {
                                // Cancelling marks the whole order. Unlike closing, it then
                                // deactivates every line and serial regardless of received
                                // quantities.
                                receivingOrder.IsCancelled = true;
                                receivingOrder.CancelledBy = _userService.GetUserId();
                                receivingOrder.CancelledDate = DateTime.Now;

                                db.Entry(receivingOrder).State = System.Data.Entity.EntityState.Modified;

                                //Order Details
                                foreach (var orderDetail in receivingOrder.a_receiving_detail.ToList())
                                {
                                    // Each line is deactivated, even one that has already received
                                    // stock.
                                    orderDetail.IsActive = false;
                                    orderDetail.DeactivatedBy = _userService.GetUserId();
                                    orderDetail.DeactivatedDate = DateTime.Now;

                                    db.Entry(orderDetail).State = System.Data.Entity.EntityState.Modified;

                                    if (orderDetail.a_receiving_serial != null)
                                    {
                                        foreach (var serials in orderDetail.a_receiving_serial.ToList())
                                        {
                                            serials.IsActive = false;
                                            serials.DeactivatedBy = _userService.GetUserId();
                                            serials.DeactivatedDate = DateTime.Now;

                                            serials.a_item_serial.IsActive = false;

                                            db.Entry(serials).State = EntityState.Modified;
                                        }
                                    }
                                }

                                await db.SaveChangesAsync();
                                Logger.Log(compId, "Receiving", $"Order Cancelled [Order No: {receivingOrder.ReceivingRefNo}]");
                            }
                            else
                            {
                                // The order is left untouched, because nothing has been marked
                                // Modified or saved before this branch is reached.
                                resp.Success = false;
                                resp.Message = $"Update type: {order.UpdateType} not found";
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }

                            return new JsonResult(resp);
                        }

                        // This success message is the same for the UPDATE, CLOSE and CANCEL
                        // branches.
                        resp.Success = true;
                        resp.Message = $" Order created";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                        }
                    }
                    else
                    {
                        // A request body that could not be bound to an order arrives as null and
                        // gets this message, without the warehouse or the order being looked up.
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

            // Every path that does not return earlier, whether it succeeded, had a null body or
            // was refused access, ends here with the response built above.
            return new JsonResult(resp);
        }
    }
}
