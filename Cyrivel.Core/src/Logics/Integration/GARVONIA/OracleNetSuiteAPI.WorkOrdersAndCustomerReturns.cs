/*
 * Records work orders and customer return authorizations as a_misc headers with a_misc_detail
 * lines, and cancels or closes them by reference number; the Type value "WO" or "CR" tells the two
 * apart. Every public method opens its own CyrivelDataEntities context and reports its outcome in
 * a JsonDefaultResponse instead of throwing. Each one counts problems in a local error tally, and
 * the last message set is the one returned. The create methods validate the payload, add missing
 * item masters or customers through CreateItemMaster and CreateCustomer, then save the header and
 * its lines in one transaction. Work order creation first polls for its sales order, with a retry
 * limit that GetGarvoniaWORetryCount reads or seeds.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;
using Cyrivel.Core.Helpers;
using System.Threading;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        #region "Work Order"
        /// <summary>
        /// Creates one work order with a single detail line for data.sku and data.qty, linked to
        /// the active, non-transfer a_order whose RefNo equals data.sales_order. Validation and the
        /// sales order lookup share one loop, so the sales order may arrive after the work order
        /// request. The loop waits one second between lookups until the order is found or the retry
        /// limit is passed.
        /// </summary>
        public async static Task<JsonDefaultResponse> CreateWorkOrder(OrderFormat data, int compId, int userId)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonDefaultResponse();

            try
            {
                var error = 0;
                // retryCount starts at 1 and is compared before each wait. With the default limit
                // of 30, the order is looked up 31 times with 30 one-second waits, about 30
                // seconds, before "Sales Order not found" is returned. A limit of 0 fails on the
                // first miss with no wait.
                var retryCount = 1;
                var maxRetryCount = await GetGarvoniaWORetryCount(compId);

                while (true)
                {
                    // error is reset on each pass, so a CreateItemMaster failure in a pass that
                    // then retries does not carry over. Only the pass that ends the loop decides
                    // the result.
                    error = 0;

                    // The field checks break out at once, so only the first failing field is
                    // reported, and a payload that can never pass causes no waiting.
                    if (string.IsNullOrEmpty(data.ns_woid))
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Work Order Ref No cannot be empty!";
                        error++;
                        break;
                    }

                    if (string.IsNullOrEmpty(data.sales_order))
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Sales Order Ref No cannot be empty!";
                        error++;
                        break;
                    }

                    // The limit is inclusive: a 50-character ref number passes and a 51-character
                    // one fails.
                    if (data.ns_woid.Length > 50)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Work Order Ref No cannot be more than 50 characters!";
                        error++;
                        break;
                    }

                    if (string.IsNullOrEmpty(data.sku))
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Item SKU cannot be empty!";
                        error++;
                        break;
                    }

                    // Zero is rejected as well as negative quantities.
                    if (data.qty <= 0)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Item Qty cannot be less than zero!";
                        error++;
                        break;
                    }

                    // The item check below runs on every pass, including passes where this lookup
                    // finds nothing, so CreateItemMaster can be called again on a later pass if
                    // the item is still not found active.
                    var existSO = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.sales_order && s.IsActive && !s.IsTransfer);

                    if (!await db.a_item_master.AnyAsync(x => x.Code == data.sku && x.IsActive))
                    {
                        // A failure of CreateItemMaster counts as an error of this pass.
                        error = (await CreateItemMaster(compId, userId, db, resp, error, data.sku)).Item2;
                    }

                    // A found sales order ends the loop with whatever error count the item check
                    // of this pass left.
                    if(existSO != null)
                    {
                        break;
                    }
                    else
                    {
                        if(retryCount > maxRetryCount)
                        {
                            resp.Success = false;
                            resp.Message = "Error!  Sales Order not found!";
                            error++;
                            break;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                            retryCount++;
                        }
                    }
                }

                // Any error returns before a transaction is opened, so no work order header or
                // line has been written at this point.
                if (error > 0)
                {
                    resp.Success = false;
                    resp.Message = resp.Message;
                    return resp;
                }

                // The first active HQ warehouse is used. If none exists, reading its WarehouseId
                // inside the inner try throws, and that catch rolls back and reports the
                // exception.
                var warehouseHQ = await db.a_warehouse.FirstOrDefaultAsync(x => x.IsHQ && x.IsActive);
                var order_number = data.ns_woid;

                // The sales order is fetched again with the same filter the loop used to find it.
                var sales_order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.sales_order && s.IsActive && !s.IsTransfer);

                // The transaction covers both the header and the detail saves. The commit runs
                // only after both succeed, and any exception in between rolls both back.
                var transaction = db.Database.BeginTransaction();
                try
                {
                    var order = new a_misc();

                    order.WarehouseId = warehouseHQ.WarehouseId;
                    order.Type = "WO";
                    order.RefNo = order_number;
                    order.OrderId = sales_order.OrderId;
                    order.IsActive = true;
                    order.CreatedBy = userId;
                    order.CreatedDate = DateTime.Now;

                    db.a_misc.Add(order);
                    // The header is saved first so that MiscId is filled in before the detail line
                    // points to it. If saving the detail then fails, the header save is rolled
                    // back with the transaction.
                    await db.SaveChangesAsync();

                    // The item was confirmed or created during validation. If it has several
                    // active units of measure, the first one the query returns is used, since no
                    // order is given.
                    var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == data.sku && x.IsActive);
                    var uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                    var details = new a_misc_detail();
                    details.MiscId = order.MiscId;
                    // A work order made here always has exactly one line, numbered 1.
                    details.LineNo = 1;
                    details.ItemMasterId = item_master.ItemMasterId;
                    details.ItemUomId = uom.ItemUomId;
                    details.Qty = data.qty;
                    details.IsActive = true;
                    details.CreatedBy = userId;
                    details.CreatedDate = DateTime.Now;
                    db.a_misc_detail.Add(details);

                    await db.SaveChangesAsync();
                    transaction.Commit();

                    resp.Success = true;
                    resp.Message = "Work Order {" + order_number + "} created successfully!";
                    return resp;
                }
                catch (Exception e)
                {
                    // Failures after the transaction opens name the order by its ref number. The
                    // outer catch handles exceptions from validation and lookups, which happen
                    // before any transaction exists.
                    transaction.Rollback();
                    resp.Success = false;
                    resp.Message = "Work Order {" + order_number + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
                    return resp;
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Work Order Ref No {" + data.ns_woid + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return resp;
        }

        /// <summary>
        /// Returns the company's work order retry limit from the a_system_parameter row named
        /// GarvoniaWOApiRetryCount. When the row is missing, it inserts one with IntValue 30 and
        /// returns 30, so each company gets its own stored row on first use. It uses its own
        /// context, separate from the caller's, so this insert is saved even if the caller's work
        /// later fails.
        /// </summary>
        static async Task<int> GetGarvoniaWORetryCount(int compId)
        {
            var defaultValue = 30;
            var db = new CyrivelDataEntities();
            int result = defaultValue;
            var entity = await db.a_system_parameter.FirstOrDefaultAsync(s => s.CompanyId == compId && s.Name == "GarvoniaWOApiRetryCount");

            if (entity == null)
            {
                var data = new a_system_parameter()
                {
                    CompanyId = compId,
                    Name = "GarvoniaWOApiRetryCount",
                    Type = 1,
                    IntValue = defaultValue,
                };

                db.a_system_parameter.Add(data);
                db.SaveChanges();
            }
            else
            {
                // A stored value of 0 or below makes CreateWorkOrder fail on the first missed
                // sales order lookup, because retryCount starts at 1.
                result = (int)entity.IntValue;
            }

            return result;
        }

        /// <summary>
        /// Cancels an active work order found by Type "WO" and RefNo equal to data.ns_woid. It
        /// refuses orders that are already closed or cancelled. It also refuses orders with any
        /// active a_misc_serial row on their lines, which the message reports as received items.
        /// Only the first of these conditions that holds is reported.
        /// </summary>
        public async static Task<JsonDefaultResponse> CancelWorkOrder(OrderFormat data, int compId, int userId)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonDefaultResponse();

            try
            {
                var error = 0;
                // If several active rows share the ref number, the first one returned is used.
                var order = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "WO" && s.RefNo == data.ns_woid && s.IsActive);

                if (order != null)
                {
                    if (order.IsClosed)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Work Order {" + data.ns_woid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Work Order {" + data.ns_woid + "} has been cancelled!";
                    }
                    else if (db.a_misc_serial.Any(s => s.IsActive && s.a_misc_detail.MiscId == order.MiscId))
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Item has been received!";
                    }

                    if (error > 0)
                    {
                        resp.Success = false;
                        resp.Message = resp.Message;
                        return resp;
                    }

                    order.IsCancelled = true;
                    order.CancelledBy = userId;
                    order.CancelledDate = DateTime.Now;

                    // Only active lines are deactivated, so lines that are already inactive keep
                    // their earlier DeactivatedBy and DeactivatedDate.
                    var detail = order.a_misc_detail.Where(x=>x.IsActive).ToList();

                    foreach(var item in detail)
                    {
                        item.IsActive = false;
                        item.DeactivatedBy = userId;
                        item.DeactivatedDate  = DateTime.Now;
                        db.Entry(item).State = System.Data.Entity.EntityState.Modified;
                        // Each line is saved separately and no transaction wraps these saves, so a
                        // failure part way can leave some of them already written.
                        await db.SaveChangesAsync();
                    }

                    // Marking the order Modified makes the save write all its columns. With no
                    // active lines, this is the only save.
                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();

                    resp.Success = true;
                    resp.Message = "Work Order {" + order.RefNo + "} cancelled successfully!";
                    return resp;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Work Order {" + data.ns_woid + "} is not found!";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Work Order Ref No {" + data.ns_woid + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return resp;
        }

        /// <summary>
        /// Closes an active work order found by the same lookup as cancel. Unlike cancel, it does
        /// not check for received serials and leaves the detail lines active, so an order with
        /// received items can still be closed.
        /// </summary>
        public async static Task<JsonDefaultResponse> CloseWorkOrder(OrderFormat data, int compId, int userId)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonDefaultResponse();

            try
            {
                var error = 0;
                var order = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "WO" && s.RefNo == data.ns_woid && s.IsActive);

                if (order != null)
                {
                    if (order.IsClosed)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Work Order {" + data.ns_woid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Work Order {" + data.ns_woid + "} has been cancelled!";
                    }

                    if (error > 0)
                    {
                        resp.Success = false;
                        resp.Message = resp.Message;
                        return resp;
                    }

                    // Closing only sets the flag and the audit fields. IsClosed then blocks a
                    // later cancel as well as a second close.
                    order.IsClosed = true;
                    order.ClosedBy = userId;
                    order.ClosedDate = DateTime.Now;

                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();

                    resp.Success = true;
                    resp.Message = "Work Order {" + order.RefNo + "} closed successfully!";
                    return resp;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Work Order {" + data.ns_woid + "} is not found!";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Work Order Ref No {" + data.ns_woid + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return resp;
        }

        #endregion

        #region "Customer Return Authorization"
        /// <summary>
        /// Creates a customer return authorization with one detail line for each entry in
        /// data.items. Header fields are checked in order, and the first failure stops the rest.
        /// The warehouse must match data.location and belong to the entity whose code is
        /// data.subsidiary, and an unknown customer is created through CreateCustomer. All item
        /// entries are then checked before anything for the return itself is written.
        /// </summary>
        public async static Task<JsonDefaultResponse> CreateCustomerReturn(OrderFormat data, int compId, int userId)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonDefaultResponse();

            try
            {
                var error = 0;
                
                if (string.IsNullOrEmpty(data.location))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Location cannot be empty!";
                    error++;
                }
                else if (string.IsNullOrEmpty(data.customer))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Customer cannot be empty!";
                    error++;
                }
                else if (string.IsNullOrEmpty(data.ns_raid))
                {
                    resp.Success = false;
                    resp.Message = "Error!  Customer Return Ref No cannot be empty!";
                    error++;
                }
                else if (data.ns_raid.Length > 50)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Customer Return Ref No cannot be more than 50 characters!";
                    error++;
                }
                else if (data.items.Count == 0)
                {
                    resp.Success = false;
                    resp.Message = "Error!  Customer Return details cannot be empty!";
                    error++;
                }
                else
                {
                    // The customer must be active and belong to compId. If it is missing, that is
                    // not an error; it leads to CreateCustomer below.
                    var any_customer = await db.a_customer.AnyAsync(x=> x.Code == data.customer && x.CompanyId == compId && x.IsActive);
                    var subsidary = await db.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive);

                    // This is checked before the subsidiary. A subsidiary code that no entity has
                    // at all is therefore reported as a missing location, because no warehouse can
                    // match it.
                    if ((await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary)) == null)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Location not found in system!";
                        error++;
                    }
                    else if(subsidary == null)
                    {
                        resp.Success = false;
                        resp.Message = "Error!  Subsidary not found in system!";
                        error++;
                    }
                    else if (!any_customer)
                    {
                        // CreateCustomer receives the current count and the response, and the
                        // count it returns replaces error.
                        error = await CreateCustomer(data, compId, userId, db, resp, error);
                    }

                    if(error == 0)
                    {
                        // Unlike the header checks, this loop does not stop at the first bad
                        // entry. Every entry is checked, the count grows for each failure, and the
                        // message left is that of the last failing entry. For entries {name "",
                        // qty 1} and {name "A", qty 0}, error ends at 2 and the message is the
                        // quantity one.
                        foreach (var details in data.items)
                        {
                            if (string.IsNullOrEmpty(details.name))
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item SKU cannot be empty!";
                                error++;
                            }
                            else if (details.qty <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Error!  Item Qty cannot be less than 0!";
                                error++;
                            }
                            else if (!await db.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive))
                            {
                                // A missing item is added through CreateItemMaster, which is
                                // passed the current count; its Item2 replaces the count.
                                error = (await CreateItemMaster(compId, userId, db, resp, error, details.name)).Item2;
                            }
                        }
                    }
                }

                if (error > 0)
                {
                    resp.Success = false;
                    resp.Message = resp.Message;
                    return resp;
                }

                // The warehouse and customer are fetched again with the same filters that
                // validation used.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary);
                var customer = await db.a_customer.FirstOrDefaultAsync(x => x.Code == data.customer && x.CompanyId == compId && x.IsActive);
                var order_number = data.ns_raid;
                // counter numbers the lines from 1 in the order of data.items, so three entries
                // get LineNo 1, 2 and 3.
                var counter = 1;

                var transaction = db.Database.BeginTransaction();
                try
                {
                    var order = new a_misc();

                    order.WarehouseId = warehouse.WarehouseId;
                    order.RefNo = order_number;
                    order.Type = "CR";
                    order.CustomerId = customer.CustomerId;
                    order.Remark = data.memo;
                    order.IsActive = true;
                    order.CreatedBy = userId;
                    order.CreatedDate = DateTime.Now;

                    db.a_misc.Add(order);
                    // The header is saved before the lines so that MiscId exists. If a later line
                    // fails, the transaction rolls back the header and the lines before it.
                    await db.SaveChangesAsync();

                    foreach (var details in data.items)
                    {
                        // Each item was confirmed or created during validation. Its first active
                        // unit of measure is used, with no ordering given.
                        var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive);
                        var uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                        var line = new a_misc_detail();
                        line.MiscId = order.MiscId;
                        line.LineNo = counter;
                        line.ItemMasterId = item_master.ItemMasterId;
                        line.ItemUomId = uom.ItemUomId;
                        line.Qty = details.qty;
                        line.IsActive = true;
                        line.CreatedBy = userId;
                        line.CreatedDate = DateTime.Now;
                        db.a_misc_detail.Add(line);
                        // Each line is saved one by one inside the transaction.
                        await db.SaveChangesAsync();

                        counter++;
                    }

                    // The commit comes after every line has saved. The return is therefore stored
                    // with all its lines or, after a rollback, with none of them.
                    transaction.Commit();
                    resp.Success = true;
                    resp.Message = "Customer Return Authorization {" + order_number + "} created successfully!";
                    return resp;
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    resp.Success = false;
                    resp.Message = "Customer Return Authorization {" + order_number + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
                    return resp;
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Customer Return Ref No {" + data.ns_raid + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return resp;
        }

        /// <summary>
        /// Cancels an active customer return found by Type "CR" and data.ns_raid. Besides closed
        /// and cancelled returns, it refuses completed ones and those with active serials on their
        /// lines. Only the header is flagged; unlike CancelWorkOrder, the detail lines stay active.
        /// </summary>
        public async static Task<JsonDefaultResponse> CancelCustomerReturn(OrderFormat data, int compId, int userId)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonDefaultResponse();

            try
            {
                var error = 0;
                var order = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "CR" && s.RefNo == data.ns_raid && s.IsActive);

                if (order != null)
                {
                    if (order.IsClosed)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Customer Return Authorization {" + data.ns_raid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Customer Return Authorization {" + data.ns_raid + "} has been cancelled!";
                    }
                    else if (order.IsCompleted)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Customer Return Authorization {" + data.ns_raid + "} has been completed!";
                    }
                    else if (db.a_misc_serial.Any(s => s.IsActive && s.a_misc_detail.MiscId == order.MiscId))
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Item has been received!";
                    }

                    if (error > 0)
                    {
                        resp.Success = false;
                        resp.Message = resp.Message;
                        return resp;
                    }

                    order.IsCancelled = true;
                    order.CancelledBy = userId;
                    order.CancelledDate = DateTime.Now;

                    // A single save writes the flag and the audit fields together.
                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();

                    resp.Success = true;
                    resp.Message = "Customer Return Authorization {" + order.RefNo + "} cancelled successfully!";
                    return resp;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Customer Return Authorization {" + data.ns_raid + "} is not found!";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Customer Return Ref No {" + data.ns_raid + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return resp;
        }

        /// <summary>
        /// Closes an active customer return found by the same lookup. It refuses only returns that
        /// are already closed or cancelled, so completed returns and returns with received serials
        /// can still be closed.
        /// </summary>
        public async static Task<JsonDefaultResponse> CloseCustomerReturn(OrderFormat data, int compId, int userId)
        {
            var db = new CyrivelDataEntities();
            var resp = new JsonDefaultResponse();

            try
            {
                var error = 0;
                var order = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "CR" && s.RefNo == data.ns_raid && s.IsActive);

                if (order != null)
                {
                    if (order.IsClosed)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Customer Return Authorization {" + data.ns_raid + "} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        error++;
                        resp.Success = false;
                        resp.Message = "Error! Customer Return Authorization {" + data.ns_raid + "} has been cancelled!";
                    }

                    if (error > 0)
                    {
                        resp.Success = false;
                        resp.Message = resp.Message;
                        return resp;
                    }

                    order.IsClosed = true;
                    order.ClosedBy = userId;
                    order.ClosedDate = DateTime.Now;

                    db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                    await db.SaveChangesAsync();

                    resp.Success = true;
                    resp.Message = "Customer Return Authorization {" + order.RefNo + "} closed successfully!";
                    return resp;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Error! Customer Return Authorization {" + data.ns_raid + "} is not found!";
                }
            }
            catch (Exception e)
            {
                // The message uses the payload's ref number, because the exception may come before
                // any order was found.
                resp.Success = false;
                resp.Message = "Customer Return Ref No {" + data.ns_raid + "} hit an exception error - " + LogHelper.GetExceptionMessage(e);
            }

            return resp;
        }
        #endregion
    }
}
