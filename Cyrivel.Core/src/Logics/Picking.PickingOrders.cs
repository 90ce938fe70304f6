/*
 * Creates, lists and closes picking orders, which reserve quantities against the lines of an
 * active reservation order. Create checks the request, takes the given picking number or builds
 * one from company settings, and then, inside one transaction, saves a header and one detail per
 * requested line while adding each line's quantity to the order detail's ReservedQty.
 * ReadPickingOrder loads pickings, filters and pages them in memory, and flattens each picking and
 * its active details into view records. Close marks a picking closed, releases its unpicked
 * serials, and gives the unpicked part of each line back to the order detail's ReservedQty. Each
 * method opens its own CyrivelDataEntities context and reports errors through the Success and
 * Message of its response.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Data;

namespace Cyrivel.Core.Logics
{
    public partial class Picking
    {
        #region Public Methods
        /// <summary>
        /// Returns a response with Success and Message and does not throw, because exceptions are
        /// caught and turned into a message. A request is refused before anything is written if the
        /// reservation number is empty, the picking number is over 50 characters, the remarks are
        /// over 100 characters or there are no detail lines.
        /// </summary>
        public static async Task<JsonDefaultResponse> Create(PickingOrderFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            // Stays null until the header is about to be written, so the finally block only
            // disposes a transaction when one was started.
            DbContextTransaction transaction = null;

            try
            {
                if (string.IsNullOrEmpty(data.ReservationOrderRefNo))
                {
                    response.Success = false;
                    response.Message = $"Error! {Resources.Localization.a_order_RefNo} cannot be empty!";
                    return response;
                }

                if (!string.IsNullOrEmpty(data.PickingOrderRefNo) && data.PickingOrderRefNo.Length > 50)
                {
                    response.Success = false;
                    response.Message = $"Error! {Resources.Localization.a_picking_RefNo} cannot be more than 50 characters!";
                    return response;
                }

                if (!string.IsNullOrEmpty(data.Remarks) && data.Remarks.Length > 100)
                {
                    response.Success = false;
                    response.Message = $"Error! {Resources.Localization.a_picking_Remark} cannot be more than 100 characters!";
                    return response;
                }

                if (data.PickingDetails.Count == 0)
                {
                    response.Success = false;
                    response.Message = $"Error! Picking details cannot be empty!";
                    return response;
                }

                // Only an active order can be picked against. The match is on the order's RefNo,
                // and ReservationOrderRefNo is known to be non-empty at this point.
                var order = db.a_order.FirstOrDefault(x => x.RefNo == data.ReservationOrderRefNo && x.IsActive);

                if (order != null)
                {
                    // Refuses a picking number that an active picking already uses. Inactive
                    // pickings with the same RefNo do not block it.
                    var picking_order = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.PickingOrderRefNo && s.IsActive);

                    if (picking_order == null)
                    {
                        #region Double check order number is existing
                        var order_number = "";

                        // A picking number from the caller is used as given. Otherwise the number
                        // is built as the company's picking prefix, then the year and month, then
                        // a zero-padded running number.
                        if (!string.IsNullOrWhiteSpace(data.PickingOrderRefNo))
                        {
                            order_number = data.PickingOrderRefNo;
                        }
                        else
                        {
                            var companyId = AclHelper.GetCompanyIdByUserId(userid);
                            var doc_prefix = StandardHelper.GetSystemParameter<string>(companyId, SystemParameter.PickingDocumentPrefix);
                            var doc_run_no_format = StandardHelper.GetSystemParameter<string>(companyId, SystemParameter.PickingDocumentRunningNoFormat);

                            var current_date = DateTime.Now;
                            // The width of the running number is the count of 'c' characters in
                            // the configured format, in either case. A format holding four of them
                            // gives a width of 4.
                            var doc_run_no_padding = doc_run_no_format.ToLower().Count(s => s == 'c');
                            var doc_date = current_date.ToString("yyyyMM");
                            // The running number is one more than the count of all pickings,
                            // active or not, created in the current year and month. With 12 such
                            // pickings and a width of 4, this gives "0013", and the final number
                            // is the prefix, then yyyyMM, then "0013".
                            var doc_number = (db.a_picking.Where(s => s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month).Count() + 1).ToString().PadLeft(doc_run_no_padding, '0');
                            order_number = doc_prefix + doc_date + doc_number;
                        }
                        #endregion

                        #region Create picking header table
                        // The transaction starts only after all lookups and numbering, just before
                        // the first insert, so the header and all detail and order updates are
                        // committed together.
                        transaction = db.Database.BeginTransaction();
                        picking_order = new a_picking();
                        picking_order.WarehouseId = order.WarehouseId;
                        picking_order.OrderId = order.OrderId;
                        picking_order.RefNo = order_number;
                        picking_order.DocType = order.DocType;
                        picking_order.Remark = data.Remarks;
                        picking_order.IsActive = true;
                        picking_order.CreatedBy = userid;
                        picking_order.CreatedDate = DateTime.Now;
                        db.a_picking.Add(picking_order);
                        // The header is saved first so the database assigns PickingId, which each
                        // detail row below needs.
                        await db.SaveChangesAsync();
                        #endregion

                        // The whole item master and UOM tables are loaded once, so every detail
                        // line is matched in memory and does not query again per line.
                        var itemMasterList = await db.a_item_master.ToListAsync();
                        var uomMasterList = await db.a_item_uom.ToListAsync();

                        #region Create picking detail table
                        // The lines are handled in request order. The first line that fails
                        // validation ends the whole request with that line's message.
                        foreach (var detail in data.PickingDetails)
                        {
                            #region Validation - Master, UOM
                            int itemMasterId = 0;
                            int itemUomId = 0;

                            if (string.IsNullOrEmpty(detail.ItemMaster))
                            {
                                response.Success = false;
                                response.Message = $"Error! SKU is empty!";
                                return response;
                            }

                            // The SKU must match the Code of an active item master. Its
                            // ItemMasterId then limits which UOMs are accepted.
                            var item_master = itemMasterList.FirstOrDefault(x => x.Code == detail.ItemMaster && x.IsActive);

                            if (item_master == null)
                            {
                                response.Success = false;
                                response.Message = $"SKU [{detail.ItemMaster}] not found";
                                return response;
                            }
                            else
                            {
                                itemMasterId = item_master.ItemMasterId;
                            }

                            if (string.IsNullOrEmpty(detail.ItemUOM))
                            {
                                response.Success = false;
                                response.Message = $"Error! Warehouse code not found";
                                return response;
                            }

                            // A UOM code counts only if it belongs to the item found above. The
                            // same UOM code on another item does not match.
                            var item_uom = uomMasterList.FirstOrDefault(x => x.Code == detail.ItemUOM && x.ItemMasterId == itemMasterId && x.IsActive);

                            if (item_uom == null)
                            {
                                response.Success = false;
                                response.Message = $"UOM [{detail.ItemUOM}] not found";
                                return response;
                            }
                            else
                            {
                                itemUomId = item_uom.ItemUomId;
                            }
                            #endregion

                            #region Validation - Quantity
                            // Zero and negative quantities are both refused.
                            if (detail.Quantity <= 0)
                            {
                                response.Success = false;
                                response.Message = $"Error! {Resources.Localization.a_order_detail_Qty} cannot be less than 0!";
                                return response;
                            }
                            #endregion

                            // The order line is found by the reservation RefNo together with the
                            // item and UOM ids, through the order navigation, and only an active
                            // line counts. If several active lines match, the first one is used.
                            var order_detail = await db.a_order_detail.FirstOrDefaultAsync(x => x.a_order.RefNo == data.ReservationOrderRefNo && x.ItemUomId == itemUomId && x.ItemMasterId == itemMasterId && x.IsActive);

                            if (order_detail != null)
                            {
                                // Two limits apply: the quantity may not exceed the line's ordered
                                // Qty, nor what is still unreserved. With Qty 10 and ReservedQty
                                // 6, a request for 5 fails the second check because only 4 remain.
                                if (detail.Quantity > order_detail.Qty)
                                {
                                    response.Success = false;
                                    response.Message = $"Error! {Resources.Localization.a_picking_detail_Qty} cannot be more than {Resources.Localization.a_order_detail_Qty} !";
                                    return response;
                                }

                                if (detail.Quantity > (order_detail.Qty - order_detail.ReservedQty))
                                {
                                    response.Success = false;
                                    response.Message = $"Error! {Resources.Localization.a_picking_detail_Qty} cannot be more than remaining quantity !";
                                    return response;
                                }

                                // The detail points at the order line through OrderDetailId, not
                                // at the item and UOM directly. ReadPickingOrder reaches the SKU
                                // and UOM codes through that link.
                                a_picking_detail picking_order_detail = new a_picking_detail();
                                picking_order_detail.PickingId = picking_order.PickingId;
                                picking_order_detail.OrderDetailId = order_detail.OrderDetailId;
                                picking_order_detail.Qty = detail.Quantity;
                                picking_order_detail.IsActive = true;
                                picking_order_detail.CreatedBy = userid;
                                picking_order_detail.CreatedDate = DateTime.Now;
                                db.a_picking_detail.Add(picking_order_detail);
                                // Each detail and its ReservedQty change are saved on their own.
                                // If a later line fails validation and returns, the transaction is
                                // rolled back, so the header and the earlier lines are not kept.
                                await db.SaveChangesAsync();

                                //update current item qty
                                order_detail.ReservedQty += detail.Quantity;
                                // The entity is marked Modified so the new ReservedQty is written.
                                // Because this happens per line, a second line for the same order
                                // line sees the already raised ReservedQty in its
                                // remaining-quantity check.
                                db.Entry(order_detail).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                            }
                            else
                            {
                                response.Success = false;
                                response.Message = $"Error! Reservation order details not found!";
                                return response;
                            }
                        }
                        #endregion

                        // The order counts as reserved only when every one of its lines, including
                        // lines not in this request, has ReservedQty equal to Qty. Otherwise the
                        // flag is set to false.
                        order.IsReserved = order.a_order_detail.All(x => x.ReservedQty == x.Qty);
                        db.Entry(order).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                        // Commit runs only after all lines and the order flag are saved. Any
                        // earlier return or exception skips it, and the finally block disposes the
                        // transaction without committing.
                        transaction.Commit();

                        response.Success = true;
                        // The message shows the final number, whether it came from the caller or
                        // was built above. The tripled braces print the number inside literal
                        // braces.
                        response.Message = $"{Resources.Localization.a_picking_RefNo} {{{order_number}}} created successfully!";
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Error! {Resources.Localization.a_picking_RefNo} code {{{data.PickingOrderRefNo}}} already exist!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! {Resources.Localization.a_picking_RefNo} code {{{data.ReservationOrderRefNo}}} not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // The message uses the picking number from the request, which is empty when the
                // number was generated.
                response.Message = $"{Resources.Localization.a_picking_RefNo} code {{{data.PickingOrderRefNo}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }
            finally
            {
                // Runs on every exit, including early returns from validation, and the null check
                // covers exits before the transaction was started.
                transaction?.Dispose();
            }

            return response;
        }

        /// <summary>
        /// Filters, in order, by exact RefNo, by active state when isactive is set, then skips
        /// offset records and takes limit records. An offset or limit of zero or less leaves that
        /// step out.
        /// </summary>
        public static async Task<JsonPickingListing> ReadPickingOrder(string picking_number, bool? isactive, int offset = 0, int limit = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonPickingListing response = new JsonPickingListing();

            try
            {
                // The full table is loaded first, and the "no record" error is given only when the
                // table itself is empty. If the filters later leave nothing, the response still
                // reports success with an empty listing.
                var picking_list = await db.a_picking.ToListAsync();

                if (picking_list.Count > 0)
                {
                    if (!string.IsNullOrEmpty(picking_number))
                    {
                        // A RefNo filter replaces the loaded list with a fresh query for that
                        // RefNo, and the later filters then work on that smaller list.
                        picking_list = await db.a_picking.Where(s => s.RefNo == picking_number).ToListAsync();
                    }
                    if (isactive != null)
                    {
                        picking_list = picking_list.Where(s => s.IsActive == ((bool)isactive)).ToList();
                    }
                    // Skip comes before Take, so offset 20 with limit 10 returns records 21 to 30
                    // of the filtered list.
                    if (offset > 0)
                    {
                        picking_list = picking_list.Skip(offset).ToList();
                    }
                    if (limit > 0)
                    {
                        picking_list = picking_list.Take(limit).ToList();
                    }

                    foreach (var picking in picking_list)
                    {
                        // Dates are shown as "dd-MM-yyyy HH:mm:ss". Each optional user and date
                        // field stays null until its matching id or date column is set, so a
                        // picking that was never closed has null ClosedBy and ClosedDate.
                        PickingViewFormat record = new PickingViewFormat()
                        {
                            PickingRefNo = picking.RefNo,
                            ReservationRefNo = picking.a_order.RefNo,
                            Remarks = picking.Remark,
                            Warehouse = picking.a_warehouse.Code,

                            IsActive = picking.IsActive,
                            IsPicked = picking.IsPicked,
                            IsIssuedDO = picking.IsIssuedDO,
                            IsIssued = picking.IsIssued,
                            IsClosed = picking.IsClosed,
                            IsCancelled = picking.IsCancelled,

                            CreatedBy = picking.a_user2.Username,
                            CreatedDate = picking.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                            UpdatedBy = picking.UpdatedBy != null ? picking.a_user6.Username : null,
                            UpdatedDate = picking.UpdatedDate != null ? ((DateTime)picking.UpdatedDate).ToString("dd-MM-yyyy HH:mm:ss") : null,
                            PickedBy = picking.PickedBy != null ? picking.a_user5.Username : null,
                            PickedDate = picking.PickedDate != null ? ((DateTime)picking.PickedDate).ToString("dd-MM-yyyy HH:mm:ss") : null,
                            IssuedDOBy = picking.IssuedDOBy != null ? picking.a_user4.Username : null,
                            IssuedDODate = picking.IssuedDODate != null ? ((DateTime)picking.IssuedDODate).ToString("dd-MM-yyyy HH:mm:ss") : null,
                            IssuedBy = picking.IssuedBy != null ? picking.a_user3.Username : null,
                            IssuedDate = picking.IssuedDate != null ? ((DateTime)picking.IssuedDate).ToString("dd-MM-yyyy HH:mm:ss") : null,
                            ClosedBy = picking.ClosedBy != null ? picking.a_user1.Username : null,
                            ClosedDate = picking.ClosedDate != null ? ((DateTime)picking.ClosedDate).ToString("dd-MM-yyyy HH:mm:ss") : null,
                            CancelledBy = picking.CancelledBy != null ? picking.a_user.Username : null,
                            CancelledDate = picking.CancelledDate != null ? ((DateTime)picking.CancelledDate).ToString("dd-MM-yyyy HH:mm:ss") : null,
                        };

                        // Details are fetched with a separate query for each picking, and only
                        // active details are listed. Lines deactivated elsewhere therefore do not
                        // appear, but the header still does.
                        var picking_details = await db.a_picking_detail.Where(x => x.PickingId == picking.PickingId && x.IsActive).ToListAsync();

                        foreach (var detail in picking_details)
                        {
                            // The SKU and UOM codes come from the order line the detail points to,
                            // since the picking detail holds only OrderDetailId.
                            PickingDetailsViewFormat record_details = new PickingDetailsViewFormat()
                            {
                                ItemMaster = detail.a_order_detail.a_item_master.Code,
                                ItemUOM = detail.a_order_detail.a_item_uom.Code,
                                Quantity = detail.Qty,
                                PickedQuantity = detail.PickedQty,
                                IssuedDOQuantity = detail.IssuedDOQty,
                                IssuedQuantity = detail.IssuedQty,
                                IsActive = detail.IsActive,
                                CreatedBy = detail.a_user.Username,
                                CreatedDate = detail.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                                UpdatedBy = detail.UpdatedBy != null ? detail.a_user2.Username : null,
                                UpdatedDate = detail.UpdatedDate != null ? ((DateTime)detail.UpdatedDate).ToString("dd-MM-yyyy HH:mm:ss") : null,
                            };

                            record.PickingDetailsListing.Add(record_details);
                        }

                        response.PickingListing.Add(record);
                    }

                    response.Success = true;
                    // The success message echoes the picking_number argument, which is empty when
                    // no RefNo filter was given.
                    response.Message = $"Record matching {Resources.Localization.a_picking_RefNo} {{{picking_number}}} retrieved successfully!";
                }
                else
                {
                    response.Success = false;
                    response.Message = $"Error! No record found matching {Resources.Localization.a_picking_RefNo} code {{{picking_number}}}!";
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
        /// Closing is allowed only for a picking that is neither closed nor cancelled and that has
        /// at least one picked unit. All changes are saved by the single SaveChangesAsync near the
        /// end.
        /// </summary>
        public static async Task<JsonDefaultResponse> Close(ClosePickingOrderFormat data, int userid)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            try
            {
                // The lookup is by RefNo alone, without an IsActive filter, so an inactive picking
                // with a matching RefNo can also be found and closed.
                var picking_order = await db.a_picking.FirstOrDefaultAsync(s => s.RefNo == data.RefNo);

                if (picking_order != null)
                {
                    #region update picking table
                    var picking_record = picking_order;

                    if (picking_record.IsClosed)
                    {
                        response.Success = false;
                        response.Message = $"Error! {Resources.Localization.a_picking_RefNo} {{{data.RefNo}}} has been closed!";
                        return response;
                    }
                    else if (picking_record.IsCancelled)
                    {
                        response.Success = false;
                        response.Message = $"Error! {Resources.Localization.a_picking_RefNo} {{{data.RefNo}}} has been cancelled!";
                        return response;
                    }
                    else if (picking_record.a_picking_detail.All(x => x.PickedQty == 0))
                    {
                        response.Success = false;
                        response.Message = $"Error! {Resources.Localization.a_picking_RefNo} {{{data.RefNo}}} has not been picked. User may cancel the picking order!";
                        return response;
                    }

                    picking_record.IsClosed = true;
                    picking_record.ClosedBy = userid;
                    picking_record.ClosedDate = DateTime.Now;
                    db.Entry(picking_record).State = EntityState.Modified;
                    #endregion

                    #region update picking_serial table
                    // Only serials still active and not picked are released. Serials already
                    // picked stay attached to the picking.
                    var picking_serial_record = db.a_picking_serial.Where(x => x.a_picking_detail.a_picking.PickingId == picking_order.PickingId && x.IsActive && !x.IsPicked).ToList();

                    if (picking_serial_record != null)
                    {
                        foreach (var record in picking_serial_record)
                        {
                            // Each released serial row is deactivated, with the user and time
                            // recorded, and its item serial is no longer marked reserved, so it
                            // can be reserved again.
                            record.IsActive = false;
                            record.DeactivatedBy = userid;
                            record.DeactivatedDate = DateTime.Now;
                            db.Entry(record).State = EntityState.Modified;

                            var item_serial = record.a_item_serial;
                            item_serial.IsReserved = false;
                            db.Entry(item_serial).State = EntityState.Modified;

                            if (item_serial.IsPallet)
                            {
                                // Pallet serials are also handed to UpdatePallet by their
                                // ItemSerialId. That call runs before this method saves its own
                                // changes.
                                UpdatePallet(item_serial.ItemSerialId);
                            }
                        }
                    }
                    #endregion

                    #region update a_order_detail table
                    // Each picking detail is matched to its order line by OrderDetailId, through
                    // nested loops over the picking's details and the order's lines.
                    var ordered_detail_list = picking_record.a_order.a_order_detail;

                    foreach (var picking_detail in picking_record.a_picking_detail)
                    {
                        foreach (var order_detail in ordered_detail_list)
                        {
                            if (picking_detail.OrderDetailId == order_detail.OrderDetailId)
                            {
                                // The full picking quantity is taken off the reservation and only
                                // the picked part is put back, so the unpicked rest is released.
                                // With ReservedQty 10, a picking Qty of 4 and PickedQty 3, the
                                // result is 10 - 4 + 3 = 9.
                                order_detail.ReservedQty = order_detail.ReservedQty - picking_detail.Qty + picking_detail.PickedQty;
                                db.Entry(order_detail).State = EntityState.Modified;
                            }
                        }
                    }
                    #endregion

                    #region update a_order table
                    var ordered_record = picking_record.a_order;

                    // All four flags are worked out from the in-memory lines after the ReservedQty
                    // changes above, so IsReserved can turn false when unpicked quantity was
                    // released.
                    var is_fully_reserve = ordered_detail_list.All(x => x.ReservedQty == x.Qty);
                    var is_fully_pick = ordered_detail_list.All(x => x.PickedQty == x.Qty);
                    var is_fully_issue_do = ordered_detail_list.All(x => x.IssuedDOQty == x.Qty);
                    var is_fully_issue = ordered_detail_list.All(x => x.IssuedQty == x.Qty);
                    ordered_record.IsReserved = is_fully_reserve;

                    // The picked, DO-issued and issued flags are only ever set to true here, with
                    // the user and time. A false result leaves the order's existing values as they
                    // are.
                    if (is_fully_pick)
                    {
                        ordered_record.IsPicked = true;
                        ordered_record.PickedBy = userid;
                        ordered_record.PickedDate = DateTime.Now;
                    }

                    if (is_fully_issue_do)
                    {
                        ordered_record.IsIssuedDO = true;
                        ordered_record.IssuedDOBy = userid;
                        ordered_record.IssuedDODate = DateTime.Now;
                    }

                    if (is_fully_issue)
                    {
                        ordered_record.IsIssued = true;
                        ordered_record.IssuedBy = userid;
                        ordered_record.IssuedDate = DateTime.Now;
                    }

                    db.Entry(ordered_record).State = EntityState.Modified;
                    #endregion

                    // The picking, serial, item serial, order line and order changes are all
                    // written in this one save call.
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = $"{Resources.Localization.a_picking_RefNo} {{{data.RefNo}}} closed successfully!";
                }
                else
                {
                    response.Success = false;
                    // Reached when no picking has the given RefNo, active or not.
                    response.Message = $"Error! {Resources.Localization.a_order_RefNo} {{{data.RefNo}}} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = $"{Resources.Localization.a_order_RefNo} {{{data.RefNo}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }

            return response;
        }
        #endregion
    }
}
