/*
 * Reads reservation orders for a head-office listing and updates the header of a single order.
 * Read loads every user and the candidate orders into memory, filters them by each flag the caller
 * supplies, pages the result and projects it into view rows, turning user ids into usernames
 * through the preloaded user list. Update checks the entity and warehouse codes, resolves an
 * optional customer within the warehouse's company, refuses orders that are cancelled, closed or
 * issued, and then saves the customer, remark and audit fields. Each method opens its own data
 * context and reports the outcome through Success and Message.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using MySqlX.XDevAPI.Relational;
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
        #region HQ View details
        /// <summary>
        /// A null flag means no filter on that field, and every supplied flag narrows the list
        /// further, so the filters combine as AND. An empty order_number also skips its filter. An
        /// offset or limit of zero or less turns that part of the paging off. No sort is applied,
        /// so rows come back in the order the query returned them.
        /// </summary>
        public async static Task<JsonReservationListing> Read(string order_number, bool? serialPicked ,DateTime? CreatedDate, bool? isactive, bool? istransfer, bool? isreserved, bool? ispicked, bool? isissueddo, bool? isissued, bool? isclosed, bool? iscancelled, bool? isposted, bool includedetail, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            JsonReservationListing response = new JsonReservationListing();
            try
            {
                // All users are loaded once so that each CreatedBy, UpdatedBy and similar id can
                // be turned into a username by searching in memory, instead of running a query per
                // row.
                var users = await db.a_user.ToListAsync();
                var userListing = users.ToList();
                List<a_order> list = new List<a_order>();
                // Only the created-date filter runs in the database. It keeps orders created at or
                // after the given moment, and every later filter works on the list already in
                // memory.
                if (CreatedDate.HasValue || CreatedDate != null)
                    list = await db.a_order.Where(x => x.CreatedDate >= CreatedDate).ToListAsync();
                else
                    list = await db.a_order.ToListAsync();
                // Only true has an effect here: an order is kept when at least one serial, reached
                // through its pickings, picking details and picking serials, is active, issued and
                // has ReservedFlag2 still null. A value of false leaves the list unchanged, just
                // as null does.
                if(serialPicked != null)
                {
                    if(serialPicked == true)
                    {
                        list = list.Where(order => order.a_picking
                            .SelectMany(pick => pick.a_picking_detail)
                            .SelectMany(pickDetail => pickDetail.a_picking_serial)
                            .Select(serial => serial.a_item_serial)
                            .Where(x => x.IsActive && x.IsIssued)
                            .Select(x => x.ReservedFlag2)
                            .Count(x => x == null) > 0).ToList();
                    }
                }
                // RefNo must match exactly, so a partial order number matches nothing.
                if (!string.IsNullOrEmpty(order_number))
                    list = list.Where(s => s.RefNo == order_number).ToList();
                if (isactive.HasValue)
                    list = list.Where(s => s.IsActive == isactive.Value).ToList();
                if (istransfer.HasValue)
                    list = list.Where(s => s.IsTransfer == istransfer.Value).ToList();
                if (isreserved.HasValue)
                    list = list.Where(s => s.IsReserved == isreserved.Value).ToList();
                if (ispicked.HasValue)
                    list = list.Where(s => s.IsPicked == ispicked.Value).ToList();
                if (isissueddo.HasValue)
                    list = list.Where(s => s.IsIssuedDO == isissueddo.Value).ToList();
                if (isissued.HasValue)
                    list = list.Where(s => s.IsIssued == isissued.Value).ToList();
                // The cancelled flag is only looked at inside this filter, as an alternative. For
                // example, isclosed=false with iscancelled=true keeps orders that are not closed
                // plus orders that are cancelled. iscancelled on its own, with isclosed null,
                // filters nothing.
                if (isclosed.HasValue)
                    list = list.Where(s => s.IsClosed == isclosed.Value || (iscancelled.HasValue && s.IsCancelled == iscancelled.Value)).ToList();
                if (isposted.HasValue)
                    list = list.Where(s => s.IsPosted == isposted.Value).ToList();
                // Paging is applied after all filters. For example, offset 10 and limit 5 over 30
                // matching orders returns the 11th to 15th of them, and an offset past the end
                // gives an empty listing.
                if (offset > 0)
                    list = list.Skip(offset).ToList();
                if (limit > 0)
                    list = list.Take(limit).ToList();
                // Each date is written as dd-MM-yyyy HH:mm:ss, and each optional user or date
                // stays null when its id or date is null. Details are null when includedetail is
                // false or the order has none. For a detail with IssuedQty above zero, UnpostedQty
                // sums Qty over active, issued serials whose ReservedFlag2 is null, and
                // SupplierSerial and UnpostedSerial list the matching serials. With IssuedQty at
                // zero, the quantity is 0 and both lists are null.
                response.ReservationListing = list.Select(s => new ReservationViewFormat
                {
                    RefNo = s.RefNo,
                    Remarks = s.Remark,
                    Customer = s.a_customer.Code,
                    Warehouse = s.a_warehouse1.Code,
                    DocType = s.DocType,
                    IsActive = s.IsActive,
                    IsReserved = s.IsReserved,
                    IsPicked = s.IsPicked,
                    IsIssuedDO= s.IsIssuedDO,
                    IsIssued = s.IsIssued,
                    IsClosed = s.IsClosed,
                    IsCancelled = s.IsCancelled,
                    CreatedBy = userListing.Find(y => y.UserId == s.CreatedBy).Username,
                    CreatedDate = s.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                    UpdatedBy = s.UpdatedBy != null ? userListing.Find(y => y.UserId == s.UpdatedBy).Username : null,
                    UpdatedDate = s.UpdatedDate != null ? s.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                    PickedBy = s.PickedBy != null ? userListing.Find(y => y.UserId == s.PickedBy).Username : null,
                    PickedDate = s.PickedDate != null ? s.PickedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                    IssuedDOBy = s.IssuedDOBy != null ? userListing.Find(y => y.UserId == s.IssuedDOBy).Username : null,
                    IssuedDODate = s.IssuedDODate != null ? s.IssuedDODate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                    IssuedBy = s.IssuedBy != null ? userListing.Find(y => y.UserId == s.IssuedBy).Username : null,
                    IssuedDate = s.IssuedDate != null ? s.IssuedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                    ClosedBy = s.ClosedBy != null ? userListing.Find(y => y.UserId == s.ClosedBy).Username : null,
                    ClosedDate = s.ClosedDate != null ? s.ClosedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                    CancelledBy = s.CancelledBy != null ? userListing.Find(y => y.UserId == s.CancelledBy).Username : null,
                    CancelledDate = s.CancelledDate != null ? s.CancelledDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                    ReservationDetailsListing = includedetail == false ? null : s.a_order_detail.Count == 0 ? null : s.a_order_detail.ToList() == null ? null : s.a_order_detail.Select(x => new ReservationDetailsViewFormat
                    {
                        LineNo = x.LineNo,
                        ItemMaster = x.a_item_master.Code,
                        ItemUOM = x.a_item_uom.Code,
                        Quantity = x.Qty,
                        UnpostedQty = x.IssuedQty > 0m ? Convert.ToDecimal(x.a_picking_detail
                                     .SelectMany(detail => detail.a_picking_serial)
                                     .Select(serial => serial.a_item_serial)
                                     .Where(or => or.ReservedFlag2 == null && or.IsActive == true && or.IsIssued).Select(g => g.Qty).Sum()) :
                                    0m,
                        ReservedQuantity = x.ReservedQty,
                        PickedQuantity = x.PickedQty,
                        IssuedDOQuantity = x.IssuedDOQty,
                        IssuedQuantity = x.IssuedQty,
                        IsActive = x.IsActive,
                        CreatedBy = x.a_user.Username,
                        CreatedDate = x.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                        UpdatedBy = x.UpdatedBy != null ? userListing.Find(y => y.UserId == x.UpdatedBy).Username : null,
                        UpdatedDate = x.UpdatedDate != null ? x.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                        SupplierSerial = x.IssuedQty > 0m ? 
                                x.a_picking_detail
                                    .SelectMany(detail => detail.a_picking_serial)
                                    .Select(serial => serial.a_item_serial)
                                    .Where(h => h.SupplierSerial != null && h.ReservedFlag2 == null && h.IsActive == true && h.IsIssued).ToList() != null ? 
                                        x.a_picking_detail
                                                .SelectMany(detail => detail.a_picking_serial)
                                                .Select(serial => serial.a_item_serial)
                                                .Where(k => k.SupplierSerial != null && k.ReservedFlag2 == null && k.IsActive == true && k.IsIssued).Select(m => m.SupplierSerial).ToList() : 
                                                    null : 
                                            null,
                        UnpostedSerial = x.IssuedQty > 0m ? 
                                x.a_picking_detail
                                    .SelectMany(detail => detail.a_picking_serial)
                                    .Select(serial => serial.a_item_serial)
                                    .Where(n => n.ReservedFlag2 == null && n.IsActive == true && n.IsIssued).ToList() != null ? 
                                        x.a_picking_detail
                                                .SelectMany(detail => detail.a_picking_serial)
                                                .Select(serial => serial.a_item_serial)
                                                .Where(p => p.ReservedFlag2 == null && p.IsActive == true && p.IsIssued).Select(t => t.Serial).ToList() : 
                                                    null : 
                                            null
                    }).ToList(),
                }).ToList();

                // The order number is placed in the message even when it was empty and no RefNo
                // filter was applied.
                response.Success = true;
                response.Message = "Record matching " + Localization.a_order_RefNo + " {" + order_number + "} retrieved successfully!";
            }
            catch (Exception ex)
            {
                // Any exception in loading, filtering or projecting drops the whole listing. The
                // caller gets Success false and the text built by LogHelper.
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + Core.Helpers.LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion






        #region Update
        /// <summary>
        /// Only the customer, the remark and the audit fields are changed. RefNo, warehouse and
        /// entity serve to find the order and are never rewritten. Lookups run in a fixed order:
        /// codes present, entity, warehouse, customer, then the order. The first check that fails
        /// returns at once, before anything is saved.
        /// </summary>
        public async static Task<JsonDefaultResponse> Update(UpdateReservationOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                int customerId = 0;
                int compId = 0;

                // Both codes are checked for presence before any database query, so a missing code
                // costs no lookup.
                if (string.IsNullOrEmpty(data.Warehouse))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }

                if (string.IsNullOrEmpty(data.Entity))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                // The entity must be active. Its id then scopes both the warehouse lookup and the
                // order lookup.
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive == true);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                // A warehouse code that exists only under another entity, or is inactive, is
                // reported as not found.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive == true);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }

                int warehouseId = warehouse.WarehouseId;
                // The company comes from the warehouse's entity group, so a customer is accepted
                // only if it belongs to that same company.
                compId = warehouse.a_entity.a_entity_group.CompanyId;

                // When no customer code is supplied, customerId stays 0, and that 0 is written to
                // the order further down.
                if (!string.IsNullOrEmpty(data.Customer))
                {
                    var customer = await db.a_customer.FirstOrDefaultAsync(x => x.Code == data.Customer && x.IsActive == true && x.CompanyId == compId);
                    if (customer == null)
                    {
                        response.Success = false;
                        response.Message = "Error! Customer [" + data.Customer + "] not found";
                        return response;
                    }
                    else
                        customerId = customer.CustomerId;
                }


                // Only an active order with this RefNo under the given entity can be updated.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.IsActive == true && s.a_warehouse1.EntityId == entity.EntityId);
                if (order != null)
                {
                    // The states are checked in a fixed order: cancelled, then closed, then
                    // issued. An order in more than one of these states gets only the first
                    // matching message.
                    if(order.IsCancelled == true)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled! User is not allowed to update the order.";
                        return response;
                    }
                    else if (order.IsClosed == true)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed! User is not allowed to update the order.";
                        return response;
                    }
                    else if (order.IsIssued == true)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been issued! User is not allowed to update the order.";
                        return response;
                    }

                    // Every update replaces the customer. An update sent without a customer code
                    // therefore sets CustomerId to 0 rather than keeping the existing value.
                    order.CustomerId = customerId;
                    // A null Remarks clears the existing remark instead of leaving it untouched.
                    order.Remark = data.Remarks != null ? data.Remarks : null;
                    order.IsActive = true;
                    order.UpdatedBy = userid;
                    order.UpdatedDate = DateTime.Now;
                    // The whole entity is marked Modified, so every mapped column of the order is
                    // written, not only the fields assigned above.
                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Localization.a_order_RefNo + " code {" + order.RefNo + "} updated successfully!";
                }
                else
                {
                    // This branch covers a RefNo that does not exist, an inactive order, and an
                    // order whose warehouse belongs to another entity.
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                // Failures during the lookups or the save end up here. The response names the
                // RefNo and carries the text built by LogHelper.
                response.Message = Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + Core.Helpers.LogHelper.GetExceptionMessage(e);
            }
            return response;
        }

        #endregion
    }
}
