/*
 * Cancels picked lines of a picking found by reference number. The picking must not be closed,
 * cancelled or have a delivery order. Each requested line is matched to an active picking detail
 * by item code and unit code. For each matched detail with picked quantity, every active serial is
 * deactivated and its item serial released, and the picked quantities on the detail and its order
 * detail are reduced. The picked flags on the picking and its order are then recomputed from all
 * their lines. Changes are saved once per line, through one context created for the call that
 * tracks every entity touched.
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
        /// Returns a JsonDefaultResponse whose Success and Message are set either by the checks
        /// below or, once lines are processed, by the last line handled. Any exception is caught
        /// and turned into a failure message.
        /// </summary>
        public static async Task<JsonDefaultResponse> CancelLine(CancelLineFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                // The picking is matched by RefNo alone, and FirstOrDefaultAsync takes the first
                // row with that value.
                var picking = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.RefNo);
                if (picking != null)
                {
                    // This check, the next two and the empty-list check all return before anything
                    // is changed, so nothing is saved for a rejected request.
                    if (picking.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been closed!";
                        return response;
                    }

                    if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        return response;
                    }

                    if (picking.IsIssuedDO)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been generated!";
                        return response;
                    }

                    if (data.CancelLineItem.Count == 0)
                    {
                        response.Success = false;
                        response.Message = "Error! Line item to be cancelled cannot be null!";
                        return response;
                    }

                    foreach (var line in data.CancelLineItem)
                    {
                        // A detail matches only if it is active, belongs to this picking and its
                        // order line has both the given item code and unit code. A line with no
                        // match is skipped and leaves the response as it was.
                        var details = db.a_picking_detail.FirstOrDefault(x => x.PickingId == picking.PickingId && x.a_order_detail.a_item_master.Code == line.ItemMaster && x.a_order_detail.a_item_uom.Code == line.ItemUOM && x.IsActive);
                        if (details != null)
                        {
                            // A detail with nothing picked sets a failure message, but the loop
                            // goes on to the next line, which can overwrite it.
                            if (details.PickedQty == decimal.Zero)
                            {
                                response.Success = false;
                                response.Message = "Error! No quantity have been picked!";
                            }
                            else
                            {
                                // Every active serial on the detail is released, and the Qty of a
                                // picked one is subtracted from PickedQty on both the detail and the
                                // order detail.
                                foreach (var serial in details.a_picking_serial.Where(x => x.IsActive).ToList())
                                {
                                    // An active but unpicked serial adds 0, so it is still
                                    // deactivated and released without changing any quantity.
                                    // Example: serials of 4 (picked) and 3 (not picked) on a
                                    // detail with PickedQty 4 bring it to 0.
                                    var pickedQty = serial.IsPicked ? serial.Qty : 0;
                                    details.PickedQty -= pickedQty;
                                    db.Entry(details).State = System.Data.Entity.EntityState.Modified;

                                    var orderdetails = details.a_order_detail;
                                    orderdetails.PickedQty -= pickedQty;
                                    db.Entry(orderdetails).State = System.Data.Entity.EntityState.Modified;

                                    var itemserial = serial.a_item_serial;
                                    itemserial.IsReserved = false;
                                    itemserial.IsPicked = false;
                                    db.Entry(itemserial).State = System.Data.Entity.EntityState.Modified;

                                    if (itemserial.IsPallet)
                                    {
                                        UpdatePallet(itemserial.ItemSerialId);
                                    }

                                    // The serial row is kept but marked inactive with who and
                                    // when, so later IsActive filters on serials pass over it.
                                    serial.IsActive = false;
                                    serial.DeactivatedBy = userid;
                                    serial.DeactivatedDate = DateTime.Now;
                                    db.Entry(serial).State = System.Data.Entity.EntityState.Modified;
                                }

                                // Picked flags are set only when every line is fully picked, and
                                // cleared otherwise.
                                if (picking.a_picking_detail.All(x => x.PickedQty == x.Qty))
                                {
                                    picking.IsPicked = true;
                                    picking.PickedBy = userid;
                                    picking.PickedDate = DateTime.Now;
                                }
                                else
                                {
                                    picking.IsPicked = false;
                                }
                                db.Entry(picking).State = System.Data.Entity.EntityState.Modified;

                                // The order check covers every order detail of the order, so lines
                                // outside this picking must also be fully picked for the order to
                                // count as picked. Example: a detail with Qty 10 cut from
                                // PickedQty 10 to 6 clears the flag on both the picking and the
                                // order.
                                var order = picking.a_order;
                                if (order.a_order_detail.All(x => x.PickedQty == x.Qty))
                                {
                                    order.IsPicked = true;
                                    order.PickedBy = userid;
                                    order.PickedDate = DateTime.Now;
                                }
                                else
                                {
                                    order.IsPicked = false;
                                }
                                db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                                // Saving inside the loop commits each line separately, so lines
                                // handled before a later exception stay saved.
                                await db.SaveChangesAsync();

                                response.Success = true;
                                response.Message = "Line item " + Resources.Localization.a_item_master_Code + " { " + line.ItemMaster + " } for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} cancelled successfully!";
                            }
                        }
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
