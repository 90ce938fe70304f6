/*
 * Updates an existing sales order identified by the payload's ns_soid and, when one exists, the
 * converted transfer order tied to it. The update is refused if the order is cancelled, closed,
 * issued or partly picked, or if the location, subsidiary, customer or any item line fails
 * validation; a missing customer may first be created through CreateCustomer. Once every check
 * passes, one database transaction rewrites the order header, deactivates unpicked lines and
 * rebuilds them from the payload, then does the same for the transfer, adding picking records for
 * pack-type orders. The outcome is reported only through the returned Success flag and Message.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Exceptions raised in the body are caught below and turned into a failed response
        /// carrying the exception text. compId scopes the customer lookup, and userId is written to
        /// every audit field that is set.
        /// </summary>
        public async static Task<JsonDefaultResponse> UpdateNonCyrivelSalesOrder(OrderFormat data, int compId, int userId)
        {
            // One context serves every lookup, every change and the transaction opened later, so
            // entities read during validation are the same tracked objects that are later modified
            // and saved.
            var cyrivelEntities = new CyrivelDataEntities();
            // Also handed to CreateCustomer, which can set its Success and Message before this
            // method does.
            var jsonResponse = new JsonDefaultResponse();
            // Counts validation failures; once CreateCustomer runs, its returned value replaces
            // the count. Any nonzero value stops the update before the transaction starts.
            var errorCount = 0;

            try
            {
                // The reservation order must carry the ns_soid exactly as its RefNo and must not
                // be a transfer; if several match, the first one returned is used.
                var IsReservationOrderExist = await cyrivelEntities.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_soid && !s.IsTransfer);
                // The converted transfer is matched by the RefNo CreateSalesOrder gives it,
                // location + "/" + ns_soid, so "WH2/SO12" matches ns_soid "SO12" but "WH2/SO123"
                // does not.
                var IsTransferOrderExist = await cyrivelEntities.a_order.FirstOrDefaultAsync(s => s.RefNo.EndsWith("/" + data.ns_soid) && s.IsTransfer && s.IsActive && s.TransferType == "IsConverted");

                // The order state is checked before the payload fields, so a cancelled order is
                // reported as cancelled even when the payload also lacks a location.
                if (IsReservationOrderExist != null)
                {
                    if (IsReservationOrderExist.IsCancelled == true)
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error! Sales Order {" + data.ns_soid + "} has been cancelled! User is not allowed to update the order.";
                        return jsonResponse;
                    }
                    if (IsReservationOrderExist.IsClosed == true)
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error! Sales Order {" + data.ns_soid + "} has been closed! User is not allowed to update the order.";
                        return jsonResponse;
                    }
                    if (IsReservationOrderExist.IsIssued == true)
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error! Sales Order {" + data.ns_soid + "} has been issued! User is not allowed to update the order.";
                        return jsonResponse;
                    }

                    // Location, subsidiary and customer codes are only required to be non-empty
                    // here; whether they exist in the system is checked after the picking checks.
                    if (string.IsNullOrEmpty(data.location))
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error! Location cannot be empty!";
                        return jsonResponse;
                    }

                    if (string.IsNullOrEmpty(data.subsidiary))
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error! Subsidary cannot be empty!";
                        return jsonResponse;
                    }

                    if (string.IsNullOrEmpty(data.customer))
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error! Customer cannot be empty!";
                        return jsonResponse;
                    }

                    // Only active lines count. A line with PickedQty above zero blocks the edit,
                    // because the rebuild below deactivates lines and rewrites their quantities.
                    if (IsReservationOrderExist.a_order_detail.Any(x => x.IsActive == true && x.PickedQty > 0))
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error! Sales Order {" + data.ns_soid + "} has been picked. User is not allowed to edit order!";
                        return jsonResponse;
                    }

                    // The converted transfer is held to the same rule, so a pick on either order
                    // stops the whole update with the same message.
                    if (IsTransferOrderExist != null && IsTransferOrderExist.a_order_detail.Any(x => x.IsActive == true && x.PickedQty > 0))
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error! Sales Order {" + data.ns_soid + "} has been picked. User is not allowed to edit order!";
                        return jsonResponse;
                    }

                    // The warehouse must be active and belong to an active entity whose code is
                    // the payload subsidiary, and the customer must be active within compId.
                    var IsEntityExist = await cyrivelEntities.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive == true);
                    var IsWarehouseExist = await cyrivelEntities.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive == true && x.a_entity.Code == data.subsidiary && x.a_entity.IsActive == true);
                    var IsCustomerExist = await cyrivelEntities.a_customer.FirstOrDefaultAsync(x => x.Code == data.customer && x.CompanyId == compId && x.IsActive == true);

                    // The warehouse lookup already requires an active entity with the subsidiary
                    // code, so a missing subsidiary also leaves the warehouse null and is reported
                    // here as a location error.
                    if (IsWarehouseExist == null)
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error!  Location not found in system!";
                    }
                    else if (IsEntityExist == null)
                    {
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Error!  Subsidary not found in system!";
                    }
                    else
                    {
                        if (IsCustomerExist == null)
                        {
                            // The count returned by CreateCustomer replaces errorCount, and the
                            // customer is read again with the same filter so that its CustomerId
                            // can be written to the orders.
                            errorCount = await CreateCustomer(data, compId, userId, cyrivelEntities, jsonResponse, errorCount);
                            IsCustomerExist = await cyrivelEntities.a_customer.FirstOrDefaultAsync(x => x.Code == data.customer && x.CompanyId == compId && x.IsActive == true);
                        }

                        if (errorCount == 0)
                        {
                            // Every line is checked even after one fails, so errorCount reaches
                            // the number of bad lines, while Message keeps only the text of the
                            // last failing line. Example: an item with an empty name followed by
                            // one with qty 0 gives a count of 2 and the quantity message.
                            foreach (var details in data.items)
                            {
                                var IsOrderDetailExist = IsReservationOrderExist.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == details.name);

                                if (string.IsNullOrEmpty(details.name))
                                {
                                    jsonResponse.Success = false;
                                    jsonResponse.Message = "Error!  Item SKU cannot be empty!";
                                    errorCount++;
                                }
                                else if (details.qty <= 0)
                                {
                                    // A quantity of exactly 0 is rejected as well as negative
                                    // ones, since the test is qty <= 0.
                                    jsonResponse.Success = false;
                                    jsonResponse.Message = "Error!  Item Qty cannot be less than 0!";
                                    errorCount++;
                                }
                                else if (await cyrivelEntities.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive) == null)
                                {
                                    // The SKU must match an active item master; the same lookup is
                                    // repeated when the line is written inside the transaction.
                                    jsonResponse.Success = false;
                                    jsonResponse.Message = "Error!  Item SKU not found!";
                                    errorCount++;
                                }
                            }
                        }

                        // Reached with a nonzero count either from CreateCustomer or from the item
                        // loop; nothing has been saved at this point.
                        if (errorCount != 0)
                        {
                            jsonResponse.Success = false;
                        }
                        else
                        {
                            var IsBufferWarehouseExist = await cyrivelEntities.a_entity.FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive == true && x.a_warehouse.Any(s => s.IsHQ && s.IsActive));
                            // This HQ warehouse is taken from any entity, with no subsidiary
                            // filter; it becomes the source warehouse of the transfer order below.
                            var IsBufferWHExist = await cyrivelEntities.a_warehouse.FirstOrDefaultAsync(x => x.IsHQ && x.IsActive);

                            var orgWHId = IsReservationOrderExist.WarehouseId;
                            var destWHId = IsWarehouseExist.WarehouseId;
                            var bufferWHId = IsReservationOrderExist.a_warehouse1.EntityId;
                            var srcWHId = IsEntityExist.EntityId;
                            // Opened only after every check has passed. Each SaveChangesAsync call
                            // inside the try below writes within it, and nothing becomes permanent
                            // until Commit.
                            var transaction = cyrivelEntities.Database.BeginTransaction();

                            try
                            {
                                // The order moves to the payload location, and IsActive is set
                                // true whatever it held before.
                                IsReservationOrderExist.WarehouseId = destWHId;
                                IsReservationOrderExist.CustomerId = IsCustomerExist.CustomerId;
                                IsReservationOrderExist.Remark = data.memo;
                                IsReservationOrderExist.IsActive = true;
                                IsReservationOrderExist.UpdatedBy = userId;
                                IsReservationOrderExist.UpdatedDate = DateTime.Now;
                                // Marking the entry Modified makes the save write every column of
                                // the order, not only the ones changed here.
                                cyrivelEntities.Entry(IsReservationOrderExist).State = EntityState.Modified;

                                // The picking header object is always created but is only added to
                                // the context for pack-type orders; for other types it stays
                                // detached and no picking details are built from it.
                                var pickingExist = new a_picking();

                                if (IsReservationOrderExist.DocType == ReservationOrderType.PackOperationType.ToString())
                                {
                                    pickingExist.WarehouseId = IsReservationOrderExist.WarehouseId;
                                    pickingExist.OrderId = IsReservationOrderExist.OrderId;
                                    pickingExist.RefNo = IsReservationOrderExist.RefNo;
                                    pickingExist.DocType = IsReservationOrderExist.DocType;
                                    pickingExist.Remark = data.memo;
                                    pickingExist.IsActive = true;
                                    pickingExist.CreatedBy = IsReservationOrderExist.CreatedBy;
                                    pickingExist.CreatedDate = IsReservationOrderExist.CreatedDate;

                                    cyrivelEntities.a_picking.Add(pickingExist);
                                    // Saved at once so that the header receives its generated
                                    // PickingId, which every picking detail below copies.
                                    await cyrivelEntities.SaveChangesAsync();
                                }

                                //closeOldOrder
                                foreach (var OrderDetails in IsReservationOrderExist.a_order_detail.Where(s => s.IsActive && s.PickedQty == 0.ToDecimal()).ToList())
                                {
                                    // Active lines with nothing picked are switched off first;
                                    // lines that the payload names again are switched back on
                                    // below, and the rest stay inactive with this deactivation
                                    // stamp.
                                    OrderDetails.IsActive = false;
                                    OrderDetails.DeactivatedBy = userId;
                                    OrderDetails.DeactivatedDate = DateTime.Now;
                                    cyrivelEntities.Entry(OrderDetails).State = EntityState.Modified;
                                }

                                var lineNo = 1;

                                foreach (var items in data.items)
                                {
                                    var IsOrderDetailExist = IsReservationOrderExist.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == items.name);

                                    if (IsOrderDetailExist == null)
                                    {
                                        var itemMasterExist = await cyrivelEntities.a_item_master.FirstOrDefaultAsync(x => x.Code == items.name && x.IsActive);
                                        // The first active unit of measure found for the item is
                                        // used for the new line.
                                        var itemUomExist = await cyrivelEntities.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == itemMasterExist.ItemMasterId && x.IsActive);

                                        // Qty and ReservedQty both take the payload quantity, so
                                        // the whole amount is reserved on the new line.
                                        var orderDetailExist = new a_order_detail
                                        {
                                            OrderId = IsReservationOrderExist.OrderId,
                                            ItemMasterId = itemMasterExist.ItemMasterId,
                                            ItemUomId = itemUomExist.ItemUomId,
                                            Qty = items.qty,
                                            ReservedQty = items.qty,
                                            LineNo = lineNo,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            UpdatedBy = userId,
                                            UpdatedDate = DateTime.Now
                                        };
                                        cyrivelEntities.a_order_detail.Add(orderDetailExist);
                                        lineNo++;

                                        //picking Exist
                                        if (IsReservationOrderExist.DocType == ReservationOrderType.PackOperationType.ToString() && pickingExist != null)
                                        {
                                            // For pack-type orders each written line gets a
                                            // matching picking detail for its full quantity, under
                                            // the header saved above.
                                            var pickingDetailsExist = new a_picking_detail();

                                            pickingDetailsExist.PickingId = pickingExist.PickingId;
                                            // The new line is saved first so that OrderDetailId
                                            // holds its generated key.
                                            await cyrivelEntities.SaveChangesAsync();
                                            pickingDetailsExist.OrderDetailId = orderDetailExist.OrderDetailId;
                                            pickingDetailsExist.Qty = orderDetailExist.Qty;
                                            pickingDetailsExist.IsActive = true;
                                            pickingDetailsExist.CreatedBy = userId;
                                            pickingDetailsExist.CreatedDate = DateTime.Now;
                                            cyrivelEntities.a_picking_detail.Add(pickingDetailsExist);
                                        }
                                    }
                                    else
                                    {
                                        // A reused line is overwritten with the payload quantity
                                        // and its new position; its creation user and date are
                                        // left as they were.
                                        IsOrderDetailExist.Qty = items.qty;
                                        IsOrderDetailExist.ReservedQty = items.qty;
                                        IsOrderDetailExist.LineNo = lineNo;
                                        IsOrderDetailExist.IsActive = true;
                                        IsOrderDetailExist.UpdatedBy = userId;
                                        IsOrderDetailExist.UpdatedDate = DateTime.Now;
                                        cyrivelEntities.Entry(IsOrderDetailExist).State = EntityState.Modified;
                                        lineNo++;

                                        //picking Exist
                                        if (IsReservationOrderExist.DocType == ReservationOrderType.PackOperationType.ToString() && pickingExist != null)
                                        {
                                            var pickingDetailsExist = new a_picking_detail();

                                            pickingDetailsExist.PickingId = pickingExist.PickingId;
                                            // A reused line already has its key, so no save is
                                            // needed before linking it, unlike the new-line
                                            // branch.
                                            pickingDetailsExist.OrderDetailId = IsOrderDetailExist.OrderDetailId;
                                            pickingDetailsExist.Qty = IsOrderDetailExist.Qty;
                                            pickingDetailsExist.IsActive = true;
                                            // This picking detail copies the order line's creation
                                            // user and date instead of the current user and time.
                                            pickingDetailsExist.CreatedBy = IsOrderDetailExist.CreatedBy;
                                            pickingDetailsExist.CreatedDate = IsOrderDetailExist.CreatedDate;
                                            cyrivelEntities.a_picking_detail.Add(pickingDetailsExist);
                                        }
                                    }
                                }

                                // Reservation order changes are saved before the transfer is
                                // edited. A failure in the transfer step rolls them back with
                                // the transaction.
                                await cyrivelEntities.SaveChangesAsync();

                                // Without a converted transfer the method goes straight to Commit,
                                // with only the reservation order changed.
                                if (IsTransferOrderExist != null)
                                {
                                    ///edit transferOrder
                                    IsTransferOrderExist.WarehouseId = IsBufferWHExist.WarehouseId;
                                    // The transfer now ships from the HQ warehouse found earlier
                                    // to the payload location, and its customer and memo follow
                                    // the reservation order.
                                    IsTransferOrderExist.DestinationWarehouseId = IsWarehouseExist.WarehouseId;
                                    IsTransferOrderExist.CustomerId = IsCustomerExist.CustomerId;
                                    IsTransferOrderExist.Remark = data.memo;
                                    IsTransferOrderExist.IsActive = true;
                                    // These flags restate the values the transfer was matched on;
                                    // IsApproved is set true on every update.
                                    IsTransferOrderExist.IsTransfer = true;
                                    IsTransferOrderExist.IsApproved = true;
                                    IsTransferOrderExist.TransferType = "IsConverted";
                                    IsTransferOrderExist.UpdatedBy = userId;
                                    IsTransferOrderExist.UpdatedDate = DateTime.Now;
                                    cyrivelEntities.Entry(IsTransferOrderExist).State = EntityState.Modified;

                                    // A fresh header replaces the reservation order's one, so
                                    // transfer picking details are never linked to the reservation
                                    // order's picking.
                                    pickingExist = new a_picking();

                                    // The condition tests the reservation order's DocType, not the
                                    // transfer's, so the transfer gets a picking only when the
                                    // reservation order is pack-type.
                                    if (IsReservationOrderExist.DocType == ReservationOrderType.PackOperationType.ToString())
                                    {
                                        // The transfer picking takes the transfer's warehouse,
                                        // which at this point is already the HQ warehouse set
                                        // above.
                                        pickingExist.WarehouseId = IsTransferOrderExist.WarehouseId;
                                        pickingExist.OrderId = IsTransferOrderExist.OrderId;
                                        pickingExist.RefNo = IsTransferOrderExist.RefNo;
                                        pickingExist.DocType = IsTransferOrderExist.DocType;
                                        pickingExist.Remark = data.memo;
                                        pickingExist.IsActive = true;
                                        pickingExist.CreatedBy = IsTransferOrderExist.CreatedBy;
                                        pickingExist.CreatedDate = IsTransferOrderExist.CreatedDate;

                                        cyrivelEntities.a_picking.Add(pickingExist);
                                        await cyrivelEntities.SaveChangesAsync();
                                    }

                                    //closeOldOrder
                                    foreach (var OrderDetails in IsTransferOrderExist.a_order_detail.Where(s => s.IsActive && s.PickedQty == 0.ToDecimal()).ToList())
                                    {
                                        // As for the reservation order, unpicked active transfer
                                        // lines are switched off here and then revived or added
                                        // from the payload.
                                        OrderDetails.IsActive = false;
                                        OrderDetails.DeactivatedBy = userId;
                                        OrderDetails.DeactivatedDate = DateTime.Now;
                                        cyrivelEntities.Entry(OrderDetails).State = EntityState.Modified;
                                    }

                                    // Transfer lines are numbered from 1 again, independently of
                                    // the reservation order's numbering.
                                    lineNo = 1;

                                    foreach (var items in data.items)
                                    {
                                        // Matching works as for the reservation order, against the
                                        // transfer's own lines, inactive ones included.
                                        var IsOrderDetailExist = IsTransferOrderExist.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == items.name);

                                        if (IsOrderDetailExist == null)
                                        {
                                            var itemMasterExist = await cyrivelEntities.a_item_master.FirstOrDefaultAsync(x => x.Code == items.name && x.IsActive);
                                            var itemUomExist = await cyrivelEntities.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == itemMasterExist.ItemMasterId && x.IsActive);

                                            // New transfer lines carry the same item, first active
                                            // unit of measure and payload quantity as the
                                            // reservation lines written above.
                                            var orderDetailExist = new a_order_detail
                                            {
                                                OrderId = IsTransferOrderExist.OrderId,
                                                ItemMasterId = itemMasterExist.ItemMasterId,
                                                ItemUomId = itemUomExist.ItemUomId,
                                                Qty = items.qty,
                                                ReservedQty = items.qty,
                                                LineNo = lineNo,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                UpdatedBy = userId,
                                                UpdatedDate = DateTime.Now
                                            };
                                            cyrivelEntities.a_order_detail.Add(orderDetailExist);
                                            lineNo++;

                                            //picking Exist
                                            if (IsReservationOrderExist.DocType == ReservationOrderType.PackOperationType.ToString() && pickingExist != null)
                                            {
                                                // As with the reservation order, the new line is
                                                // saved before its generated OrderDetailId is copied
                                                // into the picking detail.
                                                var pickingDetailsExist = new a_picking_detail();

                                                pickingDetailsExist.PickingId = pickingExist.PickingId;
                                                await cyrivelEntities.SaveChangesAsync();
                                                pickingDetailsExist.OrderDetailId = orderDetailExist.OrderDetailId;
                                                pickingDetailsExist.Qty = orderDetailExist.Qty;
                                                pickingDetailsExist.IsActive = true;
                                                pickingDetailsExist.CreatedBy = userId;
                                                pickingDetailsExist.CreatedDate = DateTime.Now;
                                                cyrivelEntities.a_picking_detail.Add(pickingDetailsExist);
                                            }
                                        }
                                        else
                                        {
                                            IsOrderDetailExist.Qty = items.qty;
                                            IsOrderDetailExist.ReservedQty = items.qty;
                                            IsOrderDetailExist.LineNo = lineNo;
                                            IsOrderDetailExist.IsActive = true;
                                            IsOrderDetailExist.UpdatedBy = userId;
                                            IsOrderDetailExist.UpdatedDate = DateTime.Now;
                                            cyrivelEntities.Entry(IsOrderDetailExist).State = EntityState.Modified;
                                            lineNo++;

                                            //picking Exist
                                            if (IsReservationOrderExist.DocType == ReservationOrderType.PackOperationType.ToString() && pickingExist != null)
                                            {
                                                var pickingDetailsExist = new a_picking_detail();

                                                pickingDetailsExist.PickingId = pickingExist.PickingId;
                                                pickingDetailsExist.OrderDetailId = IsOrderDetailExist.OrderDetailId;
                                                pickingDetailsExist.Qty = IsOrderDetailExist.Qty;
                                                pickingDetailsExist.IsActive = true;
                                                // Creation user and date again come from the
                                                // transfer line rather than the current user and
                                                // time.
                                                pickingDetailsExist.CreatedBy = IsOrderDetailExist.CreatedBy;
                                                pickingDetailsExist.CreatedDate = IsOrderDetailExist.CreatedDate;
                                                cyrivelEntities.a_picking_detail.Add(pickingDetailsExist);
                                            }
                                        }
                                    }
                                    // The transfer and its details are saved in a separate call. A
                                    // failure here is reported as an exception, and the
                                    // reservation order updates are rolled back.
                                    await cyrivelEntities.SaveChangesAsync();
                                }

                                // Reached only when every save above succeeded; an exception skips
                                // the Commit and lands in the catch below.
                                transaction.Commit();
                                jsonResponse.Success = true;
                                // The success text shows the order's RefNo, which equals the
                                // payload ns_soid given the lookup at the start.
                                jsonResponse.Message = "Sales Order {" + IsReservationOrderExist.RefNo + "} updated successfully!";
                                pickingExist = null;
                            }
                            catch (Exception ex)
                            {
                                // Failures inside the transaction are reported with the order's
                                // RefNo and the exception text built by LogHelper.
                                jsonResponse.Success = false;
                                jsonResponse.Message = "Sales Order {" + IsReservationOrderExist.RefNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                            }
                            // Runs on both paths; after a failure the transaction has not been
                            // committed, so disposing it discards its writes.
                            transaction.Dispose();
                            IsBufferWHExist = null;
                        }
                    }
                    IsEntityExist = null;
                    IsWarehouseExist = null;
                    IsCustomerExist = null;
                }
                else
                {
                    // No non-transfer order has RefNo equal to ns_soid, so nothing is checked or
                    // changed.
                    jsonResponse.Success = false;
                    jsonResponse.Message = "Error! Sales Order {" + data.ns_soid + "} is not found!";
                }

                IsReservationOrderExist = null;
                IsTransferOrderExist = null;
            }
            catch (Exception ex)
            {
                // Catches failures raised before the transaction, including the lookups and
                // CreateCustomer, and names the payload ns_soid because the order may not have
                // been found.
                jsonResponse.Success = false;
                jsonResponse.Message = "Sales Order {" + data.ns_soid + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }
            cyrivelEntities = null;
            
            // Except for the early state and field checks, which return directly, every path ends
            // here with Success and Message set.
            return jsonResponse;
        }
    }
}
