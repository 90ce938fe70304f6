/*
 * Cancels a whole picking found by reference number and undoes what it reserved and picked. It
 * refuses pickings that are closed, cancelled or have a delivery order, and any picking with a
 * detail carrying delivery-order or issued quantity. Otherwise it marks the picking cancelled,
 * deactivates each detail and its active serials, releases the item serials, and reduces picked
 * and reserved quantities on the matching order details. The order's reserved, picked,
 * delivery-order and issued flags are then recomputed from all its order details. Everything is
 * saved in one SaveChangesAsync call, so a failure before that point leaves nothing saved.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public partial class Picking
    {
        /// <summary>
        /// The checks form one else-if chain, so only the first failing condition is reported, and
        /// every path reaches the single return at the end.
        /// </summary>
        public static async Task<JsonDefaultResponse> Cancel(CancelPickingOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var picking = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.RefNo);
                if (picking != null)
                {
                    if (picking.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been closed!";
                    }
                    else if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been cancelled!";
                    }
                    else if (picking.IsIssuedDO)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been generated!";
                    }
                    else if (picking.a_picking_detail.Any(x => x.IssuedDOQty != decimal.Zero))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has issued delivery order!";
                    }
                    else if (picking.a_picking_detail.Any(x => x.IssuedQty != decimal.Zero))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been issued!";
                    }
                    else
                    {
                        picking.IsCancelled = true;
                        picking.IsPicked = false;
                        picking.CancelledBy = userid;
                        picking.CancelledDate = DateTime.Now;
                        db.Entry(picking).State = System.Data.Entity.EntityState.Modified;

                        // Every detail of the picking is deactivated, since there is no IsActive
                        // filter here, so this includes details that were already inactive.
                        foreach (var details in picking.a_picking_detail)
                        {
                            details.IsActive = false;
                            details.DeactivatedBy = userid;
                            details.DeactivatedDate = DateTime.Now;
                            db.Entry(details).State = System.Data.Entity.EntityState.Modified;

                            // pickedQty is captured before the serial loop because that loop
                            // lowers details.PickedQty.
                            var pickedQty = details.PickedQty;

                            // Serials are loaded from the db set by PickingDetailId, and ToList
                            // materialises them before any of them is changed.
                            foreach (var serial in db.a_picking_serial.Where(x => x.PickingDetailId == details.PickingDetailId && x.IsActive).ToList())
                            {
                                serial.IsActive = false;
                                serial.IsPicked = false;
                                serial.DeactivatedBy = userid;
                                serial.DeactivatedDate = DateTime.Now;
                                db.Entry(serial).State = System.Data.Entity.EntityState.Modified;

                                var itemserial = serial.a_item_serial;
                                itemserial.IsPicked = false;
                                itemserial.IsReserved = false;
                                if (itemserial.IsPallet)
                                {
                                    UpdatePallet(itemserial.ItemSerialId);
                                }
                                db.Entry(itemserial).State = System.Data.Entity.EntityState.Modified;

                                // Each active serial's Qty is subtracted whether or not it was
                                // picked. Example: PickedQty 5 with active serials of 2 and 3 ends
                                // at 0.
                                details.PickedQty -= serial.Qty;
                                db.Entry(details).State = System.Data.Entity.EntityState.Modified;
                            }

                            // If no active order detail has this id, the next line throws, and the
                            // exception is reported through the catch block with nothing saved.
                            var orderdetails = db.a_order_detail.FirstOrDefault(x => x.OrderDetailId == details.OrderDetailId && x.IsActive);
                            if (orderdetails.PickedQty != decimal.Zero)
                            {
                                // This subtracts the detail's PickedQty as it was before the serial
                                // loop, so the whole picked quantity is taken off the order.
                                orderdetails.PickedQty -= pickedQty;
                            }
                            if (picking.IsClosed)
                            {
                                orderdetails.ReservedQty -= details.PickedQty;
                            }
                            else
                            {
                                // ReservedQty drops by the detail's full ordered Qty, not by what
                                // was picked. Example: an order line with ReservedQty 8 and a
                                // detail Qty of 8 ends at 0.
                                orderdetails.ReservedQty -= details.Qty;
                            }
                            db.Entry(orderdetails).State = System.Data.Entity.EntityState.Modified;
                        }

                        // All four flags are computed over every order detail of the order, so
                        // lines outside this picking count as well.
                        var order = picking.a_order;
                        var od = picking.a_order.a_order_detail;
                        // IsReserved always takes the computed value.
                        var isReserved = od.All(x => x.ReservedQty == x.Qty);
                        var isPicked = od.All(x => x.PickedQty == x.Qty);
                        var issuedDO = od.All(x => x.IssuedDOQty == x.Qty);
                        var isIssued = od.All(x => x.IssuedQty == x.Qty);
                        order.IsReserved = isReserved;
                        // The picked flag is cleared when not every line is fully picked.
                        if (isPicked)
                        {
                            order.IsPicked = true;
                            order.PickedBy = userid;
                            order.PickedDate = DateTime.Now;
                        }
                        else
                        {
                            order.IsPicked = false;
                        }
                        // Unlike IsReserved and IsPicked, IsIssuedDO and IsIssued are only ever
                        // set to true here, and when their condition fails they keep whatever
                        // value they had.
                        if (issuedDO)
                        {
                            order.IsIssuedDO = true;
                            order.IssuedDOBy = userid;
                            order.IssuedDODate = DateTime.Now;
                        }
                        if (isIssued)
                        {
                            order.IsIssued = true;
                            order.IssuedBy = userid;
                            order.IssuedDate = DateTime.Now;
                        }
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                        // This one save commits the picking, its details, serials, item serials,
                        // order details and order together.
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} cancelled successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }
    }
}
