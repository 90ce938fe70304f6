/*
 * Unpicks individual serials from a picking found by reference number. The picking must not be
 * closed, cancelled or have a delivery order, and the serial list must not be empty. Each serial
 * string is matched to an active, picked picking serial of this picking. Its Qty is taken off the
 * picking detail and the order detail, the item serial and any child serials of a pallet are
 * released, and the picking serial is deactivated. The picked flags on the picking and its order
 * are then recomputed and saved, one serial at a time.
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
        /// Each serial overwrites Success and Message, so the returned response describes the last
        /// serial handled. The early state checks return before any change is made.
        /// </summary>
        public static async Task<JsonDefaultResponse> UnpickSerial(UnpickSerialFormat data, int userid)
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

                    if (data.UnpickSerialList.Count == 0)
                    {
                        response.Success = false;
                        response.Message = "Error! Unpick serials cannot be null!";
                        return response;
                    }

                    foreach (var serial in data.UnpickSerialList)
                    {
                        // An empty serial only sets a failure message, and the loop continues with
                        // the next entry.
                        if (string.IsNullOrEmpty(serial.Serial))
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_item_serial_Serial + " cannot be null!";
                        }
                        else
                        {
                            // Because IsActive and IsPicked are both required, a serial that was
                            // already unpicked, or that is reserved but not picked, is reported as
                            // not found.
                            var pickingserial = db.a_picking_serial.FirstOrDefault(x => x.a_picking_detail.a_picking.PickingId == picking.PickingId && x.a_item_serial.Serial == serial.Serial && x.IsActive && x.IsPicked);
                            if (pickingserial != null)
                            {
                                var details = pickingserial.a_picking_detail;
                                // Example: a detail with Qty 10 and PickedQty 10 drops to 7 when a
                                // serial of Qty 3 is unpicked, and its order detail drops by the
                                // same 3.
                                details.PickedQty -= pickingserial.Qty;
                                db.Entry(details).State = System.Data.Entity.EntityState.Modified;

                                var orderdetails = details.a_order_detail;
                                orderdetails.PickedQty -= pickingserial.Qty;
                                db.Entry(orderdetails).State = System.Data.Entity.EntityState.Modified;

                                var itemserial = pickingserial.a_item_serial;
                                itemserial.IsReserved = false;
                                itemserial.IsPicked = false;
                                db.Entry(itemserial).State = System.Data.Entity.EntityState.Modified;

                                // Child serials are selected by ParentSerialId only, with no
                                // IsActive or IsReserved filter, and each one is released.
                                if (itemserial.IsPallet)
                                {
                                    foreach (var x in db.a_item_serial.Where(x => x.ParentSerialId == itemserial.ItemSerialId).ToList())
                                    {
                                        x.IsReserved = false;
                                        x.IsPicked = false;
                                        db.Entry(x).State = System.Data.Entity.EntityState.Modified;
                                    }
                                }

                                pickingserial.IsActive = false;
                                pickingserial.DeactivatedBy = userid;
                                pickingserial.DeactivatedDate = DateTime.Now;
                                db.Entry(pickingserial).State = System.Data.Entity.EntityState.Modified;

                                // After the 7-of-10 example above, not every detail matches its
                                // Qty, so the picking's IsPicked is cleared. PickedBy and
                                // PickedDate keep their old values.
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

                                var order = picking.a_order;
                                // The order check spans every order detail of the order, not just
                                // those in this picking.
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

                                // Each serial is saved on its own, so serials handled before a
                                // later exception stay unpicked.
                                await db.SaveChangesAsync();

                                response.Success = true;
                                response.Message = Resources.Localization.a_item_serial_Serial + " { " + serial.Serial + " } for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} unpicked successfully!";
                            }
                            else
                            {
                                // A serial with no active, picked match in this picking sets a
                                // failure message without stopping the loop.
                                response.Success = false;
                                response.Message = "Error! " + Resources.Localization.a_item_serial_Serial + " not found!";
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
