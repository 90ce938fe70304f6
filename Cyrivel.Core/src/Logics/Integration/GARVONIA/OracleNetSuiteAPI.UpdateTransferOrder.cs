/*
 * Applies an incoming edit to an existing transfer order. It first finds the active, unconverted
 * transfer order by its reference number. It then rejects the edit if the order's status, the two
 * locations, any picked line or any requested SKU fails a chain of checks. Otherwise it rewrites
 * the order header and lines in one database transaction, and applies the same changes to the
 * order's active picking document if there is one. Every outcome, including exceptions, is
 * reported through the returned JsonDefaultResponse rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using JsonDataClass.Garvonia;
using RestSharp;
using Cyrivel.Data.Model;
using System.Data.Entity;
using System.Data;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using Newtonsoft.Json;
using Resources;
using System.Data.SqlClient;
using Task = System.Threading.Tasks.Task;
using System.Data.Entity.Infrastructure;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        // 2024-10-01 - TransferOrder - Add IsTransfer, DestinationWarehouseId
        public async Task<JsonDefaultResponse> UpdateTransferOrder(OrderFormat data, int userId)
        {
            // One context serves the whole call, so entities loaded during validation are the same
            // tracked instances that are modified and saved later.
            var model = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                // The order must match ns_toid on RefNo, be active, be flagged as a transfer, and
                // have a TransferType other than "IsConverted"; any other order falls through to
                // the not-found response.
                var a_order = await model.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_toid && s.IsActive == true && s.IsTransfer == true && s.TransferType != "IsConverted");
                if (a_order != null)
                {
                    // Counts failed checks; a non-zero value skips all writes below. Only the
                    // message of the last failure set is returned.
                    int i = 0;
                    // The status flags are tested in a fixed order (cancelled, closed, rejected,
                    // approved, issued), so an order with several flags set reports only the first
                    // one in that order.
                    if (a_order.IsCancelled)
                    {
                        i++;
                        response.Success = false;
                        response.Message = "Error! Transfer Order {" + data.ns_toid + "} has been cancelled!";
                    }
                    else if (a_order.IsClosed)
                    {
                        i++;
                        response.Success = false;
                        response.Message = "Error! Transfer Order {" + data.ns_toid + "} has been closed!";
                    }
                    else if (a_order.IsRejected)
                    {
                        i++;
                        response.Success = false;
                        response.Message = "Error! Transfer Order {" + data.ns_toid + "} has been rejected!";
                    }
                    else if (a_order.IsApproved)
                    {
                        i++;
                        response.Success = false;
                        response.Message = "Error! Transfer Order {" + data.ns_toid + "} has been approved!";
                    }
                    else if (a_order.IsIssued)
                    {
                        i++;
                        response.Success = false;
                        response.Message = "Error! Transfer Order {" + data.ns_toid + "} has been issued!";
                    }
                    else if (string.IsNullOrEmpty(data.from_location))
                    {
                        i++;
                        response.Success = false;
                        response.Message = "Error! From Location cannot be empty!";
                    }
                    else if (string.IsNullOrEmpty(data.to_location))
                    {
                        i++;
                        response.Success = false;
                        response.Message = "Error! To Location cannot be empty!";
                    }
                    else if (a_order.a_order_detail.Any(x => x.IsActive == true && x.PickedQty > 0))
                    {
                        i++;
                        response.Success = false;
                        response.Message = "Error! Transfer Order {" + data.ns_toid + "} has been picked. User is not allowed to edit order!";
                    }
                    else
                    {
                        // Both codes must belong to an active warehouse; only existence is checked
                        // here, and the rows themselves are loaded again once validation has
                        // passed.
                        var fromLocationExists = await model.a_warehouse.AnyAsync(x => x.Code == data.from_location && x.IsActive == true);
                        var toLocationExists = await model.a_warehouse.AnyAsync(x => x.Code == data.to_location && x.IsActive == true);

                        if (!fromLocationExists)
                        {
                            i++;
                            response.Success = false;
                            response.Message = "Error!  From Location not found!";
                        }
                        else if (!toLocationExists)
                        {
                            i++;
                            response.Success = false;
                            response.Message = "Error! To Location not found!";
                        }
                        else if (data.from_location == data.to_location)
                        {
                            i++;
                            response.Success = false;
                            response.Message = "Error! To Loaction cannot be similar to From Location !";
                        }
                        // 2024-10-04 - TransferOrder - Check SKU if admin is already deactivated.
                        else
                        {
                            // Every requested item is checked, and each failure overwrites
                            // Message. For example, if items 2 and 4 both fail, i ends at 2 and
                            // only item 4's message is returned.
                            foreach (var details in data.items)
                            {
                                var findItem = a_order.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == details.name);
                                if (string.IsNullOrEmpty(details.name))
                                {
                                    response.Success = false;
                                    response.Message = "Error!  Item SKU cannot be empty!";
                                    i++;
                                }
                                else if (details.qty <= 0)
                                {
                                    response.Success = false;
                                    response.Message = "Error!  Item Qty cannot be less than 0!";
                                    i++;
                                }
                                else if (await model.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive == true) == null)
                                {
                                    response.Success = false;
                                    response.Message = "Error!  Item SKU not found!";
                                    i++;
                                }
                            }
                        }
                    }


                    // A failed check returns before the transaction is opened, so nothing is
                    // written.
                    if (i != 0)
                    {
                        response.Success = false;
                        response.Message = response.Message;
                    }
                    else
                    {
                        // These lookups cannot return null at this point, because the same
                        // conditions were just confirmed with AnyAsync.
                        var fromLocation = await model.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.from_location && x.IsActive == true);
                        var toLocation = await model.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.to_location && x.IsActive == true);

                        // The transaction covers all three saves below, so the header, order lines
                        // and picking changes are committed or rolled back together.
                        var transaction = model.Database.BeginTransaction();
                        try
                        {
                            a_order.WarehouseId = fromLocation.WarehouseId;
                            a_order.IsTransfer = true;
                            a_order.DestinationWarehouseId = toLocation.WarehouseId;
                            a_order.Remark = data.memo;
                            a_order.IsActive = true;
                            a_order.UpdatedBy = userId;
                            a_order.UpdatedDate = DateTime.Now;
                            model.Entry(a_order).State = EntityState.Modified;
                            // The header is saved before any line changes, inside the same
                            // transaction, so a later failure rolls back all changes together.
                            await model.SaveChangesAsync();

                            // Lines are matched to the request by item code. Existing lines whose
                            // SKU is not in the request are soft-deactivated rather than deleted,
                            // and they keep their old LineNo.
                            List<a_order_detail> deactiveList = a_order.a_order_detail.Where(x => !data.items.Any(z => z.name == x.a_item_master.Code)).ToList();
                            foreach (a_order_detail deactive in deactiveList)
                            {
                                deactive.IsActive = false;
                                deactive.DeactivatedBy = userId;
                                deactive.DeactivatedDate = DateTime.Now;
                                model.Entry(deactive).State = EntityState.Modified;
                            }
                            
                            int lineNo = 1;
                            foreach (var item in data.items)
                            {
                                // The lookup includes inactive lines, so a SKU removed by an
                                // earlier edit and sent again is reactivated instead of
                                // duplicated.
                                var findExistingOrder = a_order.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.name);
                                if (findExistingOrder == null)
                                {
                                    var findItemMasterId = await model.a_item_master.FirstOrDefaultAsync(x => x.Code == item.name && x.IsActive == true);
                                    // The first active UoM of the item is used. If the item has
                                    // none, dereferencing the null result throws, and the catch
                                    // below rolls everything back.
                                    var findItemUomId = await model.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == findItemMasterId.ItemMasterId && x.IsActive == true);
                                    var addOrderDetail = new a_order_detail()
                                    {
                                        OrderId = a_order.OrderId,
                                        ItemMasterId = findItemMasterId.ItemMasterId,
                                        ItemUomId = findItemUomId.ItemUomId,
                                        Qty = item.qty,
                                        ReservedQty = item.qty,
                                        LineNo = lineNo,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        UpdatedBy = userId,
                                        UpdatedDate = DateTime.Now
                                    };
                                    model.a_order_detail.Add(addOrderDetail);

                                    lineNo++;
                                }
                                else
                                {
                                    findExistingOrder.Qty = item.qty;
                                    findExistingOrder.ReservedQty = item.qty;
                                    findExistingOrder.LineNo = lineNo;
                                    findExistingOrder.IsActive = true;
                                    findExistingOrder.UpdatedBy = userId;
                                    findExistingOrder.UpdatedDate = DateTime.Now;
                                    model.Entry(findExistingOrder).State = EntityState.Modified;

                                    lineNo++;
                                }
                            }
                            // Saving here stores the new order lines before the picking step looks
                            // them up by item code to fill OrderDetailId.
                            await model.SaveChangesAsync();


                            // Only an active picking whose DocType is the Order reservation type
                            // is synced; if none exists, only the order itself is changed.
                            var findPicking = a_order.a_picking.FirstOrDefault(s => s.IsActive == true && s.DocType == ReservationOrderType.Order.ToString());
                            if (findPicking != null)
                            {
                                // The picking takes the order's new source warehouse and the
                                // request's memo, so it stays consistent with the header saved
                                // above.
                                findPicking.WarehouseId = a_order.WarehouseId;
                                findPicking.Remark = data.memo;
                                findPicking.IsActive = true;
                                findPicking.UpdatedBy = userId;
                                findPicking.UpdatedDate = DateTime.Now;
                                model.Entry(findPicking).State = EntityState.Modified;

                                // Picking lines are tied to SKUs through their order line's item
                                // master and are deactivated by the same rule as the order lines.
                                List<a_picking_detail> deactiveList1 = findPicking.a_picking_detail.Where(x => !data.items.Any(z => z.name == x.a_order_detail.a_item_master.Code)).ToList();
                                foreach (a_picking_detail deactive in deactiveList1)
                                {
                                    deactive.IsActive = false;
                                    deactive.DeactivatedBy = userId;
                                    deactive.DeactivatedDate = DateTime.Now;
                                    model.Entry(deactive).State = EntityState.Modified;
                                }

                                lineNo = 1;
                                foreach (var item in data.items)
                                {
                                    // As with order lines, inactive picking lines are found here
                                    // and reactivated.
                                    var findExistingPicking = findPicking.a_picking_detail.FirstOrDefault(s => s.a_order_detail.a_item_master.Code == item.name);
                                    if (findExistingPicking == null)
                                    {
                                        var findItemMasterId = await model.a_item_master.FirstOrDefaultAsync(x => x.Code == item.name && x.IsActive == true);
                                        var findItemUomId = await model.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == findItemMasterId.ItemMasterId && x.IsActive == true);
                                        var pickingDetail = new a_picking_detail()
                                        {
                                            PickingId = findPicking.PickingId,
                                            OrderDetailId = findPicking.a_order.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.name).OrderDetailId,
                                            Qty = item.qty,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            UpdatedBy = userId,
                                            UpdatedDate = DateTime.Now
                                        };
                                        model.a_picking_detail.Add(pickingDetail);

                                        lineNo++;
                                    }
                                    else
                                    {
                                        findExistingPicking.Qty = item.qty;
                                        findExistingPicking.IsActive = true;
                                        findExistingPicking.UpdatedBy = userId;
                                        findExistingPicking.UpdatedDate = DateTime.Now;
                                        model.Entry(findExistingPicking).State = EntityState.Modified;

                                        lineNo++;
                                    }
                                }
                            }
                            // The final save writes the picking changes, and the commit makes all
                            // three saves permanent together.
                            await model.SaveChangesAsync();
                            transaction.Commit();

                            response.Success = true;
                            response.Message = "Transfer Order {" + a_order.RefNo + "} updated successfully!";
                        }
                        catch (Exception ex)
                        {
                            // Rolling back also undoes the header and order-line saves already
                            // sent to the database, so a failure at any step leaves the order
                            // unchanged there. The tracked entities in the context, however, keep
                            // their modified values.
                            transaction.Rollback();
                            response.Success = false;
                            response.Message = "Transfer {" + a_order.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                        }
                        finally
                        {
                            // Dispose runs on both the commit path and the rollback path.
                            transaction.Dispose();
                        }
                    }
                }
                else
                {
                    // This branch covers a missing RefNo and also an order that is inactive, not a
                    // transfer, or already converted.
                    response.Success = false;
                    response.Message = "Error! Transfer Order {" + data.ns_toid + "} is not found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // The prefix comes from the Localization resources, while the inner catch uses a
                // fixed "Transfer" prefix. Callers should not rely on one message format.
                response.Message = Localization.a_order_RefNo + " {" + data.ns_toid + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            // Every path ends here, so callers always receive a response object and never an
            // exception from this method.
            return response;
        }
    }
}
