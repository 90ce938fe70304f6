/*
 * Changes or adds one line on an active pick list, which is found by its own ref and its order's
 * ref. It keeps the order detail's reserved quantity and the pick list and order status flags in
 * step with the new line quantity. The pick list must not be closed, cancelled or issued, and the
 * item and unit codes must match an active detail on the order. Type chooses between resizing an
 * existing line (Update) and creating a new one (AddNew). All tracked changes are written by one
 * SaveChangesAsync call, and any exception is turned into a failed response instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;

namespace Cyrivel.Core.Logics
{
    public partial class Picking
    {
        /// <summary>
        /// Returns a JsonDefaultResponse in every case, with Success and a readable Message;
        /// callers check Success rather than catching exceptions. userid is stamped on new lines
        /// and on any picked or issued status this call sets.
        /// </summary>
        public async static Task<JsonDefaultResponse> Update(JsonDataClass.Standard.UpdatePickingOrderDetailsFormat data, int userid)
        {
            // The one context used for the whole call, so every entity read through it is tracked
            // and saved together at the end.
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // Matching on both the pick list ref and its order's ref means a pick list ref
                // given with the wrong order ref counts as not found. Inactive pick lists are
                // skipped.
                var picking = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.PickingRefNo && s.a_order.RefNo == data.ReservationRefNo && s.IsActive);
                if (picking != null)
                {
                    // The state checks run in this order, so a pick list that is both closed and
                    // issued reports closed.
                    if (picking.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} has been closed!";
                        return response;
                    }
                    if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} has been cancelled!";
                        return response;
                    }
                    if (picking.IsIssued)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} has been issued!";
                        return response;
                    }

                    // Both codes are needed before anything else is looked up, because every later
                    // query matches order and pick lines by item code and unit code.
                    if (string.IsNullOrEmpty(data.ItemMaster))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_master_Code + " cannot be empty!";
                        return response;
                    }
                    if (string.IsNullOrEmpty(data.ItemUOM))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_uom_Code + " cannot be empty!";
                        return response;
                    }
                    // Zero is rejected as well as negative values, so a line cannot be emptied
                    // this way.
                    if (data.Quantity <= 0)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_detail_Qty + " cannot be less than 0!";
                        return response;
                    }

                    // Works on the order's loaded detail collection and needs an active detail
                    // with the same item code and unit code. Both branches depend on this match.
                    if (!picking.a_order.a_order_detail.Any(x => x.a_order.OrderId == picking.a_order.OrderId && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive == true))
                    {
                        response.Success = false;
                        response.Message = "Error! Order details not found!";
                        return response;
                    }

                    if (data.Type == JsonDataClass.PickingOrderDetailType.Update)
                    {
                        // This lookup is scoped to this pick list within the order.
                        var pickingDetails = db.a_picking_detail.FirstOrDefault(x => x.PickingId == picking.PickingId && x.a_order_detail.a_order.OrderId == picking.a_order.OrderId && x.a_order_detail.a_item_master.Code == data.ItemMaster && x.a_order_detail.a_item_uom.Code == data.ItemUOM && x.IsActive);
                        // Without an active line for this item and unit, the request fails with
                        // the same not-found message used when the pick list itself is missing.
                        if (pickingDetails != null)
                        {
                            // The quantity can shrink only down to what has already been picked.
                            // For example, with PickedQty 5, a new Quantity of 4 is refused and 5
                            // is accepted.
                            if (data.Quantity < pickingDetails.PickedQty)
                            {
                                response.Success = false;
                                // No return here; control leaves the if/else blocks and reaches
                                // the final return, so nothing is saved.
                                response.Message = "Error! " + Resources.Localization.a_picking_detail_Qty + " cannot be less than " + Resources.Localization.a_picking_detail_PickedQty + " !";
                            }
                            else
                            {
                                // The query also requires the serial's picking line to be active,
                                // and matches lines by OrderDetailId rather than by codes.
                                List<a_picking_serial> pickingSerial = db.a_picking_serial.Where(x => x.a_picking_detail.a_picking.PickingId == picking.PickingId && x.a_picking_detail.OrderDetailId == pickingDetails.OrderDetailId && x.a_picking_detail.IsActive && x.IsActive == true).ToList();
                                if (pickingSerial != null)
                                {
                                    // Sum covers the active serials of this line only, so the new
                                    // line quantity is checked against serials picked for this
                                    // item and unit.
                                    decimal serialSumQty = pickingSerial.Sum(x => x.Qty);
                                    // With active serials of 2 and 3, the sum is 5, so a Quantity
                                    // of 4 is refused and 5 or more passes.
                                    if (data.Quantity < serialSumQty)
                                    {
                                        response.Success = false;
                                        response.Message = "Error! " + Resources.Localization.a_picking_detail_Qty + " cannot be less than selected serial quantity !";
                                        return response;
                                    }
                                    a_order_detail orderDetail = pickingDetails.a_order_detail;
                                    // Takes the old line quantity back out of the reservation and
                                    // then adds the new one. With ReservedQty 10, an old Qty of 4
                                    // and a new Quantity of 6, ReservedQty becomes 10 - 4 + 6 =
                                    // 12.
                                    orderDetail.ReservedQty -= pickingDetails.Qty;
                                    orderDetail.ReservedQty += data.Quantity;
                                    db.Entry(orderDetail).State = System.Data.Entity.EntityState.Modified;

                                    // The reservation is adjusted first because it needs the old
                                    // Qty, which is overwritten here.
                                    pickingDetails.Qty = data.Quantity;
                                    db.Entry(pickingDetails).State = System.Data.Entity.EntityState.Modified;

                                    // These checks read the navigation collection, so the line
                                    // just changed counts with its new Qty. Any inactive lines on
                                    // the pick list also count. The picked and DO-issued flags
                                    // follow these checks, so raising a quantity clears an earlier
                                    // picked status; the issued flag is only ever set.
                                    var picked = picking.a_picking_detail.All(x => x.PickedQty == x.Qty);
                                    var issueDo = picking.a_picking_detail.All(x => x.IssuedDOQty == x.Qty);
                                    var issued = picking.a_picking_detail.All(x => x.IssuedQty == x.Qty);
                                    picking.IsPicked = picked;
                                    picking.IsIssuedDO = issueDo;
                                    // When the condition holds, the user and time are stamped
                                    // again even if the flag was already true.
                                    if (picked)
                                    {
                                        picking.IsPicked = true;
                                        picking.PickedBy = userid;
                                        picking.PickedDate = DateTime.Now;
                                    }
                                    if (issueDo)
                                    {
                                        picking.IsIssuedDO = true;
                                        picking.IssuedDOBy = userid;
                                        picking.IssuedDODate = DateTime.Now;
                                    }
                                    // Unlike picked and DO-issued, IsIssued is not assigned from
                                    // issued, so a false result leaves the stored value as it was.
                                    if (issued)
                                    {
                                        picking.IsIssued = true;
                                        picking.IssuedBy = userid;
                                        picking.IssuedDate = DateTime.Now;
                                    }
                                    db.Entry(picking).State = System.Data.Entity.EntityState.Modified;

                                    // The order-level pass uses the same rules over every detail
                                    // on the order, not only the ones on this pick list.
                                    var order = picking.a_order;
                                    // IsReserved is assigned directly, so it turns false again
                                    // when a lowered quantity leaves any detail below its Qty.
                                    order.IsReserved = order.a_order_detail.All(x => x.ReservedQty == x.Qty);
                                    var picked2 = order.a_order_detail.All(x => x.PickedQty == x.Qty);
                                    var issueDo2 = order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                                    var issued2 = order.a_order_detail.All(x => x.IssuedQty == x.Qty);
                                    // The order's picked and issued flags are only ever set to
                                    // true here, never cleared, so a quantity change cannot undo
                                    // them.
                                    if (picked2)
                                    {
                                        order.IsPicked = true;
                                        order.PickedBy = userid;
                                        order.PickedDate = DateTime.Now;
                                    }
                                    if (issueDo2)
                                    {
                                        order.IsIssuedDO = true;
                                        order.IssuedDOBy = userid;
                                        order.IssuedDODate = DateTime.Now;
                                    }
                                    if (issued2)
                                    {
                                        order.IsIssued = true;
                                        order.IssuedBy = userid;
                                        order.IssuedDate = DateTime.Now;
                                    }
                                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                                    // One save covers the order detail, the picking line, the pick
                                    // list and the order, so they are stored together.
                                    await db.SaveChangesAsync();
                                    response.Success = true;
                                    response.Message = Resources.Localization.a_picking_RefNo + " {" + picking.RefNo + "} updated successfully!";
                                    return response;
                                }
                                else
                                {
                                    // This branch repeats the reservation and quantity update
                                    // without the serial check. Its pick list flags are only set
                                    // when true, and it leaves the order's IsReserved as it was.
                                    a_order_detail detail = pickingDetails.a_order_detail;
                                    detail.ReservedQty -= pickingDetails.Qty;
                                    detail.ReservedQty += data.Quantity;
                                    db.Entry(detail).State = System.Data.Entity.EntityState.Modified;

                                    pickingDetails.Qty = data.Quantity;
                                    db.Entry(pickingDetails).State = System.Data.Entity.EntityState.Modified;

                                    // Same status rules as the serial branch, but IsPicked and
                                    // IsIssuedDO are not reset first, so a raised quantity leaves
                                    // an earlier true value in place.
                                    var picked3 = picking.a_picking_detail.All(x => x.PickedQty == x.Qty);
                                    var issueDo3 = picking.a_picking_detail.All(x => x.IssuedDOQty == x.Qty);
                                    var issued3 = picking.a_picking_detail.All(x => x.IssuedQty == x.Qty);
                                    if (picked3)
                                    {
                                        picking.IsPicked = true;
                                        picking.PickedBy = userid;
                                        picking.PickedDate = DateTime.Now;
                                    }
                                    if (issueDo3)
                                    {
                                        picking.IsIssuedDO = true;
                                        picking.IssuedDOBy = userid;
                                        picking.IssuedDODate = DateTime.Now;
                                    }
                                    if (issued3)
                                    {
                                        picking.IsIssued = true;
                                        picking.IssuedBy = userid;
                                        picking.IssuedDate = DateTime.Now;
                                    }
                                    db.Entry(picking).State = System.Data.Entity.EntityState.Modified;

                                    // Order flags follow the same set-only rule as in the serial
                                    // branch.
                                    var order = picking.a_order;
                                    var picked2 = order.a_order_detail.All(x => x.PickedQty == x.Qty);
                                    var issueDo2 = order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                                    var issued2 = order.a_order_detail.All(x => x.IssuedQty == x.Qty);
                                    if (picked2)
                                    {
                                        order.IsPicked = true;
                                        order.PickedBy = userid;
                                        order.PickedDate = DateTime.Now;
                                    }
                                    if (issueDo2)
                                    {
                                        order.IsIssuedDO = true;
                                        order.IssuedDOBy = userid;
                                        order.IssuedDODate = DateTime.Now;
                                    }
                                    if (issued2)
                                    {
                                        order.IsIssued = true;
                                        order.IssuedBy = userid;
                                        order.IssuedDate = DateTime.Now;
                                    }
                                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                                    // Saves everything changed in this branch in a single call, as
                                    // in the serial branch.
                                    await db.SaveChangesAsync();
                                    response.Success = true;
                                    response.Message = Resources.Localization.a_picking_RefNo + " {" + picking.RefNo + "} updated successfully!";
                                    return response;
                                }
                            }
                        }
                        else
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} is not found!";
                            return response;
                        }
                    }
                    else if (data.Type == JsonDataClass.PickingOrderDetailType.AddNew)
                    {
                        // Only one active line per item and unit is allowed on a pick list.
                        // Resizing an existing line goes through the Update type.
                        if (picking.a_picking_detail.Any(x => x.a_order_detail.a_item_master.Code == data.ItemMaster && x.a_order_detail.a_item_uom.Code == data.ItemUOM && x.IsActive))
                        {
                            response.Success = false;
                            response.Message = "Error! Duplicated picking order details found!";
                            return response;
                        }

                        // FirstOrDefault here has a match, because the Any check above already
                        // proved an active detail exists for this item and unit. A detail cannot
                        // receive a picking line larger than its unreserved remainder, so a fully
                        // reserved detail accepts none.
                        if (picking.a_order.a_order_detail.FirstOrDefault(x => x.a_order.OrderId == picking.a_order.OrderId && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive == true).ReservedQty + data.Quantity > picking.a_order.a_order_detail.FirstOrDefault(x => x.a_order.OrderId == picking.a_order.OrderId && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive == true).Qty)
                        {
                            response.Success = false;
                            response.Message = "Error! Reservation details have been fully reserved!";
                            return response;
                        }

                        // Placeholders that the lookups below fill in. The new picking line is
                        // linked by these ids rather than by codes.
                        int itemMasterId = 0;
                        int itemUomId = 0;

                        if (string.IsNullOrEmpty(data.ItemMaster))
                        {
                            response.Success = false;
                            response.Message = "Error! SKU is empty!";
                            return response;
                        }

                        // The item is looked up across all active items by code. Only the unit
                        // lookup that follows is tied to this item.
                        var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == data.ItemMaster && x.IsActive == true);
                        if (itemMaster == null)
                        {
                            response.Success = false;
                            response.Message = "SKU [" + data.ItemMaster + "] not found";
                            return response;
                        }
                        else
                        {
                            itemMasterId = itemMaster.ItemMasterId;
                        }

                        if (string.IsNullOrEmpty(data.ItemUOM))
                        {
                            response.Success = false;
                            response.Message = "Error! Warehouse code not found";
                            return response;
                        }

                        // The unit has to belong to the item just found, so a unit code that
                        // exists only under another item gives "not found".
                        var itemUom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == data.ItemUOM && x.ItemMasterId == itemMasterId && x.IsActive == true);
                        if (itemUom == null)
                        {
                            response.Success = false;
                            response.Message = "UOM [" + data.ItemUOM + "] not found";
                            return response;
                        }
                        else
                        {
                            itemUomId = itemUom.ItemUomId;
                        }

                        // Finds the order detail by ids this time, and uses it both for the new
                        // line's foreign key and for the reservation update further down.
                        var orderDetail = db.a_order_detail.FirstOrDefault(x => x.a_order.OrderId == picking.a_order.OrderId && x.ItemMasterId == itemMasterId && x.ItemUomId == itemUomId && x.IsActive == true);   //to insert into picking detail

                        // The new line starts with only its quantity set. It is linked to the pick
                        // list and order detail through their ids.
                        a_picking_detail addPickingDetail = new a_picking_detail()    //to create new picking detail
                        {
                            PickingId = picking.PickingId,
                            OrderDetailId = orderDetail.OrderDetailId,
                            Qty = data.Quantity,
                            IsActive = true,
                            CreatedBy = userid,
                            CreatedDate = System.DateTime.Now
                        };

                        // The line is only staged here; it reaches the database with the other
                        // changes at the single save.
                        db.a_picking_detail.Add(addPickingDetail);

                        // The status checks read the pick list's navigation collection, and they
                        // use the same stamp-on-true rules as the Update branch.
                        var picked5 = picking.a_picking_detail.All(x => x.PickedQty == x.Qty);
                        var issueDo5 = picking.a_picking_detail.All(x => x.IssuedDOQty == x.Qty);
                        var issued5 = picking.a_picking_detail.All(x => x.IssuedQty == x.Qty);
                        if (picked5)
                        {
                            picking.IsPicked = true;
                            picking.PickedBy = userid;
                            picking.PickedDate = DateTime.Now;
                        }
                        if (issueDo5)
                        {
                            picking.IsIssuedDO = true;
                            picking.IssuedDOBy = userid;
                            picking.IssuedDODate = DateTime.Now;
                        }
                        if (issued5)
                        {
                            picking.IsIssued = true;
                            picking.IssuedBy = userid;
                            picking.IssuedDate = DateTime.Now;
                        }
                        db.Entry(picking).State = System.Data.Entity.EntityState.Modified;

                        // Increases the reservation by the amount the check above allowed. For
                        // example, a detail with ReservedQty 8 and Qty 10 takes a line of 2,
                        // giving 10 and making that detail fully reserved.
                        orderDetail.ReservedQty += data.Quantity;   //to add into reserved qty as well
                        db.Entry(orderDetail).State = System.Data.Entity.EntityState.Modified;

                        var order = picking.a_order;
                        // The reserved flag is worked out after the increase above, so a detail
                        // that reaches its Qty with this line counts as reserved.
                        var reserved = order.a_order_detail.All(x => x.ReservedQty == x.Qty);
                        var picked3 = order.a_order_detail.All(x => x.PickedQty == x.Qty);
                        var issueDo2 = order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                        var issued2 = order.a_order_detail.All(x => x.IssuedQty == x.Qty);
                        // Like the Update path, IsReserved is assigned directly, while the other
                        // order flags are only set when true.
                        order.IsReserved = reserved;
                        if (picked3)
                        {
                            order.IsPicked = true;
                            order.PickedBy = userid;
                            order.PickedDate = System.DateTime.Now;
                        }
                        if (issueDo2)
                        {
                            order.IsIssuedDO = true;
                            order.IssuedDOBy = userid;
                            order.IssuedDODate = System.DateTime.Now;
                        }
                        if (issued2)
                        {
                            order.IsIssued = true;
                            order.IssuedBy = userid;
                            order.IssuedDate = System.DateTime.Now;
                        }
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                        // A failure while saving lands in the catch below, and the caller then
                        // gets a failed response.
                        await db.SaveChangesAsync();
                        response.Success = true;
                        response.Message = Resources.Localization.a_picking_RefNo + " {" + picking.RefNo + "} added successfully!";
                        return response;
                    }
                    else
                    {
                        // Any other Type value is rejected before anything is changed.
                        response.Success = false;
                        response.Message = "Error! Update type not found!";
                        return response;
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} is not found!";
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // Every exception, including one raised while saving, ends up here. The message
                // combines the pick list ref with the text from LogHelper.GetExceptionMessage.
                response.Message = Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);

            }
            // Reached after the catch, and also after the PickedQty failure in the Update branch,
            // which sets an error but does not return there.
            return response;
        }
    }
}
