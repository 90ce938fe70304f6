/*
 * Manages delivery orders built from picked item serials. Create checks an active order, an unused
 * delivery reference and each picking's serials, then writes the delivery order, one detail row
 * per item and one link row per serial, and raises the quantities issued for delivery on the
 * picking and order details. Read builds nested views (order, details, serials) for one reference
 * or for all orders. ReadSql pulls issued, open delivery orders through raw SQL and regroups the
 * flat rows, and UpdateSerialSql sets ReservedFlag2 so those serials no longer match ReadSql's
 * filter. Cancel reverses an order that is not yet issued, and CancelIssuance reverses an issued
 * one, including stock summaries.
 */
using JsonDataClass;
using JsonDataClass.Standard;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Resources;

namespace Cyrivel.Core.Logics
{
    /// <summary>
    /// Holds only static methods and no fields, so nothing is shared between calls; each method
    /// creates its own CyrivelDataEntities or connection.
    /// </summary>
    public class Issuance
    {
        /// <summary>
        /// Works through IssuanceDetails in order, one picking at a time, and saves after each
        /// step. A failure returned for a later picking therefore leaves the rows already saved for
        /// earlier pickings in place. The response is set to success after each picking and is
        /// returned after the last one.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(IssuanceOrderFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // ReservationRefNo selects the a_order by RefNo, so it is checked before any query
                // runs. DeliveryRefNo gets no emptiness check here.
                if (string.IsNullOrEmpty(data.ReservationRefNo))
                {
                    response.Success = false;
                    response.Message = $"Error! {Localization.a_order_RefNo} cannot be null!";
                    return response;
                }

