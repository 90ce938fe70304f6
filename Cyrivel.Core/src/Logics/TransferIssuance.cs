/*
 * Manages transfer delivery orders: it creates them from picked serials, lists them, cancels them
 * and reverses their issuance. Create checks the reservation order, each picking and each serial.
 * It then writes a delivery order header, one detail row per item master and one link row per
 * serial, raises IssuedDOQty on picking and order details, and recomputes the IsIssuedDO flags.
 * Cancel lowers those counters and releases the picking serials. CancelIssuance also clears the
 * issued quantities and flags, returns stock through InventoryHelper and deactivates the order.
 * Read flattens orders, details and serials into view objects, and every method opens its own
 * context and reports through Success and Message.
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
    /// <summary>
    /// Holds only static methods. Each creates its own CyrivelDataEntities context, so no entity or
    /// change tracking is shared between calls.
    /// </summary>
    public class TransferIssuance
    {
        /// <summary>
        /// Builds a delivery order numbered DeliveryRefNo from the pickings and serials in data,
        /// under the active order ReservationRefNo. The checks run in a fixed order: no active
        /// delivery order already holds the number, the reservation number is given, the order
        /// exists, and there is at least one picking. Per-picking and per-serial checks follow
        /// inside a transaction. userid is stamped as the creator of the header and as the IssuedDO
        /// user on picking serials, pickings and the order.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(TransferIssuanceOrderFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Only active delivery orders block a reference number. After CancelIssuance
                // deactivates an order, its number can be used again.
                var delivery_order = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == data.DeliveryRefNo && s.IsActive);
                // The rest of the method runs only in this branch. When an active order holds the
                // number, the outer else reports that it already exists.
                if (delivery_order is null)
                {
                    if (string.IsNullOrEmpty(data.ReservationRefNo))
                    {
                        response.Success = false;
                        // Messages join a localized field label from Localization with fixed
                        // English text around it.
                        response.Message = "Error! " + Localization.a_order_RefNo + " cannot be null!";
                    }
                    else
                    {
                        // Existence is checked before the order is loaded, so the later lookup on
                        // the same reference is expected to return a row.
                        var check_order_number = db.a_order.Any(x => x.RefNo == data.ReservationRefNo && x.IsActive);
                        // When no active order has this reference, the else far below reports it
                        // as not found and nothing is written.
                        if (check_order_number)
                        {
                            var list_picking = data.TransferIssuanceDetails;
                            // An empty picking list is rejected by the matching else with its own
                            // message, before any transaction is opened.
                            if (list_picking.Count > 0)
                            {
                                // The loaded order supplies the OrderId that limits the picking
                                // lookup, and it is the order whose status is recomputed after
                                // each picking.
                                var order = await db.a_order.FirstOrDefaultAsync(x => x.RefNo == data.ReservationRefNo && x.IsActive);

                                // An invalid picking stops the loop. All pickings are written in one
                                // transaction that is rolled back when any of them fails.
                                var transaction = db.Database.BeginTransaction();
                                // For each picking, the order is: status checks, then validation
                                // of all its serials, then the writes. The first failing check
                                // sets the message and breaks, which leaves Success false for the
                                // rollback after the loop.
                                foreach (var picking in list_picking)
                                {
                                    // The picking must be active and belong to the loaded order. A
                                    // picking of another order, or an unknown reference, fails
                                    // here as not found.
                                    if((await db.a_picking.Where(x => x.RefNo == picking.PickingRefNo && x.OrderId == order.OrderId && x.IsActive).AnyAsync()) is false)
                                    {
                                        response.Success = false;
                                        response.Message = "Error! " + Localization.a_picking_RefNo + " { " + picking.PickingRefNo + " } not found!";
                                        break;
                                    }else if (db.a_picking.FirstOrDefault(x => x.RefNo == picking.PickingRefNo && x.IsActive)?.IsCancelled == true)
                                    {
                                        response.Success = false;
                                        response.Message = "Error! " + Localization.a_picking_RefNo + " { " + picking.PickingRefNo + " } has been cancelled!";
                                        break;
                                    }
                                    else if (db.a_picking.FirstOrDefault(x => x.RefNo == picking.PickingRefNo && x.IsActive)?.IsIssued == true)
                                    {
                                        response.Success = false;
                                        response.Message = "Error! " + Localization.a_picking_RefNo + " { " + picking.PickingRefNo + " } has been issued!";
                                        break;
                                    }else if (db.a_picking.FirstOrDefault(x => x.RefNo == picking.PickingRefNo && x.IsActive)?.IsIssuedDO == true)
                                    {
                                        response.Success = false;
                                        response.Message = "Error! Delivery order for " + Localization.a_picking_RefNo + " { " + picking.PickingRefNo + " } has been generated!";
                                        break;
                                    }
                                    else
                                    {
                                        var issuance_detail = picking.TransferIssuanceSerials;
                                        // A picking with no serials stops the whole request, and
                                        // nothing for it or for later pickings is written.
                                        if (issuance_detail.Count == 0)
                                        {
                                            response.Success = false;
                                            response.Message = "Error! " + Localization.a_item_serial_Serial + " cannot be null!";
                                            break;
                                        }
                                        else
                                        {
                                            // Every serial is checked before anything is written.
                                            // A single failing serial stops the whole request, so
                                            // no partial delivery order is created for it.
                                            int error = 0;
                                            // picking_id holds the picking entity, not a number.
                                            // It scopes the ownership check, finds the picking
                                            // serial to link, and receives the status update at
                                            // the end.
                                            var picking_id = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == picking.PickingRefNo && x.IsActive);
                                            foreach (var serials in picking.TransferIssuanceSerials)
                                            {
                                                // A serial qualifies only as a top-level serial,
                                                // with no parent, that is active, reserved, received
                                                // and picked but not yet issued.
                                                var check_serial = await db.a_item_serial.AnyAsync(x => x.Serial == serials.Serials && x.ParentSerialId == null
                                                && x.IsActive && x.IsReserved && x.IsReceived && x.IsPicked && x.IsIssued == false);
                                                // A failure is counted instead of breaking, so every
                                                // serial is checked. The message does not say which
                                                // serial failed or which of the two checks failed.
                                                if(!check_serial)
                                                {
                                                    response.Success = false;
                                                    response.Message = "Error! " + Localization.a_item_serial_Serial + " not found!";
                                                    error++;
                                                }
                                                else
                                                {
                                                    // The serial must also belong to this picking and
                                                    // must not already sit on a delivery order. This
                                                    // stops the same picked serial from being delivered
                                                    // twice.
                                                    var check_picking_detail = db.a_picking_serial.Any(x => x.a_picking_detail.a_picking.PickingId == picking_id.PickingId && x.a_item_serial.Serial == serials.Serials
                                                    && x.IsActive && x.IsPicked && x.IsIssuedDO == false);

                                                    // This second check can fail even when the first
                                                    // passed, for example when the serial is picked but
                                                    // belongs to another picking, or when it is already
                                                    // on a delivery order.
                                                    if(!check_picking_detail)
                                                    {
                                                        response.Success = false;
                                                        response.Message = "Error! " + Localization.a_item_serial_Serial + " not found!";
                                                        error++;
                                                    }
                                                }
                                            }
                                            // Any count above zero rejects the picking. The break
                                            // also skips every later picking, and the rollback
                                            // undoes earlier pickings of the same request.
                                            if(error != 0)
                                            {
                                                response.Success = false;
                                                response.Message = "Error! " + Localization.a_item_serial_Serial + " not found!";
                                                break;
                                            }
                                            else
                                            {
                                                // Only the first picking that passes validation
                                                // creates the header. Later pickings in the same
                                                // request find delivery_order already set, so all of
                                                // them share one delivery order.
                                                if (delivery_order is null)
                                                {
                                                    // Timestamps here and throughout the class use local
                                                    // server time from DateTime.Now. Flags that are not
                                                    // set here keep their defaults.
                                                    delivery_order = new a_delivery_order
                                                    {
                                                        OrderId = order.OrderId,
                                                        DeliveryRefNo = data.DeliveryRefNo,
                                                        IsActive = true,
                                                        CreatedBy = userid,
                                                        CreatedDate = DateTime.Now,
                                                    };

                                                    db.a_delivery_order.Add(delivery_order);
                                                    // The delivery order is saved first so its generated
                                                    // DeliveryOrderId exists before the detail rows
                                                    // below reference it.
                                                    await db.SaveChangesAsync();
                                                }

                                                // Holds the entity for each submitted serial, in
                                                // request order. It feeds the grouping by item
                                                // master and the per-serial link step.
                                                List<Data.Model.a_item_serial> item_serial = new List<Data.Model.a_item_serial>();

                                                foreach (TransferIssuanceSerialsFormat serial in picking.TransferIssuanceSerials)
                                                {
                                                    // This uses the same filter as the validation pass,
                                                    // so each serial fetched here is one that passed the
                                                    // check above.
                                                    var serial_id = db.a_item_serial.FirstOrDefault(x => x.Serial == serial.Serials && x.IsActive && x.IsReceived && x.IsReserved && x.IsPicked && x.IsIssued == false && x.ParentSerialId == null);

                                                    item_serial.Add(serial_id);
                                                }

                                                //Generate Outbound Delivery Order Item Master
                                                var group_item_master = item_serial.GroupBy(x => x.ItemMasterId).Select(s => new { ItemMaster = s.Key, Qty = s.Sum(x => x.Qty) });

                                                foreach (var item_master in group_item_master)
                                                {
                                                    // A detail for this item may already exist from an
                                                    // earlier picking in the same request. Its Qty then
                                                    // grows instead of a second row being added, so the
                                                    // delivery order has one detail per item master. For
                                                    // example, 5 from one picking and 2 from the next
                                                    // give 7.
                                                    var existing_detail = await db.a_delivery_order_detail.FirstOrDefaultAsync(x => x.DeliveryOrderId == delivery_order.DeliveryOrderId && x.ItemMasterId == item_master.ItemMaster.Value);
                                                    if (existing_detail != null)
                                                    {
                                                        existing_detail.Qty += item_master.Qty;
                                                        // Setting EntityState.Modified marks every column of
                                                        // the entity for update, not only the changed Qty.
                                                        db.Entry(existing_detail).State = System.Data.Entity.EntityState.Modified;
                                                        await db.SaveChangesAsync();
                                                        continue;
                                                    }

                                                    // Reached only when this delivery order has no
                                                    // detail for the item yet.
                                                    a_delivery_order_detail delivery_order_detail = new a_delivery_order_detail()
                                                    {
                                                        DeliveryOrderId = delivery_order.DeliveryOrderId,
                                                        ItemMasterId = item_master.ItemMaster.Value,
                                                        Qty = item_master.Qty
                                                    };

                                                    db.a_delivery_order_detail.Add(delivery_order_detail);
                                                    // Each detail is saved right away because the lookup
                                                    // at the serial step queries the database. A detail
                                                    // that is only added to the context would not be
                                                    // found there.
                                                    await db.SaveChangesAsync();
                                                }

                                                //Generate Outbound Delivery Order Item Serial
                                                foreach (var serials in item_serial)
                                                {
                                                    // Every serial's item has a detail by now, because
                                                    // the grouping loop above added or updated one for
                                                    // each item master in item_serial.
                                                    var delivery_order_detail_id = await db.a_delivery_order_detail.FirstOrDefaultAsync(x => x.ItemMasterId == serials.ItemMasterId && x.a_delivery_order.DeliveryOrderId == delivery_order.DeliveryOrderId);
                                                    // The picking serial is matched by item serial id
                                                    // and by this picking, so the link points at the row
                                                    // the ownership check covered for this picking.
                                                    var picking_serial_id = await db.a_picking_serial.FirstOrDefaultAsync(x => x.ItemSerialId == serials.ItemSerialId && x.a_picking_detail.a_picking.PickingId == picking_id.PickingId && x.IsActive);

                                                    // One link row is written per submitted serial. It
                                                    // joins the item detail to the picking serial, and
                                                    // through it to the item serial.
                                                    a_delivery_order_serial delivery_order_serial = new a_delivery_order_serial
                                                    {
                                                        DeliveryOrderDetailId = delivery_order_detail_id.DeliveryOrderDetailId,
                                                        PickingSerialId = picking_serial_id.PickingSerialId,
                                                    };

                                                    db.a_delivery_order_serial.Add(delivery_order_serial);

                                                    //Picking - Update
                                                    picking_serial_id.IsIssuedDO = true;
                                                    picking_serial_id.IssuedDOBy = userid;
                                                    picking_serial_id.IssuedDODate = DateTime.Now;
                                                    db.Entry(picking_serial_id).State = System.Data.Entity.EntityState.Modified;

                                                    //Picking Detail - Update
                                                    var picking_detail = picking_serial_id.a_picking_detail;
                                                    // The picking detail and order detail counters grow
                                                    // by the serial's own Qty, not by 1. A serial with
                                                    // Qty 4 adds 4 to both.
                                                    picking_detail.IssuedDOQty += serials.Qty;
                                                    db.Entry(picking_detail).State = System.Data.Entity.EntityState.Modified;

                                                    //Order Detail - Update
                                                    var order_detail = picking_detail.a_order_detail;
                                                    // The order detail reached through the picking
                                                    // detail gets the same increment. Its counter
                                                    // therefore sums across every picking and delivery
                                                    // order of that order line.
                                                    order_detail.IssuedDOQty += serials.Qty;
                                                    db.Entry(order_detail).State = System.Data.Entity.EntityState.Modified;

                                                    // Saving after each serial writes its link and
                                                    // counters before the next serial's lookups run
                                                    // against the database.
                                                    await db.SaveChangesAsync();
                                                }

                                                //Picking - Update
                                                if(picking_id.a_picking_detail.All(x => x.IssuedDOQty == x.Qty))
                                                {
                                                    // Reached only when every detail of the picking has
                                                    // IssuedDOQty equal to Qty. Details at 5 of 5 and 3
                                                    // of 4 leave the picking incomplete, so the else
                                                    // branch runs instead.
                                                    picking_id.IsIssuedDO = true;
                                                    picking_id.IssuedDOBy = userid;
                                                    picking_id.IssuedDODate = DateTime.Now;
                                                }
                                                else
                                                {
                                                    // Only the flag is cleared here. Any earlier
                                                    // IssuedDOBy and IssuedDODate values are kept.
                                                    picking_id.IsIssuedDO = false;
                                                }

                                                db.Entry(picking_id).State = System.Data.Entity.EntityState.Modified;

                                                //Order - Update
                                                if (order.a_order_detail.All(x => x.IssuedDOQty == x.Qty))
                                                {
                                                    // The order counts as delivered only when all its
                                                    // details, including those untouched by this
                                                    // picking, have reached their Qty. An order with one
                                                    // line done and one pending stays false.
                                                    order.IsIssuedDO = true;
                                                    order.IssuedDOBy = userid;
                                                    order.IssuedDODate = DateTime.Now;
                                                }
                                                else
                                                {
                                                    order.IsIssuedDO = false;
                                                }

                                                db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                                                // This save writes the picking and order status. The
                                                // writes stay inside the open transaction until the
                                                // loop ends.
                                                await db.SaveChangesAsync();

                                                // Success is set true after each picking. It stays
                                                // true at the end only if no later picking breaks
                                                // with an error.
                                                response.Success = true;
                                                response.Message = "Delivery order {" + data.DeliveryRefNo + "} created successfully!";
                                            }
                                        }
                                    }
                                }
                                // The outcome depends on the state left by the last picking
                                // processed. Any exit through break leaves it false, which rolls
                                // back every write made by this request.
                                if (response.Success)
                                {
                                    transaction.Commit();
                                }
                                else
                                {
                                    transaction.Rollback();
                                }
                                transaction.Dispose();
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = "Error! Issuance details cannot be empty!";
                            }
                        }
                        else
                        {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_order_RefNo + " not found!";
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Delivery order number {" + data.DeliveryRefNo + "} already exist!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // An exception may leave the transaction open. Disposing it without a commit rolls
                // its writes back, and the null check covers exceptions raised before it began.
                db.Database.CurrentTransaction?.Dispose();
                response.Message = " Delivery order number {" + data.DeliveryRefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        /// <summary>
        /// Lists delivery orders: those with one reference number, or all of them. isactive filters
        /// them when it is given, and offset and limit page them. Each order becomes a view item
        /// holding its details, listed by item master code, each with its serials and their picked
        /// quantities.
        /// </summary>
        public static async Task<JsonTransferDeliveryOrderListing> Read(string delivery_number, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonTransferDeliveryOrderListing response = new JsonTransferDeliveryOrderListing();
            try
            {
                List<Data.Model.a_delivery_order> record = new List<Data.Model.a_delivery_order>();
                if (!string.IsNullOrEmpty(delivery_number))
                {
                    // This lookup does not filter on IsActive, so deactivated orders with the same
                    // reference are listed as well.
                    record = await db.a_delivery_order.Where(s => s.DeliveryRefNo == delivery_number).ToListAsync();
                    // The count check runs before the active filter and paging. A reference whose
                    // rows are all filtered out, or skipped past by offset, still reports success
                    // with an empty list.
                    if (record.Count > 0)
                    {
                        // The active filter applies only when a value is given. A null value
                        // returns active and inactive orders together.
                        if (isactive is true || isactive is false)
                        {
                            record = record.Where(s => s.IsActive == isactive).ToList();
                        }
                        // Paging runs in memory after the full result is loaded. Offset is applied
                        // before limit, and a value of 0 for either means no skipping or no cap.
                        if (offset > 0)
                        {
                            // With 10 matches, offset 4 and limit 3, Skip leaves the fifth to
                            // tenth orders and Take keeps the fifth to seventh.
                            record = record.Skip(offset).ToList();
                        }
                        if (limit > 0)
                        {
                            record = record.Take(limit).ToList();
                        }
                        foreach (var delivery_order in record)
                        {
                            TransferDeliveryOrderViewFormat item = new TransferDeliveryOrderViewFormat();
                            item.DeliveryRefNo = delivery_order.DeliveryRefNo;
                            // OrderRefNo and CreatedBy are read from their linked rows without a
                            // check, while the other user names below are read only when their ids
                            // are set.
                            item.OrderRefNo = delivery_order.a_order.RefNo;
                            item.IsActive = delivery_order.IsActive;
                            item.IsIssued = delivery_order.IsIssued;
                            item.IsClosed = delivery_order.IsClosed;
                            item.IsCancelled = delivery_order.IsCancelled;
                            item.CreatedBy = delivery_order.a_user2.Username;
                            // Dates use day-month-year with a 24-hour clock. A nullable date that
                            // is not set gives null through the conditional call.
                            item.CreatedDate = delivery_order.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss");
                            // The user name is read only when the matching id is set. This keeps
                            // the navigation property from being dereferenced for an empty user.
                            item.IssuedBy = delivery_order.IssuedBy.HasValue ? delivery_order.a_user3.Username : null;
                            item.IssuedDate = delivery_order.IssuedDate?.ToString("dd-MM-yyyy HH:mm:ss");
                            item.ClosedBy = delivery_order.ClosedBy.HasValue ? delivery_order.a_user1.Username : null;
                            item.ClosedDate = delivery_order.ClosedDate?.ToString("dd-MM-yyyy HH:mm:ss");
                            item.CancelledBy = delivery_order.CancelledBy.HasValue ? delivery_order.a_user.Username : null;
                            item.CancelledDate = delivery_order.CancelledDate?.ToString("dd-MM-yyyy HH:mm:ss");

                            // Details and then serials are queried separately for each order. The
                            // listing costs one query per order and one per detail.
                            var detail = await db.a_delivery_order_detail.Where(x => x.DeliveryOrderId == delivery_order.DeliveryOrderId).ToListAsync();
                            foreach (var delivery_detail in detail)
                            {
                                TransferDeliveryDetailsViewFormat details = new TransferDeliveryDetailsViewFormat();
                                details.ItemMaster = delivery_detail.a_item_master.Code;
                                details.Quantity = delivery_detail.Qty;

                                var delivery_serial = await db.a_delivery_order_serial.Where(x => x.DeliveryOrderDetailId == delivery_detail.DeliveryOrderDetailId).ToListAsync();
                                foreach(var serials in delivery_serial)
                                {
                                    TransferDeliverySerialsViewFormat delivery_order_serial = new TransferDeliverySerialsViewFormat();
                                    delivery_order_serial.Serials = serials.a_picking_serial.a_item_serial.Serial;
                                    // The quantity shown comes from the picking serial, not from
                                    // the item serial record.
                                    delivery_order_serial.Quantity = serials.a_picking_serial.Qty;

                                    details.TransferDeliverySerialsListing.Add(delivery_order_serial);
                                }

                                item.TransferDeliveryDetailsListing.Add(details);
                            }

                            response.TransferDeliveryOrderListing.Add(item);
                        }
                        response.Success = true;
                        response.Message = "Record matching. Delivery order {" + delivery_number + "} retrieved successfully!";
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = "Error! No record found matching. Delivery order {" + delivery_number + "}!";
                    }
                }
                else
                {
                    // Without a reference number, every delivery order is loaded before filtering
                    // and paging are applied.
                    record = await db.a_delivery_order.ToListAsync();
                    // The same filter, paging and mapping as the branch above follow. This branch
                    // reports success even when nothing matches.
                    if (isactive is true || isactive is false)
                    {
                        record = record.Where(s => s.IsActive == isactive).ToList();
                    }
                    if (offset > 0)
                    {
                        record = record.Skip(offset).ToList();
                    }
                    if (limit > 0)
                    {
                        record = record.Take(limit).ToList();
                    }
                    foreach (var delivery_order in record)
                    {
                        TransferDeliveryOrderViewFormat item = new TransferDeliveryOrderViewFormat();
                        item.DeliveryRefNo = delivery_order.DeliveryRefNo;
                        item.OrderRefNo = delivery_order.a_order.RefNo;
                        item.IsActive = delivery_order.IsActive;
                        item.IsIssued = delivery_order.IsIssued;
                        item.IsClosed = delivery_order.IsClosed;
                        item.IsCancelled = delivery_order.IsCancelled;
                        item.CreatedBy = delivery_order.a_user2.Username;
                        item.CreatedDate = delivery_order.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss");
                        item.IssuedBy = delivery_order.IssuedBy.HasValue ? delivery_order.a_user3.Username : null;
                        item.IssuedDate = delivery_order.IssuedDate?.ToString("dd-MM-yyyy HH:mm:ss");
                        item.ClosedBy = delivery_order.ClosedBy.HasValue ? delivery_order.a_user1.Username : null; 
                        item.ClosedDate = delivery_order.ClosedDate?.ToString("dd-MM-yyyy HH:mm:ss");
                        item.CancelledBy = delivery_order.CancelledBy.HasValue ? delivery_order.a_user.Username : null;
                        item.CancelledDate = delivery_order.CancelledDate?.ToString("dd-MM-yyyy HH:mm:ss");

                        var detail = await db.a_delivery_order_detail.Where(x => x.DeliveryOrderId == delivery_order.DeliveryOrderId).ToListAsync();
                        foreach (var delivery_detail in detail)
                        {
                            TransferDeliveryDetailsViewFormat details = new TransferDeliveryDetailsViewFormat();
                            details.ItemMaster = delivery_detail.a_item_master.Code;
                            details.Quantity = delivery_detail.Qty;

                            var delivery_serial = await db.a_delivery_order_serial.Where(x => x.DeliveryOrderDetailId == delivery_detail.DeliveryOrderDetailId).ToListAsync();
                            foreach (var serials in delivery_serial)
                            {
                                TransferDeliverySerialsViewFormat delivery_order_serial = new TransferDeliverySerialsViewFormat();
                                delivery_order_serial.Serials = serials.a_picking_serial.a_item_serial.Serial;
                                delivery_order_serial.Quantity = serials.a_picking_serial.Qty;

                                details.TransferDeliverySerialsListing.Add(delivery_order_serial);
                            }

                            item.TransferDeliveryDetailsListing.Add(details);
                        }

                        response.TransferDeliveryOrderListing.Add(item);
                    }
                    response.Success = true;
                    response.Message = "Records retrieved successfully!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // An exception partway through leaves the items added so far in the listing, while
                // Success is false.
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        /// <summary>
        /// Cancels a delivery order that is not issued, cancelled or closed. It flags the order
        /// cancelled, releases each linked picking serial, lowers the IssuedDOQty counters, and
        /// recomputes the picking and order flags. IsActive is left unchanged, so Create still sees
        /// the reference number as taken.
        /// </summary>
        public static async Task<JsonDefaultResponse> Cancel(CancelTransferDeliveryOrderFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // The active order of the number comes first, so an order deactivated elsewhere is
                // found here only when no active one holds the number.
                var delivery_order = await db.a_delivery_order.Where(s => s.DeliveryRefNo == data.DeliveryRefNo).OrderByDescending(s => s.IsActive).FirstOrDefaultAsync();
                // A missing number falls through to the not found message, and nothing is changed.
                if (delivery_order != null)
                {
                    // Only an order that has not been issued, cancelled or closed can be
                    // cancelled. The goto skips straight to the return with the error already set.
                    if (delivery_order.IsIssued)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order {" + data.DeliveryRefNo + "} has been issued!";
                        goto responses;
                    }
                    if (delivery_order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order {" + data.DeliveryRefNo + "} has been cancelled!";
                        goto responses;
                    }
                    if (delivery_order.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order {" + data.DeliveryRefNo + "} has been closed!";
                        goto responses;
                    }

                    // All changes below are held in the context and written by the single save at
                    // the end, so one SaveChanges call commits them together.
                    delivery_order.IsCancelled = true;
                    delivery_order.CancelledBy = userid;
                    delivery_order.CancelledDate = DateTime.Now;
                    db.Entry(delivery_order).State = System.Data.Entity.EntityState.Modified;

                    //Picking - Update
                    foreach (var serials in db.a_delivery_order_serial.Where(x => x.a_delivery_order_detail.a_delivery_order.DeliveryOrderId == delivery_order.DeliveryOrderId).ToList())
                    {
                        // Each link row leads to its picking serial, then to the picking detail,
                        // the picking and the order detail, and each of these is adjusted in turn.
                        var picking_serial = serials.a_picking_serial;
                        // The picking serial is marked as no longer on a delivery order, so Create
                        // can pick it up again under a new delivery order.
                        picking_serial.IsIssuedDO = false;
                        db.Entry(picking_serial).State = System.Data.Entity.EntityState.Modified;

                        //Picking Detail - Update
                        var picking_detail = serials.a_picking_serial.a_picking_detail;
                        // The picking detail and order detail counters are reduced by the picking
                        // serial's Qty. This reverses the amount that Create added for that
                        // serial.
                        picking_detail.IssuedDOQty -= serials.a_picking_serial.Qty;
                        // A picking serial with Qty 3 on a picking detail at IssuedDOQty 5 leaves
                        // it at 2.
                        db.Entry(picking_detail).State = System.Data.Entity.EntityState.Modified;

                        //Picking - Update
                        var picking_detail_status = db.a_picking_detail.Where(x => x.PickingDetailId == serials.a_picking_serial.a_picking_detail.PickingDetailId).ToList();
                        var picking = serials.a_picking_serial.a_picking_detail.a_picking;

                        // After any decrement this normally resolves to false. The true branch
                        // only applies while the detail still equals its Qty.
                        if (picking_detail_status.All(x => x.IssuedDOQty == x.Qty))
                        {
                            picking.IsIssuedDO = true;
                            picking.IssuedDOBy = userid;
                            picking.IssuedDODate = DateTime.Now;
                        }
                        else
                        {
                            picking.IsIssuedDO = false;
                        }
                        db.Entry(picking).State = System.Data.Entity.EntityState.Modified;

                        //Order Detail - Update
                        var order_detail = serials.a_picking_serial.a_picking_detail.a_order_detail;
                        // The same Qty comes off the order detail. This is the value the
                        // order-level check below reads.
                        order_detail.IssuedDOQty -= serials.a_picking_serial.Qty;
                        db.Entry(order_detail).State = System.Data.Entity.EntityState.Modified;
                    }

                    //Order - Update
                    var order = delivery_order.a_order;
                    var order_detail_record = delivery_order.a_order.a_order_detail;
                    // Each stage is judged separately: a flag is true only when every detail has
                    // reached its Qty for that stage. For example, details at picked 4 of 4 and 2
                    // of 3 make IsPicked false.
                    var all_order_detail_reserved = order_detail_record.All(x => x.ReservedQty == x.Qty);
                    var all_order_detail_picked = order_detail_record.All(x => x.PickedQty == x.Qty);
                    var all_order_detail_issuedDO = order_detail_record.All(x => x.IssuedDOQty == x.Qty);
                    var all_order_detail_issued = order_detail_record.All(x => x.IssuedQty == x.Qty);

                    if (all_order_detail_reserved)
                    {
                        order.IsReserved = true;
                    }
                    else
                    {
                        order.IsReserved = false;
                    }
                    // When every detail is still fully picked, the picked user and date are
                    // overwritten with the cancelling user and the current time.
                    if (all_order_detail_picked)
                    {
                        order.IsPicked = true;
                        order.PickedBy = userid;
                        order.PickedDate = DateTime.Now;
                    }
                    else
                    {
                        order.IsPicked = false;
                    }
                    // After a cancel that lowered any counter this is normally false. It stays
                    // true only when every detail is still fully on delivery orders.
                    if (all_order_detail_issuedDO)
                    {
                        order.IsIssuedDO = true;
                        order.IssuedDOBy = userid;
                        order.IssuedDODate = DateTime.Now;
                    }
                    else
                    {
                        order.IsIssuedDO = false;
                    }
                    // Issued quantities are not touched by Cancel, so this flag only reflects the
                    // existing counters. The user and date are replaced when it is true.
                    if (all_order_detail_issued)
                    {
                        order.IsIssued = true;
                        order.IssuedBy = userid;
                        order.IssuedDate = DateTime.Now;
                    }
                    else
                    {
                        order.IsIssued = false;
                    }

                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();
                    response.Success = true;
                    response.Message = "Delivery order {" + data.DeliveryRefNo + "} cancelled successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Delivery order {" + data.DeliveryRefNo + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = "Delivery order {" + data.DeliveryRefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            // Target of the early exits above. The response they set is returned unchanged,
            // without any save.
            responses:;
            return response;
        }
        /// <summary>
        /// Reverses the issuance of a delivery order that was issued, is not cancelled and was not
        /// received. Each of its picking serials goes back to picked, and its Qty comes off
        /// IssuedQty and IssuedDOQty. Stock is returned through InventoryHelper, and the order is
        /// deactivated and marked cancelled. compid is used only for the item master summary
        /// update.
        /// </summary>
        public static async Task<JsonDefaultResponse> CancelIssuance(CancelTransferIssuanceFormat data, int userid, int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // An order already processed by this method has IsIssued false and IsCancelled
                // true, so a repeat call stops at the first check below.
                var delivery_order = await db.a_delivery_order.Where(s => s.DeliveryRefNo == data.DeliveryRefNo).OrderByDescending(s => s.IsActive).FirstOrDefaultAsync();
                if (delivery_order != null)
                {
                    // Issuance can only be reversed on an order that has been issued, is not
                    // cancelled and has not been received at the destination.
                    if (delivery_order.IsIssued is false)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order {" + data.DeliveryRefNo + "} is not being issued yet!";
                    }
                    else if (delivery_order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order {" + data.DeliveryRefNo + "} has been cancelled!";
                    }
                    else if (delivery_order.IsReceived)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order {" + data.DeliveryRefNo + "} has been received! Unable to cancel issuance.";
                    }
                    else
                    {
                        // Only serials of this delivery order while it is still active are
                        // gathered.
                        var delivery_serials = db.a_delivery_order_serial.Where(x => x.a_delivery_order_detail.a_delivery_order.IsActive && 
                        x.a_delivery_order_detail.a_delivery_order.DeliveryOrderId == delivery_order.DeliveryOrderId).ToList();

                        // The picking serial filter runs in the database, but the match against
                        // the delivery serials runs in memory after ToList.
                        foreach (var serials in db.a_picking_serial.Where(x => x.IsActive && x.IsIssuedDO && x.IsIssued).ToList().Where(x => delivery_serials.Any(s => s.PickingSerialId == x.PickingSerialId)))
                        {
                            //Picking Serial - Update
                            serials.IsIssued = false;
                            // Only picking serials that are active, issued, and on a delivery
                            // order reach here. A linked serial that was never issued is left
                            // unchanged. Clearing both flags lets Create place the serial on a new
                            // delivery order.
                            serials.IsIssuedDO = false;
                            db.Entry(serials).State = System.Data.Entity.EntityState.Modified;

                            //Item Serial - Update
                            var item_serial = serials.a_item_serial;
                            // With IsIssued cleared, the item serial passes Create's serial check
                            // again, which needs it reserved, received, picked and not issued.
                            item_serial.IsIssued = false;
                            db.Entry(item_serial).State = System.Data.Entity.EntityState.Modified;

                            //Picking Detail - Update
                            var picking_detail = serials.a_picking_detail;
                            // Both the delivery order quantity and the issued quantity are reduced
                            // by the serial's Qty, at both the picking detail and order detail
                            // level.
                            picking_detail.IssuedDOQty -= serials.Qty;
                            // A serial with Qty 2 on a picking detail at IssuedDOQty 5 and
                            // IssuedQty 5 leaves both at 3.
                            picking_detail.IssuedQty -= serials.Qty;
                            db.Entry(picking_detail).State = System.Data.Entity.EntityState.Modified;

                            //Picking - Update
                            var picking = serials.a_picking_detail.a_picking;
                            // The picking and order flags are cleared outright rather than
                            // recomputed, because removing any serial leaves them incomplete.
                            picking.IsIssuedDO = false;
                            picking.IsIssued = false;
                            db.Entry(picking).State = System.Data.Entity.EntityState.Modified;

                            //Order Detail - Update
                            var order_detail = serials.a_picking_detail.a_order_detail;
                            // The order detail is lowered by the same Qty on both counters, so it
                            // stays in step with its picking detail.
                            order_detail.IssuedDOQty -= serials.Qty;
                            order_detail.IssuedQty -= serials.Qty;
                            db.Entry(order_detail).State = System.Data.Entity.EntityState.Modified;

                            //Order - Update
                            var order = serials.a_picking_detail.a_order_detail.a_order;
                            // The order flags are cleared once per reversed serial. When no serial
                            // matched, the order keeps its flags.
                            order.IsIssuedDO = false;
                            order.IsIssued = false;
                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                            // Each serial's reversal is saved before the stock totals for that
                            // serial are adjusted. This way a failure during a later serial does
                            // not undo rows that are already saved.
                            db.SaveChanges();

                            // The serial's Qty is returned to the bin, zone, warehouse and item
                            // totals. ItemMasterId and ItemUomId must be set, or Value throws and
                            // the exception is reported through the catch block.
                            InventoryHelper.UpdateBinSummary(item_serial.BinId, item_serial.ItemMasterId.Value, item_serial.ItemUomId.Value, item_serial.Qty);
                            // Zone and warehouse ids are reached through the item serial's bin, so
                            // the serial needs a bin linked to a zone.
                            InventoryHelper.UpdateZoneSummary(item_serial.a_bin.ZoneId, item_serial.ItemMasterId.Value, item_serial.ItemUomId.Value, item_serial.Qty);
                            InventoryHelper.UpdateWarehouseSummary(item_serial.a_bin.a_zone.WarehouseId, item_serial.ItemMasterId.Value, item_serial.ItemUomId.Value, item_serial.Qty);
                            InventoryHelper.UpdateItemMasterSummary(compid, item_serial.ItemMasterId.Value, item_serial.ItemUomId.Value, item_serial.Qty);
                        }

                        //Delivery Order - Update
                        delivery_order.IsActive = false;
                        // IsIssued false together with IsCancelled true blocks a repeat reversal.
                        // IsActive false keeps the serial gathering above from matching this order
                        // again.
                        delivery_order.IsIssued = false;
                        delivery_order.IsCancelled = true;
                        delivery_order.CancelledBy = userid;
                        delivery_order.CancelledDate = DateTime.Now;
                        db.Entry(delivery_order).State = System.Data.Entity.EntityState.Modified;

                        // This final save commits the delivery order status. If no serial matched
                        // above, only this change is written.
                        db.SaveChanges();
                        // Success is reported once the final save returns. Earlier saves and
                        // summary updates have already been written at that point.
                        response.Success = true;
                        response.Message = "Issuance for delivery order {" + data.DeliveryRefNo + "} cancelled successfully!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Delivery order {" + data.DeliveryRefNo + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // An exception after some per-serial saves leaves those saves and their stock
                // updates in place, while the delivery order status is not changed.
                response.Message = "Delivery order {" + data.DeliveryRefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
    }
}
