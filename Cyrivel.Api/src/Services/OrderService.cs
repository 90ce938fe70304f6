/*
 * Keeps sales orders from the accounting side in step with the warehouse. Create adds an order
 * with its picking order and lines, Edit rewrites the header and lines, and Cancel deactivates the
 * lines and cancels the open picking orders. Create and Edit validate the whole body through
 * ReadBody before writing; Edit and Cancel first look up the order with FindOpenOrder, which
 * refuses orders that are missing, closed, cancelled or partly picked. All writes happen inside
 * one database transaction per call, with SetHeader, AddLine and Deactivate as the shared steps.
 * Every outcome, including caught exceptions as 500, goes through Answer, which logs the message
 * and wraps it with its status code.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.Ocean;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Services
{
    /// <summary>
    /// Creates, edits and cancels the sales orders that the accounting side (Ocean) sends, as an
    /// a_order with its a_order_detail lines and the picking order that carries them to the floor.
    /// The order type tag ("DistOrder" or "ECommOrder") is kept in a_order.TransferType, which the
    /// issuance reads to post a customer delivery order or a customer invoice back to Ocean.
    /// RefNo is the Ocean sales order number; AcStockID maps to a_item_master.Code, AcStockUOMID to
    /// a_item_uom.Code, AcLocationID to a_warehouse.Code and the line position to LineNo (the ItemNo
    /// posted back).
    /// </summary>
    public class OrderService
    {
        /// <summary>One line of the body with the item master and unit it names.</summary>
        private class OrderLine
        {
            /// <summary>
            /// Position of the line in the body, starting at 1; stored as a_order_detail.LineNo and
            /// used to match lines on Edit.
            /// </summary>
            public int LineNo { get; set; }
            /// <summary>
            /// The raw body line, read later for qty, unit price and remark.
            /// </summary>
            public AcCusSalesOrderD Detail { get; set; }
            public a_item_master ItemMaster { get; set; }
            public a_item_uom ItemUom { get; set; }
        }

        /// <summary>
        /// Refuses an empty reference (400), an active order of the company with the same RefNo
        /// (409) or a bad body (400); otherwise inserts the order, its picking order and its lines
        /// in one transaction and answers 200.
        /// </summary>
        public async Task<IActionResult> Create(JsonOceanPostOrderBody order, LogHelper logger, string orderType, int compId, int userId)
        {
            // Null-conditional, so a missing body or header reaches the empty check below instead
            // of throwing.
            string refNo = order?.DocumentHeader?.AcCusSalesOrderMID;
            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    if (string.IsNullOrEmpty(refNo))
                    {
                        return Answer(logger, compId, "Create", StatusCodes.Status400BadRequest, "Error! AcCusSalesOrderMID cannot be empty!");
                    }
                    // The duplicate check does not look at TransferType, so the same RefNo under
                    // the other tag is refused as well.
                    if (await db.a_order.AnyAsync(s => s.CompanyId == compId && s.RefNo == refNo && s.IsActive))
                    {
                        return Answer(logger, compId, "Create", StatusCodes.Status409Conflict, "Error! Order {" + refNo + "} already exists!");
                    }

                    a_warehouse warehouse = null;
                    List<OrderLine> lines = new List<OrderLine>();
                    // The warehouse comes back through the callback because the method's result is
                    // the error text.
                    string error = await ReadBody(db, order, refNo, lines, w => warehouse = w);
                    if (error != null)
                    {
                        return Answer(logger, compId, "Create", StatusCodes.Status400BadRequest, error);
                    }

                    // If anything below throws, the transaction is disposed without a commit, so
                    // the saved order, picking order and lines are rolled back and the catch
                    // answers 500.
                    using (var transaction = db.Database.BeginTransaction())
                    {
                        // Created already approved and reserved; each line's reserved qty is set
                        // in AddLine.
                        a_order newOrder = new a_order
                        {
                            CompanyId = compId,
                            RefNo = refNo,
                            DocType = JsonDataClass.ReservationOrderType.SalesOrder.ToString(),
                            IsTransfer = false,
                            TransferType = orderType,
                            IsApproved = true,
                            ApprovalBy = userId,
                            ApprovalDate = DateTime.Now,
                            IsReserved = true,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        await SetHeader(db, newOrder, order.DocumentHeader, warehouse);
                        db.a_order.Add(newOrder);
                        // Saved first so the generated OrderId exists for the picking and the lines.
                        await db.SaveChangesAsync();

                        // The picking order carries the sales order's RefNo, which is the
                        // TransactionNo that PickSerialsAsync matches when picking.
                        a_picking picking = new a_picking
                        {
                            WarehouseId = newOrder.WarehouseId,
                            OrderId = newOrder.OrderId,
                            DocType = newOrder.DocType,
                            RefNo = refNo,
                            DeliveryDate = newOrder.DeliveryDate,
                            Remark = newOrder.Remark,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        db.a_picking.Add(picking);
                        await db.SaveChangesAsync();

                        // Lines are added in body order, and each AddLine call saves twice.
                        foreach (OrderLine line in lines)
                        {
                            await AddLine(db, newOrder, picking, line, userId);
                        }

                        transaction.Commit();
                    }

                    return Answer(logger, compId, "Create", StatusCodes.Status200OK, orderType + " {" + refNo + "} created successfully!");
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged, while the answer carries its message text.
                logger.ExceptionLog(compId, "Create", ex);
                return Answer(logger, compId, "Create", StatusCodes.Status500InternalServerError, "Order {" + refNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Replaces the header and lines of the order with the body: line N of the body updates the
        /// active line N, new positions add lines (and picking lines), positions no longer sent are
        /// deactivated. Refused once the order is cancelled, closed or picked.
        /// </summary>
        public async Task<IActionResult> Edit(string refno, JsonOceanPostOrderBody order, LogHelper logger, string orderType, int compId, int userId)
        {
            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A 404 or 409 refusal is returned as it is; Answer has already logged it.
                    var (existing, details, refusal) = await FindOpenOrder(db, refno, orderType, compId, logger, "Edit");
                    if (refusal != null)
                    {
                        return refusal;
                    }

                    a_warehouse warehouse = null;
                    List<OrderLine> lines = new List<OrderLine>();
                    // The whole body is checked before any change, so a bad line leaves the order
                    // untouched.
                    string error = await ReadBody(db, order, refno, lines, w => warehouse = w);
                    if (error != null)
                    {
                        return Answer(logger, compId, "Edit", StatusCodes.Status400BadRequest, error);
                    }

                    using (var transaction = db.Database.BeginTransaction())
                    {
                        await SetHeader(db, existing, order.DocumentHeader, warehouse);
                        existing.UpdatedBy = userId;
                        existing.UpdatedDate = DateTime.Now;

                        // Only the first open picking order receives the header; new lines below
                        // are attached to it, and none is attached when it is null.
                        a_picking picking = await db.a_picking.FirstOrDefaultAsync(s => s.OrderId == existing.OrderId && s.IsActive && !s.IsCancelled && !s.IsClosed);
                        if (picking != null)
                        {
                            picking.WarehouseId = existing.WarehouseId;
                            picking.DeliveryDate = existing.DeliveryDate;
                            picking.Remark = existing.Remark;
                            picking.UpdatedBy = userId;
                            picking.UpdatedDate = DateTime.Now;
                        }
                        await db.SaveChangesAsync();

                        foreach (OrderLine line in lines)
                        {
                            // Matching is by position: body line N rewrites the active line
                            // numbered N whatever its item, so swapping two lines in the body
                            // changes both items in place.
                            a_order_detail detail = details.FirstOrDefault(s => s.LineNo == line.LineNo);
                            if (detail == null)
                            {
                                // A position with no active line (a body growing from 2 to 3
                                // lines) adds an order line, plus a picking line when an open
                                // picking order exists.
                                await AddLine(db, existing, picking, line, userId);
                                continue;
                            }
                            detail.ItemMasterId = line.ItemMaster.ItemMasterId;
                            detail.ItemUomId = line.ItemUom.ItemUomId;
                            detail.Qty = (decimal)line.Detail.ItemQuantity;
                            // The reserved qty follows the new qty, as in Create.
                            detail.ReservedQty = detail.Qty;
                            detail.UnitPrice = line.Detail.ItemUnitPrice;
                            detail.Remark = line.Detail.ItemRemark1;
                            detail.UpdatedBy = userId;
                            detail.UpdatedDate = DateTime.Now;
                            // Every active picking line of this order line takes the new qty, not
                            // only those of the open picking order found above.
                            foreach (a_picking_detail pickingDetail in await db.a_picking_detail.Where(s => s.OrderDetailId == detail.OrderDetailId && s.IsActive).ToListAsync())
                            {
                                pickingDetail.Qty = detail.Qty;
                                pickingDetail.UpdatedBy = userId;
                                pickingDetail.UpdatedDate = DateTime.Now;
                            }
                        }

                        // Lines the body no longer sends are deactivated with their picking lines.
                        foreach (a_order_detail detail in details.Where(s => s.LineNo > lines.Count))
                        {
                            await Deactivate(db, detail, userId);
                        }
                        // One save writes the line updates and deactivations; lines added by
                        // AddLine were saved already.
                        await db.SaveChangesAsync();

                        transaction.Commit();
                    }

                    return Answer(logger, compId, "Edit", StatusCodes.Status200OK, orderType + " {" + refno + "} updated successfully!");
                }
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, "Edit", ex);
                return Answer(logger, compId, "Edit", StatusCodes.Status500InternalServerError, "Order {" + refno + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Cancels the order, deactivates its lines and cancels its open picking orders. Refused once
        /// the order is cancelled, closed or picked. IsCredit only says whether the accounting side
        /// cancels the order by a credit (note); it is kept as the order's cancel reason.
        /// </summary>
        public async Task<IActionResult> Cancel(string refno, bool IsCredit, LogHelper logger, string orderType, int compId, int userId)
        {
            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var (existing, details, refusal) = await FindOpenOrder(db, refno, orderType, compId, logger, "Cancel");
                    if (refusal != null)
                    {
                        return refusal;
                    }

                    using (var transaction = db.Database.BeginTransaction())
                    {
                        existing.IsCancelled = true;
                        existing.CancelledBy = userId;
                        existing.CancelledDate = DateTime.Now;
                        // The reason depends on IsCredit and is copied onto the cancelled picking
                        // orders below.
                        existing.Reason = IsCredit ? "Cancelled by credit" : "Cancelled";

                        // Every active line is deactivated together with its active picking lines.
                        foreach (a_order_detail detail in details)
                        {
                            await Deactivate(db, detail, userId);
                        }

                        // Only open picking orders are cancelled; closed or already cancelled ones
                        // keep their state.
                        foreach (a_picking picking in await db.a_picking.Where(s => s.OrderId == existing.OrderId && s.IsActive && !s.IsCancelled && !s.IsClosed).ToListAsync())
                        {
                            picking.IsCancelled = true;
                            picking.CancelledBy = userId;
                            picking.CancelledDate = DateTime.Now;
                            picking.Reason = existing.Reason;
                        }
                        await db.SaveChangesAsync();

                        transaction.Commit();
                    }

                    return Answer(logger, compId, "Cancel", StatusCodes.Status200OK, orderType + " {" + refno + "} cancelled successfully" + (IsCredit ? " by credit!" : "!"));
                }
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, "Cancel", ex);
                return Answer(logger, compId, "Cancel", StatusCodes.Status500InternalServerError, "Order {" + refno + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Checks the body and finds its warehouse, item masters and units; returns the first error,
        /// or null with the lines numbered 1, 2, ... in the order they are sent.
        /// </summary>
        private static async Task<string> ReadBody(CyrivelDataEntities db, JsonOceanPostOrderBody order, string refNo, List<OrderLine> lines, Action<a_warehouse> setWarehouse)
        {
            // Checks run in order and the first failure is returned; lines may be partly filled by
            // then, and callers return at once on an error.
            if (order == null || order.DocumentHeader == null)
            {
                return "Error! DocumentHeader cannot be empty!";
            }
            if (order.DocumentDetails == null || !order.DocumentDetails.Any())
            {
                return "Error! Order {" + refNo + "} details cannot be empty!";
            }
            string locationId = order.DocumentHeader.AcLocationID;
            if (string.IsNullOrEmpty(locationId))
            {
                return "Error! AcLocationID cannot be empty!";
            }
            // The warehouse is matched by its Code among active warehouses.
            a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == locationId && s.IsActive);
            if (warehouse == null)
            {
                return "Error! Warehouse[" + locationId + "] not exist!";
            }
            setWarehouse(warehouse);

            // Numbering follows body order starting at 1, so LineNo equals the position.
            int lineNo = 1;
            foreach (AcCusSalesOrderD detail in order.DocumentDetails)
            {
                string stockId = detail.AcStockID;
                string uomId = detail.AcStockUOMID;
                if (string.IsNullOrEmpty(stockId))
                {
                    return "Error! Line " + lineNo + ": AcStockID cannot be empty!";
                }
                // A zero or negative ItemQuantity is refused; the quantity is converted to decimal
                // when it is written.
                if (detail.ItemQuantity <= 0)
                {
                    return "Error! Line " + lineNo + ": ItemQuantity must be larger than 0!";
                }
                a_item_master itemMaster = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == stockId && s.IsActive);
                if (itemMaster == null)
                {
                    return "Error! Line " + lineNo + ": SKU[" + stockId + "] not exist!";
                }
                // Without a unit code the first active unit of the item is taken; with one, it
                // must match an active unit of that item.
                a_item_uom itemUom = string.IsNullOrEmpty(uomId)
                    ? await db.a_item_uom.FirstOrDefaultAsync(s => s.ItemMasterId == itemMaster.ItemMasterId && s.IsActive)
                    : await db.a_item_uom.FirstOrDefaultAsync(s => s.ItemMasterId == itemMaster.ItemMasterId && s.Code == uomId && s.IsActive);
                if (itemUom == null)
                {
                    // With an empty unit code the message shows empty brackets, "UOM[]".
                    return "Error! Line " + lineNo + ": UOM[" + uomId + "] of SKU[" + stockId + "] not exist!";
                }
                lines.Add(new OrderLine { LineNo = lineNo, Detail = detail, ItemMaster = itemMaster, ItemUom = itemUom });
                lineNo++;
            }
            // Null means success, and lines then holds one entry per body line.
            return null;
        }

        /// <summary>The header fields the order keeps: warehouse, customer (by code), delivery date and remark.</summary>
        private static async Task SetHeader(CyrivelDataEntities db, a_order order, JsonOceanGetCustomerSalesOrdersSalesOrderDocumentHeaderBody header, a_warehouse warehouse)
        {
            order.WarehouseId = warehouse.WarehouseId;
            // Formatted with the invariant culture so the customer code does not depend on the
            // server's culture.
            string customerCode = header.AcCustomerID.ToString(CultureInfo.InvariantCulture);
            a_customer customer = await db.a_customer.FirstOrDefaultAsync(s => s.Code == customerCode && s.CompanyId == order.CompanyId && s.IsActive);
            // An unknown customer leaves CustomerId null instead of refusing the order.
            order.CustomerId = customer?.CustomerId;
            order.DeliveryDate2 = header.DeliveryDate;
            // The raw text is kept in DeliveryDate2; DeliveryDate gets the invariant parse, or
            // null when the text does not parse.
            order.DeliveryDate = DateTime.TryParse(header.DeliveryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime deliveryDate) ? deliveryDate : null;
            order.Remark = header.DocumentRemark;
        }

        /// <summary>
        /// Inserts an order line for the body position and, when a picking order is given, a
        /// picking line with the same qty; order.OrderId must already be saved.
        /// </summary>
        private static async Task AddLine(CyrivelDataEntities db, a_order order, a_picking picking, OrderLine line, int userId)
        {
            a_order_detail detail = new a_order_detail
            {
                OrderId = order.OrderId,
                LineNo = line.LineNo,
                ItemMasterId = line.ItemMaster.ItemMasterId,
                ItemUomId = line.ItemUom.ItemUomId,
                Qty = (decimal)line.Detail.ItemQuantity,
                ReservedQty = (decimal)line.Detail.ItemQuantity,
                UnitPrice = line.Detail.ItemUnitPrice,
                Remark = line.Detail.ItemRemark1,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now
            };
            db.a_order_detail.Add(detail);
            // Saved so OrderDetailId is set before the picking line refers to it.
            await db.SaveChangesAsync();

            // Edit passes null when there is no open picking order, and the order line is then
            // added alone.
            if (picking != null)
            {
                db.a_picking_detail.Add(new a_picking_detail
                {
                    PickingId = picking.PickingId,
                    OrderDetailId = detail.OrderDetailId,
                    Qty = detail.Qty,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                });
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Marks the order line and its active picking lines inactive without saving; the caller's
        /// SaveChangesAsync writes them.
        /// </summary>
        private static async Task Deactivate(CyrivelDataEntities db, a_order_detail detail, int userId)
        {
            detail.IsActive = false;
            detail.DeactivatedBy = userId;
            detail.DeactivatedDate = DateTime.Now;
            foreach (a_picking_detail pickingDetail in await db.a_picking_detail.Where(s => s.OrderDetailId == detail.OrderDetailId && s.IsActive).ToListAsync())
            {
                pickingDetail.IsActive = false;
                pickingDetail.DeactivatedBy = userId;
                pickingDetail.DeactivatedDate = DateTime.Now;
            }
        }

        /// <summary>
        /// The active order of the tag with its active lines, or the refusal: 404 when there is none,
        /// 409 once it is closed, cancelled or (partly) picked.
        /// </summary>
        private static async Task<(a_order Order, List<a_order_detail> Details, IActionResult Refusal)> FindOpenOrder(CyrivelDataEntities db, string refNo, string orderType, int compId, LogHelper logger, string operation)
        {
            // The tag must match as well, so the same RefNo under the other tag answers 404.
            a_order order = await db.a_order.FirstOrDefaultAsync(s => s.CompanyId == compId && s.RefNo == refNo && s.TransferType == orderType && s.IsActive);
            if (order == null)
            {
                return (null, null, Answer(logger, compId, operation, StatusCodes.Status404NotFound, "Error! " + orderType + " {" + refNo + "} is not found!"));
            }
            // Only active lines are checked and returned, so deactivated lines stay out of edits
            // and cancels.
            List<a_order_detail> details = await db.a_order_detail.Where(s => s.OrderId == order.OrderId && s.IsActive).ToListAsync();
            // The first matching state wins: closed, then cancelled, then picked. Any active line
            // with PickedQty above zero counts as picked, so 1 of 10 picked blocks both edit and
            // cancel.
            string state = order.IsClosed ? "has been closed!"
                : order.IsCancelled ? "has been cancelled!"
                : order.IsPicked || details.Any(s => s.PickedQty > 0) ? "has been picked. User is not allowed to change the order!"
                : null;
            // The order and its lines come back even with a refusal; callers check the refusal
            // first.
            return (order, details, state == null ? null : Answer(logger, compId, operation, StatusCodes.Status409Conflict, "Error! Order {" + refNo + "} " + state));
        }

        private static IActionResult Answer(LogHelper logger, int compId, string operation, int statusCode, string message)
        {
            logger.Log(compId, operation, message);
            // Success is true only for 200; every other code answers Success false with the same
            // message that was logged.
            return new ObjectResult(new JsonResponse { Success = statusCode == StatusCodes.Status200OK, Message = message }) { StatusCode = statusCode };
        }
    }
}
