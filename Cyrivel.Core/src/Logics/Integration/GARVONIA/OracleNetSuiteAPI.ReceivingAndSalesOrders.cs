/*
 * Turns order payloads into warehouse documents. It can create a purchase-type receiving order
 * with numbered lines, close an existing receiving order, or create a sales order with a matching
 * picking document. Each public method opens its own data context and validates the payload,
 * recording failures through an error counter and the response message. It can add a missing
 * vendor, customer or item master through helper methods that share that context and counter. The
 * create methods then write headers and lines inside one database transaction, saving after each
 * row so generated keys can be copied into the rows that follow. Every failure, including
 * exceptions, comes back in the returned response.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using JsonDataClass;
using JsonDataClass.Garvonia;
using System.Data.Entity;
using Cyrivel.Core.Helpers;
using System.Data;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using System.Data.Entity.Migrations;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Builds a receiving order from a purchase order keyed by data.ns_poid. The header fields
        /// are checked in a fixed order (location, vendor, ref length, items), and only the first
        /// failure is reported. Then warehouse, subsidiary and vendor are looked up, and finally
        /// each item is checked. The header and all lines are written only when the error count is
        /// still zero.
        /// </summary>
        public static async Task<JsonDefaultResponse> CreateReceivingOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                a_receiving order = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ns_poid && s.IsActive);

                // Counts failed checks. Every failing branch overwrites resp.Message, so the
                // returned message describes the last failure recorded. For example, items with an
                // empty name and then a zero qty give error 2 and the qty message.
                int error = 0;

                if (string.IsNullOrEmpty(data.location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Location cannot be empty!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.vendor))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Vendor cannot be empty!";
                    error += 1;
                }
                else if (data.ns_poid.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Purchase Order Ref No cannot be more than 50 characters!";
                    error += 1;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Purchase Order details cannot be empty!";
                    error += 1;
                }
                else
                {
                    // The vendor is only tested for existence here. It is fetched again after
                    // validation, once CreateVendor has had a chance to add it.
                    var any_vendor = await db.a_vendor.AnyAsync(x => x.Code == data.vendor && x.IsActive);
                    var subsidary = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive);

                    // The warehouse must belong to an entity whose code equals data.subsidiary, so
                    // an unknown subsidiary code already fails here as "Location not found". The
                    // subsidiary branch is reached only when such an entity exists but none with
                    // that code is active.
                    if (await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary) == null)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Location not found in system!";
                        error += 1;
                    }
                    else if (subsidary == null)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Subsidary not found in system!";
                        error += 1;
                    }
                    else if (!any_vendor) 
                    {
                        // CreateVendor gets the shared context, response and current count, and
                        // its return value replaces the count. Whether processing continues
                        // therefore depends on what it returns.
                        error = await CreateVendor(data, compId, userId, db, resp, error);
                    }

                    if (error == 0)
                    {
                        // Unlike the header chain, every item is checked and failures accumulate
                        // rather than stopping at the first one. Unknown SKUs go to
                        // CreateItemMaster, and Item2 of its result becomes the new error count.
                        foreach (var details in data.items)
                        {
                            if (string.IsNullOrEmpty(details.name))
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item SKU cannot be empty!";
                                error += 1;
                            }
                            else if (details.qty <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item Qty cannot be less than 0!";
                                error += 1;
                            }
                            else if (!await db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive))
                            {
                                error = (await CreateItemMaster(compId, userId, db, resp, error, details.name)).Item2;
                            }
                        }
                    }
                }

                // No receiving rows are written and no transaction is opened when any check above
                // failed.
                if (error != 0)
                {
                    resp.Success = false;
                    resp.Message = resp.Message;
                    return resp;
                }

                // Same warehouse filter as the validation query, so the warehouse found here is
                // the one that passed the check.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary);
                var vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.Code == data.vendor && x.IsActive);

                var order_number = data.ns_poid;
                // One transaction spans the header and every line, so the intermediate
                // SaveChangesAsync calls below stay uncommitted until Commit.
                var transaction = db.Database.BeginTransaction();
                try
                {
                    // The document type is stored as the enum member's name string, not its
                    // numeric value.
                    string docType = ReceivingDocType.PUROrder.ToString();

                    order = new a_receiving();
                    order.CompanyId = compId;
                    order.WarehouseId = warehouse.WarehouseId;
                    order.ReceivingRefNo = order_number;
                    order.DocType = docType;
                    order.VendorId = vendor.VendorId;
                    order.Remark = data.memo;
                    order.IsActive = true;
                    order.CreatedBy = userId;
                    order.CreatedDate = DateTime.Now;
                    db.a_receiving.Add(order);
                    // Saved before the lines so the database-generated ReceivingId exists and can
                    // be copied into each detail row.
                    await db.SaveChangesAsync();

                    int counter = 1;
                    foreach (var details in data.items)
                    {
                        var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);
                        // Takes the first active UOM of the item. With no OrderBy, which one is
                        // returned when several exist depends on the database.
                        var item_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        a_receiving_detail order_details = new a_receiving_detail();
                        order_details.ReceivingId = order.ReceivingId;
                        order_details.LineNo = counter;
                        order_details.ItemMasterId = item_master.ItemMasterId;
                        order_details.ItemUomId = item_uom.ItemUomId;
                        // Keeps the source purchase order's line id on each detail so the line can
                        // be matched back to its origin.
                        order_details.NsPOLineID = details.ns_line_id;
                        order_details.Qty = details.qty;

                        order_details.IsActive = true;
                        order_details.CreatedBy = userId;
                        order_details.CreatedDate = DateTime.Now;
                        db.a_receiving_detail.Add(order_details);
                        // Each line is saved on its own. If a later line throws, the transaction
                        // rolls back the header and the lines already saved.
                        await db.SaveChangesAsync();
                        counter++;

                    }
                    await db.SaveChangesAsync();
                    // Commit makes the header and all its lines visible together.
                    transaction.Commit();

                    resp.Success = true;
                    resp.Message = "Receiving Order {" + order_number + "} created successfully!";
                }
                catch (Exception ex)
                {
                    // Rolling back discards the header and every line saved so far in this
                    // transaction.
                    transaction.Rollback();
                    resp.Success = false;
                    resp.Message = "Receiving Order {" + order_number + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                }

            }
            catch (Exception ex)
            {
                // Catches failures from lookups, validation and helper calls, which run before any
                // transaction exists.
                resp.Success = false;
                resp.Message = "Receiving Order Ref No {"+ data.ns_poid + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return resp;
        }

        /// <summary>
        /// Closes the active receiving order whose ReceivingRefNo equals data.ns_poid. It rejects
        /// orders already closed, fully received or cancelled, and otherwise marks the order
        /// generated, received and closed by userId. If any serial was put away, it also stamps
        /// put-away fields taken from the latest qualifying serial, all in a single save.
        /// </summary>
        public static async Task<JsonDefaultResponse> CloseReceivingOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                a_receiving order = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ns_poid && s.IsActive);

                int error = 0;
                // Checked in this order, so an order that is both closed and received reports only
                // the closed message.
                if (order.IsClosed)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Document has already been closed!";
                    error += 1;
                }
                else if (order.IsReceived)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Document has already been fully received!";
                    error += 1;
                }
                else if (order.IsCancelled)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Document has already been cancelled!";
                    error += 1;
                }

                if (error > 0)
                {
                    resp.Success = false;
                    resp.Message = resp.Message;
                    return resp;
                }

                try
                {
                    // Each flag is set with its own DateTime.Now call, so the closed, generated
                    // and received timestamps can differ slightly.
                    order.IsGenerated = true;
                    order.IsReceived = true;
                    order.IsClosed = true;
                    order.ClosedBy = userId;
                    order.ClosedDate = DateTime.Now;
                    order.GeneratedDate = DateTime.Now;
                    order.ReceivedDate = DateTime.Now;
                    order.ReceivedBy = userId;
                    order.GeneratedBy = userId;

                    // This test looks at all details and serials, active or not, while the loop
                    // below only considers active ones. If only inactive serials are put away, the
                    // order is still marked put away, with its creation date and creator.
                    if (order.a_receiving_detail.Any(s => s.a_receiving_serial.Any(x => x.IsPutaway)))
                    {
                        // The order's creation time and creator are the starting values and remain
                        // in place when no active serial has a later valid put-away.
                        DateTime PutawayDate = order.CreatedDate;
                        int? PutawayBy = order.CreatedBy;

                        foreach (var item in order.a_receiving_detail.Where(s => s.IsActive).ToList())
                        {
                            foreach (var serial in item.a_receiving_serial.Where(s => s.IsActive == true && s.IsPutaway == true).ToList())
                            {
                                // A serial replaces the current values only when its put-away time
                                // is later, present and has PutawayBy above zero. For example, an
                                // order created at T by user 5 with serials at T+2h by user 7 and
                                // T+1h by user 9 ends with T+2h and user 7.
                                if (PutawayDate < serial.PutawayDate)
                                    if (serial.PutawayDate != null)
                                        if (serial.PutawayBy > 0)
                                        {
                                            PutawayDate = serial.PutawayDate.Value;
                                            PutawayBy = serial.PutawayBy.Value;
                                        }
                            }
                        }

                        order.IsPutaway = true;
                        order.PutawayDate = PutawayDate;
                        order.PutawayBy = PutawayBy;
                    }

                    // Marking the entry Modified makes the single SaveChangesAsync update the
                    // whole row. That one save is the only write, so no explicit transaction is
                    // opened.
                    db.Entry(order).State = EntityState.Modified;
                    await db.SaveChangesAsync();

                    resp.Success = true;
                    resp.Message = "Receiving Order {" + order.ReceivingRefNo + "} closed successfully!";
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = "Receiving Order {" + order.ReceivingRefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Receiving Order {" + data.ns_poid + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return resp;
        }

        /// <summary>
        /// Creates a sales order keyed by data.ns_soid with a picking document whose lines mirror
        /// the order lines one to one. Validation follows the receiving flow, except the customer
        /// is scoped to compId. When the subsidiary owns no active HQ warehouse and the location is
        /// not HQ, it also creates a transfer order from an HQ warehouse to the location. Both
        /// orders are written in one transaction.
        /// </summary>
        public static async Task<JsonDefaultResponse> CreateSalesOrder(OrderFormat data, int compId, int userId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            try
            {
                int error = 0;
                // Assigned only in the final else branch, and both are reassigned after validation
                // before any use.
                a_entity subsidary;
                a_warehouse warehouse;
                if (string.IsNullOrEmpty(data.ns_soid))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order Ref No cannot be empty!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Location cannot be empty!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.subsidiary))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Subsidary cannot be empty!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.customer))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Customer cannot be empty!";
                    error += 1;
                }
                else if (data.ns_soid.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order Ref No cannot be more than 50 characters!";
                    error += 1;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Sales Order details cannot be empty!";
                    error += 1;
                }
                else
                {
                    // All three lookups run before the checks. The warehouse check comes first, so
                    // an unknown subsidiary usually surfaces as "Location not found".
                    subsidary = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive);
                    warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary);
                    var existing_customer = await db.a_customer.FirstOrDefaultAsync(x => x.Code == data.customer && x.CompanyId == compId && x.IsActive);

                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Location not found in system!";
                        error += 1;
                    }
                    else if (subsidary == null)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Subsidary not found in system!";
                        error += 1;
                    }
                    else if (existing_customer == null)
                    {
                        // CreateCustomer follows the vendor pattern, and its return value replaces
                        // the error count.
                        error = await CreateCustomer(data, compId, userId, db, resp, error);
                    }

                    if (error == 0)
                    {
                        // Every item is checked, with failures accumulating, and unknown SKUs are
                        // handed to CreateItemMaster as in the receiving flow.
                        foreach (var details in data.items)
                        {
                            if (string.IsNullOrEmpty(details.name))
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item SKU cannot be empty!";
                                error += 1;
                            }
                            else if (details.qty <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item Qty cannot be less than 0!";
                                error += 1;
                            }
                            else if (!await db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive))
                            {
                                error = (await CreateItemMaster(compId, userId, db, resp, error, details.name)).Item2;
                            }
                        }
                    }
                }

                if (error != 0)
                {
                    resp.Success = false;
                    resp.Message = resp.Message;
                    return resp;
                }

                // Stricter than the validation lookup: the entity must also own an active HQ
                // warehouse. A null here means the subsidiary exists but has no active HQ
                // warehouse, and that result decides whether the transfer order below is created.
                subsidary = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive && x.a_warehouse.Any(s => s.IsHQ == true && s.IsActive == true));
                warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary);
                var customer = await db.a_customer.FirstOrDefaultAsync(x => x.Code == data.customer && x.CompanyId == compId && x.IsActive);
                // The first active HQ warehouse found anywhere, with no filter on company or
                // subsidiary.
                var warehouseHQ = await db.a_warehouse.FirstOrDefaultAsync(x => x.IsHQ == true && x.IsActive == true);

                var order_number = data.ns_soid;
                var transaction = db.Database.BeginTransaction();
                try
                {
                    string orderType = ReservationOrderType.SOOrder.ToString();

                    a_order order = new a_order();
                    order.CompanyId = compId;
                    order.WarehouseId = warehouse.WarehouseId;
                    order.RefNo = order_number;
                    order.DocType = orderType;
                    order.CustomerId = customer.CustomerId;
                    order.Remark = data.memo;
                    order.IsActive = true;
                    order.CreatedBy = userId;
                    order.CreatedDate = DateTime.Now;
                    db.a_order.Add(order);
                    // Saved first so the generated OrderId can be set on the picking header and
                    // the order lines.
                    await db.SaveChangesAsync();

                    // The picking header copies the order's warehouse, ref no and memo, and is
                    // saved so its PickingId is available for the picking lines.
                    a_picking picking_order = new a_picking();
                    if (order.DocType == ReservationOrderType.SOOrder.ToString())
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

                    // Order lines are numbered from 1 in payload order.
                    int counter = 1;
                    foreach (var details in data.items)
                    {
                        var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);
                        var item_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        a_order_detail order_details = new a_order_detail();
                        order_details.OrderId = order.OrderId;
                        order_details.LineNo = counter;
                        order_details.ItemMasterId = item_master.ItemMasterId;
                        order_details.ItemUomId = item_uom.ItemUomId;
                        order_details.Qty = details.qty;
                        // The full quantity is reserved as soon as the line is created.
                        order_details.ReservedQty = details.qty;

                        order_details.IsActive = true;
                        order_details.CreatedBy = userId;
                        order_details.CreatedDate = DateTime.Now;
                        db.a_order_detail.Add(order_details);
                        // Saved before the picking line because the picking line stores this row's
                        // generated OrderDetailId.
                        await db.SaveChangesAsync();
                        counter++;

                        if (order.DocType == ReservationOrderType.SOOrder.ToString())
                            if (picking_order != null)
                            {
                                // Each picking line points at its order line and asks to pick the
                                // full ordered quantity.
                                a_picking_detail pdetails = new a_picking_detail();
                                pdetails.PickingId = picking_order.PickingId;
                                pdetails.OrderDetailId = order_details.OrderDetailId;
                                pdetails.Qty = details.qty;

                                pdetails.IsActive = true;
                                pdetails.CreatedBy = userId;
                                pdetails.CreatedDate = DateTime.Now;
                                db.a_picking_detail.Add(pdetails);
                                await db.SaveChangesAsync();
                            }
                    }
                    await db.SaveChangesAsync();

                    // For example, subsidiary S1 without an active HQ warehouse and non-HQ
                    // location W2 yields a second order at the HQ warehouse with RefNo "W2/SO123"
                    // and destination W2. The order variable now refers to this transfer.
                    if (subsidary == null && !warehouse.IsHQ)
                    {
                        order = new a_order();
                        order.CompanyId = compId;
                        order.WarehouseId = warehouseHQ.WarehouseId;
                        order.RefNo = data.location + "/" + order_number;
                        order.DocType = orderType;
                        order.CustomerId = customer.CustomerId;
                        order.Remark = data.memo;
                        order.IsActive = true;
                        order.CreatedBy = userId;
                        order.CreatedDate = DateTime.Now;
                        // Created already approved as a transfer of type "IsConverted".
                        // DestinationWarehouseId links it to the sales order's warehouse.
                        order.IsTransfer = true;
                        order.IsApproved = true;
                        order.TransferType = "IsConverted";
                        order.DestinationWarehouseId = warehouse.WarehouseId;
                        db.a_order.Add(order);
                        await db.SaveChangesAsync();

                        // A separate picking document for the transfer, at the HQ warehouse and
                        // using the transfer's prefixed ref no.
                        picking_order = new a_picking();
                        if (order.DocType == ReservationOrderType.SOOrder.ToString())
                        {
                            picking_order.WarehouseId = order.WarehouseId;
                            picking_order.OrderId = order.OrderId;
                            picking_order.RefNo = order.RefNo;
                            picking_order.DocType = orderType;
                            picking_order.Remark = data.memo;
                            picking_order.IsActive = true;
                            picking_order.CreatedBy = userId;
                            picking_order.CreatedDate = DateTime.Now;
                            db.a_picking.Add(picking_order);
                            await db.SaveChangesAsync();
                        }

                        // Numbering restarts at 1 because these lines belong to the transfer
                        // order.
                        counter = 1;
                        foreach (var details in data.items)
                        {
                            // Item and UOM are looked up again with the same filters as for the
                            // sales order lines, so both orders use the same item and UOM.
                            var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);
                            var item_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                            a_order_detail order_details = new a_order_detail();
                            order_details.OrderId = order.OrderId;
                            order_details.LineNo = counter;
                            order_details.ItemMasterId = item_master.ItemMasterId;
                            order_details.ItemUomId = item_uom.ItemUomId;
                            order_details.Qty = details.qty;
                            order_details.ReservedQty = details.qty;

                            order_details.IsActive = true;
                            order_details.CreatedBy = userId;
                            order_details.CreatedDate = DateTime.Now;
                            db.a_order_detail.Add(order_details);
                            await db.SaveChangesAsync();
                            counter++;

                            if (order.DocType == ReservationOrderType.SOOrder.ToString())
                                if (picking_order != null)
                                {
                                    a_picking_detail pdetails = new a_picking_detail();
                                    pdetails.PickingId = picking_order.PickingId;
                                    pdetails.OrderDetailId = order_details.OrderDetailId;
                                    pdetails.Qty = details.qty;

                                    pdetails.IsActive = true;
                                    pdetails.CreatedBy = userId;
                                    pdetails.CreatedDate = DateTime.Now;
                                    db.a_picking_detail.Add(pdetails);
                                    await db.SaveChangesAsync();
                                }
                        }
                        await db.SaveChangesAsync();
                    }

                    // Commit publishes the sales order, its picking and any transfer order with
                    // its picking together.
                    transaction.Commit();
                    resp.Success = true;
                    resp.Message = "Sales Order {" + order_number + "} created successfully!";
                }
                catch(Exception ex)
                {
                    // Rolling back removes every order, picking and line saved in this
                    // transaction.
                    transaction.Rollback();
                    resp.Success = false;
                    resp.Message = "Sales Order {" + order_number + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                }
            }
            catch(Exception ex)
            {
                resp.Success = false;
                // Reports failures from validation, lookups and helper calls that happen before
                // the transaction starts.
                resp.Message = "Sales Order Ref No {" + data.ns_soid + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return resp;
        }
    }
}