                // Only active orders match. If several active orders share the RefNo, whichever
                // row the database returns first is used.
                a_order order = await db.a_order.FirstOrDefaultAsync(x => x.RefNo == data.ReservationRefNo && x.IsActive);
                if (order != null)
                {
                    // The delivery reference counts as taken only when an active delivery order
                    // already uses it. An inactive or cancelled one with the same reference does
                    // not block reuse. A null result is the normal path: the row is created later,
                    // on the first picking that passes validation.
                    a_delivery_order delivery_order = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == data.DeliveryRefNo && s.IsActive);
                    if (delivery_order == null)
                    {
                        // A null IssuanceDetails list throws here and comes back through the catch
                        // as an exception message, not as this validation message.
                        if (data.IssuanceDetails.Count == 0)
                        {
                            response.Success = false;
                            response.Message = $"Error! Issuance details cannot be empty!";
                            return response;
                        }

                        foreach (IssuanceDetailFormat picking in data.IssuanceDetails)
                        {
                            // Counts serials that fail lookup for the current picking only; it
                            // restarts at zero for each picking.
                            int error = 0;
                            a_picking picking_id = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == picking.PickingRefNo && x.IsActive);
                            if (picking_id != null)
                            {
                                // The checks run in a fixed order (cancelled, issued, delivery
                                // order already generated, no serials), and the first one that
                                // fails ends the whole request.
                                if (picking_id.IsCancelled)
                                {
                                    response.Success = false;
                                    response.Message = $"Error! {Localization.a_picking_RefNo} {{ { picking.PickingRefNo } }} has been cancelled!";
                                    return response;
                                }
                                else if (picking_id.IsIssued)
                                {
                                    response.Success = false;
                                    response.Message = $"Error! {Localization.a_picking_RefNo} {{ { picking.PickingRefNo } }} has been issued!";
                                    return response;
                                }
                                else if (picking_id.IsIssuedDO)
                                {
                                    response.Success = false;
                                    response.Message = $"Error! Delivery order for {Localization.a_picking_RefNo} {{ { picking.PickingRefNo } }} has been generated!";
                                    return response;
                                }
                                else if (picking.IssuanceSerials.Count == 0)
                                {
                                    response.Success = false;
                                    response.Message = $"Error! {Localization.a_item_serial_Serial} cannot be null!";
                                    return response;
                                }

                                List<a_item_serial> item_serial = new List<a_item_serial>();
                                foreach (IssuanceSerialsFormat serial in picking.IssuanceSerials)
                                {
                                    // A serial qualifies only if it is active, received, reserved,
                                    // picked, not yet issued and has no parent serial. Each serial
                                    // costs one synchronous query.
                                    a_item_serial serial_id = db.a_item_serial.FirstOrDefault(x => x.Serial == serial.Serials && x.IsActive && x.IsReceived && x.IsReserved && x.IsPicked && x.IsIssued == false && x.ParentSerialId == null);
                                    if (serial_id == null)
                                    {
                                        error++;
                                    }
                                    // A null entry is still added when the lookup fails. Every
                                    // serial is looked up before the error check, and the check
                                    // returns before any null entry is used.
                                    item_serial.Add(serial_id);
                                }

                                // The message reports that serials were missing but not which ones
                                // or how many.
                                if (error != 0)
                                {
                                    response.Success = false;
                                    response.Message = $"Error! {Localization.a_item_serial_Serial} not found!";
                                    return response;
                                }

                                // The delivery order is created once per request, on the first
                                // valid picking, and later pickings reuse it. It is saved at once
                                // so that its DeliveryOrderId is filled in before the detail rows
                                // below reference it.
                                if (delivery_order == null)
                                {
                                    delivery_order = new a_delivery_order
                                    {
                                        OrderId = order.OrderId,
                                        DeliveryRefNo = data.DeliveryRefNo,
                                        IsActive = true,
                                        CreatedBy = userid,
                                        CreatedDate = DateTime.Now
                                    };
                                    db.a_delivery_order.Add(delivery_order);
                                    await db.SaveChangesAsync();
                                }

                                // Sums serial quantities per item master. For example, serials of
                                // item 5 with Qty 2 and 3 and one serial of item 7 with Qty 1 give
                                // the totals (5, 5) and (7, 1).
                                var item_qty_totals = item_serial.GroupBy(x => x.ItemMasterId).Select(s => new
                                {
                                    ItemMaster = s.Key,
                                    Qty = s.Sum(x => x.Qty)
                                });
                                foreach (var bulk in item_qty_totals)
                                {
                                    // A detail row may already exist for this item if an earlier
                                    // picking in the same request added one. Its quantity is then
                                    // increased instead of adding a second row per item.
                                    a_delivery_order_detail details = await db.a_delivery_order_detail.FirstOrDefaultAsync(x => x.DeliveryOrderId == delivery_order.DeliveryOrderId && x.ItemMasterId == bulk.ItemMaster);
                                    if (details != null)
                                    {
                                        details.Qty = details.Qty + bulk.Qty;
                                        db.Entry(details).State = EntityState.Modified;
                                    }
                                    else
                                    {
                                        // ItemMaster comes from the nullable grouping key, so a
                                        // serial without an ItemMasterId throws at .Value here.
                                        details = new a_delivery_order_detail
                                        {
                                            DeliveryOrderId = delivery_order.DeliveryOrderId,
                                            ItemMasterId = bulk.ItemMaster.Value,
                                            Qty = bulk.Qty
                                        };
                                        db.a_delivery_order_detail.Add(details);
                                    }
                                    // Saves after each item so that the lookups in the next loop
                                    // find the detail row and its key.
                                    await db.SaveChangesAsync();
                                }

                                foreach (a_item_serial serials in item_serial)
                                {
                                    // The detail row for this serial's item exists because the
                                    // previous loop created or updated it for every item in
                                    // item_serial.
                                    a_delivery_order_detail delivery_order_detail_id = await db.a_delivery_order_detail.FirstOrDefaultAsync(x => x.ItemMasterId == serials.ItemMasterId && x.a_delivery_order.DeliveryOrderId == delivery_order.DeliveryOrderId);
                                    // Finds the active picking serial that ties this item serial
                                    // to the current picking. The link row and the quantity
                                    // updates below both hang off it.
                                    a_picking_serial picking_serial_id = await db.a_picking_serial.FirstOrDefaultAsync(x => x.ItemSerialId == serials.ItemSerialId && x.a_picking_detail.a_picking.PickingId == picking_id.PickingId && x.IsActive);

                                    a_delivery_order_serial delivery_serial = new a_delivery_order_serial
                                    {
                                        DeliveryOrderDetailId = delivery_order_detail_id.DeliveryOrderDetailId,
                                        PickingSerialId = picking_serial_id.PickingSerialId,
                                    };
                                    db.a_delivery_order_serial.Add(delivery_serial);

                                    // The serial is marked as issued for delivery, and its
                                    // quantity is then added to the picking detail and the order
                                    // detail it came from.
                                    picking_serial_id.IsIssuedDO = true;
                                    picking_serial_id.IssuedDOBy = userid;
                                    picking_serial_id.IssuedDODate = DateTime.Now;
                                    db.Entry(picking_serial_id).State = System.Data.Entity.EntityState.Modified;

                                    var picking_detail_id = picking_serial_id.a_picking_detail;
                                    // For example, a picking detail with Qty 10 and IssuedDOQty 4
                                    // that receives a serial of Qty 3 ends at IssuedDOQty 7.
                                    picking_detail_id.IssuedDOQty = picking_detail_id.IssuedDOQty + serials.Qty;
                                    db.Entry(picking_detail_id).State = System.Data.Entity.EntityState.Modified;

                                    var order_detail_id = picking_detail_id.a_order_detail;
                                    order_detail_id.IssuedDOQty = order_detail_id.IssuedDOQty + serials.Qty;
                                    db.Entry(order_detail_id).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                }

                                // The picking counts as fully issued for delivery only when every
                                // one of its details has IssuedDOQty exactly equal to Qty.
                                // Otherwise the flag is set back to false, and IssuedDOBy and
                                // IssuedDODate keep their earlier values.
                                bool all_picking_qty = picking_id.a_picking_detail.All(x => x.IssuedDOQty == x.Qty);
                                if (all_picking_qty == true)
                                {
                                    picking_id.IsIssuedDO = true;
                                    picking_id.IssuedDOBy = userid;
                                    picking_id.IssuedDODate = DateTime.Now;
                                }
                                else
                                {
                                    picking_id.IsIssuedDO = false;
                                }
                                db.Entry(picking_id).State = System.Data.Entity.EntityState.Modified;

                                // Checks every order detail, including details served by other
                                // pickings. An order stays unflagged until all of its lines reach
                                // their Qty, for example 10 of 10 on one line and 4 of 6 on
                                // another still gives false.
                                bool all_order_qty = order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                                if (all_order_qty == true)
                                {
                                    order.IsIssuedDO = true;
                                    order.IssuedDOBy = userid;
                                    order.IssuedDODate = DateTime.Now;
                                }
                                else
                                {
                                    order.IsIssuedDO = false;
                                }
                                db.Entry(order).State = EntityState.Modified;
                                // A single save commits the picking flags, the order flags and any
                                // change not yet saved for this picking.
                                await db.SaveChangesAsync();

                                // Success is overwritten on each iteration. Only a picking that
                                // fails later turns the final result into an error.
                                response.Success = true;
                                response.Message = $"Delivery order {{{data.DeliveryRefNo}}} created successfully!";
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = $"Error! {Localization.a_picking_RefNo} {{ { picking.PickingRefNo } }} not found!";
                                return response;
                            }
                        }
                    }
                    else
                    {
                        // This and the not-found branch below fall through to the shared return at
                        // the end instead of returning early.
                        response.Success = false;
                        response.Message = $"Error! Delivery order number {{{data.DeliveryRefNo}}} already exist!";
                    }
                }
                else
                {
                    response.Success = false;
                    // The message shows the reservation reference that failed to match, placed in
                    // the delivery order wording.
                    response.Message = $"Error! Delivery order number {{{data.ReservationRefNo}}} not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // The message always shows DeliveryRefNo, even when the failure happened while
                // handling a picking or a serial.
                response.Message = $" Delivery order number {{{data.DeliveryRefNo}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        /// <summary>
        /// With delivery_number set, only rows with that exact reference are loaded; otherwise
        /// every delivery order is loaded. In both cases isactive, offset and limit are then
        /// applied in memory, in that order. A zero or negative offset or limit is ignored. For
        /// example, 25 matches with offset 10 and limit 5 return the 11th to 15th. The two branches
        /// build the same views, so a change to the mapping has to be made in both.
        /// </summary>
        public static async Task<JsonDeliveryOrderListing> Read(string delivery_number, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDeliveryOrderListing response = new JsonDeliveryOrderListing();

            try
            {
                List<a_delivery_order> delivery = new List<a_delivery_order>();
                if (!string.IsNullOrEmpty(delivery_number))
                {
                    // Loads matches whatever their IsActive value; isactive is applied afterwards
                    // only when it has a value, so null keeps both.
                    delivery = await db.a_delivery_order.Where(s => s.DeliveryRefNo == delivery_number).ToListAsync();
                    // The not-found error fires only when the reference matches nothing at all. If
                    // the isactive filter or the offset removes every row, the call still reports
                    // success with an empty listing.
                    if (delivery.Count > 0)
                    {
                        if (isactive.HasValue)
                        {
                            delivery = delivery.Where(s => s.IsActive == isactive.Value).ToList();
                        }

                        if (offset > 0)
                        {
                            delivery = delivery.Skip(offset).ToList();
                        }

                        if (limit > 0)
                        {
                            delivery = delivery.Take(limit).ToList();
                        }

                        foreach (a_delivery_order delivery_order in delivery)
                        {
                            // Each By field reads its user navigation only when the matching id is
                            // set, and each date is formatted only when present; otherwise both
                            // stay null. Dates use day-month-year order with a 24-hour clock.
                            DeliveryOrderViewFormat record = new DeliveryOrderViewFormat
                            {
                                DeliveryRefNo = delivery_order.DeliveryRefNo,
                                OrderRefNo = delivery_order.a_order.RefNo,
                                IsActive = delivery_order.IsActive,
                                IsIssued = delivery_order.IsIssued,
                                IsClosed = delivery_order.IsClosed,
                                IsCancelled = delivery_order.IsCancelled,
                                CreatedBy = delivery_order.a_user2.Username,
                                CreatedDate = delivery_order.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                                IssuedBy = delivery_order.IssuedBy.HasValue ? delivery_order.a_user3.Username : null,
                                IssuedDate = delivery_order.IssuedDate.HasValue ? delivery_order.IssuedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                                ClosedBy = delivery_order.ClosedBy.HasValue ? delivery_order.a_user1.Username : null,
                                ClosedDate = delivery_order.ClosedDate.HasValue ? delivery_order.ClosedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                                CancelledBy = delivery_order.CancelledBy.HasValue ? delivery_order.a_user.Username : null,
                                CancelledDate = delivery_order.CancelledDate.HasValue ? delivery_order.CancelledDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null 
                            };

                            // Details and their serials are fetched with separate queries for each
                            // delivery order and then for each detail, so the number of queries
                            // grows with the size of the result.
                            List<a_delivery_order_detail> details_id = await db.a_delivery_order_detail.Where(x => x.DeliveryOrderId == delivery_order.DeliveryOrderId).ToListAsync();
                            foreach (a_delivery_order_detail delivery_detail in details_id)
                            {
                                DeliveryDetailsViewFormat details = new DeliveryDetailsViewFormat
                                {
                                    ItemMaster = delivery_detail.a_item_master.Code,
                                    Quantity = delivery_detail.Qty

                                };

                                List<a_delivery_order_serial> detailSerials_id = await db.a_delivery_order_serial.Where(x => x.DeliveryOrderDetailId == delivery_detail.DeliveryOrderDetailId).ToListAsync();
                                foreach (a_delivery_order_serial serials in detailSerials_id)
                                {
                                    // The serial quantity is taken from the picking serial, not
                                    // from the item serial row.
                                    DeliverySerialsViewFormat serial = new DeliverySerialsViewFormat
                                    {
                                        Serials = serials.a_picking_serial.a_item_serial.Serial,
                                        Quantity = serials.a_picking_serial.Qty

                                    };
                                    details.DeliverySerialsListing.Add(serial);
                                }
                                record.DeliveryDetailsListing.Add(details);
                            }
                            response.DeliveryOrderListing.Add(record);
                        }
                        response.Success = true;
                        response.Message = $"Record matching. Delivery order {{{delivery_number}}} retrieved successfully!";
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Error! No record found matching. Delivery order {{{delivery_number}}}!";
                    }
                }
                else
                {
                    // Loads the whole delivery order table before filtering. No ordering is
                    // applied, so the rows that offset and limit select depend on the order in
                    // which the database returns them.
                    delivery = await db.a_delivery_order.ToListAsync();
                    if (isactive.HasValue)
                    {
                        delivery = delivery.Where(s => s.IsActive == isactive.Value).ToList();
                    }

                    if (offset > 0)
                    {
                        delivery = delivery.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        delivery = delivery.Take(limit).ToList();
                    }

                    foreach (a_delivery_order delivery_order in delivery)
                    {
                        DeliveryOrderViewFormat record = new DeliveryOrderViewFormat
                        {
                            DeliveryRefNo = delivery_order.DeliveryRefNo,
                            OrderRefNo = delivery_order.a_order.RefNo,
                            IsActive = delivery_order.IsActive,
                            IsIssued = delivery_order.IsIssued,
                            IsClosed = delivery_order.IsClosed,
                            IsCancelled = delivery_order.IsCancelled,
                            CreatedBy = delivery_order.a_user2.Username,
                            CreatedDate = delivery_order.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            IssuedBy = delivery_order.IssuedBy.HasValue ? delivery_order.a_user3.Username : null,
                            IssuedDate = delivery_order.IssuedDate.HasValue ? delivery_order.IssuedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                            ClosedBy = delivery_order.ClosedBy.HasValue ? delivery_order.a_user1.Username : null,
                            ClosedDate = delivery_order.ClosedDate.HasValue ? delivery_order.ClosedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                            CancelledBy = delivery_order.CancelledBy.HasValue ? delivery_order.a_user.Username : null,
                            CancelledDate = delivery_order.CancelledDate.HasValue ? delivery_order.CancelledDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null
                        };

                        List<a_delivery_order_detail> details_id = await db.a_delivery_order_detail.Where(x => x.DeliveryOrderId == delivery_order.DeliveryOrderId).ToListAsync();
                        foreach (a_delivery_order_detail delivery_detail in details_id)
                        {
                            DeliveryDetailsViewFormat details = new DeliveryDetailsViewFormat
                            {
                                ItemMaster = delivery_detail.a_item_master.Code,
                                Quantity = delivery_detail.Qty
                            };

                            List<a_delivery_order_serial> detailSerials_id = await db.a_delivery_order_serial.Where(x => x.DeliveryOrderDetailId == delivery_detail.DeliveryOrderDetailId).ToListAsync();
                            foreach (a_delivery_order_serial serials in detailSerials_id)
                            {
                                DeliverySerialsViewFormat serial = new DeliverySerialsViewFormat
                                {
                                    Serials = serials.a_picking_serial.a_item_serial.Serial,
                                    Quantity = serials.a_picking_serial.Qty
                                };
                                details.DeliverySerialsListing.Add(serial);
                            }
                            record.DeliveryDetailsListing.Add(details);
                        }
                        response.DeliveryOrderListing.Add(record);
                    }
                    response.Success = true;
                    // Reported as success even when the table is empty or the filters leave
                    // nothing.
                    response.Message = $"Records retrieved successfully!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"Exception error encountered during data retrieval - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        /// <summary>
        /// Returns delivery orders that are active and issued, not closed or cancelled, whose order
        /// was created strictly after createdDate, limited to serials that are issued, active and
        /// have ReservedFlag2 null. Each joined row carries one order, one order detail and one
        /// serial; the code below folds these rows into nested lists and computes PendingQty per
        /// detail.
        /// </summary>
        public static async Task<JsonSqlDeliveryOrdersResponse> ReadSql(DateTime createdDate)
        {
            var response = new JsonSqlDeliveryOrdersResponse();

            try
            {
                // The using disposes the context's connection when done. Dapper opens the
                // connection itself if it is closed.
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    var query = string.Empty;
                    query += "SELECT A.DeliveryRefNo AS DeliveryOrderNo, B.RefNo AS OrderNo, ";
                    // PendingQty comes back as a literal 0 and is filled in during regrouping
                    // below. DetailId and ItemSerialId also serve as the split points for the
                    // mapping.
                    query += "C.OrderDetailId AS DetailId, C.LineNo AS DetailKey, 0 AS PendingQty, ";
                    // Quantity is converted to the item's unit of measure by dividing the serial
                    // Qty by that unit's Multiplier.
                    query += "F.ItemSerialId AS ItemSerialId, F.SupplierSerial AS SupplierSerial, F.Qty/G.Multiplier AS Qty ";
                    query += "FROM a_delivery_order A ";
                    query += "INNER JOIN a_order B ON A.OrderId = B.OrderId ";
                    query += "INNER JOIN a_order_detail C ON B.OrderId = C.OrderId ";
                    query += "INNER JOIN a_picking_detail D ON C.OrderDetailId = D.OrderDetailId ";
                    query += "INNER JOIN a_picking_serial E ON D.PickingDetailId = E.PickingDetailId ";
                    query += "INNER JOIN a_item_serial F ON E.ItemSerialId = F.ItemSerialId ";
                    query += "INNER JOIN a_item_uom G ON F.ItemUomId = G.ItemUomId ";
                    query += "INNER JOIN a_delivery_order_detail H ON A.DeliveryOrderId = H.DeliveryOrderId ";
                    // Requiring the delivery order serial to match both the detail of this
                    // delivery order and the picking serial limits the rows to serials actually
                    // linked to this delivery order. The other joins alone would list every picked
                    // serial of the order.
                    query += "INNER JOIN a_delivery_order_serial I ON H.DeliveryOrderDetailId = I.DeliveryOrderDetailId AND E.PickingSerialId = I.PickingSerialId ";
                    // Rows come back sorted by the delivery order's creation time, and the
                    // regrouping below keeps that order.
                    query += "WHERE A.IsActive AND A.IsIssued AND NOT A.IsClosed AND NOT A.IsCancelled AND B.CreatedDate > @createdDate AND F.IsIssued AND F.IsActive AND F.ReservedFlag2 IS NULL ORDER BY A.CreatedDate";

                    // Dapper splits each row at the DetailId and ItemSerialId columns into an
                    // order, a detail and a serial, building new objects for every row. Each
                    // mapped order therefore holds exactly one detail, which holds exactly one
                    // serial.
                    var result = await connection.QueryAsync<JsonSqlDeliveryOrder, JsonSqlDeliveryOrderDetails, JsonSqlDeliveryOrderSerial, JsonSqlDeliveryOrder>(query,
                        map: (order, detail, serial) =>
                        {
                            order.OrderDetails = order.OrderDetails ?? new List<JsonSqlDeliveryOrderDetails>();
                            order.OrderDetails.Add(detail);

                            detail.SerialList = detail.SerialList ?? new List<JsonSqlDeliveryOrderSerial>();
                            detail.SerialList.Add(serial);
                            return order;
                        },
                        new { createdDate = createdDate },
                        splitOn: "DetailId, ItemSerialId");

                    // Groups the rows by delivery order number, keeps the first order object, and
                    // gathers each row's single detail; details are grouped by DetailId in the
                    // same way. For example, rows (DO1, D10, S1), (DO1, D10, S2) and (DO1, D11,
                    // S3) become DO1 with D10 holding S1 and S2 and D11 holding S3.
                    response.Orders = result.GroupBy(order => order.DeliveryOrderNo).Select(orderGroup =>
                    {
                        var order = orderGroup.First();

                        // Single() relies on each mapped row holding exactly one detail, and the
                        // serial lookup below relies on each detail holding exactly one serial, as
                        // set up in the mapping.
                        order.OrderDetails = orderGroup.Select(x => x.OrderDetails.Single()).GroupBy(detail => detail.DetailId).Select(detailGroup =>
                        {
                            var detail = detailGroup.First();

                            detail.SerialList = detailGroup.Select(y => y.SerialList.Single()).ToList();
                            // PendingQty is the sum of the converted serial quantities for the
                            // detail; for example, serials of 2 and 3 give 5.
                            detail.PendingQty = detail.SerialList.Select(z => z.Qty).Sum();

                            return detail;
                        }).ToList();

                        return order;
                    }).ToList();

                    response.Success = true;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // The message puts the stack trace before the exception text, unlike the other
                // methods, which use LogHelper.
                response.Message = ex.StackTrace + " :" + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Sets ReservedFlag2 and the same timestamp on every listed serial, which removes those
        /// serials from later ReadSql results. Dapper expands the array into the IN list. Ids with
        /// no matching row are skipped, and success does not depend on the affected-row count
        /// returned in result.
        /// </summary>
        public static async Task<DetailedResponseFormat> UpdateSerialSql(long[] serialList)
        {
            var response = new DetailedResponseFormat();

            try
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    var query = string.Empty;
                    query += "UPDATE a_item_serial SET ReservedFlag2 = true, ";
                    query += "ReservedDatetime2 = @currentTime ";
                    query += "WHERE ItemSerialId IN @serialList";

                    var result = await connection.ExecuteAsync(query, new {
                        currentTime = DateTime.Now,
                        serialList = serialList
                    });

                    response.Success = true;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.StackTrace + " :" + ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Reverses a delivery order that has not been issued, closed or cancelled. It marks the
        /// order cancelled, takes each serial's quantity back out of the picking and order details,
        /// and recomputes the order's status flags from the detail quantities. IsActive is left
        /// unchanged, and all changes are committed by a single save at the end.
        /// </summary>
        public static async Task<JsonDefaultResponse> Cancel(CancelDeliveryOrderFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // An active delivery order with this reference is preferred over inactive ones.
                a_delivery_order delivery_order = await db.a_delivery_order.Where(s => s.DeliveryRefNo == data.DeliveryRefNo).OrderByDescending(s => s.IsActive).FirstOrDefaultAsync();
                if (delivery_order != null)
                {
                    // The checks run in the order issued, cancelled, closed. An inactive delivery
                    // order still passes them when no active one shares the reference.
                    if (delivery_order.IsIssued)
                    {
                        response.Success = false;
                        response.Message = $"Error! Delivery order {{{data.DeliveryRefNo}}} has been issued!";
                        return response;
                    }
                    if (delivery_order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = $"Error! Delivery order {{{data.DeliveryRefNo}}} has been cancelled!";
                        return response;
                    }
                    if (delivery_order.IsClosed)
                    {
                        response.Success = false;
                        response.Message = $"Error! Delivery order {{{data.DeliveryRefNo}}} has been closed!";
                        return response;
                    }

                    delivery_order.IsCancelled = true;
                    delivery_order.CancelledBy = userid;
                    delivery_order.CancelledDate = DateTime.Now;
                    db.Entry(delivery_order).State = System.Data.Entity.EntityState.Modified;

                    // Loads every serial link under this delivery order through its detail rows,
                    // with a synchronous query.
                    var delivery_serials = db.a_delivery_order_serial.Where(x => x.a_delivery_order_detail.a_delivery_order.DeliveryOrderId == delivery_order.DeliveryOrderId).ToList();
                    foreach (var serials in delivery_serials)
                    {
                        var picking_serial = serials.a_picking_serial;
                        // Only the flag is cleared; IssuedDOBy and IssuedDODate on the picking
                        // serial keep their earlier values.
                        picking_serial.IsIssuedDO = false;
                        db.Entry(picking_serial).State = System.Data.Entity.EntityState.Modified;

                        var picking_detail = serials.a_picking_serial.a_picking_detail;
                        // For example, a picking detail at IssuedDOQty 7 holding a serial of Qty 3
                        // drops to 4.
                        picking_detail.IssuedDOQty = picking_detail.IssuedDOQty - serials.a_picking_serial.Qty;
                        db.Entry(picking_detail).State = EntityState.Modified;

                        // The list holds only the detail this serial belongs to, and EF returns
                        // the tracked instance carrying the reduced IssuedDOQty. The check below
                        // therefore asks whether that single detail is still fully issued for
                        // delivery.
                        var picking_detail_id = db.a_picking_detail.Where(x => x.PickingDetailId == serials.a_picking_serial.a_picking_detail.PickingDetailId).ToList();
                        var picking_id = serials.a_picking_serial.a_picking_detail.a_picking;

                        bool all_picking_qty = picking_detail_id.All(x => x.IssuedDOQty == x.Qty);
                        if (all_picking_qty == true)
                        {
                            picking_id.IsIssuedDO = true;
                            picking_id.IssuedDOBy = userid;
                            picking_id.IssuedDODate = DateTime.Now;
                        }
                        else
                        {
                            picking_id.IsIssuedDO = false;
                        }
                        db.Entry(picking_id).State = System.Data.Entity.EntityState.Modified;

                        var order_detail = serials.a_picking_serial.a_picking_detail.a_order_detail;
                        // Order detail quantities are reduced by the same serial quantity, so
                        // picking and order totals move together, as they do in Create.
                        order_detail.IssuedDOQty = order_detail.IssuedDOQty - serials.a_picking_serial.Qty;
                        db.Entry(order_detail).State = EntityState.Modified;
                    }

                    // Each of the four order flags becomes true, with the user and time where the
                    // entity has those fields, only when every order detail's matching quantity
                    // equals its Qty; otherwise it becomes false. The reserved flag has no user or
                    // date fields.
                    var orders = delivery_order.a_order;
                    bool all_order_reserved_qty = delivery_order.a_order.a_order_detail.All(x => x.ReservedQty == x.Qty);
                    bool all_order_picking_qty = delivery_order.a_order.a_order_detail.All(x => x.PickedQty == x.Qty);
                    bool all_order_issuedDO_qty = delivery_order.a_order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                    bool all_order_issued_qty = delivery_order.a_order.a_order_detail.All(x => x.IssuedQty == x.Qty);
                    if (all_order_reserved_qty) { orders.IsReserved = true; } else { orders.IsReserved = false; }
                    if (all_order_picking_qty) { orders.IsPicked = true; orders.PickedBy = userid; orders.PickedDate = DateTime.Now; } else { orders.IsPicked = false; }
                    if (all_order_issuedDO_qty) { orders.IsIssuedDO = true; orders.IssuedDOBy = userid; orders.IssuedDODate = DateTime.Now; } else { orders.IsIssuedDO = false; }
                    if (all_order_issued_qty)
                    {
                        orders.IsIssued = true;
                        orders.IssuedBy = userid;
                        orders.IssuedDate = DateTime.Now;
                    }
                    else
                    {
                        orders.IsIssued = false;
                    }
                    db.Entry(orders).State = EntityState.Modified;
                    // A single save commits the cancellation and every quantity and flag change
                    // together.
                    await db.SaveChangesAsync();
                    response.Success = true;
                    response.Message = $"Delivery order {{{data.DeliveryRefNo}}} cancelled successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! Delivery order {{{data.DeliveryRefNo}}} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"Delivery order {{{data.DeliveryRefNo}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }

        /// <summary>
        /// Reverses an issued delivery order that has not been cancelled or received. Linked
        /// picking serials, item serials, picking and order details, pickings and orders lose their
        /// issued state and quantities. Each serial's quantity goes to the bin, zone, warehouse and
        /// company item summaries, and the delivery order ends up inactive and cancelled. compid is
        /// used only for the item master summary.
        /// </summary>
        public static async Task<JsonDefaultResponse> CancelIssuance(CancelIssuanceFormat data, int userid, int compid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // Picks the active delivery order for the reference first, in the same way as
                // Cancel.
                a_delivery_order delivery_order = await db.a_delivery_order.Where(s => s.DeliveryRefNo == data.DeliveryRefNo).OrderByDescending(s => s.IsActive).FirstOrDefaultAsync();
                if (delivery_order != null)
                {
                    // The checks run in the order not issued, cancelled, received; a closed
                    // delivery order is not checked for.
                    if (delivery_order.IsIssued == false)
                    {
                        response.Success = false;
                        response.Message = $"Error! Delivery order {{{data.DeliveryRefNo}}} is not being issued yet!";
                        return response;
                    }
                    if (delivery_order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = $"Error! Delivery order {{{data.DeliveryRefNo}}} has been cancelled!";
                        return response;
                    }
                    if (delivery_order.IsReceived)
                    {
                        response.Success = false;
                        response.Message = $"Error! Delivery order {{{data.DeliveryRefNo}}} has been received! Unable to cancel issuance.";
                        return response;
                    }

                    // The serial links are also filtered on the delivery order being active. If
                    // the chosen delivery order is inactive, no serials are reversed and only the
                    // delivery order row is updated below.
                    List<a_delivery_order_serial> delivery_serials = db.a_delivery_order_serial.Where(x => x.a_delivery_order_detail.a_delivery_order.IsActive && x.a_delivery_order_detail.a_delivery_order.DeliveryOrderId == delivery_order.DeliveryOrderId).ToList();
                    // Loads every active picking serial that is issued both for delivery and in
                    // general, then keeps in memory those linked to this delivery order. A serial
                    // with only one of the two flags set is not reversed.
                    List<a_picking_serial> picking_serials = db.a_picking_serial.Where(x => x.IsActive && x.IsIssuedDO && x.IsIssued).ToList()
                        .Where(x => delivery_serials.Any(s => s.PickingSerialId == x.PickingSerialId)).ToList();
                    foreach (a_picking_serial picking_serial in picking_serials)
                    {
                        // Unlike Cancel, these flags are cleared without rechecking other serials,
                        // so the picking and the order become not issued even if other serials of
                        // theirs remain issued.
                        picking_serial.IsIssued = false;
                        picking_serial.IsIssuedDO = false;
                        db.Entry(picking_serial).State = System.Data.Entity.EntityState.Modified;

                        var item_serial = picking_serial.a_item_serial;
                        item_serial.IsIssued = false;
                        db.Entry(item_serial).State = System.Data.Entity.EntityState.Modified;

                        var picking_detail = picking_serial.a_picking_detail;
                        // Both issued quantities fall by the serial Qty. For example, a detail at
                        // IssuedDOQty 5 and IssuedQty 5 with a serial of 2 ends at 3 and 3.
                        picking_detail.IssuedDOQty = picking_detail.IssuedDOQty - picking_serial.Qty;
                        picking_detail.IssuedQty = picking_detail.IssuedQty - picking_serial.Qty;
                        db.Entry(picking_detail).State = System.Data.Entity.EntityState.Modified;

                        var picking = picking_serial.a_picking_detail.a_picking;
                        picking.IsIssuedDO = false;
                        picking.IsIssued = false;
                        db.Entry(picking).State = System.Data.Entity.EntityState.Modified;

                        var order_detail = picking_serial.a_picking_detail.a_order_detail;
                        order_detail.IssuedDOQty = order_detail.IssuedDOQty - picking_serial.Qty;
                        order_detail.IssuedQty = order_detail.IssuedQty - picking_serial.Qty;
                        db.Entry(order_detail).State = System.Data.Entity.EntityState.Modified;

                        var order = picking_serial.a_picking_detail.a_order_detail.a_order;
                        order.IsIssuedDO = false;
                        order.IsIssued = false;
                        db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                        // Saves for each serial, so the reversed state of that serial is already
                        // in the database before the summary helpers run for it.
                        db.SaveChanges();

                        // Passes the serial's Qty for its bin, then the bin's zone, that zone's
                        // warehouse, and the company given by compid. A null ItemMasterId or
                        // ItemUomId throws at .Value and ends the loop through the catch, after
                        // the serials before it have been saved.
                        InventoryHelper.UpdateBinSummary(item_serial.BinId, item_serial.ItemMasterId.Value, item_serial.ItemUomId.Value, item_serial.Qty);
                        InventoryHelper.UpdateZoneSummary(item_serial.a_bin.ZoneId, item_serial.ItemMasterId.Value, item_serial.ItemUomId.Value, item_serial.Qty);
                        InventoryHelper.UpdateWarehouseSummary(item_serial.a_bin.a_zone.WarehouseId, item_serial.ItemMasterId.Value, item_serial.ItemUomId.Value, item_serial.Qty);
                        InventoryHelper.UpdateItemMasterSummary(compid, item_serial.ItemMasterId.Value, item_serial.ItemUomId.Value, item_serial.Qty);
                    }

                    // Setting IsActive to false means that Create's uniqueness check no longer
                    // sees this reference, so a new delivery order can reuse it.
                    delivery_order.IsActive = false;
                    delivery_order.IsIssued = false;
                    delivery_order.IsCancelled = true;
                    delivery_order.CancelledBy = userid;
                    delivery_order.CancelledDate = DateTime.Now;
                    db.Entry(delivery_order).State = System.Data.Entity.EntityState.Modified;
                    // Saves the delivery order row; each serial was already saved inside the loop.
                    db.SaveChanges();

                    response.Success = true;
                    response.Message = $"Issuance for delivery order {{{data.DeliveryRefNo}}} cancelled successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! Delivery order {{{data.DeliveryRefNo}}} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"Delivery order {{{data.DeliveryRefNo}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            return response;
        }
    }
}
