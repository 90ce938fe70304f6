using Cyrivel.Core.Helpers;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Cyrivel.Sync.Helpers;
using JsonDataClass;
using JsonDataClass.Garvonia;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {

        /// <summary>
        /// Cancels a sales order and, when one exists, the transfer order converted from it.
        /// Refuses closed, cancelled or already picked orders, and returns a success flag with a
        /// message instead of throwing.
        /// </summary>
        public static async Task<JsonDefaultResponse> CancelSalesOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                // Only active, non-transfer orders qualify. A transfer order with the same RefNo
                // is never treated as the sales order.
                a_order order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_soid && s.IsActive && !s.IsTransfer);
                // The converted transfer is matched by the RefNo CreateSalesOrder gives it,
                // location + "/" + ns_soid, so another order's transfer whose RefNo merely
                // contains the id is neither checked nor cancelled.
                a_order converted_order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo.EndsWith("/" + data.ns_soid) && s.IsTransfer && s.IsActive && s.TransferType == "IsConverted");

                if (order != null)
                {
                    // The checks run in order: closed, then cancelled, then picked. An order that
                    // is both closed and cancelled reports "closed".
                    if (order.IsClosed)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Sales Order {" + data.ns_soid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Sales Order {" + data.ns_soid + "} has been cancelled!";
                    }
                    else if (order.a_order_detail.Any(x => x.IsActive && x.PickedQty > 0))
                    {
                        resp.Success = false;
                        resp.Message = "Error! Sales Order {" + data.ns_soid + "} has been picked. User is not allowed to cancel order!";
                    }
                    else
                    {
                        // The converted transfer is checked before anything is saved. If it was
                        // picked, the jump below leaves both orders untouched.
                        if (converted_order != null)
                        {
                            if (converted_order.a_order_detail.Any(x => x.IsActive && x.PickedQty > 0))
                            {
                                resp.Success = false;
                                resp.Message = "Error! Sales Order {" + data.ns_soid + "} has been picked. User is not allowed to cancel order!";

                                // Jumps straight to the return and past the catch block, keeping
                                // the refusal message set just above.
                                goto skip;
                            }
                        }

                        // The header is saved before its details. Each SaveChangesAsync commits on
                        // its own, so an exception partway through leaves the order cancelled with
                        // some lines still active.
                        order.IsCancelled = true;
                        order.CancelledBy = userId;
                        order.CancelledDate = DateTime.Now;

                        db.Entry(order).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        // Deactivate all order details
                        List<a_order_detail> od = order.a_order_detail.Where(x => x.IsActive).ToList();
                        foreach (a_order_detail d in od)
                        {
                            d.IsActive = false;
                            d.DeactivatedBy = userId;
                            d.DeactivatedDate = DateTime.Now;

                            db.Entry(d).State = EntityState.Modified;
                            await db.SaveChangesAsync();
                        }

                        // update and deactivate converted order delivery order
                        if (converted_order != null)
                        {
                            converted_order.IsCancelled = true;
                            converted_order.CancelledBy = userId;
                            converted_order.CancelledDate = DateTime.Now;

                            db.Entry(converted_order).State = EntityState.Modified;
                            await db.SaveChangesAsync();

                            od = converted_order.a_order_detail.Where(x => x.IsActive).ToList();
                            foreach (a_order_detail d in od)
                            {
                                d.IsActive = false;
                                d.DeactivatedBy = userId;
                                d.DeactivatedDate = DateTime.Now;

                                db.Entry(d).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                            }
                        }

                        resp.Success = true;
                        // The success message uses the stored RefNo. Error messages echo the
                        // incoming ns_soid instead.
                        resp.Message = "Sales Order {" + order.RefNo + "} cancelled successfully!";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Sales Order {" + data.ns_soid + "} is not found!";

                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Sales Order {" + data.ns_soid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

        skip:
            return resp;
        }


        /// <summary>
        /// Closes a sales order and its converted transfer once every line is fully issued. Open
        /// pickings of both are also closed.
        /// </summary>
        public static async Task<JsonDefaultResponse> CloseSalesOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                a_order order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_soid && s.IsActive && !s.IsTransfer);
                a_order converted_order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo.EndsWith("/" + data.ns_soid) && s.IsTransfer && s.IsActive && s.TransferType == "IsConverted");

                if (order != null)
                {
                    if (order.IsClosed)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Sales Order {" + data.ns_soid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Sales Order {" + data.ns_soid + "} has been cancelled!";
                    }
                    else if (order.a_order_detail.Any(x => x.PickedQty != x.IssuedQty))
                    {
                        resp.Success = false;
                        resp.Message = "Error! Sales Order {" + data.ns_soid + "} has not been fully issued.";
                    }
                    else
                    {
                        if (converted_order != null) {
                            // The converted transfer must meet the same picked-equals-issued rule.
                            // Otherwise the jump below leaves both orders open.
                            if (converted_order.a_order_detail.Any(x => x.PickedQty != x.IssuedQty))
                            {
                                resp.Success = false;
                                resp.Message = "Error! Sales Order {" + data.ns_soid + "} has not been fully issued.";

                                goto skip;
                            }
                        }

                        // The order is closed and saved before its pickings. A failure in the
                        // picking loop leaves the order closed with some pickings still open.
                        order.IsClosed = true;
                        order.ClosedBy = userId;
                        order.ClosedDate = DateTime.Now;
                        
                        db.Entry(order).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        //Close all related picking
                        List<a_picking> pickings_to_close = order.a_picking.Where(s => s.IsActive && !s.IsPicked && !s.IsIssued).ToList();
                        foreach (a_picking k in pickings_to_close)
                        {
                            k.IsClosed = true;
                            k.ClosedBy = userId;
                            k.ClosedDate = DateTime.Now;

                            db.Entry(k).State = EntityState.Modified;
                            await db.SaveChangesAsync();
                        }

                        // The converted transfer and its open pickings are closed the same way,
                        // after the sales order.
                        if (converted_order != null)
                        {
                            converted_order.IsClosed = true;
                            converted_order.ClosedBy = userId;
                            converted_order.ClosedDate = DateTime.Now;

                            db.Entry(converted_order).State = EntityState.Modified;
                            await db.SaveChangesAsync();

                            //Close all related picking
                            pickings_to_close = converted_order.a_picking.Where(s => s.IsActive && !s.IsPicked && !s.IsIssued).ToList();
                            foreach (a_picking k in pickings_to_close)
                            {
                                k.IsClosed = true;
                                k.ClosedBy = userId;
                                k.ClosedDate = DateTime.Now;

                                db.Entry(k).State = EntityState.Modified;
                                await db.SaveChangesAsync();
                            }
                        }

                        resp.Success = true;
                        resp.Message = "Sales Order {" + order.RefNo + "} closed successfully!";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Sales Order {" + data.ns_soid + "} is not found!";

                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Error! Sales Order {" + data.ns_soid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

        skip:
            return resp;
        }

        // An older copy of UpdateSalesOrder (it creates a new order); the built one is in OracleNetSuiteAPI.UpdateSalesOrder.cs.
#if OTHER_MODEL_VERSION
        /// <summary>
        /// Creates an order with one picking and one picking line per item from the incoming
        /// payload. Item masters missing from the system are created on the way. An "Internal"
        /// so_type makes a transfer order between two warehouses; any other type makes a delivery
        /// order.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdateSalesOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                var error = 0;

                // The validation is an else-if chain, so only the first failing branch runs. When
                // so_type is "Internal", the location branch is taken only when a location is
                // missing; otherwise the remaining checks follow.
                if (string.IsNullOrEmpty(data.ns_soid))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order Ref No cannot be empty!";

                    goto skip;
                }
                else if (data.so_type == "Internal" && (string.IsNullOrEmpty(data.from_location) || string.IsNullOrEmpty(data.to_location)))
                {
                    if (string.IsNullOrEmpty(data.from_location))
                    {
                        resp.Success = false;
                        resp.Message = "Error!  From Location cannot be empty!";

                        goto skip;
                    }
                    else if (string.IsNullOrEmpty(data.to_location))
                    {
                        resp.Success = false;
                        resp.Message = "Error!  To Location cannot be empty!";

                        goto skip;
                    }
                }
                else if (data.ns_soid.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order Ref No cannot be more than 50 characters!";

                    goto skip;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order details cannot be empty!";

                    goto skip;
                }
                else
                {
                    // Warehouses are looked up by Code and must be active. The from and to codes
                    // must differ, compared as exact strings.
                    bool any_from_warehouse = false;
                    bool any_to_warehouse = false;
                    if (data.so_type == "Internal")
                    {
                        any_from_warehouse = await db.a_warehouse.AnyAsync(x => x.Code == data.from_location && x.IsActive);
                        any_to_warehouse = await db.a_warehouse.AnyAsync(x => x.Code == data.to_location && x.IsActive);

                        // The message is set here and the failure flag below. When both codes are
                        // missing, only the From Location message is reported.
                        if (!any_from_warehouse)
                            resp.Message = "Error!  From Location not found in system!";
                        else if (!any_to_warehouse)
                            resp.Message = "Error!  To Location not found in system!";

                        if (!any_from_warehouse || !any_to_warehouse)
                        {
                            resp.Success = false;
                            error += 1;

                            goto skip;
                        } else if (data.from_location == data.to_location)
                        {
                            resp.Success = false;
                            resp.Message = "Error! To Location cannot be similar to From Location !";
                            error += 1;

                            goto skip;
                        }
                    }

                    // Item checks stop at the first bad line. Items earlier in the list may
                    // already have had a missing item master created by then.
                    foreach (OrderDetailsFormat details in data.items)
                    {
                        if (string.IsNullOrEmpty(details.name))
                        {
                            resp.Success = false;
                            resp.Message = "Error!  Item SKU cannot be empty!";
                            error += 1;

                            goto skip;
                        }

                        // Zero is refused as well as negatives, so every line carries a positive
                        // quantity.
                        if (details.qty <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "Error!  Item Qty cannot be less than 0!";
                            error += 1;

                            goto skip;
                        }

                        //  find or create item master when not found.
                        bool any_item_master = await db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive);
                        if (any_item_master == false)
                        {
                            resp.Success = false;

                            // The item master is created inside the validation loop, before the
                            // order exists. It stays in place even when a later line fails
                            // validation.
                            await CreateItemMaster(compId, userId, db, resp, error, details.name);
                        }
                    }
                }
                
                // An "Internal" order goes from from_location to to_location; any other order is
                // made in its location, and only the target warehouse stays null.
                a_warehouse warehouse = null;
                a_warehouse targetWarehouse = null;
                if (data.so_type == "Internal")
                {
                    warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.from_location && x.IsActive);
                    targetWarehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.to_location && x.IsActive);
                }
                else
                    warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive);

                string order_number = data.ns_soid;

                try
                {
                    // DocType is DeliveryOrder by default and TransferOrder for "Internal". The
                    // picking and picking-line conditions below test these same two strings.
                    string orderType = ReservationOrderType.DeliveryOrder.ToString();
                    if (data.so_type == "Internal")
                        orderType = ReservationOrderType.TransferOrder.ToString();

                    // Save the order
                    a_order order = new a_order();
                    order.CompanyId = compId;
                    order.WarehouseId = warehouse.WarehouseId;
                    order.RefNo = order_number;
                    order.DocType = orderType;
                    order.CustomerId = null;
                    order.VendorId = null;
                    order.AreaId = null;
                    order.IsTransfer = (data.so_type == "Internal");
                    order.TargetOrderNo = null;
                    order.PickerUserId = null;
                    // Orders arrive pre-approved and are stamped with the calling user and the
                    // current local time.
                    order.IsApproved = true;
                    order.ApprovalBy = userId;
                    order.ApprovalDate = DateTime.Now;

                    // DestinationWarehouseId is set only for internal transfers that have a
                    // resolved target warehouse.
                    if (data.so_type == "Internal" && targetWarehouse != null)
                        order.DestinationWarehouseId = targetWarehouse.WarehouseId;

                    order.Remark = data.memo;
                    order.IsActive = true;
                    order.CreatedBy = userId;
                    order.CreatedDate = DateTime.Now;

                    db.a_order.Add(order);
                    // The order is saved first so that its generated OrderId exists for the
                    // history, picking and detail rows that reference it.
                    await db.SaveChangesAsync();

                    //Save Order History
                    if (data.so_type == "Internal")
                    {
                        // History is recorded only for internal transfers. Its result is not
                        // checked, so a false return does not stop the order.
                        bool result = await SaveOrderHistory(userId, db, warehouse, order, ReservationTransactionType.Created);
                    }

                    //Create Picking Order
                    a_picking picking_order = new a_picking();
                    // The picking header is created and saved only for the two DocTypes above. Its
                    // generated PickingId is then used by every picking line.
                    if (order.DocType == ReservationOrderType.DeliveryOrder.ToString() ||
                        order.DocType == ReservationOrderType.TransferOrder.ToString())
                    {
                        picking_order.WarehouseId = order.WarehouseId;
                        picking_order.OrderId = order.OrderId;
                        picking_order.RefNo = order_number;
                        picking_order.DocType = orderType;
                        picking_order.AreaId = null;
                        picking_order.PickerUserId = null;
                        picking_order.Remark = data.memo;
                        picking_order.IsActive = true;
                        picking_order.CreatedBy = userId;
                        picking_order.CreatedDate = DateTime.Now;

                        db.a_picking.Add(picking_order);
                        await db.SaveChangesAsync();
                    }

                    // LineNo starts at 1 and follows the order of items in the payload.
                    int counter = 1;
                    foreach (OrderDetailsFormat details in data.items)
                    {
                        // find item master
                        a_item_master item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);

                        // find item master uom
                        a_item_uom item_master_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        // save the order details
                        a_order_detail order_details = new a_order_detail();
                        order_details.OrderId = order.OrderId;
                        order_details.LineNo = counter;
                        order_details.ItemMasterId = item_master.ItemMasterId;
                        order_details.ItemUomId = item_master_uom.ItemUomId;
                        order_details.Qty = details.qty;
                        // The full ordered quantity is reserved at creation. Picking lines below
                        // carry the same quantity.
                        order_details.ReservedQty = details.qty;
                        order_details.IsActive = true;
                        order_details.CreatedBy = userId;
                        order_details.CreatedDate = DateTime.Now;
                        db.a_order_detail.Add(order_details);
                        // Each detail is saved on its own so that OrderDetailId is available for
                        // the picking line that follows.
                        await db.SaveChangesAsync();

                        counter++;

                        // save picking order
                        if ((order.DocType == ReservationOrderType.DeliveryOrder.ToString() ||
                            order.DocType == ReservationOrderType.TransferOrder.ToString()) && picking_order != null)
                        {
                            a_picking_detail p = new a_picking_detail();

                            p.PickingId = picking_order.PickingId;
                            p.OrderDetailId = order_details.OrderDetailId;
                            p.Qty = details.qty;
                            p.IsActive = true;
                            p.CreatedBy = userId;
                            p.CreatedDate = DateTime.Now;
                            db.a_picking_detail.Add(p);
                            await db.SaveChangesAsync();
                        }
                    }

                    resp.Success = true;
                    resp.Message = "Sales Order {" + order_number + "} created successfully!";
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = "Sales Order {" + order_number + "} hit an exception error - " + ex.GetExceptionMessage();
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Sales Order Ref No {" + data.ns_soid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

        skip:
            return resp;
        }
