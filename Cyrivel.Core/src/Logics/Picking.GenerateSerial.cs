/*
 * Reserves item serials against an open picking found by its reference number, and holds a
 * recursive helper that clears the reserved flag on the children of a pallet serial.
 * GenerateSerial first rejects a picking that is closed, cancelled, issued or whose delivery order
 * is issued. It then takes each requested serial in turn: it finds an available top-level serial
 * in the picking's warehouse, matches it to a picking detail by item and unit of measure, and
 * checks quantities. It then saves a new picking serial and flags the item serial reserved. One
 * database context serves the whole request, and each accepted serial is saved on its own, so a
 * later failure leaves earlier reservations in place.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using Resources;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public partial class Picking
    {
        /// <summary>
        /// Returns a failure without changing data when the picking is missing or blocked, or the
        /// serial list is empty. A failure on one serial does not stop the loop, and every serial
        /// overwrites Success and Message, so the response describes the last serial handled.
        /// </summary>
        public static async Task<JsonDefaultResponse> GenerateSerial(GenerateSerialFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Only an active picking can match; inactive rows with the same reference number
                // are ignored.
                a_picking picking = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.IsActive);

                if (picking != null)
                {
                    if (picking.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_picking_RefNo + " {" + data.RefNo + "} has been closed!";
                        return response;
                    }

                    if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_picking_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        return response;
                    }

                    if (picking.IsIssued)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_picking_RefNo + " {" + data.RefNo + "} has been issued!";
                        return response;
                    }

                    if (picking.IsIssuedDO)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order for " + Localization.a_picking_RefNo + " {" + data.RefNo + "} has been issued!";
                        return response;
                    }

                    // The list is checked only after the picking's status checks, so a blocked
                    // picking reports its status even when the list is empty.
                    if (data.GenerateSerialList.Count == 0)
                    {
                        response.Success = false;
                        response.Message = "Error! Serial list cannot be empty!";
                        return response;
                    }

                    foreach (GenerateSerialListingFormat serial in data.GenerateSerialList)
                    {
                        // A serial qualifies only if it is active and received, has no parent
                        // serial, and is not reserved, picked, issued, missing, disposed, written
                        // off, or in transfer, disposal or write-off transit. Its bin's zone must
                        // also belong to the picking's warehouse.
                        a_item_serial item_serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serial.Serial && x.IsActive && x.IsReceived && x.IsReserved == false && x.IsPicked == false && x.ParentSerialId == null && x.IsIssued == false && x.IsMissing == false && x.IsTransferTransit == false && x.IsDisposalTransit == false && x.IsDisposed == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_bin.a_zone.a_warehouse.WarehouseId == picking.WarehouseId);
                        if (item_serial != null)
                        {
                            // The detail is matched through its order detail on both item master
                            // and unit of measure, so a serial in a different unit of the same
                            // item finds no detail.
                            a_picking_detail picking_detail = await db.a_picking_detail.FirstOrDefaultAsync(x => x.PickingId == picking.PickingId && x.a_order_detail.ItemMasterId == item_serial.ItemMasterId && x.a_order_detail.ItemUomId == item_serial.ItemUomId && x.IsActive);
                            if (picking_detail != null)
                            {
                                // A single serial larger than the detail quantity is rejected
                                // before any totals are read, and the loop moves on to the next
                                // requested serial.
                                if (item_serial.Qty > picking_detail.Qty)
                                {
                                    response.Success = false;
                                    response.Message = "Error! Selected " + Localization.a_item_serial_Serial + " exceed " + Localization.a_picking_detail_Qty + " !";
                                    continue;
                                }

                                // Loads every active picking serial of this picking, across all
                                // its details, to total what is already reserved.
                                List<a_picking_serial> serialList = db.a_picking_serial.Where(x => x.a_picking_detail.a_picking.PickingId == picking.PickingId && x.IsActive).ToList();
                                if (serialList != null && serialList.Any(x => x.a_item_serial.a_item_master.ItemMasterId == item_serial.ItemMasterId))
                                {
                                    // Sums reserved quantity per item master, so the total for an
                                    // item counts serials under any detail of this picking that
                                    // share that item.
                                    List<ItemQtyTotal<int, decimal>> groupResult = serialList.GroupBy(x => x.a_item_serial.a_item_master.ItemMasterId)
                                           .Select(s => new ItemQtyTotal<int, decimal>(s.Key, s.Sum(x => x.Qty)))
                                           .ToList();

                                    foreach (ItemQtyTotal<int, decimal> group in groupResult)
                                    {
                                        if (item_serial.ItemMasterId == group.ItemMaster)
                                        {
                                            // For example, with detail Qty 10 and 7 already
                                            // reserved, a serial of Qty 4 gives 11 and is
                                            // rejected, while Qty 3 gives exactly 10 and is
                                            // accepted.
                                            if (group.Qty + item_serial.Qty > picking_detail.Qty)
                                            {
                                                response.Success = false;
                                                response.Message = "Error! Selected " + Localization.a_item_serial_Serial + " exceed " + Localization.a_picking_detail_Qty + " !";
                                                continue;
                                            }
                                            else
                                            {
                                                a_picking_serial picking_serial = new a_picking_serial();
                                                // Marking the serial reserved keeps it out of the
                                                // lookup above on later calls, because that lookup
                                                // requires IsReserved to be false.
                                                item_serial.IsReserved = true;
                                                db.Entry(item_serial).State = EntityState.Modified;
                                                picking_serial.PickingDetailId = picking_detail.PickingDetailId;
                                                picking_serial.ItemSerialId = item_serial.ItemSerialId;
                                                picking_serial.Qty = item_serial.Qty;
                                                picking_serial.IsActive = true;
                                                picking_serial.CreatedBy = userid;
                                                picking_serial.CreatedDate = DateTime.Now;
                                                db.a_picking_serial.Add(picking_serial);
                                                // Saving here commits the reservation and the new
                                                // picking serial together, before the next requested
                                                // serial is handled.
                                                await db.SaveChangesAsync();

                                                response.Success = true;
                                                response.Message = Localization.a_item_serial_Serial + " {" + serial.Serial + "} for " + Localization.a_picking_RefNo + " {" + data.RefNo + "} generated successfully!";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when nothing of this item is reserved on the picking
                                    // yet, so only the single-serial check above limited the
                                    // quantity.
                                    a_picking_serial picking_serial = new a_picking_serial();
                                    item_serial.IsReserved = true;
                                    db.Entry(item_serial).State = EntityState.Modified;
                                    picking_serial.PickingDetailId = picking_detail.PickingDetailId;
                                    picking_serial.ItemSerialId = item_serial.ItemSerialId;
                                    picking_serial.Qty = item_serial.Qty;
                                    picking_serial.IsActive = true;
                                    picking_serial.CreatedBy = userid;
                                    picking_serial.CreatedDate = DateTime.Now;
                                    db.a_picking_serial.Add(picking_serial);
                                    await db.SaveChangesAsync();
                                    response.Success = true;
                                    response.Message = Localization.a_item_serial_Serial + " {" + serial.Serial + "} for " + Localization.a_picking_RefNo + " {" + data.RefNo + "} generated successfully!";
                                }
                            }
                            else
                            {
                                // The serial exists and is available, but the picking has no
                                // active detail for its item and unit.
                                response.Success = false;
                                response.Message = "Error! Picking detail not found!";
                            }
                        }
                        else
                        {
                            // Covers serials that do not exist and serials that fail any
                            // availability or warehouse condition, without telling these cases
                            // apart.
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_item_serial_Serial + " not found!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_picking_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                // Changes saved for earlier serials before the exception stay saved, because each
                // one was committed on its own.
                response.Success = false;
                response.Message = Localization.a_picking_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }
            return response;
        }

        /// <summary>
        /// Clears IsReserved on every descendant of the given serial, walking nested pallets depth
        /// first. Each call opens and disposes its own context.
        /// </summary>
        private static void UpdatePallet(long serialId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Reads the whole serial table into memory and then filters for direct children of
                // the given serial.
                List<a_item_serial> childSerials = db.a_item_serial.ToList().Where(x => x.ParentSerialId == serialId).ToList();
                foreach (a_item_serial childSerial in childSerials)
                {
                    childSerial.IsReserved = false;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Each child is saved before any recursion, so its update is stored even if a
                    // deeper level fails.
                    db.SaveChanges();
                    // Only children flagged as pallets are descended into, and their own children
                    // are found by their serial id.
                    if (childSerial.IsPallet == true)
                    {
                        UpdatePallet(childSerial.ItemSerialId);
                    }
                }
            }
        }
    }
}
