/*
 * Static picking operations that change a reservation order, found by its reference number within
 * one warehouse. They edit, add or remove the order's detail lines, close it, cancel it, and
 * bulk-flag item serials. Update, Close and Cancel follow the same steps: check the warehouse and
 * entity codes, resolve the active entity, resolve the active warehouse belonging to that entity,
 * load the active order with that RefNo in that warehouse, reject orders in a blocking state, then
 * write through Entity Framework. Each method creates its own data context and reports its outcome
 * through a JsonDefaultResponse instead of throwing; exceptions are caught and turned into a
 * failed response. UpdateWELVELIA instead reads and writes a_item_serial rows with Dapper and
 * Dapper Plus over the context's connection.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Resources;
using Cyrivel.Core.Helpers;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using Z.Dapper.Plus;
using Dapper;

namespace Cyrivel.Core.Logics {
    public partial class Picking {
        /// <summary>
        /// Applies one line change to an order, chosen by data.Type. Update sets an existing line's
        /// quantity, Add appends a new line, and Delete removes a line that has nothing reserved.
        /// Each rejected input returns Success false with a message. After Update or Delete, the
        /// order's reserved, picked, issued-to-DO and issued flags are recomputed from its lines.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(UpdateReservationOrderDetailsFormat data, int userid) {
            var db = new Cyrivel.Data.Model.CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try {
                // Both codes are checked for null or empty before any query runs, so a missing
                // warehouse code is reported first even when the entity code is also missing.
                if (string.IsNullOrEmpty(data.Warehouse)) {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }

                if (string.IsNullOrEmpty(data.Entity)) {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);

                if (entity == null) {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                // The warehouse must be active and belong to the entity just resolved, so a
                // warehouse code that exists only under another entity is reported as not found.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive);

                if (warehouse == null) {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }

                int warehouseId = warehouse.WarehouseId;
                int companyId = warehouse.a_entity.a_entity_group.CompanyId;

                // RefNo is matched only among active orders of this warehouse, so an order with
                // the same RefNo in another warehouse is never touched.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.WarehouseId == warehouseId && s.IsActive);

                if (order != null) {
                    // A cancelled, closed or issued order cannot be changed. The states are tested
                    // in that order, so an order that is both closed and issued reports closed.
                    if (order.IsCancelled) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled! Order is not allowed to be updated.";

                        return response;
                    }

                    if (order.IsClosed) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed! Order is not allowed to be updated.";

                        return response;
                    }

                    if (order.IsIssued) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been issued! Order is not allowed to be updated.";

                        return response;
                    }

                    // These line checks run before the type is examined, so a Delete also needs a
                    // non-zero LineNo, an item code and a UOM code. A LineNo of 0 counts as
                    // missing.
                    if (data.LineNo == 0) {
                        response.Success = false;
                        response.Message = "Error! Line Number cannot be empty!";

                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemMaster)) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_item_master_Code + " cannot be empty!";

                        return response;
                    }

                    if (string.IsNullOrEmpty(data.ItemUOM)) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_item_uom_Code + " cannot be empty!";

                        return response;
                    }

                    if (data.Type == ReservationOrderDetailType.Update) {
                        // An Update must leave the line with a quantity greater than 0; a quantity
                        // of 0 is rejected as well as negatives.
                        if (data.Quantity <= 0) {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_order_detail_Qty + " cannot be less than 0!";

                            return response;
                        }

                        // A line is identified by LineNo, item code and UOM code together among
                        // active lines. The new quantity may not fall below what is already
                        // reserved: with ReservedQty 6, a quantity of 5 is rejected, while 6 or
                        // more is accepted.
                        if (data.Quantity < order.a_order_detail.FirstOrDefault(x => x.LineNo == data.LineNo && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive).ReservedQty) {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_order_detail_Qty + " cannot be less than reserved quantity !";

                            return response;
                        }

                        // The line is fetched again through the context with the same key but
                        // without the IsActive filter used above, and only its Qty is changed.
                        var detail = await db.a_order_detail.FirstOrDefaultAsync(x => x.OrderId == order.OrderId && x.LineNo == data.LineNo && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM);

                        if (detail == null) {
                            response.Success = false;
                            response.Message = "Error! Order details not found!";

                            return response;
                        }

                        detail.Qty = data.Quantity;

                        db.Entry(detail).State = EntityState.Modified;
                        // The line is saved first; the order's recomputed flags are written
                        // afterwards in a second save.
                        await db.SaveChangesAsync();

                        // Each flag is true only when every line in the order's detail collection
                        // has the matching quantity equal to Qty. Inactive lines are included
                        // because no IsActive filter is applied. For example, lines with Qty 10
                        // and 5 that are fully reserved give isReserved true; raising the second
                        // line to 8 leaves ReservedQty 5 against Qty 8, so the flag becomes false.
                        bool isReserved = order.a_order_detail.All(x => x.ReservedQty == x.Qty);
                        bool isPicked = order.a_order_detail.All(x => x.PickedQty == x.Qty);
                        bool isIssuedDO = order.a_order_detail.All(x => x.IssuedDOQty == x.Qty);
                        bool isIssued = order.a_order_detail.All(x => x.IssuedQty == x.Qty);

                        order.IsReserved = isReserved;
                        order.IsPicked = isPicked;
                        order.IsIssuedDO = isIssuedDO;
                        order.IsIssued = isIssued;

                        // Whenever a flag comes out true, the user and the current time are
                        // stamped again, even if the flag was already true before this update.
                        if (isPicked) {
                            order.PickedBy = userid;
                            order.PickedDate = DateTime.Now;
                        }

                        if (isIssuedDO) {
                            order.IssuedDOBy = userid;
                            order.IssuedDODate = DateTime.Now;
                        }

                        if (isIssued) {
                            order.IssuedBy = userid;
                            order.IssuedDate = DateTime.Now;
                        }

                        db.Entry(order).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_order_RefNo + " {" + order.RefNo + "} updated successfully!";
                    } else if (data.Type == ReservationOrderDetailType.Add) {
                        // A new line must have a quantity greater than 0; a quantity of 0 is
                        // rejected as well.
                        if (data.Quantity <= 0) {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_order_detail_Qty + " cannot be less than 0!";

                            return response;
                        }

                        // data.LineNo is used only for this duplicate test against active lines.
                        // The stored line number is worked out below from the highest existing
                        // one.
                        if (order.a_order_detail.Any(x => x.LineNo == data.LineNo && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive)) {
                            response.Success = false;
                            response.Message = "Error! Duplicated reservation order details found!";

                            return response;
                        }

                        var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == data.ItemMaster && x.IsActive);
                        // The UOM is looked up only when the item exists, and it must belong to
                        // that item. A missing item is reported before a missing UOM.
                        var uom = item_master == null ? null : await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == data.ItemUOM && x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        if (item_master == null) {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_item_master_Code + " not found!";

                            return response;
                        }

                        if (uom == null) {
                            response.Success = false;
                            response.Message = "Error! " + Localization.a_item_uom_Code + " not found!";

                            return response;
                        }

                        // The new LineNo is the highest existing LineNo plus one. For example, with
                        // lines 1, 2 and 4 the new line is numbered 5.
                        int lastLineNo = order.a_order_detail.Select(x => x.LineNo).DefaultIfEmpty(0).Max();

                        var add = new a_order_detail();

                        add.OrderId = order.OrderId;
                        // The maximum covers every line in the collection, inactive ones included,
                        // so a number held by an inactive line is not reused. The prefix increment
                        // stores the maximum plus one.
                        add.LineNo = ++lastLineNo;
                        add.ItemMasterId = item_master.ItemMasterId;
                        add.ItemUomId = uom.ItemUomId;
                        add.Qty = data.Quantity;
                        add.IsActive = true;
                        add.CreatedBy = userid;
                        add.CreatedDate = DateTime.Now;

                        // The new line starts unfilled, so the order can no longer be fully
                        // reserved, picked or issued to DO.
                        db.a_order_detail.Add(add);

                        order.IsReserved = false;
                        order.IsPicked = false;
                        order.IsIssuedDO = false;

                        // The new line and the order's flag changes are written together in the
                        // single SaveChangesAsync call that follows.
                        db.Entry(order).State = EntityState.Modified;

                        await db.SaveChangesAsync();

                        response.Success = true;
                        response.Message = Localization.a_order_RefNo + " {" + order.RefNo + "} " + Localization.a_item_master_Code + " {" + data.ItemMaster + "} added successfully!";
                    } else if (data.Type == ReservationOrderDetailType.Delete) {
                        // Only an active line matching LineNo, item and UOM can be removed, and
                        // any reserved quantity on it blocks the delete.
                        var remove = order.a_order_detail.FirstOrDefault(x => x.LineNo == data.LineNo && x.a_item_master.Code == data.ItemMaster && x.a_item_uom.Code == data.ItemUOM && x.IsActive);

                        if (remove != null) {
                            if (remove.ReservedQty > 0) {
                                response.Success = false;
                                response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been reserved. User is not allowed to remove order details!";

                                return response;
                            } else {
                                // Remove deletes the row outright; it does not clear IsActive as
                                // Cancel does for its lines.
                                db.a_order_detail.Remove(remove);

                                await db.SaveChangesAsync();

                                var details = order.a_order_detail;

                                // Flags are recomputed over the detail collection as in Update. If
                                // the collection holds no lines at this point, All returns true
                                // for the empty sequence, so every flag is set and the picked,
                                // issued-to-DO and issued stamps are all written.
                                bool isReserved = details.All(x => x.ReservedQty == x.Qty);
                                bool isPicked = details.All(x => x.PickedQty == x.Qty);
                                bool isIssuedDO = details.All(x => x.IssuedDOQty == x.Qty);
                                bool isIssued = details.All(x => x.IssuedQty == x.Qty);

                                order.IsReserved = isReserved;
                                order.IsPicked = isPicked;
                                order.IsIssuedDO = isIssuedDO;
                                order.IsIssued = isIssued;

                                if (isPicked) {
                                    order.PickedBy = userid;
                                    order.PickedDate = DateTime.Now;
                                }

                                if (isIssuedDO) {
                                    order.IssuedDOBy = userid;
                                    order.IssuedDODate = DateTime.Now;
                                }

                                if (isIssued) {
                                    order.IssuedBy = userid;
                                    order.IssuedDate = DateTime.Now;
                                }

                                db.Entry(order).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                response.Success = true;
                                response.Message = Localization.a_order_RefNo + " {" + order.RefNo + "} " + Localization.a_item_master_Code + " {" + data.ItemMaster + "} deleted successfully!";
                            }
                        } else {
                            response.Success = false;
                            response.Message = "Error! Reservation order details not found!";

                            return response;
                        }
                    } else {
                        // Any Type other than Update, Add or Delete is rejected, but only after
                        // the line checks above have passed.
                        response.Success = false;
                        response.Message = "Error! Update type not found!";

                        return response;
                    }
                } else {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            } catch (Exception e) {
                // Every exception becomes a failed response that names the RefNo and carries the
                // text built by LogHelper.GetExceptionMessage.
                response.Success = false;
                response.Message = Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Marks an order closed once something has been picked, everything picked has been issued,
        /// and no open picking order is still linked to it. Only the order's closed fields change;
        /// its lines are left as they are.
        /// </summary>
        public static async Task<JsonDefaultResponse> Close(CloseReservationOrderFormat data, int userid) {
            var db = new Cyrivel.Data.Model.CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try {
                if (string.IsNullOrEmpty(data.Warehouse)) {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }

                if (string.IsNullOrEmpty(data.Entity)) {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);

                if (entity == null) {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive);

                if (warehouse == null) {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }

                int warehouseId = warehouse.WarehouseId;
                int companyId = warehouse.a_entity.a_entity_group.CompanyId;

                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.WarehouseId == warehouseId && s.IsActive);

                if (order != null) {
                    // Here closed is tested before cancelled, which is the reverse of the order
                    // used in Update.
                    if (order.IsClosed) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed!";

                        return response;
                    }

                    if (order.IsCancelled) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled!";

                        return response;
                    }

                    // If no line has picked anything, the caller is told to cancel instead. An
                    // order with no lines also ends up here, because All on an empty collection is
                    // true.
                    if (order.a_order_detail.All(x => x.PickedQty == 0)) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has not been picked. Please proceed to cancel instead!";

                        return response;
                    }

                    // Every line must have issued exactly what it picked. For example, lines with
                    // picked 5 and issued 5 plus picked 0 and issued 0 pass, while picked 5 with
                    // issued 3 is rejected. Neither test filters lines by IsActive.
                    if (order.a_order_detail.Any(x => x.PickedQty != x.IssuedQty)) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has not been fully issued.";

                        return response;
                    }

                    // Any active picking linked to this order that is neither closed nor cancelled
                    // blocks closing.
                    if (await db.a_picking.AnyAsync(x => x.a_order.OrderId == order.OrderId && x.IsActive && !x.IsClosed && !x.IsCancelled)) {
                        response.Success = false;
                        response.Message = "Error! There is an active picking order associated with the " + Localization.a_order_RefNo + " {" + data.RefNo + "} !";

                        return response;
                    }

                    // The closing user and current time are recorded alongside the flag and saved
                    // in one call.
                    order.IsClosed = true;
                    order.ClosedBy = userid;
                    order.ClosedDate = DateTime.Now;

                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Message = Localization.a_order_RefNo + " {" + order.RefNo + "} closed successfully!";
                } else {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            } catch (Exception e) {
                response.Success = false;
                response.Message = Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Cancels an order that has nothing picked on any active line. It then deactivates the
        /// order's active lines, recording the user and time on each one.
        /// </summary>
        public static async Task<JsonDefaultResponse> Cancel(CancelReservationOrderFormat data, int userid) {
            var db = new Cyrivel.Data.Model.CyrivelDataEntities();
            var response = new JsonDefaultResponse();
            try {
                int warehouseId = 0;

                if (string.IsNullOrEmpty(data.Warehouse)) {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }

                if (string.IsNullOrEmpty(data.Entity)) {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }

                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.Entity && x.IsActive);

                if (entity == null) {
                    response.Success = false;
                    response.Message = "Error! Entity [" + data.Entity + "] not found";
                    return response;
                }

                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.Warehouse && x.EntityId == entity.EntityId && x.IsActive);

                if (warehouse == null) {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + data.Warehouse + "] not found";
                    return response;
                }

                warehouseId = warehouse.WarehouseId;
                int companyId = warehouse.a_entity.a_entity_group.CompanyId;

                var order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.RefNo && s.WarehouseId == warehouseId && s.IsActive);

                if (order != null) {
                    // Closed is tested before cancelled, matching the order used in Close.
                    if (order.IsClosed) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been closed!";

                        return response;
                    }

                    if (order.IsCancelled) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been cancelled!";

                        return response;
                    }

                    // Only active lines count here, so a picked quantity on an inactive line does
                    // not block cancellation.
                    if (order.a_order_detail.Any(x => x.IsActive && x.PickedQty > 0)) {
                        response.Success = false;
                        response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} has been picked. User is not allowed to cancel order!";

                        return response;
                    }

                    order.IsCancelled = true;
                    order.CancelledBy = userid;
                    order.CancelledDate = DateTime.Now;

                    // The order is saved as cancelled before its lines are loaded and deactivated,
                    // and each line is then saved with its own SaveChangesAsync call.
                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    // Lines are deactivated by clearing IsActive rather than deleted, so they stay
                    // in the table with DeactivatedBy and DeactivatedDate filled in.
                    var order_details = await db.a_order_detail.Where(x => x.OrderId == order.OrderId && x.IsActive).ToListAsync();

                    foreach (var order_detail in order_details) {
                        order_detail.IsActive = false;
                        order_detail.DeactivatedBy = userid;
                        order_detail.DeactivatedDate = DateTime.Now;

                        db.Entry(order_detail).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                    }

                    response.Success = true;
                    response.Message = Localization.a_order_RefNo + " {" + order.RefNo + "} cancelled successfully!";
                } else {
                    response.Success = false;
                    response.Message = "Error! " + Localization.a_order_RefNo + " {" + data.RefNo + "} is not found!";
                }
            } catch (Exception e) {
                response.Success = false;
                response.Message = Localization.a_order_RefNo + " {" + data.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return response;
        }

        /// <summary>
        /// Sets ReservedFlag2 and ReservedDatetime2 on every active a_item_serial row whose Serial
        /// appears in serialData, then writes them back in one bulk merge inside a transaction.
        /// Serials with no active row are skipped without error, and Success is true even when
        /// nothing matches.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdateWELVELIA(List<string> serialData, int userid) {
            var db = new Cyrivel.Data.Model.CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try {
                // Dapper runs on the context's own connection, which is disposed when this using
                // block ends.
                using (DbConnection connection = db.Database.Connection) {
                    // Registers ItemSerialId as the identity key for Dapper Plus, which BulkMerge
                    // uses to match rows against the table.
                    DapperPlusManager.Entity<a_item_serial>().Identity(itemSerial => itemSerial.ItemSerialId);

                    var query = @"SELECT * FROM a_item_serial WHERE Serial IN @serial AND IsActive";

                    // Dapper expands the list parameter into the IN clause, one parameter per
                    // serial. While the connection is still closed, Dapper opens it for this query
                    // and closes it again afterwards.
                    var item_serials = await connection.QueryAsync<a_item_serial>(query, new { serial = serialData });

                    var serialList = new List<a_item_serial>();

                    foreach (var serial in serialData) {
                        // Rows are matched back to the input serials by exact string comparison. A
                        // serial listed twice finds the same row object and adds it to serialList
                        // twice.
                        var item_serial = item_serials.FirstOrDefault(x => x.Serial == serial);

                        if (item_serial != null) {
                            item_serial.ReservedFlag2 = true;
                            item_serial.ReservedDatetime2 = DateTime.Now;

                            serialList.Add(item_serial);
                        }
                    }

                    if (serialList.Count > 0) {
                        // The connection is opened explicitly here because BeginTransaction needs
                        // an open connection.
                        await connection.OpenAsync();

                        var transaction = connection.BeginTransaction();

                        try {
                            await transaction.BulkActionAsync(Action => {
                                // BulkMerge updates rows whose identity already exists and inserts
                                // any whose identity does not. Every row here came from the query,
                                // so each carries an ItemSerialId already in the table.
                                Action.BulkMerge(serialList);
                            });

                            transaction.Commit();

                            response.Success = true;
                        } catch (Exception ex) {
                            // A failure in the merge or the commit rolls the transaction back and
                            // returns only the exception message, without a stack trace.
                            transaction.Rollback();

                            response.Success = false;
                            response.Message = ex.Message;
                        }
                    } else {
                        response.Success = true;
                    }
                }
            } catch (Exception e) {
                // Errors outside the transaction, such as from the query, return the stack trace
                // followed by the message.
                response.Success = false;
                response.Message = e.StackTrace + " :" + e.Message;
            }

            return response;
        }
    }
}