#endif

        /// <summary>
        /// Same flow as UpdateSalesOrder, except that non-internal orders get DocType SalesOrder
        /// instead of DeliveryOrder. The picking conditions test SalesOrder and TransferOrder to
        /// match.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdateSalesOrder2(OrderFormat data, int compId, int userId)
        {

            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                var error = 0;

                // Validation runs as a single else-if chain. For "Internal" orders, the location
                // branch is taken only when a location is missing.
                if (string.IsNullOrEmpty(data.ns_soid))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order Ref No cannot be empty!";

                    goto skip;
                }
                else if (data.so_type == "Internal" && (string.IsNullOrEmpty(data.from_location) || string.IsNullOrEmpty(data.to_location)))
                {
                    if (string.IsNullOrEmpty(data.from_location))
                    {
                        resp.Success = false;
                        resp.Message = "Error!  From Location cannot be empty!";

                        goto skip;
                    }
                    else if (string.IsNullOrEmpty(data.to_location))
                    {
                        resp.Success = false;
                        resp.Message = "Error!  To Location cannot be empty!";

                        goto skip;
                    }
                }
                else if (data.ns_soid.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order Ref No cannot be more than 50 characters!";

                    goto skip;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order details cannot be empty!";

                    goto skip;
                }
                else
                {
                    bool any_from_warehouse = false;
                    bool any_to_warehouse = false;
                    if (data.so_type == "Internal")
                    {
                        any_from_warehouse = await db.a_warehouse.AnyAsync(x => x.Code == data.from_location && x.IsActive);
                        any_to_warehouse = await db.a_warehouse.AnyAsync(x => x.Code == data.to_location && x.IsActive);

                        // Only one missing-warehouse message is kept. From Location takes priority
                        // over To Location.
                        if (!any_from_warehouse)
                            resp.Message = "Error!  From Location not found in system!";
                        else if (!any_to_warehouse)
                            resp.Message = "Error!  To Location not found in system!";

                        if (!any_from_warehouse || !any_to_warehouse)
                        {
                            resp.Success = false;
                            error += 1;

                            goto skip;
                        }
                        else if (data.from_location == data.to_location)
                        {
                            resp.Success = false;
                            resp.Message = "Error! To Location cannot be similar to From Location !";
                            error += 1;

                            goto skip;
                        }
                    }

                    // Stops at the first invalid line. Item masters created for earlier lines stay
                    // in place.
                    foreach (OrderDetailsFormat details in data.items)
                    {
                        if (string.IsNullOrEmpty(details.name))
                        {
                            resp.Success = false;
                            resp.Message = "Error!  Item SKU cannot be empty!";

                            error += 1;

                            goto skip;
                        }

                        if (details.qty <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "Error!  Item Qty cannot be less than 0!";

                            error += 1;

                            goto skip;
                        }

                        //  find or create item master when not found.
                        bool any_item_master = await db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive);
                        if (any_item_master == false)
                        {
                            resp.Success = false;

                            // The missing item master is created now so that the lookup in the
                            // detail loop finds it by Code.
                            if ((await CreateItemMaster(compId, userId, db, resp, error, details.name)).Item2 != 0)
                                goto skip;
                        }
                    }
                }

                a_warehouse warehouse = null;
                a_warehouse targetWarehouse = null;
                if (data.so_type == "Internal")
                {
                    warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.from_location && x.IsActive);
                    targetWarehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.to_location && x.IsActive);
                }
                else
                    warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive);

                string order_number = data.ns_soid;

                var transaction = db.Database.BeginTransaction();
                try
                {
                    // SalesOrder is the default type here. Internal orders switch to TransferOrder
                    // and get IsTransfer true below.
                    string orderType = ReservationOrderType.SalesOrder.ToString();
                    if (data.so_type == "Internal")
                        orderType = ReservationOrderType.TransferOrder.ToString();

                    // Save the order
                    a_order order = new a_order();
                    order.CompanyId = compId;
                    order.WarehouseId = warehouse.WarehouseId;
                    order.RefNo = order_number;
                    order.DocType = orderType;
                    order.CustomerId = null;
                    order.VendorId = null;
                    order.AreaId = null;
                    order.IsTransfer = (data.so_type == "Internal");
                    order.TargetOrderNo = null;
                    order.PickerUserId = null;
                    order.IsApproved = true;
                    order.ApprovalBy = userId;
                    order.ApprovalDate = DateTime.Now;

                    if (data.so_type == "Internal" && targetWarehouse != null)
                        order.DestinationWarehouseId = targetWarehouse.WarehouseId;

                    order.Remark = data.memo;
                    order.IsActive = true;
                    order.CreatedBy = userId;
                    order.CreatedDate = DateTime.Now;

                    db.a_order.Add(order);
                    // The saved header supplies the OrderId used by history, picking and detail
                    // rows.
                    await db.SaveChangesAsync();

                    //Save Order History
                    if (data.so_type == "Internal")
                    {
                        bool result = await SaveOrderHistory(userId, db, warehouse, order, ReservationTransactionType.Created);
                    }

                    //Create Picking Order
                    a_picking picking_order = new a_picking();
                    // A picking is created for both types this method can produce. The header is
                    // saved first for its PickingId.
                    if (order.DocType == ReservationOrderType.SalesOrder.ToString() ||
                        order.DocType == ReservationOrderType.TransferOrder.ToString())
                    {
                        picking_order.WarehouseId = order.WarehouseId;
                        picking_order.OrderId = order.OrderId;
                        picking_order.RefNo = order_number;
                        picking_order.DocType = orderType;
                        picking_order.AreaId = null;
                        picking_order.PickerUserId = null;
                        picking_order.Remark = data.memo;
                        picking_order.IsActive = true;
                        picking_order.CreatedBy = userId;
                        picking_order.CreatedDate = DateTime.Now;

                        db.a_picking.Add(picking_order);
                        await db.SaveChangesAsync();
                    }

                    // Line numbers are consecutive from 1 in payload order.
                    int counter = 1;
                    foreach (OrderDetailsFormat details in data.items)
                    {
                        // find item master
                        a_item_master item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);

                        // find item master uom
                        a_item_uom item_master_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        // save the order details
                        a_order_detail order_details = new a_order_detail();
                        order_details.OrderId = order.OrderId;
                        order_details.LineNo = counter;
                        order_details.ItemMasterId = item_master.ItemMasterId;
                        order_details.ItemUomId = item_master_uom.ItemUomId;
                        order_details.Qty = details.qty;
                        order_details.ReservedQty = details.qty;
                        order_details.IsActive = true;
                        order_details.CreatedBy = userId;
                        order_details.CreatedDate = DateTime.Now;
                        db.a_order_detail.Add(order_details);
                        // The detail is saved immediately to obtain OrderDetailId for the picking
                        // line.
                        await db.SaveChangesAsync();

                        counter++;

                        // save picking order
                        if ((order.DocType == ReservationOrderType.SalesOrder.ToString() ||
                            order.DocType == ReservationOrderType.TransferOrder.ToString()) && picking_order != null)
                        {
                            a_picking_detail p = new a_picking_detail();
                            p.PickingId = picking_order.PickingId;
                            p.OrderDetailId = order_details.OrderDetailId;
                            p.Qty = details.qty;
                            p.IsActive = true;
                            p.CreatedBy = userId;
                            p.CreatedDate = DateTime.Now;
                            db.a_picking_detail.Add(p);
                            await db.SaveChangesAsync();
                        }
                    }

                    transaction.Commit();
                    resp.Success = true;
                    resp.Message = "Sales Order {" + order_number + "} created successfully!";
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    resp.Success = false;
                    resp.Message = "Sales Order {" + order_number + "} hit an exception error - " + ex.GetExceptionMessage();
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Sales Order Ref No {" + data.ns_soid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

        skip:
            return resp;
        }

        /// <summary>
        /// Creates a transfer order from ns_toid. Unlike the update methods, it collects validation
        /// errors first and refuses the whole request before writing any order rows.
        /// </summary>
        public static async Task<JsonDefaultResponse> CreateTransferOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                var error = 0;

                // ns_toid must be present and at most 50 characters, and both locations must be
                // given. Only the first failing branch of this chain sets the message.
                if (string.IsNullOrEmpty(data.ns_toid))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Transfer Order Ref No cannot be empty!";

                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.from_location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  From Location cannot be empty!";

                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.to_location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  To Location cannot be empty!";

                    error += 1;
                }
                else if (data.ns_toid.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Transfer Order Ref No cannot be more than 50 characters!";

                    error += 1;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Transfer Order details cannot be empty!";

                    error += 1;
                }
                else
                {
                    // Both location codes must match active warehouses and must differ from each
                    // other.
                    bool any_from_warehouse = await db.a_warehouse.AnyAsync(x => x.Code == data.from_location && x.IsActive);
                    bool any_to_warehouse = await db.a_warehouse.AnyAsync(x => x.Code == data.to_location && x.IsActive);

                    if (!any_from_warehouse)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  From Location not found in system!";

                        error += 1;
                    }
                    else if (!any_to_warehouse)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  To Location not found in system!";

                        error += 1;
                    }
                    else if (data.from_location == data.to_location)
                    {
                        resp.Success = false;
                        resp.Message = "Error! To Location cannot be similar to From Location !";

                        error += 1;
                    }
                    else
                    {
                        // Bad lines are counted and skipped with continue. The message ends up
                        // describing the last bad line found, while valid lines may still get item
                        // masters created.
                        foreach (OrderDetailsFormat details in data.items)
                        {
                            if (string.IsNullOrEmpty(details.name))
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item SKU cannot be empty!";

                                error += 1;
                                continue;
                            }

                            // Zero and negative quantities are both refused.
                            if (details.qty <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item Qty cannot be less than 0!";

                                error += 1;
                                continue;
                            }

                            //  find or create item master when not found.
                            bool any_item_master = await db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive);
                            if (any_item_master == false)
                            {
                                // Missing item masters are created even when a later line ends up
                                // failing. They persist although no order is created.
                                error = (await CreateItemMaster(compId, userId, db, resp, error, details.name)).Item2;
                            }
                        }
                    }
                }

                // Any counted error stops the request before an order is written. The message from
                // the last error is returned.
                if (error!=0)
                {
                    resp.Success = false;
                    resp.Message = resp.Message;
                    goto skip;
                }
                

                // Both warehouses were confirmed above, so these lookups resolve unless the rows
                // changed in between.
                a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.from_location && x.IsActive);
                a_warehouse targetWarehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.to_location && x.IsActive);

                string order_number = data.ns_toid;

                var transaction = db.Database.BeginTransaction();
                try
                {
                    // The transfer is stored as DocType DeliveryOrder with IsTransfer true. The
                    // transfer cancel and close methods look it up through the IsTransfer flag and
                    // RefNo.
                    string orderType = ReservationOrderType.DeliveryOrder.ToString();
                    
                    // Save the order
                    a_order order = new a_order();
                    order.CompanyId = compId;
                    order.WarehouseId = warehouse.WarehouseId;
                    order.RefNo = order_number;
                    order.IsTransfer = true;
                    order.IsApproved = true;

                    order.DocType = orderType;

                    // Destination is always set because the target warehouse was confirmed to
                    // exist.
                    order.DestinationWarehouseId = targetWarehouse.WarehouseId;

                    order.Remark = data.memo;
                    order.IsActive = true;
                    order.CreatedBy = userId;
                    order.CreatedDate = DateTime.Now;

                    db.a_order.Add(order);
                    await db.SaveChangesAsync();

                    //Create Picking Order
                    a_picking picking_order = new a_picking();
                    // The DocType is always DeliveryOrder here, so a picking is always created.
                    if (order.DocType == ReservationOrderType.DeliveryOrder.ToString() )
                    {
                        picking_order.WarehouseId = order.WarehouseId;
                        picking_order.OrderId = order.OrderId;
                        picking_order.RefNo = order_number;
                        picking_order.DocType = orderType;
                        picking_order.Remark = data.memo;
                        picking_order.IsActive = true;
                        picking_order.CreatedBy = userId;
                        picking_order.CreatedDate = DateTime.Now;

                        db.a_picking.Add(picking_order);
                        await db.SaveChangesAsync();
                    }

                    // Line numbers start at 1 in payload order.
                    int counter = 1;
                    foreach (OrderDetailsFormat details in data.items)
                    {

                        // find item master
                        a_item_master item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);

                        // find item master uom
                        a_item_uom item_master_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        // save the order details
                        a_order_detail order_details = new a_order_detail();
                        order_details.OrderId = order.OrderId;
                        order_details.LineNo = counter;
                        order_details.ItemMasterId = item_master.ItemMasterId;
                        order_details.ItemUomId = item_master_uom.ItemUomId;
                        order_details.Qty = details.qty;
                        order_details.ReservedQty = details.qty;
                        order_details.IsActive = true;
                        order_details.CreatedBy = userId;
                        order_details.CreatedDate = DateTime.Now;
                        db.a_order_detail.Add(order_details);
                        // Saved per line so the picking line can reference OrderDetailId.
                        await db.SaveChangesAsync();

                        counter++;

                        // save picking order

                        if (order.DocType == ReservationOrderType.DeliveryOrder.ToString() && picking_order != null)
                        {
                            a_picking_detail p = new a_picking_detail();
                            p.PickingId = picking_order.PickingId;
                            p.OrderDetailId = order_details.OrderDetailId;
                            p.Qty = details.qty;
                            p.IsActive = true;
                            p.CreatedBy = userId;
                            p.CreatedDate = DateTime.Now;
                            db.a_picking_detail.Add(p);
                            await db.SaveChangesAsync();
                        }

                    }

                    transaction.Commit();
                    resp.Success = true;
                    resp.Message = "Transfer Order {" + order_number + "} created successfully!";
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    resp.Success = false;
                    resp.Message = "Transfer Order {" + order_number + "} hit an exception error - " + ex.GetExceptionMessage();
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Transfer Order Ref No {" + data.ns_toid + "} hit an exception error - " + ex.GetExceptionMessage();
            }
       
        skip:
            return resp;
        }

          /// <summary>
          /// Cancels a transfer order that has not been picked. Converted transfers are excluded by
          /// TransferType, so those are only cancelled through CancelSalesOrder.
          /// </summary>
          public static async Task<JsonDefaultResponse> CancelTransferOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                // TransferType != "IsConverted" is translated to SQL, where rows with a null
                // TransferType do not satisfy an inequality, so whether plain transfers match
                // depends on that column being filled.
                a_order order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_toid && s.IsActive && s.IsTransfer && s.TransferType != "IsConverted");

                if (order != null)
                {
                    if (order.IsClosed)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Transfer Order {" + data.ns_toid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Transfer Order {" + data.ns_toid + "} has been cancelled!";
                    }
                    else if (order.IsRejected)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Transfer Order {" + data.ns_toid + "} has been rejected!";
                    }
                    else if (order.a_order_detail.Any(x => x.PickedQty > 0))
                    {
                        resp.Success = false;
                        resp.Message = "Error! Transfer Order {" + data.ns_toid + "} has been picked. User is not allowed to cancel order!";
                    }
                    else
                    {
                        // Saved before the details. A failure partway leaves the order cancelled
                        // with some lines still active.
                        order.IsCancelled = true;
                        order.CancelledBy = userId;
                        order.CancelledDate = DateTime.Now;

                        db.Entry(order).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        // Deactivate all order details
                        List<a_order_detail> od = await db.a_order_detail.Where(x => x.OrderId == order.OrderId && x.IsActive).ToListAsync();
                        foreach (a_order_detail d in od)
                        {
                            d.IsActive = false;
                            d.DeactivatedBy = userId;
                            d.DeactivatedDate = DateTime.Now;

                            db.Entry(d).State = EntityState.Modified;
                            await db.SaveChangesAsync();
                        }

                        resp.Success = true;
                        resp.Message = "Transfer Order {" + order.RefNo + "} cancelled successfully!";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Transfer Order {" + data.ns_toid + "} is not found!";

                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Transfer Order {" + data.ns_toid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

            return resp;
        }

        /// <summary>
        /// Closes an approved transfer order and its open pickings. No issued-quantity check
        /// applies here, unlike CloseSalesOrder.
        /// </summary>
        public static async Task<JsonDefaultResponse> CloseTransferOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                // Same lookup as CancelTransferOrder. Converted transfers are closed through
                // CloseSalesOrder instead.
                a_order order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_toid && s.IsActive && s.IsTransfer && s.TransferType != "IsConverted");

                if (order != null)
                {
                    if (order.IsClosed)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Transfer Order {" + data.ns_toid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Transfer Order {" + data.ns_toid + "} has been cancelled!";
                    }
                    else if (order.IsRejected)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Transfer Order {" + data.ns_toid + "} has been rejected!";
                    }
                    else if (!order.IsApproved)
                    {
                        resp.Success = false;
                        resp.Message = "Error! Transfer Order {" + data.ns_toid + "} has not been approved!";
                    }
                    else
                    {
                        // The order is saved closed before its pickings. A failure in the loop
                        // leaves some pickings open.
                        order.IsClosed = true;
                        order.ClosedBy = userId;
                        order.ClosedDate = DateTime.Now;

                        db.Entry(order).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        //Close all related picking
                        List<a_picking> pickings_to_close = order.a_picking.Where(s => s.IsActive && !s.IsPicked && !s.IsIssued).ToList();
                        foreach (a_picking k in pickings_to_close)
                        {
                            k.IsClosed = true;
                            k.ClosedBy = userId;
                            k.ClosedDate = DateTime.Now;

                            db.Entry(k).State = EntityState.Modified;
                            await db.SaveChangesAsync();
                        }

                        resp.Success = true;
                        resp.Message = "Transfer Order {" + order.RefNo + "} closed successfully!";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Transfer Order {" + data.ns_toid + "} is not found!";

                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Transfer Order {" + data.ns_toid + "} hit an exception error - " + ex.GetExceptionMessage();
            }

            return resp;
        }

        /// <summary>
        /// Creates a transfer order like CreateTransferOrder, but stops at the first failing
        /// validation instead of collecting errors.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdateTransferOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                var error = 0;

                // The first failing check jumps directly to the return, skipping the rest of the
                // chain.
                if (string.IsNullOrEmpty(data.ns_toid))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Transfer Order Ref No cannot be empty!";

                    goto skip;
                }
                else if (string.IsNullOrEmpty(data.from_location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  From Location cannot be empty!";

                    goto skip;
                }
                else if (string.IsNullOrEmpty(data.to_location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  To Location cannot be empty!";

                    goto skip;
                }
                else if (data.ns_toid.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Transfer Order Ref No cannot be more than 50 characters!";

                    goto skip;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Transfer Order details cannot be empty!";

                    goto skip;
                }
                else
                {
                    bool any_from_warehouse = await db.a_warehouse.AnyAsync(x => x.Code == data.from_location && x.IsActive);
                    bool any_to_warehouse = await db.a_warehouse.AnyAsync(x => x.Code == data.to_location && x.IsActive);

                    // Warehouse failures are counted here and checked after the chain, before the
                    // order creation below.
                    if (!any_from_warehouse)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  From Location not found in system!";
                        error += 1;
                    }
                    else if (!any_to_warehouse)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  To Location not found in system!";

                        error += 1;
                    }
                    else if (data.from_location == data.to_location)
                    {
                        resp.Success = false;
                        resp.Message = "Error! To Location cannot be similar to From Location !";
                        error += 1;
                    }
                    else
                    {
                        foreach (OrderDetailsFormat details in data.items)
                        {
                            if (string.IsNullOrEmpty(details.name))
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item SKU cannot be empty!";

                                error += 1;

                                // A bad line jumps to the return. Item masters created for earlier
                                // lines stay in place.
                                goto skip;
                            }

                            if (details.qty <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item Qty cannot be less than 0!";

                                error += 1;

                                goto skip;
                            }

                            bool any_item_master = await db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive);
                            if (any_item_master == false)
                            {
                                resp.Success = false;

                                // Missing masters are created so that the detail loop can resolve
                                // them by Code.
                                error = (await CreateItemMaster(compId, userId, db, resp, error, details.name)).Item2;
                            }



                        }

                    }
              

                   
                }

                if (error != 0)
                    goto skip;

                a_warehouse warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.from_location && x.IsActive);
                a_warehouse targetWarehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.to_location && x.IsActive);

                string order_number = data.ns_toid;

                var transaction = db.Database.BeginTransaction();
                try
                {
                    // DocType is DeliveryOrder. The picking conditions below test DeliveryOrder
                    // and TransferOrder, so they match this type.
                    string orderType = ReservationOrderType.DeliveryOrder.ToString();

                    // Save the order
                    a_order order = new a_order();
                    order.CompanyId = compId;
                    order.WarehouseId = warehouse.WarehouseId;
                    order.RefNo = order_number;
                    order.IsTransfer = true;
                    order.IsApproved = true;


                    order.DocType = orderType;

                    order.DestinationWarehouseId = targetWarehouse.WarehouseId;

                    order.Remark = data.memo;
                    order.IsActive = true;
                    order.CreatedBy = userId;
                    order.CreatedDate = DateTime.Now;

                    db.a_order.Add(order);
                    await db.SaveChangesAsync();

                    //Create Picking Order
                    a_picking picking_order = new a_picking();
                    // The picking header is saved only when DocType is DeliveryOrder or
                    // TransferOrder. Otherwise picking_order remains an unsaved new instance.
                    if (order.DocType == ReservationOrderType.DeliveryOrder.ToString() ||
                        order.DocType == ReservationOrderType.TransferOrder.ToString())
                    {
                        picking_order.WarehouseId = order.WarehouseId;
                        picking_order.OrderId = order.OrderId;
                        picking_order.RefNo = order_number;
                        picking_order.DocType = orderType;
                        picking_order.AreaId = null;
                        picking_order.PickerUserId = null;
                        picking_order.Remark = data.memo;
                        picking_order.IsActive = true;
                        picking_order.CreatedBy = userId;
                        picking_order.CreatedDate = DateTime.Now;

                        db.a_picking.Add(picking_order);
                        await db.SaveChangesAsync();
                    }

                    // Line numbers start at 1 in payload order.
                    int counter = 1;
                    foreach (OrderDetailsFormat details in data.items)
                    {

                        // find item master
                        a_item_master item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);

                        // find item master uom
                        a_item_uom item_master_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        // save the order details
                        a_order_detail order_details = new a_order_detail();
                        order_details.OrderId = order.OrderId;
                        order_details.LineNo = counter;
                        order_details.ItemMasterId = item_master.ItemMasterId;
                        order_details.ItemUomId = item_master_uom.ItemUomId;
                        order_details.Qty = details.qty;
                        order_details.ReservedQty = details.qty;
                        order_details.IsActive = true;
                        order_details.CreatedBy = userId;
                        order_details.CreatedDate = DateTime.Now;
                        db.a_order_detail.Add(order_details);
                        // Saved per line so OrderDetailId is available for a picking line.
                        await db.SaveChangesAsync();

                        counter++;

                        // save picking order

                        if (( order.DocType == ReservationOrderType.DeliveryOrder.ToString() ||
                       order.DocType == ReservationOrderType.TransferOrder.ToString()) && picking_order != null)
                        {
                            a_picking_detail p = new a_picking_detail();

                            p.PickingId = picking_order.PickingId;
                            p.OrderDetailId = order_details.OrderDetailId;
                            p.Qty = details.qty;
                            p.IsActive = true;
                            p.CreatedBy = userId;
                            p.CreatedDate = DateTime.Now;
                            db.a_picking_detail.Add(p);
                            await db.SaveChangesAsync();
                        }

                    }

                    transaction.Commit();
                    resp.Success = true;
                    resp.Message = "Transfer Order {" + order_number + "} created successfully!";
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    resp.Success = false;
                    resp.Message = "Transfer Order {" + order_number + "} hit an exception error - " + ex.GetExceptionMessage();
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Transfer Order Ref No {" + data.ns_toid + "} hit an exception error - " + ex.GetExceptionMessage();
            }


        skip:
            return resp;
        }
    }
}
