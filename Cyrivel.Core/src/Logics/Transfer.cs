/*
 * Manages transfer reservation orders, meaning a_order rows flagged IsTransfer, together with the
 * picking orders, picking details and picking serials raised against them. Each public static
 * method opens a new CyrivelDataEntities context, validates the request and reports the outcome in
 * a response object instead of throwing. A reservation is created with its lines, plus a matching
 * picking order for the Auto doc type, and can then be approved, rejected, updated, closed or
 * cancelled. Creating a picking order raises ReservedQty, GenerateSerial reserves item serials
 * against picking details, and the unpick, cancel and close operations release serials and move
 * the line quantities back. After most quantity changes the header flags are recomputed by
 * comparing every line's quantity with its Qty.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Data;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EntityState = System.Data.Entity.EntityState;

namespace Cyrivel.Core.Logics
{
    /// <summary>
    /// Has no fields, and every member is static, so calls share state only through the database.
    /// The lifecycle order (create, approve or reject, pick, close or cancel) is guarded by the
    /// status flags and quantities each method checks before it writes.
    /// </summary>
    public class Transfer
    {
        /// <summary>
        /// Creates a transfer reservation header and one a_order_detail per entry in
        /// ReservationDetails, numbered from LineNo 1 upward. For the Auto doc type it also creates
        /// a picking header and one picking detail per line for the full quantity. All header
        /// validation runs before anything is written. The header, picking and line inserts share
        /// one transaction that is committed only after the last line. The compid argument is
        /// stored as CompanyId, while the numbering parameters are read with the company found
        /// through the source warehouse.
        /// </summary>
        public async static Task<JsonDefaultResponse> Create(ReservationOrderFormat data, int userid, int compid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            // Stays null until the header insert begins a transaction, so the finally block
            // disposes only a transaction that was actually opened. Disposing an EF6
            // DbContextTransaction that was never committed rolls it back, so any early return or
            // exception after the transaction starts discards every row written so far.
            DbContextTransaction transaction = null;

            try
            {
                // Never reassigned, so each transfer order created here is written with CustomerId
                // 0.
                var customerId = 0;
                var warehouseId = 0;
                var destinationWarehouseId = 0;
                // Distinct from the compid parameter: this one is taken from the source
                // warehouse's entity group and is only used to read the order numbering
                // parameters.
                int compId = 0;
                // The three codes are checked only for being empty before any query runs, so a
                // request missing a code costs no database round trip.
                if (string.IsNullOrEmpty(data.Warehouse))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }

                if (string.IsNullOrEmpty(data.DestinationWarehouse))
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_warehouse_Code + " cannot be empty!";
                    return response;
                }

                if (string.IsNullOrEmpty(data.Entity))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                // The entity must be active. Its id then scopes both warehouse lookups, so the
                // source and destination warehouses have to belong to this same entity.
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);
                if(entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                // Matches by warehouse code within the entity and requires IsActive, so a code
                // that exists only under another entity is reported as not found.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId  && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }
                else
                {
                    warehouseId = warehouse.WarehouseId;
                    // Walks warehouse to entity to entity group to reach the company whose system
                    // parameters drive automatic numbering.
                    compId = warehouse.a_entity.a_entity_group.CompanyId;
                }
                var destinationWarehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.DestinationWarehouse && x.EntityId == entity.EntityId  && x.IsActive);

                if (destinationWarehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! Destination Warehouse [" + data.DestinationWarehouse + "] not found";
                    return response;
                }

                destinationWarehouseId = destinationWarehouse.WarehouseId;

                // Only the Auto and Manual values are accepted. Auto additionally produces a
                // picking order, while Manual leaves picking to the separate picking-order Create.
                if (data.DocType != ReservationOrderType.Auto && data.DocType != ReservationOrderType.Manual)
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_DocType + " not found!";
                    return response;
                }

                // A caller-supplied reference may be at most 50 characters. An empty reference is
                // allowed and makes the method generate an order number.
                if (!string.IsNullOrEmpty(data.RefNo) && data.RefNo.Length > 50)
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " cannot be more than 50 characters!";
                    return response;
                }
                

                // The list is dereferenced directly, so a null ReservationDetails throws here and
                // the request ends with the catch block's exception message.
                if (data.ReservationDetails.Count == 0)
                {
                    response.Success = false;
                    response.Message = "Error! Reservation details cannot be empty!";
                    return response;
                }


                //Check for  existing order header record
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.IsActive);
                // An active order already holding the supplied RefNo sends execution to the else
                // branch with an "already exist" message, and nothing is written. Inactive orders
                // with the same RefNo do not block the new one.
                if (order == null)
                {
                    string order_number;

                    if (!string.IsNullOrWhiteSpace(data.RefNo))
                    {
                        order_number = data.RefNo;
                    }
                    else
                    {
                        // Automatic numbering concatenates the OrderPrefix parameter, the current
                        // year and month as yyyyMM, and a zero-padded running count of orders
                        // created this month.
                        var order_prefix = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.OrderPrefix);
                        var order_counter = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.OrderCounter);
                        var current_date = DateTime.Now;
                        // The pad width is the number of letters c or C in the counter parameter.
                        // For example, a counter value of CCCC gives a width of 4.
                        var pad_length = order_counter.ToLower().Count(s => s == 'c');

                        var order_format = Regex.Replace(order_counter, @"[Cc]", String.Empty);

                        var order_date = current_date.ToString("yyyyMM");
                        // Counts every a_order row created in the current calendar month,
                        // regardless of company, entity, transfer flag or IsActive, then adds one.
                        // With 11 such rows and a width of 4, the counter part becomes 0012.
                        var order_count = db.a_order.Where(s => s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month).Count() + 1;
                        // PadLeft only adds zeros and never truncates, so a count of 12345 with a
                        // width of 4 stays 12345 and simply makes the number longer.
                        var padded_counter = order_count.ToString().PadLeft(pad_length, '0');

                        //ORD2020110001
                        order_number = order_prefix + order_date + padded_counter;
                    }

                    order = new a_order();
                    // CompanyId comes from the caller's compid argument, not from the compId
                    // derived from the warehouse.
                    order.CompanyId = compid;
                    order.WarehouseId = warehouseId;
                    order.DestinationWarehouseId = destinationWarehouseId;
                    order.IsTransfer = true; // the transfer reservation's other actions (read, update, approve, reject, cancel) look it up by IsTransfer
                    order.RefNo = order_number;
                    order.DocType = data.DocType.ToString();
                    order.CustomerId = customerId;
                    order.Remark = data.Remarks;
                    order.IsActive = true;
                    order.CreatedBy = userid;
                    order.CreatedDate = DateTime.Now;
                    // The transaction starts only after all header-level validation has passed, so
                    // the earlier returns need no rollback. Every save from here on belongs to it
                    // until the Commit below.
                    transaction = db.Database.BeginTransaction();
                    db.a_order.Add(order);
                    // Saving at this point makes the database assign OrderId. The picking header
                    // and each order detail below need that key.
                    await db.SaveChangesAsync();

                    //save picking order headers
                    a_picking picking_order = new a_picking();

                    // The picking entity is always instantiated, but it is filled and saved only
                    // for Auto orders. For Manual orders it is never added to the context, and the
                    // detail loop checks DocType again before using it.
                    if(data.DocType == ReservationOrderType.Auto)
                    {
                        picking_order.WarehouseId = warehouseId;
                        picking_order.OrderId = order.OrderId;
                        picking_order.RefNo = order_number;
                        picking_order.DocType = data.DocType.ToString();
                        picking_order.Remark = data.Remarks;
                        picking_order.IsActive = true;
                        picking_order.CreatedBy = userid;
                        picking_order.CreatedDate = DateTime.Now;
                        db.a_picking.Add(picking_order);
                        await db.SaveChangesAsync();
                    }

                    var counter = 1;


                    if (data.ReservationDetails.Count != 0 && data.ReservationDetails != null)
                    {
                        // Both master tables are loaded into memory once, so each line's lookup
                        // runs as in-memory LINQ. Code matching therefore uses C# string equality,
                        // which is ordinal and case-sensitive.
                        var itemMasterList = await db.a_item_master.ToListAsync();
                        var uomMasterList = await db.a_item_uom.ToListAsync();

                        //save order details
                        foreach (var detail in data.ReservationDetails)
                        {
                            var itemMasterId = 0;
                            var itemUomId = 0;

                            // Any validation failure inside this loop returns without committing.
                            // Disposing the transaction in finally then rolls back the header, the
                            // picking header and the lines already saved.
                            if (string.IsNullOrEmpty(detail.ItemMaster))
                            {
                                response.Success = false;
                                response.Message = "Error! SKU is empty!";
                                return response;
                            }

                            // Only an active item master with exactly this code is accepted, and
                            // its id then restricts the UOM search.
                            var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == detail.ItemMaster && x.IsActive);
                            if (itemMaster == null)
                            {
                                response.Success = false;
                                response.Message = "SKU [" + detail.ItemMaster + "] not found";
                                return response;
                            }
                            else
                            {
                                itemMasterId = itemMaster.ItemMasterId;
                            }

                            if (string.IsNullOrEmpty(detail.ItemUOM))
                            {
                                response.Success = false;
                                response.Message = "Error! Warehouse code not found";
                                return response;
                            }

                            // A UOM is matched only if it belongs to the item master just found,
                            // so the same UOM code under a different item does not count.
                            var itemUom = uomMasterList.FirstOrDefault(x => x.Code == detail.ItemUOM && x.ItemMasterId == itemMasterId && x.IsActive);
                            if (itemUom == null)
                            {
                                response.Success = false;
                                response.Message = "UOM [" + detail.ItemUOM + "] not found";
                                return response;
                            }
                            else
                            {
                                itemUomId = itemUom.ItemUomId;
                            }

                            // Zero and negative quantities are rejected for the whole request, not
                            // just for this line.
                            if (detail.Quantity <= 0)
                            {
                                response.Success = false;
                                response.Message = "SKU [" + detail.ItemMaster + "] UOM [" + detail.ItemUOM + "] quantity is 0!";
                                return response;
                            }

                            var order_details = new a_order_detail();
                            order_details.OrderId = order.OrderId;
                            order_details.LineNo = counter;
                            order_details.ItemMasterId = itemMasterId;
                            order_details.ItemUomId = itemUomId;
                            order_details.Qty = detail.Quantity;
                            // ReservedQty starts equal to Qty, so the line counts as fully
                            // reserved in the ReservedQty == Qty comparisons that other methods
                            // use to set IsReserved.
                            order_details.ReservedQty = detail.Quantity;
                            order_details.IsActive = true;
                            order_details.CreatedBy = userid;
                            order_details.CreatedDate = DateTime.Now;
                            db.a_order_detail.Add(order_details);
                            // Saved per line so that OrderDetailId exists before the matching
                            // picking detail is created.
                            await db.SaveChangesAsync();
                            counter++;

                            // For Auto orders, each order line gets one picking detail that points
                            // at it through OrderDetailId and carries the full requested quantity.
                            if(data.DocType == ReservationOrderType.Auto && picking_order != null)
                            {
                                //save picking order details
                                var picking_order_details = new a_picking_detail();
                                picking_order_details.PickingId = picking_order.PickingId;
                                picking_order_details.OrderDetailId = order_details.OrderDetailId;
                                picking_order_details.Qty = detail.Quantity;
                                picking_order_details.IsActive = true;
                                picking_order_details.CreatedBy = userid;
                                picking_order_details.CreatedDate = DateTime.Now;
                                db.a_picking_detail.Add(picking_order_details);
                                await db.SaveChangesAsync();
                            }
                        }
                    }

                    // Reached only after every line passed validation and was saved. This commit
                    // is what makes the header, lines and picking rows permanent.
                    transaction.Commit();
                    response.Success = true;
                    response.Message = Resources.Localization.a_order_RefNo + " {" + order_number + "} created successfully!";
                }
                else
                {
                    // Reports the clash using the caller's RefNo. Because the duplicate check
                    // precedes BeginTransaction, nothing needs rolling back.
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " code {" + data.RefNo + "} already exist!";
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from a save inside the transaction, is turned into
                // a failed response. The uncommitted transaction is then rolled back by the
                // Dispose in finally.
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " code {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }
            finally
            {
                // The null-conditional call covers paths that returned before a transaction was
                // begun.
                transaction?.Dispose();
            }

            return response;
        }

        /// <summary>
        /// Lists reservation orders as view objects. Each nullable flag filters only when it has a
        /// value, so passing null for a flag means either state is returned. A positive offset
        /// skips results and a positive limit caps them, while zero or less disables either. When
        /// includedetail is false the detail listing is left null.
        /// </summary>
        public async static Task<JsonReservationListing> Read(string order_number, bool? isactive, bool? istransfer, bool? isreserved, bool? ispicked, bool? isissueddo, bool? isissued, bool? isclosed, bool? iscancelled,  bool includedetail = true, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonReservationListing();

            try
            {
                // Success depends only on whether any transfer order exists at all. If the filters
                // below remove every row, the call still reports success with an empty listing.
                var list = await db.a_order.Where(x=>x.IsTransfer).ToListAsync();

                if (list.Count > 0)
                {
                    //filter
                    if (!String.IsNullOrEmpty(order_number))
                    {
                        // When an order number is given, the loaded list is replaced by a fresh
                        // query matching RefNo exactly, and the flag filters then narrow that new
                        // list.
                        list = await db.a_order.Where(s => s.RefNo == order_number).ToListAsync();
                    }

                    if (isactive != null)
                    {
                        // Each filter compares the stored bool with the given value and rebuilds
                        // the list in memory, so filters combine with AND in any order.
                        list = list.Where(s => s.IsActive == isactive).ToList();
                    }

                    if (istransfer != null)
                    {
                        list = list.Where(s => s.IsTransfer == istransfer).ToList();

                    }
                    if (isreserved != null)
                    {
                        list = list.Where(s => s.IsReserved == isreserved).ToList();
                    }

                    if (ispicked != null)
                    {
                        list = list.Where(s => s.IsPicked == ispicked).ToList();
                    }

                    if (isissueddo != null)
                    {
                        list = list.Where(s => s.IsIssuedDO == isissueddo).ToList();
                    }
                    
                    if (isissued != null)
                    {
                        list = list.Where(s => s.IsIssued == isissued).ToList();
                    }

                    if (isclosed != null)
                    {
                        list = list.Where(s => s.IsClosed == isclosed).ToList();
                    }

                    if (iscancelled != null)
                    {
                        list = list.Where(s => s.IsCancelled == iscancelled).ToList();
                        
                    }

                    // Paging is applied after all filters and on the in-memory list. For 25
                    // matches with offset 10 and limit 10, rows 11 to 20 are returned.
                    if (offset > 0)
                    {
                        list = list.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        list = list.Take(limit).ToList();
                    }



                    // Warehouse is read from a_warehouse1 and DestinationWarehouse from
                    // a_warehouse. User names come from the a_user navigation matching each By
                    // column and are null when that column is unset. Dates are formatted as
                    // dd-MM-yyyy HH:mm:ss. With includedetail true, an order without lines gets a
                    // null detail listing rather than an empty one.
                    response.ReservationListing = list.Select(s => new ReservationViewFormat
                    {
                        RefNo = s.RefNo,
                        Remarks = s.Remark,
                        Customer = s.a_customer != null ? s.a_customer.Code : null,
                        Warehouse = s.a_warehouse1.Code,
                        DestinationWarehouse = s.a_warehouse.Code,
                        DocType = s.DocType,
                        IsActive = s.IsActive,
                        IsReserved = s.IsReserved,
                        IsPicked = s.IsPicked,
                        IsIssuedDO = s.IsIssuedDO,
                        IsIssued = s.IsIssued,
                        IsClosed = s.IsClosed,
                        IsCancelled = s.IsCancelled,
                        CreatedBy = s.a_user3.Username,
                        CreatedDate = s.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                        UpdatedBy = s.UpdatedBy != null ? s.a_user9.Username : null,
                        UpdatedDate = s.UpdatedDate != null ? s.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                        PickedBy = s.PickedBy != null ? s.a_user6.Username : null,
                        PickedDate = s.PickedDate != null ? s.PickedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                        IssuedDOBy = s.IssuedDOBy != null ? s.a_user5.Username : null,
                        IssuedDODate = s.IssuedDODate != null ? s.IssuedDODate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                        IssuedBy = s.IssuedBy != null ? s.a_user4.Username : null,
                        IssuedDate = s.IssuedDate != null ? s.IssuedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                        ClosedBy = s.ClosedBy != null ? s.a_user2.Username : null,
                        ClosedDate = s.ClosedDate != null ? s.ClosedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                        CancelledBy = s.CancelledBy != null ? s.a_user1.Username : null,
                        CancelledDate = s.CancelledDate != null ? s.CancelledDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                        ReservationDetailsListing = includedetail ? (s.a_order_detail.Count != 0 && s.a_order_detail.ToList() != null) ? s.a_order_detail.Select(x => new ReservationDetailsViewFormat
                        {
                            LineNo = x.LineNo,
                            ItemMaster = x.a_item_master.Code,
                            ItemUOM = x.a_item_uom.Code,
                            Quantity = x.Qty,
                            ReservedQuantity = x.ReservedQty,
                            PickedQuantity = x.PickedQty,
                            IssuedDOQuantity = x.IssuedDOQty,
                            IssuedQuantity = x.IssuedQty,
                            IsActive = x.IsActive,
                            CreatedBy = x.a_user.Username,
                            CreatedDate = x.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = x.UpdatedBy != null ? x.a_user2.Username : null,
                            UpdatedDate = x.UpdatedDate != null ? x.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null,
                        }).ToList() : null : null
                    }).ToList();

                    // The message echoes the order_number argument even when it was empty and no
                    // number filter was applied.
                    response.Success = true;
                    response.Message = "Record matching " + Resources.Localization.a_order_RefNo + " {" + order_number + "} retrieved successfully!";
                }
                else
                {
                    // Reached only when no transfer order exists in the table, not when the
                    // filters leave nothing.
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_order_RefNo + " code {" + order_number + "}!";
                }
            }
            catch (Exception e)
            {
                // The Read methods report exceptions generically because there is no single
                // reference to name.
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(e);

            }

            return response;
        }

        /// <summary>
        /// Changes only the header of an active order found by RefNo within the requested entity:
        /// optionally its destination warehouse, and always its remark and update stamp. Cancelled,
        /// closed and issued orders are refused, and lines are left untouched.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(UpdateReservationOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var warehouseId = 0;
                var entityId = 0;
                var compId = 0;
                // The warehouse code is required and validated, but the order lookup below is
                // scoped by entity, not by this warehouse.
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

                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }
                else
                {
                    // Captures the entity id so that both the order lookup and the new destination
                    // lookup stay within the same entity.
                    entityId = entity.EntityId;
                    warehouseId = warehouse.WarehouseId;
                    compId = warehouse.a_entity.a_entity_group.CompanyId;
                }

                // Scopes the order through its a_warehouse1 navigation's EntityId, so an order
                // stored under another entity is reported as not found.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo  && s.IsActive && s.a_warehouse1.EntityId == entityId);
                if (order != null)
                {
                    // The status checks run in the order cancelled, closed, issued, so an order
                    // that is both closed and issued reports "cancelled" or "closed" first.
                    if(order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled! User is not allowed to update the order.";
                        return response;
                    }

                    if(order.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed! User is not allowed to update the order.";
                        return response;
                    }

                    if (order.IsIssued)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been issued! User is not allowed to update the order.";
                        return response;
                    }

                    // An empty NewDestinationWarehouse keeps the current destination. A non-empty
                    // one must name an active warehouse of the same entity, or the whole update is
                    // refused before anything is written.
                    if (!String.IsNullOrEmpty(data.NewDestinationWarehouse))
                    {
                        var destinationWarehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.NewDestinationWarehouse && x.EntityId == entityId && x.IsActive);
                        if (destinationWarehouse == null)
                        {
                            response.Success = false;
                            response.Message = "Error! Destination Warehouse [" + data.NewDestinationWarehouse + "] not found";
                            return response;
                        }


                        order.DestinationWarehouseId = destinationWarehouse.WarehouseId;
                    }

                    // Both branches of the conditional yield data.Remarks, so the stored remark is
                    // replaced on every call, and omitting Remarks clears it.
                    order.Remark = data.Remarks != null ? data.Remarks : null;
                    order.IsActive = true;
                    order.UpdatedBy = userid;
                    order.UpdatedDate = DateTime.Now;

                    // Marking the entry Modified makes EF write every column of the order, not
                    // only the ones changed above.
                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Resources.Localization.a_order_RefNo + " code {" + order.RefNo + "} updated successfully!";
                }
                else
                {
                    // Covers missing, inactive, and other-entity orders alike.
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Edits one line of an active transfer order according to data.Type. Update changes the
        /// quantity of an existing line, Add appends a new line, and Delete removes a line not yet
        /// reserved. Existing lines are identified by LineNo together with the item and UOM codes.
        /// After Update and Delete, the header flags are recomputed from the order's lines.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(UpdateReservationOrderDetailsFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var warehouseId = 0;
                var compId = 0;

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

                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }
                else
                {
                    warehouseId = warehouse.WarehouseId;
                    compId = warehouse.a_entity.a_entity_group.CompanyId;
                }

                // Unlike the header update, this lookup also requires IsTransfer.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.IsActive && s.IsTransfer && s.a_warehouse1.EntityId == entity.EntityId);
                if (order != null)
                {
                    if (order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled! Order is not allowed to be updated.";
                        return response;
                    }

                    if (order.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed! Order is not allowed to be updated.";
                        return response;
                    }

                    if (order.IsIssued)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been issued! Order is not allowed to be updated.";
                        return response;
                    }

                    // LineNo must be non-zero for every type. For Add it is used only in the
                    // duplicate check, since the new line gets its own number.
                    if (data.LineNo == 0)
                    {
                        response.Success = false;
                        response.Message = "Error! Line Number cannot be empty!";
                        return response;
                    }

                    // Item and UOM codes are required for every type because all three branches
                    // match lines by these codes.
                    if (String.IsNullOrEmpty(data.ItemMaster))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_master_Code + " cannot be empty!";
                        return response;
                    }

                    if (String.IsNullOrEmpty(data.ItemUOM))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_uom_Code + " cannot be empty!";
                        return response;
                    }

                    // The new quantity must be positive and at least the ReservedQty of the active
                    // line matching LineNo, item and UOM. With ReservedQty 6, a request of 5 is
                    // refused and 8 is accepted. If no active line matches, reading ReservedQty on
                    // the null result throws and the request ends in the catch message.
                    if (data.Type == ReservationOrderDetailType.Update)
                    {
                        if (data.Quantity <= 0)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_order_detail_Qty + " cannot be less than 0!";
                            // Jumps to the shared end label to return the failure without running
                            // the remaining branches.
                            goto end;
                        }

                        //If update quantity is less than reserved qty
                        if (data.Quantity < order.a_order_detail.FirstOrDefault(x => x.LineNo == data.LineNo && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive).ReservedQty)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_order_detail_Qty + " cannot be less than reserved quantity !";
                            goto end;
                        }

                        // Looks the line up again in the database by order, line number and codes,
                        // without an IsActive condition.
                        var order_detail = await db.a_order_detail.FirstOrDefaultAsync(x => x.OrderId == order.OrderId && x.LineNo == data.LineNo && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM);
                        if (order_detail != null)
                        {

                            // Only Qty changes. ReservedQty, PickedQty and the issued quantities
                            // keep their values, so raising Qty makes the line no longer fully
                            // reserved.
                            order_detail.Qty = data.Quantity;
                            db.Entry(order_detail).State = System.Data.Entity.EntityState.Modified;
                            await db.SaveChangesAsync();

                            // Each flag is true only when every line of the order, active or not,
                            // has that quantity equal to its Qty. For example, lines with (Qty 10,
                            // Reserved 10) and (Qty 5, Reserved 3) give IsReserved false.
                            var IsReserved = order.a_order_detail.All(x => x.ReservedQty == x.Qty);
                            var IsPicked = order.a_order_detail.All(x => x.PickedQty == x.Qty);
                            var IsIssuedDO = order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                            var IsIssued = order.a_order_detail.All(x => x.IssuedQty == x.Qty);

                            order.IsReserved = IsReserved;
                            order.IsPicked = IsPicked;
                            order.IsIssuedDO = IsIssuedDO;
                            order.IsIssued = IsIssued;

                            // The By and Date stamps are written only when a flag comes out true,
                            // and a false result leaves the previous stamps in place.
                            if (IsPicked)
                            {
                                order.PickedBy = userid;
                                order.PickedDate = DateTime.Now;
                            }

                            if (IsIssuedDO)
                            {
                                order.IssuedDOBy = userid;
                                order.IssuedDODate = DateTime.Now;
                            }

                            if (IsIssued)
                            {
                                order.IssuedBy = userid;
                                order.IssuedDate = DateTime.Now;
                            }

                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Resources.Localization.a_order_RefNo + " {" + order.RefNo + "} updated successfully!";
                        }
                        else
                        {
                            response.Success = false;
                            response.Message = "Error! Order details not found!";
                        }
                    }
                    else if (data.Type == ReservationOrderDetailType.Add)
                    {
                        // Add refuses non-positive quantities with the same message as Update.
                        if (data.Quantity <= 0)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_order_detail_Qty + " cannot be less than 0!";
                            goto end;
                        }

                        // Refuses a new line when an active line already has the same LineNo, item
                        // and UOM. The same item and UOM under a different LineNo is allowed.
                        if (order.a_order_detail.Any(x => x.LineNo == data.LineNo && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive))
                        {
                            response.Success = false;
                            response.Message = "Error! Duplicated reservation order details found!";
                            goto end;
                        }

                        var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == data.ItemMaster && x.IsActive);
                        // The UOM lookup runs only when the item exists, because it needs the
                        // item's id. Both null cases are then reported separately below.
                        var itemUom = item_master == null ? null : await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == data.ItemUOM && x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        if (item_master == null)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_item_master_Code + " not found!";
                            return response;
                        }

                        if (itemUom == null)
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_item_uom_Code + " not found!";
                            return response;
                        }

                        var LineNo = order.a_order_detail.Select(x => x.LineNo).DefaultIfEmpty(0).Max();
                        var order_detail = new a_order_detail();

                        order_detail.OrderId = order.OrderId;
                        order_detail.LineNo = ++LineNo;
                        order_detail.ItemMasterId = item_master.ItemMasterId;
                        order_detail.ItemUomId = itemUom.ItemUomId;
                        // ReservedQty is not assigned here, unlike in Create, so the line starts
                        // with whatever default the entity gives it.
                        order_detail.Qty = data.Quantity;
                        order_detail.IsActive = true;
                        order_detail.CreatedBy = userid;
                        order_detail.CreatedDate = DateTime.Now;
                        db.a_order_detail.Add(order_detail);

                        // A new line is not yet reserved or picked, so these three header flags
                        // are cleared without recomputation. IsIssued is left as it was.
                        order.IsReserved = false;
                        order.IsPicked = false;
                        order.IsIssuedDO = false;
                        db.Entry(order).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Resources.Localization.a_order_RefNo + " {" + order.RefNo + "} " + Resources.Localization.a_item_master_Code + " {" + data.ItemMaster + "} added successfully!";
                    }
                    else if (data.Type == ReservationOrderDetailType.Delete)
                    {
                        // Only an active line matching LineNo, item and UOM can be deleted.
                        var order_detail = order.a_order_detail.FirstOrDefault(x => x.LineNo == data.LineNo && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive);
                        if (order_detail != null)
                        {
                            // Any reserved quantity blocks deletion, so lines with picking
                            // activity cannot be removed this way.
                            if (order_detail.ReservedQty > 0)
                            {
                                response.Success = false;
                                response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been reserved. User is not allowed to remove order details!";
                                goto end;
                            }

                            // Remove deletes the row from the database rather than deactivating it
                            // as Cancel and Reject do.
                            db.a_order_detail.Remove(order_detail);
                            await db.SaveChangesAsync();

                            var orderDetails = order.a_order_detail;

                            // All over an empty set is true, so removing an order's last line
                            // marks it reserved, picked, DO-issued and issued, and stamps all
                            // three dates.
                            var IsReserved = orderDetails.All(x => x.ReservedQty == x.Qty);
                            var IsPicked = orderDetails.All(x => x.PickedQty == x.Qty);
                            var IsIssuedDO = orderDetails.All(x => x.IssuedDOQty == x.Qty);
                            var IsIssued = orderDetails.All(x => x.IssuedQty == x.Qty);

                            order.IsReserved = IsReserved;
                            order.IsPicked = IsPicked;
                            order.IsIssuedDO = IsIssuedDO;
                            order.IsIssued = IsIssued;

                            if (IsPicked)
                            {
                                order.PickedBy = userid;
                                order.PickedDate = DateTime.Now;
                            }

                            if (IsIssuedDO)
                            {
                                order.IssuedDOBy = userid;
                                order.IssuedDODate = DateTime.Now;
                            }

                            if (IsIssued)
                            {
                                order.IssuedBy = userid;
                                order.IssuedDate = DateTime.Now;
                            }

                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Resources.Localization.a_order_RefNo + " {" + order.RefNo + "} " + Resources.Localization.a_item_master_Code + " {" + data.ItemMaster + "} deleted successfully!";
                        }
                        else
                        {
                            response.Success = false;
                            response.Message = "Error! Reservation order details not found!";
                        }
                    }
                    else
                    {
                        // Reached for a Type value other than Update, Add or Delete.
                        response.Success = false;
                        response.Message = "Error! Update type not found!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

        end:;
            return response;
        }

        /// <summary>
        /// Closes a reservation order whose picked goods have all been issued. Closing is refused
        /// for orders that are already closed or cancelled, for orders with nothing picked on any
        /// line, for orders where any line's PickedQty differs from its IssuedQty, and while an
        /// active picking order that is neither closed nor cancelled remains.
        /// </summary>
        public static async Task<JsonDefaultResponse> Close(CloseReservationOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var warehouseId = 0;
                var compId = 0;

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

                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }
                else
                {
                    warehouseId = warehouse.WarehouseId;
                    compId = warehouse.a_entity.a_entity_group.CompanyId;
                }

                // Scopes the order to the requested entity through a_warehouse1. Unlike the detail
                // update, it does not require IsTransfer.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.IsActive && s.a_warehouse1.EntityId == entity.EntityId);
                if (order != null)
                {
                    if(order.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed!";
                        goto end;
                    }
                    if (order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }

                    //If no item has been picked, do not allow to close order
                    if (order.a_order_detail.All(x=>x.PickedQty == decimal.Zero))
                    {
                        // Reached when every line's PickedQty is zero. An order with no lines also
                        // lands here, because All is true for an empty set.
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has not been picked. Please proceed to cancel instead!";
                        goto end;
                    }

                    if (order.a_order_detail.Any(x => x.PickedQty != x.IssuedQty))
                    {
                        // For example, a line with 5 picked and 3 issued blocks closing until the
                        // remaining 2 are issued.
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has not been fully issued.";
                        goto end;
                    }

                    //If there is picking order associated to the reservation order, do not allow to close order
                    if(await db.a_picking.AnyAsync(x=>x.a_order.OrderId == order.OrderId && x.IsActive && !x.IsClosed && !x.IsCancelled))
                    {
                        // The picking check runs in the database and looks at every picking row of
                        // this order, not just the first.
                        response.Success = false;
                        response.Message = "Error! There is an active picking order associated with the " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} !";
                        goto end;
                    }

                    // Only the header is closed. Lines keep their quantities and IsActive state.
                    order.IsClosed = true;
                    order.ClosedBy = userid;
                    order.ClosedDate = DateTime.Now;
                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Resources.Localization.a_order_RefNo + " {" + order.RefNo + "} closed successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

        end:;
            return response;
        }

        /// <summary>
        /// Cancels a reservation order that has nothing picked on its active lines, then
        /// deactivates those lines. The order is found by RefNo and the requested source warehouse
        /// id rather than by entity.
        /// </summary>
        public static async Task<JsonDefaultResponse> Cancel(CancelReservationOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var warehouseId = 0;
                var compId = 0;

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

                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive);
                if (warehouse == null)
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }
                else
                {
                    warehouseId = warehouse.WarehouseId;
                    compId = warehouse.a_entity.a_entity_group.CompanyId;
                }

                // Filters on WarehouseId, so the same RefNo under another warehouse of the entity
                // is not found.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.WarehouseId == warehouseId && s.IsActive);
                if (order != null)
                {
                    if(order.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed!";
                        goto end;
                    }
                    if (order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }
                    
                    // Inactive lines are ignored, so a picked quantity left on a deactivated line
                    // does not block cancellation.
                    if (order.a_order_detail.Any(x => x.IsActive && x.PickedQty > 0))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been picked. User is not allowed to cancel order!";
                        goto end;
                    }

                    // The header is saved as cancelled first, and the lines are then deactivated
                    // with one save per line.
                    order.IsCancelled = true;
                    order.CancelledBy = userid;
                    order.CancelledDate = DateTime.Now;
                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    // Lines are soft-deleted with a deactivation stamp instead of being removed,
                    // so they still appear in detail listings.
                    var orderDetail = await db.a_order_detail.Where(x => x.OrderId == order.OrderId && x.IsActive).ToListAsync();
                    foreach (var detail in orderDetail)
                    {
                        detail.IsActive = false;
                        detail.DeactivatedBy = userid;
                        detail.DeactivatedDate = DateTime.Now;
                        db.Entry(detail).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                    }

                    response.Success = true;
                    response.Message = Resources.Localization.a_order_RefNo + " {" + order.RefNo + "} cancelled successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

        end:;
            return response;
        }

        /// <summary>
        /// Records approval of a transfer order by RefNo. Approval is refused when the order is
        /// already closed, cancelled, rejected or approved. The lookup does not require IsActive,
        /// and no quantities or lines change.
        /// </summary>
        public static async Task<JsonDefaultResponse> Approve(ApproveTransferReservationOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                // Only IsTransfer orders qualify, and because IsActive is not checked, an inactive
                // order with this RefNo can still be approved.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.IsTransfer);
                if (order != null)
                {
                    // Approved and Rejected are mutually exclusive here: each check refuses an
                    // order already in either state.
                    if (order.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed!";
                        goto end;
                    }
                    if (order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }
                    if (order.IsRejected)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been rejected!";
                        goto end;
                    }
                    if (order.IsApproved)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been approved!";
                        goto end;
                    }

                    // Stores the approving user and time alongside the flag.
                    order.IsApproved = true;
                    order.ApprovalBy = userid;
                    order.ApprovalDate = DateTime.Now;
                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Resources.Localization.a_order_RefNo + " {" + order.RefNo + "} approved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

        end:;
            return response;
        }

        /// <summary>
        /// Rejects a transfer order that is not closed, cancelled, rejected or approved, storing
        /// the mandatory remark. A Manual order gets its header flagged and its lines deactivated.
        /// An Auto order also has its picking details and one picking order removed, matching the
        /// picking rows that Create made for it.
        /// </summary>
        public static async Task<JsonDefaultResponse> Reject(RejectTransferReservationOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.IsTransfer);
                if (order != null)
                {
                    // The remark is checked before the status checks, so a missing remark is
                    // reported even for an order that is already closed.
                    if (string.IsNullOrEmpty(data.RejectRemark))
                    {
                        response.Success = false;
                        response.Message = "Error! Reject remark cannot be null!";
                        goto end;
                    }

                    if (order.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed!";
                        goto end;
                    }
                    if (order.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }
                    if (order.IsRejected)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been rejected!";
                        goto end;
                    }
                    if (order.IsApproved)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} has been approved!";
                        goto end;
                    }

                    // Compares with the literal Manual, the string Create stores from the enum's
                    // ToString. Any other stored DocType takes the Auto path.
                    if(order.DocType == "Manual")
                    {
                        order.IsRejected = true;
                        order.RejectedRemark = data.RejectRemark;
                        order.RejectedBy = userid;
                        order.RejectedDate = DateTime.Now;
                        db.Entry(order).State = EntityState.Modified;

                        // Header and line changes go out in one SaveChanges, so a Manual rejection
                        // is written as a whole or not at all.
                        foreach (var detail in order.a_order_detail)
                        {
                            detail.IsActive = false;
                            detail.DeactivatedBy = userid;
                            detail.DeactivatedDate = DateTime.Now;
                            db.Entry(detail).State = EntityState.Modified;
                        }
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        // The Auto path repeats the header and line changes, then also removes
                        // picking rows, saving once per line.
                        order.IsRejected = true;
                        order.RejectedRemark = data.RejectRemark;
                        order.RejectedBy = userid;
                        order.RejectedDate = DateTime.Now;
                        db.Entry(order).State = EntityState.Modified;

                        var orderDetails = order.a_order_detail;

                        foreach (var detail in orderDetails)
                        {
                            detail.IsActive = false;
                            detail.DeactivatedBy = userid;
                            detail.DeactivatedDate = DateTime.Now;
                            db.Entry(detail).State = EntityState.Modified;

                            // Relies on each line having a picking detail, as Create adds for Auto
                            // orders. For a line without one, FirstOrDefault yields null, Remove
                            // throws, and the request ends in the catch message after earlier
                            // lines were already saved.
                            var picking_order_detail = detail.a_picking_detail.FirstOrDefault(x => x.a_order_detail.OrderDetailId == detail.OrderDetailId);
                            db.a_picking_detail.Remove(picking_order_detail);
                            await db.SaveChangesAsync();
                        }

                        //Remove picking order
                        var picking_order = order.a_picking.FirstOrDefault(x => x.a_order.OrderId == order.OrderId);
                        // Removes the first picking order the navigation yields for this order,
                        // after its details were removed in the loop above, so the delete does not
                        // leave detail rows pointing at it.
                        db.a_picking.Remove(picking_order);
                        await db.SaveChangesAsync();
                    }

                    response.Success = true;
                    response.Message = Resources.Localization.a_order_RefNo + " {" + order.RefNo + "} rejected successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

        end:;
            return response;
        }

        /// <summary>
        /// Creates a picking order for an active reservation order found by RefNo, with one picking
        /// detail per request line. Each picking quantity is checked against what is still
        /// unreserved on the matching order line, and that line's ReservedQty is raised by it. The
        /// header, details and ReservedQty changes share one transaction, and the order's
        /// IsReserved flag is recomputed before commit.
        /// </summary>
        public async static Task<JsonDefaultResponse> Create(PickingOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            // Begun only once numbering is settled. An early return inside the detail loop leaves
            // it uncommitted, so the finally block's Dispose rolls back the picking header and
            // every detail and ReservedQty change saved so far.
            DbContextTransaction transaction = null;

            try
            {
                if (String.IsNullOrEmpty(data.ReservationOrderRefNo))
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " cannot be empty!";
                    return response;
                }

                // A supplied picking number may be at most 50 characters. An empty one makes the
                // method generate a number.
                if (!string.IsNullOrEmpty(data.PickingOrderRefNo))
                {
                    if (data.PickingOrderRefNo.Length > 50)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " cannot be more than 50 characters!";
                        return response;
                    }
                }

                // Remarks longer than 100 characters are refused before any query.
                if (!string.IsNullOrEmpty(data.Remarks) && data.Remarks.Length > 100)
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_picking_Remark + " cannot be more than 100 characters!";
                    return response;
                }

                // A null PickingDetails list throws here and ends in the catch message.
                if (data.PickingDetails.Count == 0)
                {
                    response.Success = false;
                    response.Message = "Error! Picking details cannot be empty!";
                    return response;
                }



                //Check for  existing order header record
                var reservationOrder = db.a_order.FirstOrDefault(x => x.RefNo == data.ReservationOrderRefNo && x.IsActive);
                // The reservation order must be active. IsTransfer and approval state are not
                // checked.
                if (reservationOrder != null)
                {

                    //Check for  existing order header record
                    var pickingOrder = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.PickingOrderRefNo && s.IsActive);
                    // An active picking order already holding the supplied number blocks creation.
                    // Inactive ones do not.
                    if (pickingOrder == null)
                    {
                        string order_number;

                        if (!string.IsNullOrWhiteSpace(data.PickingOrderRefNo))
                        {
                            order_number = data.PickingOrderRefNo;
                        }
                        else
                        {
                            // The numbering company comes from the calling user, not from the
                            // reservation order's warehouse as in Create.
                            var company_id = Core.Helpers.AclHelper.GetCompanyIdByUserId(userid);
                            var order_prefix = StandardHelper.GetSystemParameter<string>(company_id, SystemParameter.PickingPrefix);
                            var order_counter = StandardHelper.GetSystemParameter<string>(company_id, SystemParameter.PickingCounter);
                            var current_date = DateTime.Now;
                            var pad_length = order_counter.ToLower().Count(s => s == 'c');

                            var order_format = Regex.Replace(order_counter, @"[Cc]", String.Empty);

                            var order_date = current_date.ToString("yyyyMM");
                            // Counts every picking row created this calendar month and adds one,
                            // then pads to the number of c letters in PickingCounter. With 7 such
                            // rows and a width of 3, the suffix is 008.
                            var order_count = db.a_picking.Where(s => s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month).Count() + 1;
                            var paddedCounter = order_count.ToString().PadLeft(pad_length, '0');

                            order_number = order_prefix + order_date + paddedCounter;
                        }

                        // Begun after numbering, so the reads above run outside the transaction.
                        transaction = db.Database.BeginTransaction();
                        pickingOrder = new a_picking();
                        pickingOrder.WarehouseId = reservationOrder.WarehouseId;
                        pickingOrder.OrderId = reservationOrder.OrderId;
                        pickingOrder.RefNo = order_number;
                        pickingOrder.DocType = reservationOrder.DocType;
                        pickingOrder.Remark = data.Remarks;
                        pickingOrder.IsActive = true;
                        pickingOrder.CreatedBy = userid;
                        pickingOrder.CreatedDate = DateTime.Now;
                        db.a_picking.Add(pickingOrder);
                        // Saved first so that PickingId exists for the details added in the loop.
                        await db.SaveChangesAsync();

                        //Save picking details
                        //Check reservation order details

                        var itemMasterList = await db.a_item_master.ToListAsync();
                        var uomMasterList = await db.a_item_uom.ToListAsync();

                        // Lines are processed in request order, and each one saves immediately. A
                        // later line therefore sees the ReservedQty already raised by earlier
                        // lines for the same order line.
                        foreach (var detail in data.PickingDetails)
                        {
                            var itemMasterId = 0;
                            var itemUomId = 0;

                            if (string.IsNullOrEmpty(detail.ItemMaster))
                            {
                                response.Success = false;
                                response.Message = "Error! SKU is empty!";
                                return response;
                            }

                            var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == detail.ItemMaster && x.IsActive);
                            if (itemMaster == null)
                            {
                                response.Success = false;
                                response.Message = "SKU [" + detail.ItemMaster + "] not found";
                                return response;
                            }
                            else
                            {
                                itemMasterId = itemMaster.ItemMasterId;
                            }

                            if (string.IsNullOrEmpty(detail.ItemUOM))
                            {
                                response.Success = false;
                                response.Message = "Error! Warehouse code not found";
                                return response;
                            }

                            var itemUom = uomMasterList.FirstOrDefault(x => x.Code == detail.ItemUOM && x.ItemMasterId == itemMasterId && x.IsActive);
                            if (itemUom == null)
                            {
                                response.Success = false;
                                response.Message = "UOM [" + detail.ItemUOM + "] not found";
                                return response;
                            }
                            else
                            {
                                itemUomId = itemUom.ItemUomId;
                            }

                            if (detail.Quantity <= 0)
                            {
                                response.Success = false;
                                response.Message = "Error! " + Resources.Localization.a_order_detail_Qty + " cannot be less than 0!";
                                return response;
                            }

                            // Finds the active order line for this item and UOM by the reservation
                            // RefNo. A request line for an item not on the order is refused below.
                            var order_detail = await db.a_order_detail.FirstOrDefaultAsync(x => x.a_order.RefNo == data.ReservationOrderRefNo && x.ItemUomId == itemUomId && x.ItemMasterId == itemMasterId && x.IsActive);
                            if (order_detail != null)
                            {
                                // The picked quantity may never exceed the order line's full Qty.
                                if (detail.Quantity > order_detail.Qty)
                                {
                                    response.Success = false;
                                    response.Message = "Error! " + Resources.Localization.a_picking_detail_Qty + " cannot be more than " + Resources.Localization.a_order_detail_Qty + " !";
                                    return response;
                                }

                                // Only the unreserved remainder may be picked. With Qty 10 and
                                // ReservedQty 4 the maximum is 6. Two request lines of 6 each for
                                // the same item fail on the second, since the first leaves 0.
                                if (detail.Quantity > (order_detail.Qty - order_detail.ReservedQty))
                                {
                                    response.Success = false;
                                    response.Message = "Error! " + Resources.Localization.a_picking_detail_Qty + " cannot be more than remaining quantity !";
                                    return response;
                                }

                                //Preparing the data to save in picking details table
                                var pickingDetail = new a_picking_detail();
                                pickingDetail.PickingId = pickingOrder.PickingId;
                                pickingDetail.OrderDetailId = order_detail.OrderDetailId;
                                pickingDetail.Qty = detail.Quantity;
                                pickingDetail.IsActive = true;
                                pickingDetail.CreatedBy = userid;
                                pickingDetail.CreatedDate = DateTime.Now;
                                db.a_picking_detail.Add(pickingDetail);
                                await db.SaveChangesAsync();

                                //Update order details reserved qty
                                order_detail.ReservedQty += detail.Quantity;
                                // Raising ReservedQty here is what later makes Update, Close and
                                // Cancel treat this amount as held by a picking order.
                                db.Entry(order_detail).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = "Error! Reservation order details not found!";
                                return response;
                            }
                        }

                        //Update order header
                        var IsReserved = reservationOrder.a_order_detail.All(x => x.ReservedQty == x.Qty);

                        // True only when every line of the order, active or not, is now reserved
                        // to its full Qty.
                        reservationOrder.IsReserved = IsReserved;
                        db.Entry(reservationOrder).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                        // Commit happens only after the header flag is saved, so a failure at any
                        // step leaves the reservation order unchanged.
                        transaction.Commit();

                        response.Success = true;
                        response.Message = Resources.Localization.a_picking_RefNo + " {" + order_number + "} created successfully!";
                    }
                    else
                    {
                        // Nothing was written yet, because the transaction begins only inside the
                        // non-duplicate branch.
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " code {" + data.PickingOrderRefNo + "} already exist!";
                    }
                }
                else
                {
                    // The message labels the reservation reference with the picking-number
                    // caption.
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " code {" + data.ReservationOrderRefNo + "} not found!";
                }

            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_picking_RefNo + " code {" + data.PickingOrderRefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }
            finally
            {
                transaction?.Dispose();
            }

            return response;
        }

        /// <summary>
        /// Lists picking orders with their active picking details. The result can be filtered by
        /// number and IsActive, then paged by offset and limit, where zero or less means no skip or
        /// cap. Success depends only on whether the picking table has any rows before filtering.
        /// </summary>
        public async static Task<JsonPickingListing> ReadPickingOrder(string picking_number, bool? isactive, int offset = 0, int limit = 0)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonPickingListing();

            try
            {
                // Loads every picking order into memory, so each filter and the paging below run
                // in memory.
                var list = await db.a_picking.ToListAsync();

                if (list.Count > 0)
                {
                    //filter
                    if (!String.IsNullOrEmpty(picking_number))
                    {
                        // A given number replaces the loaded list with a fresh exact-RefNo query,
                        // and isactive then narrows that list.
                        list = await db.a_picking.Where(s => s.RefNo == picking_number).ToListAsync();
                    }

                    if (isactive != null)
                    {
                        list = list.Where(s => s.IsActive == isactive).ToList();
                    }

                    // For 30 matches, an offset of 20 and a limit of 5 return rows 21 to 25.
                    if (offset > 0)
                    {
                        list = list.Skip(offset).ToList();
                    }

                    if (limit > 0)
                    {
                        list = list.Take(limit).ToList();
                    }


                    // Builds each record field by field. User names come from the a_user
                    // navigation matching each By column, and dates use dd-MM-yyyy HH:mm:ss.
                    foreach (var picking in list)
                    {
                        var record = new PickingViewFormat();
                        record.PickingRefNo = picking.RefNo;
                        record.ReservationRefNo = picking.a_order.RefNo;
                        record.Remarks = picking.Remark;
                        record.Warehouse = picking.a_warehouse.Code;
                        // The destination is read from the reservation order's a_warehouse, since
                        // the picking row stores only its source warehouse.
                        record.DestinationWarehouse = picking.a_order.a_warehouse.Code;
                        record.IsActive = picking.IsActive;
                        record.IsPicked = picking.IsPicked;
                        record.IsIssuedDO = picking.IsIssuedDO;
                        record.IsIssued = picking.IsIssued;
                        record.IsClosed = picking.IsClosed;
                        record.IsCancelled = picking.IsCancelled;

                        record.CreatedBy = picking.a_user2.Username;
                        record.CreatedDate = picking.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss");
                        record.UpdatedBy = picking.UpdatedBy != null ? picking.a_user6.Username : null;
                        record.UpdatedDate = picking.UpdatedDate != null ? picking.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null;
                        record.PickedBy = picking.PickedBy != null ? picking.a_user5.Username : null;
                        record.PickedDate = picking.PickedDate != null ? picking.PickedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null;
                        record.IssuedDOBy = picking.IssuedDOBy != null ? picking.a_user4.Username : null;
                        record.IssuedDODate = picking.IssuedDODate != null ? picking.IssuedDODate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null;
                        record.IssuedBy = picking.IssuedBy != null ? picking.a_user3.Username : null;
                        record.IssuedDate = picking.IssuedDate != null ? picking.IssuedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null;
                        record.ClosedBy = picking.ClosedBy != null ? picking.a_user1.Username : null;
                        record.ClosedDate = picking.ClosedDate != null ? picking.ClosedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null;
                        record.CancelledBy = picking.CancelledBy != null ? picking.a_user.Username : null;
                        record.CancelledDate = picking.CancelledDate != null ? picking.CancelledDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null;

                        // Runs one query per picking order and keeps only active details, so
                        // deactivated lines are omitted from the listing.
                        var details = await db.a_picking_detail.Where(x => x.PickingId == picking.PickingId && x.IsActive).ToListAsync();

                        foreach(var detail in details)
                        {
                            var detail_record = new PickingDetailsViewFormat();
                            detail_record.ItemMaster = detail.a_order_detail.a_item_master.Code;
                            detail_record.ItemUOM = detail.a_order_detail.a_item_uom.Code;
                            detail_record.Quantity = detail.Qty;
                            detail_record.PickedQuantity = detail.PickedQty;
                            detail_record.IssuedDOQuantity = detail.IssuedDOQty;
                            detail_record.IssuedQuantity = detail.IssuedQty;
                            detail_record.IsActive = detail.IsActive;
                            detail_record.CreatedBy = detail.a_user.Username;
                            detail_record.CreatedDate = detail.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss");
                            detail_record.UpdatedBy = detail.UpdatedBy != null ? detail.a_user2.Username : null;
                            detail_record.UpdatedDate = detail.UpdatedDate != null ? detail.UpdatedDate.Value.ToString("dd-MM-yyyy HH:mm:ss") : null;

                            // Item and UOM codes come from the linked order line, because picking
                            // details store only OrderDetailId.
                            record.PickingDetailsListing.Add(detail_record);
                        }

                        response.PickingListing.Add(record);
                    }
                    response.Success = true;
                    response.Message = "Record matching " + Resources.Localization.a_picking_RefNo + " {" + picking_number + "} retrieved successfully!";
                }
                else
                {
                    // Shown only when the picking table is empty, regardless of the filters.
                    response.Success = false;
                    response.Message = "Error! No record found matching " + Resources.Localization.a_picking_RefNo + " code {" + picking_number + "}!";
                }

            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Closes a picking order that has picked something, releasing whatever it reserved but did
        /// not pick. Unpicked serials are deactivated and returned to stock. Each order line's
        /// ReservedQty gives back the unpicked remainder, and the reservation header flags are
        /// recomputed. All changes from this context are written by one SaveChanges at the end.
        /// </summary>
        public static async Task<JsonDefaultResponse> Close(ClosePickingOrderFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                // Matches by RefNo alone, without IsActive.
                var picking = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.RefNo);
                if (picking != null)
                {
                    if(picking.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been closed!";
                        goto end;
                    }

                    if(picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }

                    //Validate if the picking order has been picked
                    if(picking.a_picking_detail.All(x=> x.PickedQty == decimal.Zero))
                    {
                        // Reached when every detail's PickedQty is zero, including a picking order
                        // with no details at all.
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has not been picked. User may cancel the picking order!";
                        goto end;
                    }

                    // The picking header is marked closed but not saved until the final
                    // SaveChanges, together with the rest.
                    picking.IsClosed = true;
                    picking.ClosedBy = userid;
                    picking.ClosedDate = DateTime.Now;
                    db.Entry(picking).State = EntityState.Modified;


                    // Selects only active serials still waiting to be picked. Picked serials stay
                    // active and reserved because their goods left with this picking.
                    var pickingSerials = db.a_picking_serial.Where(x => x.a_picking_detail.a_picking.PickingId == picking.PickingId && x.IsActive && x.IsPicked == false).ToList();

                    //void the picking serial and release the serial from being reserved
                    if (pickingSerials != null)
                    {
                        foreach (var pickingSerial in pickingSerials)
                        {
                            //cancel the serial
                            pickingSerial.IsActive = false;
                            pickingSerial.DeactivatedBy = userid;
                            pickingSerial.DeactivatedDate = DateTime.Now;
                            db.Entry(pickingSerial).State = EntityState.Modified;

                            //Release the serial from being reserved
                            var item_serial = pickingSerial.a_item_serial;
                            // The serial returns to stock by clearing IsReserved. It was never
                            // picked, so IsPicked is left alone.
                            item_serial.IsReserved = false;
                            db.Entry(item_serial).State = EntityState.Modified;

                            // A pallet's children are released through UpdatePallet, which saves
                            // them in its own context at once, ahead of this method's own save.
                            if (item_serial.IsPallet)
                            {
                                UpdatePallet(item_serial.ItemSerialId);
                            }
                        }
                    }

                    var pickingDetails = picking.a_picking_detail;
                    var order = picking.a_order;
                    var orderDetails = order.a_order_detail;

                    foreach (var detail in pickingDetails)
                    {
                        foreach (var orderDetail in orderDetails)
                        {
                            if(detail.OrderDetailId == orderDetail.OrderDetailId)
                            {
                                // Gives back the reserved amount that was never picked. With
                                // ReservedQty 10, a picking detail Qty of 8 and PickedQty of 5,
                                // the order line ends at 10 - 8 + 5 = 7.
                                orderDetail.ReservedQty = orderDetail.ReservedQty - detail.Qty + detail.PickedQty;
                                db.Entry(orderDetail).State = EntityState.Modified;
                            }
                        }
                    }

                    // Recomputed across every line of the reservation order after the ReservedQty
                    // adjustments above.
                    var IsReserved = orderDetails.All(x => x.ReservedQty == x.Qty);
                    var IsPicked = orderDetails.All(x => x.PickedQty == x.Qty);
                    var IsIssuedDO = orderDetails.All(x => x.IssuedDOQty == x.Qty);
                    var IsIssued = orderDetails.All(x => x.IssuedQty == x.Qty);

                    // IsReserved is set directly and can turn false. The other three flags are
                    // only raised to true here, and an existing true value is never cleared.
                    order.IsReserved = IsReserved;

                    if(IsPicked)
                    {
                        order.IsPicked = true;
                        order.PickedBy = userid;
                        order.PickedDate = DateTime.Now;
                    }

                    if(IsIssuedDO)
                    {
                        order.IsIssuedDO = true;
                        order.IssuedDOBy = userid;
                        order.IssuedDODate = DateTime.Now;
                    }

                    if(IsIssued)
                    {
                        order.IsIssued = true;
                        order.IssuedBy = userid;
                        order.IssuedDate = DateTime.Now;
                    }

                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} closed successfully!";
                }
                else
                {
                    response.Success = false;
                    // The not-found message uses the reservation caption even though a picking
                    // number was searched.
                    response.Message = "Error! " + Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

        end:;
            return response;
        }

        /// <summary>
        /// Cancels a picking order that is not closed or cancelled and has no delivery order or
        /// issue against it. Every picking detail and active serial is deactivated, serials are
        /// returned to stock, and picked and reserved quantities are taken back off the order
        /// lines. The reservation flags are recomputed, and everything is written in one final
        /// SaveChanges.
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
                        goto end;
                    }

                    if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }

                    // A generated delivery order blocks cancellation at header level, and the
                    // detail checks below also catch partial DO or issue quantities.
                    if (picking.IsIssuedDO)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been generated!";
                        goto end;
                    }

                    if (picking.a_picking_detail.Any(x => x.IssuedDOQty != 0))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has issued delivery order!";
                        goto end;
                    }

                    if (picking.a_picking_detail.Any(x => x.IssuedQty != 0))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been issued!";
                        goto end;
                    }

                    // IsPicked is cleared explicitly because the picked goods are being handed
                    // back.
                    picking.IsCancelled = true;
                    picking.IsPicked = false;
                    picking.CancelledBy = userid;
                    picking.CancelledDate = DateTime.Now;

                    db.Entry(picking).State = EntityState.Modified;

                    //Cancel the picking and picking details
                    foreach (var details in picking.a_picking_detail)
                    {
                        // All details are deactivated, active or not.
                        details.IsActive = false;
                        details.DeactivatedBy = userid;
                        details.DeactivatedDate = DateTime.Now;
                        db.Entry(details).State = EntityState.Modified;

                        // Captures the detail's picked amount before the serial loop lowers it, so
                        // the order line is reduced by the original figure.
                        var pickedQty = details.PickedQty;
                        // Each active serial of the detail is deactivated and returned to stock by
                        // clearing both IsPicked and IsReserved.
                        foreach(var serial in db.a_picking_serial.Where(x=>x.PickingDetailId == details.PickingDetailId && x.IsActive).ToList())
                        {
                            serial.IsActive = false;
                            serial.IsPicked = false;
                            serial.DeactivatedBy = userid;
                            serial.DeactivatedDate = DateTime.Now;
                            db.Entry(serial).State = EntityState.Modified;

                            var item_serial = serial.a_item_serial;
                            item_serial.IsPicked = false;
                            item_serial.IsReserved = false;

                            // Pallet children are cleared through UpdatePallet, which saves at
                            // once in its own context.
                            if (item_serial.IsPallet)
                            {
                                UpdatePallet(item_serial.ItemSerialId);
                            }

                            db.Entry(item_serial).State = EntityState.Modified;

                            // Subtracts each active serial's Qty from the detail's PickedQty,
                            // whether or not that serial was marked picked.
                            details.PickedQty += -(serial.Qty);
                            db.Entry(details).State = EntityState.Modified;
                        }

                        // The order line must be active. For an inactive line, FirstOrDefault
                        // yields null and the next statement throws into the catch message.
                        var order_detail = db.a_order_detail.FirstOrDefault(x => x.OrderDetailId == details.OrderDetailId && x.IsActive);
                        // Skipped when the line has nothing picked, so its PickedQty is not driven
                        // below zero by this picking.
                        if(order_detail.PickedQty != 0)
                        {
                            order_detail.PickedQty -= pickedQty;
                        }

                        if(picking.IsClosed)
                        {
                            order_detail.ReservedQty -= details.PickedQty;
                        }
                        else
                        {
                            // Releases the whole quantity this picking detail held. With
                            // ReservedQty 10 and detail Qty 4, the line ends at 6.
                            order_detail.ReservedQty -= details.Qty;
                        }
                        
                        db.Entry(order_detail).State = EntityState.Modified;
                    }

                    var order = picking.a_order;
                    var orderDetails = picking.a_order.a_order_detail;

                    // Recomputed over every line of the reservation order once all details are
                    // processed.
                    var IsReserved = orderDetails.All(x => x.ReservedQty == x.Qty);
                    var IsPicked = orderDetails.All(x => x.PickedQty == x.Qty);
                    var IsIssuedDO = orderDetails.All(x => x.IssuedDOQty == x.Qty);
                    var IsIssued = orderDetails.All(x => x.IssuedQty == x.Qty);

                    order.IsReserved = IsReserved;

                    // IsPicked is set true or false explicitly, while IsIssuedDO and IsIssued
                    // below are only ever raised to true.
                    if (IsPicked)
                    {
                        order.IsPicked = true;
                        order.PickedBy = userid;
                        order.PickedDate = DateTime.Now;
                    }
                    else
                    {
                        order.IsPicked = false;
                    }

                    if (IsIssuedDO)
                    {
                        order.IsIssuedDO = true;
                        order.IssuedDOBy = userid;
                        order.IssuedDODate = DateTime.Now;
                    }

                    if (IsIssued)
                    {
                        order.IsIssued = true;
                        order.IssuedBy = userid;
                        order.IssuedDate = DateTime.Now;
                    }

                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} cancelled successfully!";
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

        end:;
            return response;
        }

        /// <summary>
        /// Undoes the picking of whole line items on an open picking order without a delivery
        /// order. For each requested item and UOM, every active serial on the matching active
        /// picking detail is released. The picked quantities of picked serials are taken off the
        /// picking detail and the order line. Each line item is saved separately, and the response
        /// carries the outcome of the last line processed.
        /// </summary>
        public static async Task<JsonDefaultResponse> CancelLine(CancelLineFormat data, int userid)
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
                        goto end;
                    }

                    if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }

                    if (picking.IsIssuedDO)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been generated!";
                        goto end;
                    }

                    // A null CancelLineItem list throws here and ends in the catch message.
                    if (data.CancelLineItem.Count == 0)
                    {
                        response.Success = false;
                        response.Message = "Error! Line item to be cancelled cannot be null!";
                        goto end;
                    }

                    // Failures inside the loop do not stop it, so a later successful line
                    // overwrites an earlier error message.
                    foreach (var line in data.CancelLineItem)
                    {
                        // Matches the picking detail by item and UOM codes through its order line.
                        // A line item with no active match is skipped without changing the
                        // response.
                        var pickingDetail = db.a_picking_detail.FirstOrDefault(x => x.PickingId == picking.PickingId && x.a_order_detail.a_item_master.Code == line.ItemMaster && x.a_order_detail.a_item_uom.Code == line.ItemUOM && x.IsActive);

                        if (pickingDetail != null)
                        {
                            // Nothing was picked, so there is nothing to roll back. The error is
                            // recorded, but the loop moves on.
                            if(pickingDetail.PickedQty == 0)
                            {
                                response.Success = false;
                                response.Message = "Error! No quantity have been picked!";
                            }
                            else
                            {
                               // Works on a snapshot of the active serials, so deactivating them
                               // inside the loop does not disturb the enumeration.
                               foreach (var serial in pickingDetail.a_picking_serial.Where(x => x.IsActive).ToList())
                               {
                                    // Only serials marked picked carry quantity back. Reserved but
                                    // unpicked serials are released with a deduction of zero.
                                    var pickedQty = serial.IsPicked ? serial.Qty : 0;
                                    //Deduct picked qty from picking order details
                                    pickingDetail.PickedQty -= pickedQty;
                                    db.Entry(pickingDetail).State = EntityState.Modified;

                                    //Deduct picked qty from reservation order details
                                    var orderDetail = pickingDetail.a_order_detail;
                                    // Keeps the order line's PickedQty equal to the sum over its
                                    // picking details by subtracting the same amount.
                                    orderDetail.PickedQty -= pickedQty;
                                    db.Entry(orderDetail).State = EntityState.Modified;

                                    // The serial becomes free stock again, neither reserved nor
                                    // picked.
                                    var item_serial = serial.a_item_serial;
                                    item_serial.IsReserved = false;
                                    item_serial.IsPicked = false;
                                    db.Entry(item_serial).State = EntityState.Modified;

                                    // Pallet children get only IsReserved cleared by UpdatePallet,
                                    // which saves immediately in a separate context.
                                    if(item_serial.IsPallet)
                                    {
                                        UpdatePallet(item_serial.ItemSerialId);
                                    }

                                    // The picking detail itself stays active with its Qty, and
                                    // only its serials are retired, so the item can be re-picked
                                    // against the same detail.
                                    serial.IsActive = false;
                                    serial.DeactivatedBy = userid;
                                    serial.DeactivatedDate = DateTime.Now;
                                    db.Entry(serial).State = EntityState.Modified;
                               }

                                //Update picking order header
                                if (picking.a_picking_detail.All(x => x.PickedQty == x.Qty))
                                {
                                    // The picking header counts as picked only if every one of its
                                    // details has PickedQty equal to Qty, and after a rollback it
                                    // usually turns false.
                                    picking.IsPicked = true;
                                    picking.PickedBy = userid;
                                    picking.PickedDate = DateTime.Now;
                                }
                                else
                                {
                                    picking.IsPicked = false;
                                }
                                db.Entry(picking).State = EntityState.Modified;

                                //Update reservation order header
                                var reservationOrder = picking.a_order;
                                // The reservation header is recomputed the same way over all its
                                // lines.
                                if (reservationOrder.a_order_detail.All(x => x.PickedQty == x.Qty))
                                {
                                    reservationOrder.IsPicked = true;
                                    reservationOrder.PickedBy = userid;
                                    reservationOrder.PickedDate = DateTime.Now;
                                }
                                else
                                {
                                    reservationOrder.IsPicked = false;
                                }
                                db.Entry(reservationOrder).State = EntityState.Modified;

                                // Saves per line item, so earlier line items stay saved even if a
                                // later one throws.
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

        end:;
            return response;
        }

        /// <summary>
        /// Unpicks individual serials from an open picking order without a delivery order. Each
        /// serial's quantity is taken off the picking detail and the order line, the serial and a
        /// pallet's direct children are returned to stock, and the picking serial is deactivated.
        /// Both header IsPicked flags are recomputed, with one save per serial, and the response
        /// reflects the last serial processed.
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
                        goto end;
                    }

                    if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }

                    if (picking.IsIssuedDO)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been generated!";
                        goto end;
                    }

                    // A null UnpickSerialList throws here and ends in the catch message.
                    if (data.UnpickSerialList.Count == 0)
                    {
                        response.Success = false;
                        response.Message = "Error! Unpick serials cannot be null!";
                        goto end;
                    }

                    foreach (var serial in data.UnpickSerialList)
                    {
                        // An empty serial string records an error and moves to the next entry, and
                        // a later success can overwrite that message.
                        if (String.IsNullOrEmpty(serial.Serial))
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_item_serial_Serial + " cannot be null!";
                            continue;
                        }

                        // Only a serial that is active and already picked within this picking
                        // order qualifies. Reserved but unpicked serials are reported as not
                        // found.
                        var pickingSerial = db.a_picking_serial.FirstOrDefault(x => x.a_picking_detail.a_picking.PickingId == picking.PickingId && x.a_item_serial.Serial == serial.Serial && x.IsActive == true && x.IsPicked == true);
                        if (pickingSerial != null)
                        {
                            //Deduct picked qty from picking order details
                            var pickingDetail = pickingSerial.a_picking_detail;
                            // For example, a detail with Qty 10 and PickedQty 10 drops to 6 when a
                            // serial of quantity 4 is unpicked, and the header then stops counting
                            // as picked.
                            pickingDetail.PickedQty -= pickingSerial.Qty;
                            db.Entry(pickingDetail).State = EntityState.Modified;

                            //Deduct picked qty from reservation order details
                            var orderDetail = pickingDetail.a_order_detail;
                            // The same amount comes off the order line so its PickedQty stays in
                            // step with its picking details.
                            orderDetail.PickedQty -= pickingSerial.Qty;
                            db.Entry(orderDetail).State = EntityState.Modified;

                            // Both flags are cleared so the serial can be selected again by
                            // GenerateSerial.
                            var item_serial = pickingSerial.a_item_serial;
                            item_serial.IsReserved = false;
                            item_serial.IsPicked = false;
                            db.Entry(item_serial).State = EntityState.Modified;

                            // Clears IsReserved and IsPicked on direct children only, within this
                            // context. UpdatePallet, used elsewhere, recurses through nested
                            // pallets but clears only IsReserved.
                            if (item_serial.IsPallet)
                            {
                                foreach (var childSerial in db.a_item_serial.Where(x => x.ParentSerialId == item_serial.ItemSerialId).ToList())
                                {
                                    childSerial.IsReserved = false;
                                    childSerial.IsPicked = false;
                                    db.Entry(childSerial).State = EntityState.Modified;
                                }
                            }

                            // Deactivated rather than deleted, keeping the record of who unpicked
                            // it and when.
                            pickingSerial.IsActive = false;
                            pickingSerial.DeactivatedBy = userid;
                            pickingSerial.DeactivatedDate = DateTime.Now;
                            db.Entry(pickingSerial).State = EntityState.Modified;

                            //Update picking order header
                            if (picking.a_picking_detail.All(x => x.PickedQty == x.Qty))
                            {
                                // Set true with a stamp only when every detail is fully picked,
                                // and otherwise set false.
                                picking.IsPicked = true;
                                picking.PickedBy = userid;
                                picking.PickedDate = DateTime.Now;
                            }
                            else
                            {
                                picking.IsPicked = false;
                            }
                            db.Entry(picking).State = EntityState.Modified;

                            //Update reservation order header
                            var reservationOrder = picking.a_order;
                            // The reservation order's IsPicked is recomputed over all its lines in
                            // the same way.
                            if (reservationOrder.a_order_detail.All(x => x.PickedQty == x.Qty))
                            {
                                reservationOrder.IsPicked = true;
                                reservationOrder.PickedBy = userid;
                                reservationOrder.PickedDate = DateTime.Now;
                            }
                            else
                            {
                                reservationOrder.IsPicked = false;
                            }
                            db.Entry(reservationOrder).State = EntityState.Modified;

                            // Each serial is saved before the next one is handled, so a later
                            // failure does not undo earlier unpicks.
                            await db.SaveChangesAsync();



                            // Overwritten by each later serial, so a mixed batch reports only its
                            // last outcome.
                            response.Success = true;
                            response.Message = Resources.Localization.a_item_serial_Serial + " { " + serial.Serial + " } for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} unpicked successfully!";
                        }
                        else
                        {
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_item_serial_Serial + " not found!";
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

        end:;
            return response;
        }

        /// <summary>
        /// Changes the quantity of a picking detail or adds a new one on an active picking order
        /// that belongs to the named reservation order. The order line's ReservedQty moves by the
        /// same amount, and the picking and reservation header flags are recomputed. Validation
        /// runs as a single if-else chain, so the first failing check sets the message and the
        /// method returns.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(UpdatePickingOrderDetailsFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try
            {
                
                // Both references must match and the picking must be active, so a picking number
                // used under another reservation is not found.
                var picking = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.PickingRefNo && s.a_order.RefNo == data.ReservationRefNo && s.IsActive);
                if (picking != null)
                {
                    // Each branch of this chain only sets the response, so only one outcome is
                    // produced per call.
                    if (picking.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} has been closed!";
                    }
                    else if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} has been cancelled!";
                    }
                    else if (picking.IsIssued)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} has been issued!";
                    }
                    else if (string.IsNullOrEmpty(data.ItemMaster))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_master_Code + " cannot be empty!";
                    }
                    else if(string.IsNullOrEmpty(data.ItemUOM))
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_item_uom_Code + " cannot be empty!";
                    }
                    else if(data.Quantity <= decimal.Zero)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_order_detail_Qty + " cannot be less than 0!";
                    }
                    else if(!picking.a_order.a_order_detail.Any(x=>x.a_order.OrderId == picking.a_order.OrderId && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive))
                    {
                        // The item and UOM must exist as an active line on the reservation order
                        // for either Update or Add.
                        response.Success = false;
                        response.Message = "Error! Order details not found!";
                    }


                    else if (data.Type == PickingOrderDetailType.Update)
                    {
                        // Finds this picking's active detail for the item and UOM through its
                        // linked order line.
                        var picking_detail = db.a_picking_detail.FirstOrDefault(x => x.PickingId == picking.PickingId && x.a_order_detail.a_order.OrderId == picking.a_order.OrderId && x.a_order_detail.a_item_master.Code == data.ItemMaster && x.a_order_detail.a_item_uom.Code == data.ItemUOM && x.IsActive);

                        if (picking_detail != null)
                        {
                            //If updated quantity is less than picked qty
                            //Do not allow to update
                            if(data.Quantity < picking_detail.PickedQty)
                            {
                                // The quantity cannot fall below what has already been picked.
                                // With PickedQty 5, a request of 4 is refused.
                                response.Success = false;
                                response.Message = "Error! " + Resources.Localization.a_picking_detail_Qty + " cannot be less than " + Resources.Localization.a_picking_detail_PickedQty + " !";
                                goto end;
                            }
                            
                            //If selected serial quantity is more than the selected quantity
                            //Do not allow to update
                            var serials = db.a_picking_serial.Where(x => x.a_picking_detail.a_picking.PickingId == picking.PickingId && x.PickingDetailId == picking_detail.PickingDetailId && x.IsActive).ToList();
                            if (serials != null)
                            {
                                // Sums all active serials selected for this detail. With serials
                                // of 3 and 4 selected, any quantity below 7 is refused.
                                var sum_serial = serials.Sum(x => x.Qty);

                                if(data.Quantity < sum_serial)
                                {
                                    response.Success = false;
                                    response.Message = "Error! " + Resources.Localization.a_picking_detail_Qty + " cannot be less than selected serial quantity !";
                                    goto end;
                                }

                                var orderDetail = picking_detail.a_order_detail;
                                // Shifts the order line's reservation by the change in picking
                                // quantity. With ReservedQty 8, an old Qty of 4 and a new Qty of
                                // 6, the line ends at 10.
                                orderDetail.ReservedQty = orderDetail.ReservedQty - picking_detail.Qty + data.Quantity;
                                db.Entry(orderDetail).State = EntityState.Modified;

                                picking_detail.Qty = data.Quantity;
                                db.Entry(picking_detail).State = EntityState.Modified;

                                //Update picking order header
                                var IsPicked = picking.a_picking_detail.All(x => x.PickedQty == x.Qty);
                                var IsIssuedDO = picking.a_picking_detail.All(x => x.IssuedDOQty == x.Qty);
                                var IsIssued = picking.a_picking_detail.All(x => x.IssuedQty == x.Qty);
                                // IsPicked and IsIssuedDO on the picking header are assigned
                                // directly and can turn false, while IsIssued is only raised when
                                // true.
                                picking.IsPicked = IsPicked;
                                picking.IsIssuedDO = IsIssuedDO;

                                if (IsPicked)
                                {
                                    picking.IsPicked = true;
                                    picking.PickedBy = userid;
                                    picking.PickedDate = DateTime.Now;
                                }

                                if (IsIssuedDO)
                                {
                                    picking.IsIssuedDO = true;
                                    picking.IssuedDOBy = userid;
                                    picking.IssuedDODate = DateTime.Now;
                                }

                                if (IsIssued)
                                {
                                    picking.IsIssued = true;
                                    picking.IssuedBy = userid;
                                    picking.IssuedDate = DateTime.Now;
                                }
                                db.Entry(picking).State = EntityState.Modified;

                                //Update reservation order header
                                var order = picking.a_order;
                                // The order's IsReserved is assigned directly, while its picked
                                // and issued flags are only raised when every line qualifies.
                                order.IsReserved = order.a_order_detail.All(x => x.ReservedQty == x.Qty);
                                var IsPicked1 = order.a_order_detail.All(x => x.PickedQty == x.Qty);
                                var IsIssuedDO1 = order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                                var IsIssued1 = order.a_order_detail.All(x => x.IssuedQty == x.Qty);

                                if (IsPicked1)
                                {
                                    order.IsPicked = true;
                                    order.PickedBy = userid;
                                    order.PickedDate = DateTime.Now;
                                }

                                if (IsIssuedDO1)
                                {
                                    order.IsIssuedDO = true;
                                    order.IssuedDOBy = userid;
                                    order.IssuedDODate = DateTime.Now;
                                }

                                if (IsIssued1)
                                {
                                    order.IsIssued = true;
                                    order.IssuedBy = userid;
                                    order.IssuedDate = DateTime.Now;
                                }
                                db.Entry(order).State = EntityState.Modified;
                                // One save writes the order line, the picking detail and both
                                // headers together.
                                await db.SaveChangesAsync();

                                response.Success = true;
                                response.Message = Resources.Localization.a_picking_RefNo + " {" + picking.RefNo + "} updated successfully!";
                                goto end;
                            }

                            var orderDetail1 = picking_detail.a_order_detail;
                            orderDetail1.ReservedQty = orderDetail1.ReservedQty - picking_detail.Qty + data.Quantity;
                            db.Entry(orderDetail1).State = EntityState.Modified;

                            picking_detail.Qty = data.Quantity;
                            db.Entry(picking_detail).State = EntityState.Modified;

                            //Update picking order header
                            var IsPicked2 = picking.a_picking_detail.All(x => x.PickedQty == x.Qty);
                            var IsIssuedDO2 = picking.a_picking_detail.All(x => x.IssuedDOQty == x.Qty);
                            var IsIssued2 = picking.a_picking_detail.All(x => x.IssuedQty == x.Qty);

                            if (IsPicked2)
                            {
                                picking.IsPicked = true;
                                picking.PickedBy = userid;
                                picking.PickedDate = DateTime.Now;
                            }

                            if (IsIssuedDO2)
                            {
                                picking.IsIssuedDO = true;
                                picking.IssuedDOBy = userid;
                                picking.IssuedDODate = DateTime.Now;
                            }

                            if (IsIssued2)
                            {
                                picking.IsIssued = true;
                                picking.IssuedBy = userid;
                                picking.IssuedDate = DateTime.Now;
                            }
                            db.Entry(picking).State = EntityState.Modified;

                            //Update reservation order header
                            var order1 = picking.a_order;
                            var IsPicked3 = order1.a_order_detail.All(x => x.PickedQty == x.Qty);
                            var IsIssuedDO3 = order1.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                            var IsIssued3 = order1.a_order_detail.All(x => x.IssuedQty == x.Qty);

                            if (IsPicked3)
                            {
                                order1.IsPicked = true;
                                order1.PickedBy = userid;
                                order1.PickedDate = DateTime.Now;
                            }

                            if (IsIssuedDO3)
                            {
                                order1.IsIssuedDO = true;
                                order1.IssuedDOBy = userid;
                                order1.IssuedDODate = DateTime.Now;
                            }

                            if (IsIssued3)
                            {
                                order1.IsIssued = true;
                                order1.IssuedBy = userid;
                                order1.IssuedDate = DateTime.Now;
                            }
                            db.Entry(order1).State = EntityState.Modified;
                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Resources.Localization.a_picking_RefNo + " {" + picking.RefNo + "} updated successfully!";
                        }
                    }
                    else if(data.Type == PickingOrderDetailType.Add)
                    {
                        // Only one active picking detail per item and UOM is allowed on a picking
                        // order.
                        if (picking.a_picking_detail.Any(x => x.a_order_detail.a_item_master.Code == data.ItemMaster && x.a_order_detail.a_item_uom.Code == data.ItemUOM && x.IsActive))
                        {
                            response.Success = false;
                            response.Message = "Error! Duplicated picking order details found!";
                        }
                        else if(picking.a_order.a_order_detail.FirstOrDefault(x => x.a_order.OrderId == picking.a_order.OrderId && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive).ReservedQty + data.Quantity > picking.a_order.a_order_detail.FirstOrDefault(x => x.a_order.OrderId == picking.a_order.OrderId && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive).Qty)
                        {
                            // Refuses an addition that would reserve more than the order line's
                            // Qty. With Qty 10 and ReservedQty 7, adding 4 is refused and adding 3
                            // is accepted.
                            response.Success = false;
                            response.Message = "Error! Reservation details have been fully reserved!";
                        }
                        else
                        {
                            //Save picking details

                            var itemMasterId = 0;
                            var itemUomId = 0;

                            if (string.IsNullOrEmpty(data.ItemMaster))
                            {
                                response.Success = false;
                                response.Message = "Error! SKU is empty!";
                                return response;
                            }

                            // Looks the item and UOM up again by code to obtain the ids stored on
                            // the new detail.
                            var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == data.ItemMaster && x.IsActive);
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

                            var itemUom = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == data.ItemUOM && x.ItemMasterId == itemMasterId && x.IsActive);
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

                            // The active order line identified by these ids becomes the detail's
                            // OrderDetailId, and its ReservedQty is raised below.
                            var order_detail = db.a_order_detail.FirstOrDefault(x => x.a_order.OrderId == picking.a_order.OrderId && x.ItemMasterId == itemMasterId && x.ItemUomId == itemUomId && x.IsActive);

                            //Preparing the data to save in picking details table
                            var pickingDetail = new a_picking_detail();
                            pickingDetail.PickingId = picking.PickingId;
                            pickingDetail.OrderDetailId = order_detail.OrderDetailId;
                            pickingDetail.Qty = data.Quantity;
                            pickingDetail.IsActive = true;
                            pickingDetail.CreatedBy = userid;
                            pickingDetail.CreatedDate = DateTime.Now;
                            // Added to the context but not saved yet. It is written by the single
                            // save at the end, together with the header and order line changes.
                            db.a_picking_detail.Add(pickingDetail);


                            //Update picking order header
                            var IsPicked = picking.a_picking_detail.All(x => x.PickedQty == x.Qty);
                            // The picking header's picked, DO and issued flags are only raised to
                            // true and never cleared.
                            var IsIssuedDO = picking.a_picking_detail.All(x => x.IssuedDOQty == x.Qty);
                            var IsIssued = picking.a_picking_detail.All(x => x.IssuedQty == x.Qty);

                            if (IsPicked)
                            {
                                picking.IsPicked = true;
                                picking.PickedBy = userid;
                                picking.PickedDate = DateTime.Now;
                            }

                            if (IsIssuedDO)
                            {
                                picking.IsIssuedDO = true;
                                picking.IssuedDOBy = userid;
                                picking.IssuedDODate = DateTime.Now;
                            }

                            if (IsIssued)
                            {
                                picking.IsIssued = true;
                                picking.IssuedBy = userid;
                                picking.IssuedDate = DateTime.Now;
                            }
                            db.Entry(picking).State = EntityState.Modified;

                            //Update order details reserved qty
                            order_detail.ReservedQty += data.Quantity;
                            // Raises the order line's reservation by the added picking quantity,
                            // mirroring picking-order Create.
                            db.Entry(order_detail).State = EntityState.Modified;

                            var order = picking.a_order;
                            // IsReserved is assigned directly, while the other order flags are
                            // only raised.
                            var IsReserved = order.a_order_detail.All(x => x.ReservedQty == x.Qty);
                            var IsPicked1 = order.a_order_detail.All(x => x.PickedQty == x.Qty);
                            var IsIssuedDO1 = order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                            var IsIssued1 = order.a_order_detail.All(x => x.IssuedQty == x.Qty);

                            order.IsReserved = IsReserved;

                            if (IsPicked1)
                            {
                                order.IsPicked = true;
                                order.PickedBy = userid;
                                order.PickedDate = DateTime.Now;
                            }

                            if (IsIssuedDO1)
                            {
                                order.IsIssuedDO = true;
                                order.IssuedDOBy = userid;
                                order.IssuedDODate = DateTime.Now;
                            }

                            if (IsIssued1)
                            {
                                order.IsIssued = true;
                                order.IssuedBy = userid;
                                order.IssuedDate = DateTime.Now;
                            }
                            db.Entry(order).State = EntityState.Modified;

                            // A single save commits the new detail, the order line and both
                            // headers, so a failure here leaves none of them written.
                            await db.SaveChangesAsync();

                            response.Success = true;
                            response.Message = Resources.Localization.a_picking_RefNo + " {" + picking.RefNo + "} added successfully!";
                        }
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = "Error! Update type not found!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} is not found!";
                }
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = Resources.Localization.a_picking_RefNo + " {" + data.PickingRefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

        end:;
            return response;
        }

        /// <summary>
        /// Reserves item serials against the open picking order's details. Each serial must be free
        /// stock in the picking warehouse and match a detail's item and UOM. The serial's quantity
        /// plus those already selected for that item must not exceed the detail's Qty. Each
        /// accepted serial gets a new picking serial row and is marked reserved, with one save per
        /// serial, and PickedQty and IsPicked are not set here.
        /// </summary>
        public static async Task<JsonDefaultResponse> GenerateSerial(GenerateSerialFormat data, int userid)
        {
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                // Only an active picking order is accepted, unlike the unpick and cancel
                // operations, which match by RefNo alone.
                var picking = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.IsActive);
                if (picking != null)
                {
                    if (picking.IsClosed)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been closed!";
                        goto end;
                    }

                    if (picking.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been cancelled!";
                        goto end;
                    }

                    if (picking.IsIssued)
                    {
                        response.Success = false;
                        response.Message = "Error! " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been issued!";
                        goto end;
                    }

                    if (picking.IsIssuedDO)
                    {
                        response.Success = false;
                        response.Message = "Error! Delivery order for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} has been issued!";
                        goto end;
                    }

                    // A null GenerateSerialList throws here and ends in the catch message.
                    if (data.GenerateSerialList.Count == 0)
                    {
                        response.Success = false;
                        response.Message = "Error! Serial list cannot be empty!";
                        goto end;
                    }

                    // Errors do not stop the loop, and each entry overwrites the response, so the
                    // caller sees the last entry's outcome.
                    foreach (var serial in data.GenerateSerialList)
                    {

                        // Eligible serials are active, received, top-level, neither reserved nor
                        // picked, not issued, missing, in transit, disposed or written off, and
                        // located in a bin whose zone belongs to the picking warehouse. A serial
                        // that fails any condition is reported as not found.
                        var serial_id = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serial.Serial &&
                                                                                        x.IsActive &&
                                                                                        x.IsReceived &&
                                                                                        !x.IsReserved &&
                                                                                        !x.IsPicked &&
                                                                                        x.ParentSerialId == null && 
                                                                                        !x.IsIssued && 
                                                                                        !x.IsMissing && 
                                                                                        !x.IsTransferTransit && 
                                                                                        !x.IsDisposalTransit && 
                                                                                        !x.IsDisposed && 
                                                                                        !x.IsWriteOff && 
                                                                                        !x.IsWriteOffTransit && 
                                                                                        x.a_bin.a_zone.a_warehouse.WarehouseId == picking.WarehouseId);
                        if (serial_id != null)
                        {
                            //Check whether the serial line qty is equal or less than the selected picking detail qty
                            //Add the serial line if the serial line qty is < qty
                            var picking_detail = await db.a_picking_detail.FirstOrDefaultAsync(x => x.PickingId == picking.PickingId && x.a_order_detail.ItemMasterId == serial_id.ItemMasterId && x.a_order_detail.ItemUomId == serial_id.ItemUomId && x.IsActive);

                            // The serial must match an active picking detail whose order line has
                            // the same item master and UOM.
                            if (picking_detail != null)
                            {
                                // A single serial whose quantity exceeds the detail's Qty is
                                // refused outright.
                                if (serial_id.Qty > picking_detail.Qty)
                                {
                                    response.Success = false;
                                    response.Message = "Error! Selected " + Resources.Localization.a_item_serial_Serial + " exceed " + Resources.Localization.a_picking_detail_Qty + " !";
                                }
                                else
                                {
                                    //Check total serial selected is not more than the qty
                                    var serials = db.a_picking_serial.Where(x => x.a_picking_detail.a_picking.PickingId == picking.PickingId && x.IsActive).ToList();
                                    // Existing selections are counted over every active serial of
                                    // the whole picking order, grouped by item master only.
                                    if (serials.Any(x => x.a_item_serial.a_item_master.ItemMasterId == serial_id.ItemMasterId))
                                    {
                                        // Totals the quantity already selected per item master.
                                        // For example, serials of 4 and 2 for one item give 6.
                                        var itemList = serials.GroupBy(x => x.a_item_serial.a_item_master.ItemMasterId)
                                        .Select(s => new { ItemMaster = s.Key, Qty = s.Sum(x => x.Qty) }).ToList();

                                        foreach (var item in itemList)
                                        {
                                            if (item.ItemMaster == serial_id.ItemMasterId)
                                            {
                                                // With a detail Qty of 10 and 6 already selected, a
                                                // new serial of 5 is refused because 11 exceeds 10,
                                                // while a serial of 4 is accepted.
                                                if (item.Qty + serial_id.Qty > picking_detail.Qty)
                                                {
                                                    response.Success = false;
                                                    response.Message = "Error! Selected " + Resources.Localization.a_item_serial_Serial + " exceed " + Resources.Localization.a_picking_detail_Qty + " !";
                                                }
                                                else
                                                {
                                                    var pickingSerial = new a_picking_serial();
                                                    // Marking the serial reserved takes it out of the
                                                    // eligibility query, so a serial listed twice in one
                                                    // request is reported as not found the second time.
                                                    serial_id.IsReserved = true;
                                                    db.Entry(serial_id).State = EntityState.Modified;
                                                    pickingSerial.PickingDetailId = picking_detail.PickingDetailId;
                                                    pickingSerial.ItemSerialId = serial_id.ItemSerialId;
                                                    pickingSerial.Qty = serial_id.Qty;
                                                    pickingSerial.IsActive = true;
                                                    pickingSerial.CreatedBy = userid;
                                                    pickingSerial.CreatedDate = DateTime.Now;
                                                    db.a_picking_serial.Add(pickingSerial);
                                                    // Saved per serial, so serials accepted earlier in
                                                    // the list stay reserved even if a later one fails.
                                                    await db.SaveChangesAsync();

                                                    response.Success = true;
                                                    response.Message = Resources.Localization.a_item_serial_Serial + " {" + serial.Serial + "} for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} generated successfully!";
                                                }
                                            }
                                        }


                                    }
                                    else
                                    {
                                        // This is the first serial for this item on the picking
                                        // order, so only the single-serial check above limits it.
                                        var pickingSerial = new a_picking_serial();
                                        serial_id.IsReserved = true;
                                        db.Entry(serial_id).State = EntityState.Modified;
                                        pickingSerial.PickingDetailId = picking_detail.PickingDetailId;
                                        pickingSerial.ItemSerialId = serial_id.ItemSerialId;
                                        pickingSerial.Qty = serial_id.Qty;
                                        pickingSerial.IsActive = true;
                                        pickingSerial.CreatedBy = userid;
                                        pickingSerial.CreatedDate = DateTime.Now;
                                        db.a_picking_serial.Add(pickingSerial);
                                        await db.SaveChangesAsync();

                                        response.Success = true;
                                        response.Message = Resources.Localization.a_item_serial_Serial + " {" + serial.Serial + "} for " + Resources.Localization.a_picking_RefNo + " {" + data.RefNo + "} generated successfully!";
                                    }
                                }
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = "Error! Picking detail not found!";
                            }
                        }
                        else
                        {
                            // Reported when the serial does not exist or fails any eligibility
                            // condition, since the lookup does not tell which.
                            response.Success = false;
                            response.Message = "Error! " + Resources.Localization.a_item_serial_Serial + " not found!";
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

        end:;
            return response;
        }

        /// <summary>
        /// Clears IsReserved on every serial under a pallet, descending into nested pallets. It
        /// uses its own context, so its changes are saved at once, independently of the caller's
        /// pending SaveChanges. IsPicked is left unchanged.
        /// </summary>
        private static void UpdatePallet(long serialId)
        {
            // The using block disposes this separate context when the recursion at this level
            // finishes.
            using (var db = new CyrivelDataEntities())
            {
                // Loads the entire a_item_serial table into memory and then keeps the rows whose
                // ParentSerialId equals serialId.
                var childSerial = db.a_item_serial.ToList().Where(x => x.ParentSerialId == serialId).ToList();

                foreach(var child in childSerial)
                {
                    // Only the reservation is released. Callers that also need IsPicked cleared do
                    // it themselves.
                    child.IsReserved = false;

                    db.Entry(child).State = EntityState.Modified;
                    // Saves after each child, so children already handled stay released if a later
                    // save throws.
                    db.SaveChanges();

                    // A child that is itself a pallet is handled by a recursive call with its own
                    // context, so depth follows the nesting of pallets.
                    if(child.IsPallet)
                    {
                        UpdatePallet(child.ItemSerialId);
                    }
                }
            }
        }
    }
}
