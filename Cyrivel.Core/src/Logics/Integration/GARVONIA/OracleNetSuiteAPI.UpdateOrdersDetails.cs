/*
 * Updates a work order's header and item line from an incoming order payload, keyed by its work
 * order reference. UpdateOrdersDetails finds the active work order record and runs a chain of
 * checks. Each failed check sets a failure message and bumps an error count. Only when the count
 * is still zero does it link the work order to the sales order and rewrite its lines. Every
 * outcome, including an exception, comes back as a JsonDefaultResponse with Success and Message
 * rather than a throw, and all reads and writes share one CyrivelDataEntities context.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Data.Entity;
using Cyrivel.Data.Model;

using Newtonsoft.Json;
using JsonDataClass;
using JsonDataClass.Garvonia;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Core.Logics.Integration.GARVONIA {
    public partial class OracleNetSuiteAPI {
        /// <summary>
        /// Returns a failed response in these cases: a missing, closed or cancelled work order; an
        /// empty sales order or SKU; a quantity of zero or below; an unknown sales order; or
        /// serials already present for the work order. compId is only passed on to
        /// CreateItemMaster, while userId also fills the audit fields.
        /// </summary>
        public async Task<JsonDefaultResponse> UpdateOrdersDetails(OrderFormat data, int compId, int userId) {
            using (var db = new CyrivelDataEntities()) {
                var res = new JsonDefaultResponse();
                // Counts failed checks. The save block runs only while this stays at zero, and
                // each failure overwrites res.Message, so only the last message set is returned.
                int err_count = 0;

                try {
                    // Work orders are stored in a_misc with Type "WO". Only an active record whose
                    // RefNo equals ns_woid is taken, and the first one if several match.
                    var order = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "WO" && s.RefNo == data.ns_woid && s.IsActive == true);
                    if (order != null) {

                        if (order.IsClosed == true) {
                            err_count++;
                            res.Success = false;
                            res.Message = "Error! Work Order {" + data.ns_woid + "} has been closed!";
                        } else if (order.IsCancelled == true) {
                            err_count++;
                            res.Success = false;
                            res.Message = "Error! Work Order {" + data.ns_woid + "} has been cancelled!";
                        } else {
                            if (string.IsNullOrEmpty(data.sales_order)) {
                                res.Success = false;
                                res.Message = "Error!  Sales Order Ref No cannot be empty!";
                                err_count++;
                            } else {
                                if (string.IsNullOrEmpty(data.sku)) {
                                    res.Success = false;
                                    res.Message = "Error!  Item SKU cannot be empty!";
                                    err_count++;
                                } else if (data.qty <= 0) {
                                    res.Success = false;
                                    res.Message = "Error!  Item Qty cannot be less than zero!";
                                    err_count++;
                                } else {
                                    // Transfer orders are excluded, so a RefNo that matches only a
                                    // transfer order counts as not found.
                                    var sales_order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.sales_order && s.IsActive == true && !s.IsTransfer);
                                    var item_exists = await db.a_item_master.AnyAsync(x => x.Code == data.sku && x.IsActive == true);
                                    // Any active serial row under any detail line of this work
                                    // order marks it as received, which blocks the update.
                                    var is_received = db.a_misc_serial.Any(s => s.IsActive == true && s.a_misc_detail.MiscId == order.MiscId);

                                    if (!item_exists) {
                                        // err_count is replaced by the second value of the tuple
                                        // CreateItemMaster returns rather than incremented here,
                                        // so that call decides the count carried forward. res and
                                        // the shared context are handed in too.
                                        err_count = (await CreateItemMaster(compId, userId, db, res, err_count, data.sku)).Item2;
                                    }

                                    // This check runs after the item step, so an unknown SKU is
                                    // still handed to CreateItemMaster even when the sales order
                                    // turns out to be missing.
                                    if (sales_order == null) {
                                        res.Success = false;
                                        res.Message = "Error!  Sales Order not found!";
                                        err_count++;
                                    } else if (is_received) {
                                        err_count++;
                                        res.Success = false;
                                        res.Message = "Error! Item has been received!";
                                    }
                                }
                            }
                        }

                        if (err_count == 0) {
                            // Uses the same filter as the validation lookup, so with err_count at
                            // zero it finds the sales order that was checked above.
                            var trn_order = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.sales_order && s.IsActive == true && !s.IsTransfer);
                            order.OrderId = trn_order.OrderId;
                            order.IsActive = true;
                            order.UpdatedBy = userId;
                            order.UpdatedDate = DateTime.Now;
                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;

                            //Find First Record and update the data
                            var detail = order.a_misc_detail.Where(s => s.IsActive == true).ToList();
                            // Every active line of the work order is deactivated with audit stamps
                            // before a line for data.sku is kept or added.
                            foreach (var s in detail) {
                                s.IsActive = false;
                                s.DeactivatedBy = userId;
                                s.DeactivatedDate = DateTime.Now;
                                db.Entry(s).State = System.Data.Entity.EntityState.Modified;
                            }

                            var misc_detail = order.a_misc_detail.FirstOrDefault(s => s.a_item_master.Code == data.sku && s.IsActive == true);
                            if (misc_detail != null) {
                                // LineNo is set to 1 for the line that stays active for data.sku.
                                misc_detail.Qty = data.qty;
                                misc_detail.LineNo = 1;
                                misc_detail.IsActive = true;
                                misc_detail.UpdatedBy = userId;
                                misc_detail.UpdatedDate = DateTime.Now;
                                db.Entry(misc_detail).State = System.Data.Entity.EntityState.Modified;
                            } else {
                                var item_master = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == data.sku && x.IsActive == true);

                                // The first active UOM of the item supplies ItemUomId for the new
                                // line.
                                var item_uom = await db.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive == true);

                                var misc_detail_Info = new a_misc_detail() {
                                    MiscId = order.MiscId,
                                    ItemMasterId = item_master.ItemMasterId,
                                    ItemUomId = item_uom.ItemUomId,
                                    Qty = data.qty,
                                    LineNo = 1,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    UpdatedBy = userId,
                                    UpdatedDate = DateTime.Now
                                };

                                db.a_misc_detail.Add(misc_detail_Info);
                            }

                            // This save writes the header, the deactivated lines and the new or
                            // updated line together.
                            await db.SaveChangesAsync();

                            res.Success = true;
                            // The message uses the work order's stored RefNo, which equalled
                            // ns_woid in the lookup.
                            res.Message = "Work Order {" + order.RefNo + "} updated successfully!";
                        } else {
                            res.Success = false;
                            res.Message = res.Message;
                        }
                    } else {
                        res.Success = false;
                        res.Message = "Error! Work Order {" + data.ns_woid + "} is not found!";
                    }
                    
                } catch (Exception ex) {
                    res.Success = false;
                    // Any exception, including one from the save, becomes a failed response that
                    // holds the work order ref and the text from LogHelper.GetExceptionMessage.
                    res.Message = "Work Order Ref No {" + data.ns_woid + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
                }

                return res;
            }
        }
    }
}
