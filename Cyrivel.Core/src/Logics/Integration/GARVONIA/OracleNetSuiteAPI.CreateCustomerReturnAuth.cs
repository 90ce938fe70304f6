/*
 * Updates an existing customer return authorization, kept in a_misc with Type "CR", from an
 * incoming order payload matched on ns_raid. It checks the record's state, the location, the
 * customer, whether items were already received, and each payload item. CreateCustomer and
 * CreateItemMaster run on the same context, result and error count. Only when the error count is
 * still zero does it deactivate all active lines, reactivate or add lines in payload order and
 * save once. Every outcome, including a caught exception, is reported through the returned
 * JsonDefaultResponse.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        public async Task<JsonDefaultResponse> CreateCustomerReturnAuth(OrderFormat data, int compId, int userId)
        {
            // One context is created per call and passed to CreateCustomer and CreateItemMaster,
            // so they work against the same context as the update below.
            CyrivelDataEntities context = new CyrivelDataEntities();
            JsonDefaultResponse result = new JsonDefaultResponse();

            try
            {
                // Each failed check adds one here, and only zero allows the update. Checks
                // overwrite result.Message, so after several failures the caller sees only the
                // last message set.
                int errCount = 0;

                // Only active records match, so an inactive record ends up in the not-found branch
                // at the bottom.
                var order = await context.a_misc.FirstOrDefaultAsync(s => s.Type == "CR" && s.RefNo == data.ns_raid && s.IsActive == true);

                if (order != null)
                {
                    // A closed or cancelled record does not return early; validation continues,
                    // and a later failure can replace this message, though the error count still
                    // blocks the update.
                    if (order.IsClosed)
                    {
                        errCount++;
                        result.Success = false;
                        result.Message = $"Error! Customer Return Authorization {{{data.ns_raid}}} has been closed!";
                    }
                    else if (order.IsCancelled)
                    {
                        errCount++;
                        result.Success = false;
                        result.Message = $"Error! Customer Return Authorization {{{data.ns_raid}}} has been cancelled!";
                    }

                    // Location is checked before customer. When either is empty, the warehouse,
                    // received-item and item checks are all skipped.
                    if (string.IsNullOrEmpty(data.location))
                    {
                        result.Success = false;
                        result.Message = $"Error!  Location cannot be empty!";
                        errCount++;
                    }
                    else if (string.IsNullOrEmpty(data.customer))
                    {
                        result.Success = false;
                        result.Message = $"Error!  Customer cannot be empty!";
                        errCount++;
                    }
                    else
                    {
                        var whExist = await context.a_warehouse.AnyAsync(x => x.Code == data.location && x.IsActive == true);
                        var cusExist = await context.a_customer.AnyAsync(x => x.Code == data.customer && x.IsActive == true);
                        // True when any active serial hangs under any line of this record, which
                        // is treated as the items having been received.
                        var staged = context.a_misc_serial.Any(s => s.IsActive == true && s.a_misc_detail.MiscId == order.MiscId);

                        if (!whExist)
                        {
                            result.Success = false;
                            result.Message = $"Error!  Location not found in system!";
                            errCount++;
                        }
                        else if (!cusExist)
                        {
                            // CreateCustomer takes and returns the running error count, so its own
                            // failures also block the update.
                            errCount = await CreateCustomer(data, compId, userId, context, result, errCount);
                        }

                        // Runs whatever the warehouse and customer checks found, so this message
                        // can replace theirs.
                        if (staged)
                        {
                            errCount++;
                            result.Success = false;
                            result.Message = $"Error! Item has been received!";
                        }
                        else
                        {
                            // Items are checked one by one and a failure does not stop the loop.
                            // An empty item list passes, and the update then deactivates every
                            // line and adds none.
                            foreach (var details in data.items)
                            {
                                if (string.IsNullOrEmpty(details.name))
                                {
                                    result.Success = false;
                                    result.Message = $"Error!  Item SKU cannot be empty!";
                                    errCount++;
                                }
                                else if (details.qty <= 0)
                                {
                                    result.Success = false;
                                    result.Message = $"Error!  Item Qty cannot be less than 0!";
                                    errCount++;
                                }
                                else
                                {
                                    var itemMaster = await context.a_item_master.AnyAsync(x => x.Code == details.name && x.IsActive == true);

                                    if (!itemMaster)
                                    {
                                        // CreateItemMaster returns the updated count, so a failure
                                        // there blocks the update.
                                        errCount = (await CreateItemMaster(compId, userId, context, result, errCount, details.name)).Item2;
                                    }
                                }
                            }
                        }
                    }

                    if (errCount == 0)
                    {
                        order.Remark = data.memo;
                        order.IsActive = true;
                        order.UpdatedBy = userId;
                        order.UpdatedDate = DateTime.Now;

                        context.Entry(order).State = EntityState.Modified;

                        // Copied to a list before the loop changes IsActive on the same lines.
                        var orderDetails = order.a_misc_detail.Where(x => x.IsActive == true).ToList();

                        // Every active line is switched off first; lines named in the payload are
                        // switched back on below, so a line left out of the payload stays
                        // inactive.
                        foreach (var details in orderDetails)
                        {
                            details.IsActive = false;
                            details.DeactivatedBy = userId;
                            details.DeactivatedDate = DateTime.Now;
                            context.Entry(details).State = EntityState.Modified;
                        }

                        // Update affected lines - order and change status to modified
                        int lineNo = 1;
                        foreach (var details in data.items)
                        {
                            // Searches all lines, inactive ones included, by item code, so an
                            // earlier line for the same item is reused rather than duplicated. If
                            // an existing item appears twice in the payload, the same line is
                            // found again: its quantity takes the later value and lineNo still
                            // advances. For payload A(2), B(3) with only A already present, A gets
                            // LineNo 1 and Qty 2, and B is added with LineNo 2.
                            var orderDetail = order.a_misc_detail.FirstOrDefault(x => x.a_item_master.Code == details.name);

                            if (orderDetail != null)
                            {
                                orderDetail.Qty = details.qty;
                                orderDetail.LineNo = lineNo;
                                orderDetail.IsActive = true;
                                orderDetail.UpdatedBy = userId;
                                orderDetail.UpdatedDate = DateTime.Now;

                                context.Entry(orderDetail).State = EntityState.Modified;

                                lineNo++;
                            }
                            else
                            {
                                #region Item UOM

                                // The item was confirmed or passed to CreateItemMaster during
                                // validation; the first active UOM for it supplies ItemUomId.
                                var item_master = await context.a_item_master.FirstOrDefaultAsync(x => x.Code == details.name && x.IsActive == true);

                                var item_uom = await context.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive == true);

                                var newOrderDetail = new a_misc_detail
                                {
                                    MiscId = order.MiscId,
                                    ItemMasterId = item_master.ItemMasterId,
                                    ItemUomId = item_uom.ItemUomId,
                                    Qty = details.qty,
                                    LineNo = lineNo,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    UpdatedBy = userId,
                                    UpdatedDate = DateTime.Now
                                };

                                // Added to the context only; it is written by the single save
                                // below.
                                context.a_misc_detail.Add(newOrderDetail);

                                lineNo++;

                                #endregion
                            }
                        }

                        // A single save commits the header, the deactivations, the updated lines
                        // and the new lines together.
                        await context.SaveChangesAsync();

                        result.Success = true;
                        result.Message = $"Customer Return Authorization {{{order.RefNo}}} updated successfully!";
                    }
                    else
                    {
                        result.Success = false;
                        // Keeps the last validation message.
                        result.Message = result.Message;
                    }
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Error! Customer Return Authorization {{{data.ns_raid}}} is not found!";
                }
            }
            catch (Exception ex)
            { 
                result.Success = false;
                // Any exception ends up here, with a message built by
                // LogHelper.GetExceptionMessage and tagged with the payload's ns_raid.
                result.Message = $"Customer Return Ref No {{{data.ns_raid}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
            }

            return result;
        }
    }
}
