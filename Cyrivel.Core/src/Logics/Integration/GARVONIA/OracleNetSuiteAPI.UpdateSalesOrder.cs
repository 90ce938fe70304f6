/*
 * Applies an incoming sales-order change, keyed by ns_soid, to the matching local issued order
 * and, when one exists, to its converted HQ transfer copy. The update is refused if the order is
 * cancelled, closed or issued, if any active line on either order has been picked, or if location,
 * subsidiary or customer is empty. An unknown customer is created through CreateCustomer. Each
 * payload item must have a name, a positive quantity and an active item master. Only when every
 * check passes are the issued order's lines, its SO picking document, the HQ order and the HQ
 * picking rewritten to match the payload, with a save after each stage and the outcome reported in
 * the returned JsonDefaultResponse.
 */
using System;
using System.Linq;
using System.Data.Entity;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using JsonDataClass;
using Cyrivel.Core.Helpers;
using JsonDataClass.Garvonia;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Returns a JsonDefaultResponse whose Success and Message describe the outcome; validation
        /// failures are returned in the response, and exceptions raised while processing are caught
        /// and reported there as well. compId scopes the customer lookup, and userId is stamped on
        /// every row created, updated or deactivated.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdateSalesOrder(OrderFormat data, int compId, int userId)
        {
            // One context is shared by every lookup and save below, so entities loaded here are
            // the same tracked instances that are modified and saved later.
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try
            {
                // The issued order is matched on an exact RefNo and must not be a transfer. The HQ
                // copy is matched by the RefNo CreateSalesOrder gives it, location + "/" + ns_soid,
                // so "WH2/SO100" matches ns_soid "SO100" but "WH2/SO1000" does not.
                var so_issued = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_soid && !s.IsTransfer);
                // so_hq may be null, and then only the issued order and its picking are changed.
                // It is checked for picked lines and updated only when found.
                var so_hq = await db.a_order.FirstOrDefaultAsync(s => s.RefNo.EndsWith("/" + data.ns_soid) && s.IsTransfer && s.IsActive && s.TransferType == "IsConverted");

                if (so_issued != null)
                {
                    // The state checks run in order cancelled, closed, issued, so an order with
                    // several of these flags gets only the first matching message.
                    if (so_issued.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! Sales Order {" + data.ns_soid + "} has been cancelled! User is not allowed to update the order.";
                        return response;
                    }

                    if (so_issued.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! Sales Order {" + data.ns_soid + "} has been closed! User is not allowed to update the order.";
                        return response;
                    }

                    if (so_issued.IsIssued)
                    {
                        response.Success = false;
                        response.Message = "Error! Sales Order {" + data.ns_soid + "} has been issued! User is not allowed to update the order.";
                        return response;
                    }

                    // These required-field checks run only after the order is found, so a missing
                    // order is reported as not found even when the payload is also incomplete.
                    if (string.IsNullOrEmpty(data.location))
                    {
                        response.Success = false;
                        response.Message = "Error! Location cannot be empty!";
                        return response;
                    }
                    if (string.IsNullOrEmpty(data.subsidiary))
                    {
                        response.Success = false;
                        response.Message = "Error! Subsidary cannot be empty!";
                        return response;
                    }
                    if (string.IsNullOrEmpty(data.customer))
                    {
                        response.Success = false;
                        response.Message = "Error! Customer cannot be empty!";
                        return response;
                    }

                    // Only active lines count as picked. An inactive line with PickedQty above
                    // zero does not block the edit.
                    if (so_issued.a_order_detail.Any(x => x.IsActive && x.PickedQty > 0))
                    {
                        response.Success = false;
                        response.Message = "Error! Sales Order {" + data.ns_soid + "} has been picked. User is not allowed to edit order!";
                        return response;
                    }
                    // The HQ copy is checked separately, so picking on either order stops the
                    // update before anything is written.
                    if (so_hq != null)
                    {
                        if (so_hq.a_order_detail.Any(x => x.IsActive && x.PickedQty > 0))
                        {
                            response.Success = false;
                            response.Message = "Error! Sales Order {" + data.ns_soid + "} has been picked. User is not allowed to edit order!";
                            return response;
                        }
                    }

                    var issuingEntity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive);
                    // The warehouse must be active and belong to an entity whose code equals the
                    // subsidiary. A subsidiary code that no warehouse belongs to therefore fails
                    // here and is reported as a location error, not a subsidiary error.
                    var issuingLocation = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary);
                    // Customers are scoped by compId, while the entity, warehouse and item lookups
                    // are not.
                    var customer = await db.a_customer.FirstOrDefaultAsync(x => x.Code == data.customer && x.CompanyId == compId && x.IsActive);
                    // errors counts failures from this point on. Any nonzero value skips every
                    // write and returns the last message set.
                    int errors = 0;

                    // Only the first failing check in this chain sets the message, and location is
                    // checked first.
                    if (issuingLocation == null)
                    {
                        errors++;
                        response.Success = false;
                        response.Message = "Error!  Location not found in system!";
                    }
                    else if (issuingEntity == null)
                    {
                        errors++;
                        response.Success = false;
                        response.Message = "Error!  Subsidary not found in system!";
                    }
                    else if (customer == null)
                    {
                        // CreateCustomer receives the shared context and response and returns the
                        // updated error count, which replaces errors here. A nonzero result stops
                        // the update.
                        errors = await CreateCustomer(data, compId, userId, db, response, errors);
                        // The customer is read again so that customer.CustomerId can be used when
                        // the orders are updated.
                        customer = await db.a_customer.FirstOrDefaultAsync(x => x.Code == data.customer && x.CompanyId == compId && x.IsActive);
                    }

                    // Every item is validated before any write. For example, items [A qty 2, ""
                    // qty 1, Z qty 0] give errors = 2, and the message left in the response is the
                    // quantity error because it was set last.
                    if (errors == 0)
                    {
                        // Check if item exists in master item list
                        foreach (var details in data.items)
                        {
                            var item = so_issued.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == details.name);
                            // A nameless item skips the remaining checks through continue, so it
                            // is never looked up in the item master.
                            if (string.IsNullOrEmpty(details.name))
                            {
                                response.Success = false;
                                response.Message = "Error!  Item SKU cannot be empty!";
                                errors++;
                                continue;
                            }
                            // Zero is rejected as well as negatives, so every accepted line has a
                            // quantity of at least 1.
                            if (details.qty <= 0)
                            {
                                response.Success = false;
                                response.Message = "Error!  Item Qty cannot be less than 0!";
                                errors++;
                                continue;
                            }
                            // Only an active item master counts. An inactive one is reported the
                            // same as an unknown SKU.
                            var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);
                            if (itemMaster == null)
                            {
                                response.Success = false;
                                response.Message = "Error!  Item SKU not found!";
                                errors++;
                            }
                        }
                    }

                    // Reached with errors > 0 from the location, subsidiary, customer or item
                    // checks. The message already holds the last error recorded.
                    if (errors > 0)
                    {
                        response.Success = false;
                        response.Message = response.Message;
                    }
                    else
                    {
                        // The first active warehouse flagged IsHQ becomes the source warehouse of
                        // the HQ copy further down.
                        var hqLocation = await db.a_warehouse.FirstOrDefaultAsync(x => x.IsHQ && x.IsActive);
                        try
                        {
                            // Update issued order
                            so_issued.WarehouseId = issuingLocation.WarehouseId;
                            // Location and customer come from the lookups above, which the error
                            // checks guarantee are non-null on this path.
                            so_issued.CustomerId = customer.CustomerId;
                            so_issued.Remark = data.memo;
                            so_issued.IsActive = true;

                            so_issued.UpdatedBy = userId;
                            so_issued.UpdatedDate = DateTime.Now;
                            // Marking the entry Modified makes SaveChangesAsync write all of the
                            // order's columns, not only the ones changed here.
                            db.Entry(so_issued).State = EntityState.Modified;

                            // Lines whose item code is missing from the payload are
                            // soft-deactivated, not deleted. ToList takes a snapshot so the
                            // collection can be changed while looping.
                            foreach (var orderItem in so_issued.a_order_detail.Where(s => !data.items.Select(i => i.name).Contains(s.a_item_master.Code)).ToList())
                            {
                                orderItem.IsActive = false;
                                orderItem.DeactivatedBy = userId;
                                orderItem.DeactivatedDate = DateTime.Now;
                                db.Entry(orderItem).State = EntityState.Modified;
                            }

                            int _i = 1;
                            foreach (var item in data.items)
                            {
                                // The match is by item code only and includes inactive lines, so
                                // an item that returns to the payload reactivates its old line
                                // instead of getting a new one.
                                var so_d = so_issued.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.name);
                                if (so_d != null)
                                {
                                    // Update
                                    so_d.Qty = item.qty;
                                    // The reserved quantity is reset to the requested quantity
                                    // whenever a line is updated.
                                    so_d.ReservedQty = item.qty;
                                    so_d.LineNo = _i;
                                    so_d.IsActive = true;

                                    so_d.UpdatedBy = userId;
                                    so_d.UpdatedDate = DateTime.Now;
                                    db.Entry(so_d).State = EntityState.Modified;
                                }
                                else
                                {
                                    // Add
                                    var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == item.name && x.IsActive);
                                    // A new line takes the first active UOM of the item, since the
                                    // payload does not carry a unit.
                                    var uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);
                                    a_order_detail d = new a_order_detail()
                                    {
                                        OrderId = so_issued.OrderId,
                                        ItemMasterId = item_master.ItemMasterId,
                                        ItemUomId = uom.ItemUomId,
                                        Qty = item.qty,
                                        ReservedQty = item.qty,
                                        LineNo = _i,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        UpdatedBy = userId,
                                        UpdatedDate = DateTime.Now,
                                    };
                                    // The new line is linked through OrderId and gets its
                                    // OrderDetailId when the changes are saved.
                                    db.a_order_detail.Add(d);
                                }
                                _i += 1;
                            }

                            // This save has to come before the picking update, because new picking
                            // lines read OrderDetailId from order lines added above, and those ids
                            // exist only after saving.
                            await db.SaveChangesAsync();

                            // Only the active picking document whose DocType is the SOOrder name
                            // is synchronized. Any other pickings on the order are left as they
                            // are.
                            var so_p = so_issued.a_picking.FirstOrDefault(s => s.IsActive && s.DocType == ReservationOrderType.SOOrder.ToString());
                            // Update issued picking order
                            if (so_p != null)
                            {
                                // The picking follows the warehouse just assigned to the issued
                                // order.
                                so_p.WarehouseId = so_issued.WarehouseId;
                                so_p.Remark = data.memo;
                                so_p.IsActive = true;

                                so_p.UpdatedBy = userId;
                                so_p.UpdatedDate = DateTime.Now;
                                db.Entry(so_p).State = EntityState.Modified;

                                // Picking lines are matched through the order line they reference,
                                // so a line for an item dropped from the payload is deactivated
                                // here just as its order line was.
                                foreach (var pickDetail in so_p.a_picking_detail.Where(s => !data.items.Select(i => i.name).Contains(s.a_order_detail.a_item_master.Code)).ToList())
                                {
                                    pickDetail.IsActive = false;
                                    pickDetail.DeactivatedBy = userId;
                                    pickDetail.DeactivatedDate = DateTime.Now;
                                    db.Entry(pickDetail).State = EntityState.Modified;
                                }

                                int _ip = 1;
                                foreach (var item in data.items)
                                {
                                    // As with order lines, the match includes inactive picking
                                    // lines, which are reactivated.
                                    var sp_d = so_p.a_picking_detail.FirstOrDefault(s => s.a_order_detail.a_item_master.Code == item.name);
                                    if (sp_d != null)
                                    {
                                        // Update
                                        sp_d.Qty = item.qty;

                                        // Picking lines carry only Qty. The reservation is held on
                                        // the order line.
                                        sp_d.IsActive = true;

                                        sp_d.UpdatedBy = userId;
                                        sp_d.UpdatedDate = DateTime.Now;
                                        db.Entry(sp_d).State = EntityState.Modified;
                                    }
                                    else
                                    {
                                        // Add
                                        var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == item.name && x.IsActive);
                                        var uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);
                                        a_picking_detail nd = new a_picking_detail()
                                        {
                                            PickingId = so_p.PickingId,
                                            OrderDetailId = (int)so_p.a_order.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.name).OrderDetailId,
                                            Qty = item.qty,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            UpdatedBy = userId,
                                            UpdatedDate = DateTime.Now,
                                        };
                                        db.a_picking_detail.Add(nd);
                                    }
                                    _ip += 1;
                                }
                            }

                            // Each SaveChangesAsync commits on its own. If a later step throws,
                            // the issued order and picking changes already saved stay in place,
                            // and the catch below reports the exception.
                            await db.SaveChangesAsync();

                            if (so_hq != null)
                            {
                                // Update HQ order
                                so_hq.WarehouseId = hqLocation.WarehouseId;
                                so_hq.DestinationWarehouseId = issuingLocation.WarehouseId;
                                so_hq.CustomerId = customer.CustomerId;
                                so_hq.Remark = data.memo;
                                so_hq.IsActive = true;

                                // These flags are written back so that the HQ copy still matches
                                // the IsTransfer, IsActive and IsConverted filter used to find it
                                // on the next update.
                                so_hq.IsTransfer = true;
                                so_hq.IsApproved = true;
                                so_hq.TransferType = "IsConverted";

                                so_hq.UpdatedBy = userId;
                                so_hq.UpdatedDate = DateTime.Now;
                                db.Entry(so_hq).State = EntityState.Modified;

                                // The same line sync as for the issued order, applied to the HQ
                                // copy so both orders end with the same active items and
                                // quantities.
                                foreach (var orderItem in so_hq.a_order_detail.Where(s => !data.items.Select(i => i.name).Contains(s.a_item_master.Code)).ToList())
                                {
                                    orderItem.IsActive = false;
                                    orderItem.DeactivatedBy = userId;
                                    orderItem.DeactivatedDate = DateTime.Now;
                                    db.Entry(orderItem).State = EntityState.Modified;
                                }

                                // Numbering restarts at 1 so that HQ line numbers follow the same
                                // payload order as the issued order.
                                _i = 1;
                                foreach (var item in data.items)
                                {
                                    var so_d = so_hq.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.name);
                                    if (so_d != null)
                                    {
                                        // Update
                                        so_d.Qty = item.qty;
                                        so_d.ReservedQty = item.qty;
                                        so_d.LineNo = _i;
                                        so_d.IsActive = true;

                                        so_d.UpdatedBy = userId;
                                        so_d.UpdatedDate = DateTime.Now;
                                        db.Entry(so_d).State = EntityState.Modified;
                                    }
                                    else
                                    {
                                        // Add
                                        var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == item.name && x.IsActive);
                                        // Uses the same first-active-UOM choice as the issued
                                        // order, so both orders get the same unit for a new item.
                                        var uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);
                                        a_order_detail d = new a_order_detail()
                                        {
                                            OrderId = so_hq.OrderId,
                                            ItemMasterId = item_master.ItemMasterId,
                                            ItemUomId = uom.ItemUomId,
                                            Qty = item.qty,
                                            ReservedQty = item.qty,
                                            LineNo = _i,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            UpdatedBy = userId,
                                            UpdatedDate = DateTime.Now,
                                        };
                                        db.a_order_detail.Add(d);
                                    }
                                    _i += 1;
                                }

                                // The HQ order lines are saved before its picking is synchronized,
                                // for the same reason the issued order was saved before its
                                // picking.
                                await db.SaveChangesAsync();

                                // so_p is reused for the HQ order's own active SOOrder picking,
                                // which is looked up separately from the issued order's picking.
                                so_p = so_hq.a_picking.FirstOrDefault(s => s.IsActive && s.DocType == ReservationOrderType.SOOrder.ToString());
                                // Update HQ picking order
                                if (so_p != null)
                                {
                                    // The HQ picking follows the HQ order's warehouse, which is
                                    // the HQ location set above, not the issuing location.
                                    so_p.WarehouseId = so_hq.WarehouseId;
                                    so_p.Remark = data.memo;
                                    so_p.IsActive = true;

                                    so_p.UpdatedBy = userId;
                                    so_p.UpdatedDate = DateTime.Now;
                                    db.Entry(so_p).State = EntityState.Modified;

                                    foreach (var pickDetail in so_p.a_picking_detail.Where(s => !data.items.Select(i => i.name).Contains(s.a_order_detail.a_item_master.Code)).ToList())
                                    {
                                        pickDetail.IsActive = false;
                                        pickDetail.DeactivatedBy = userId;
                                        pickDetail.DeactivatedDate = DateTime.Now;
                                        db.Entry(pickDetail).State = EntityState.Modified;
                                    }

                                    int _ip = 1;
                                    foreach (var item in data.items)
                                    {
                                        var sp_d = so_p.a_picking_detail.FirstOrDefault(s => s.a_order_detail.a_item_master.Code == item.name);
                                        if (sp_d != null)
                                        {
                                            // Update
                                            sp_d.Qty = item.qty;

                                            sp_d.IsActive = true;

                                            sp_d.UpdatedBy = userId;
                                            sp_d.UpdatedDate = DateTime.Now;
                                            db.Entry(sp_d).State = EntityState.Modified;
                                        }
                                        else
                                        {
                                            // Add
                                            var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == item.name && x.IsActive);
                                            var uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);
                                            a_picking_detail nd = new a_picking_detail()
                                            {
                                                PickingId = so_p.PickingId,
                                                OrderDetailId = (int)so_p.a_order.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.name).OrderDetailId,
                                                Qty = item.qty,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                UpdatedBy = userId,
                                                UpdatedDate = DateTime.Now,
                                            };
                                            db.a_picking_detail.Add(nd);
                                        }
                                        _ip += 1;
                                    }
                                }

                                // This last save commits the HQ picking changes. Success is
                                // reported only after it completes without an exception.
                                await db.SaveChangesAsync();
                            }

                            response.Success = true;
                            // The success message uses the stored RefNo of the issued order, which
                            // is the exact RefNo matched from ns_soid.
                            response.Message = "Sales Order {" + so_issued.RefNo + "} updated successfully!";
                        }
                        catch (Exception ex)
                        {
                            // Catches failures during the write phase. Saves completed before the
                            // failure have already been committed.
                            response.Success = false;
                            response.Message = "Sales Order {" + so_issued.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                        }
                    }
                }
                else
                {
                    response.Success = false;
                    // No non-transfer order has RefNo equal to ns_soid, so no payload validation
                    // is performed and nothing is written.
                    response.Message = "Error! Sales Order {" + data.ns_soid + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the lookups and checks before the write phase. The message
                // uses ns_soid because the order may not have been loaded.
                response.Success = false;
                response.Message = "Sales Order {" + data.ns_soid + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            // Every path that reaches this return ends here, carrying whatever Success and Message
            // were set above.
            return response;
        }
    }
}
