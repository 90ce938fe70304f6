/*
 * Reconciles a locally stored order, found by purchase number, with an incoming OrderFormat
 * payload. Stored lines whose item code is missing from the payload are soft-deleted by clearing
 * IsActive. A cancellation either deactivates the order or flags it WillCancel, depending on how
 * far picking has gone, and payload items with no stored detail are added, creating the order when
 * none exists. When the payload carries a delivery order number, its per-item quantities are
 * written into picking details and new packed pickings on the existing order. One context tracks
 * every change and saves them together at the end, so an exception thrown earlier leaves the
 * database unchanged.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;
using Microsoft.AspNet.SignalR.Client.Http;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {

        /// <summary>
        /// Returns Status true only after the save commits; the delivery order quantity checks
        /// throw instead of returning a false status.
        /// </summary>
        public async Task<JsonDefaultResponse> SyncOrderToOracle(OrderFormat data, int userId)
        {
            using(var db = new CyrivelDataEntities())
            {
                // Loads every stored detail for the purchase number, active or not; the loop below
                // switches off only the active ones whose item code is absent from data.items.
                var details_to_delete = await db.a_order_detail.Where(s => s.a_order.purchase_no == data.purchase_no).ToListAsync();
                // Null means the purchase number has no stored order; the blocks that edit
                // existing pickings, cancellation, nomination and delivery order data all check
                // that this is non-null.
                var default_to_cancel_or_delete = await db.a_order.FirstOrDefaultAsync(s => s.purchase_no == data.purchase_no);
                //delete any items not on the list
                foreach (var s in details_to_delete.Where(s => s.IsActive && !data.items.Any(x => x.name == s.a_item_master.Code)))
                {
                    // Only IsActive changes and the row stays, so queries against the database
                    // later in this method still find the detail.
                    s.IsActive = false;
                }
                //delete any pickings not on list
                var pickings_to_delete = new List<a_picking_detail>();
                if(default_to_cancel_or_delete !=null)
                {
                    // This list is reused after the item loop: its quantity sum is compared with
                    // do_qty and delivery order items are matched in it by code. It is taken
                    // before the deactivation below, so it also holds the lines switched off
                    // there.
                    pickings_to_delete = default_to_cancel_or_delete.a_picking_detail.ToList();
                    foreach (var s in pickings_to_delete.Where(s => s.IsActive && !data.items.Any(x => x.name == s.a_order_detail.a_item_master.Code)))
                    {
                        // Switching off a picking line also deactivates its picking and the order
                        // that picking points to.
                        s.IsActive = false;
                        s.a_picking.IsActive = false;
                        s.a_picking.a_order.IsActive = false;
                    }
                    // Cancellation depends on progress, using the numeric order of
                    // EnumOrderStatus: at or below Picking, the order and everything reachable
                    // from its picking details is deactivated; above Picking, the order is only
                    // flagged WillCancel.
                    if (data.is_cancelled &&
                        default_to_cancel_or_delete != null &&
                        default_to_cancel_or_delete.a_order_status_id <= (int)EnumOrderStatus.Picking
                        )
                    {
                        default_to_cancel_or_delete.IsActive = false;
                        foreach(var s in default_to_cancel_or_delete.a_picking_detail)
                        {
                            s.IsActive = false;
                            s.a_order_detail.IsActive = false;
                            s.a_picking.IsActive = false;
                            s.a_picking.a_order.IsActive = false;
                        }
                    }
                    else if(data.is_cancelled && default_to_cancel_or_delete.a_order_status_id > (int)EnumOrderStatus.Picking)
                    {
                        default_to_cancel_or_delete.a_order_status_id = (int)EnumOrderStatus.WillCancel;
                    }
                }
                // A detail is created only for payload items that have no stored detail for this
                // purchase number; the check does not filter on IsActive, and quantities of
                // details that already exist are not updated here.
                foreach (var details in data.items)
                {
                    //add order detail
                    if (!await db.a_order_detail.AnyAsync(s => s.a_order.purchase_no == data.purchase_no && s.a_item_master.Code == details.name))
                    {
                        // Queried from the database for each item; a null result leads to a new
                        // order being built and added below.
                        var order = await db.a_order.FirstOrDefaultAsync(s => s.purchase_no == data.purchase_no);
                        // If no item master has this code, the new detail is created with a null
                        // item master.
                        var item_master = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == details.name);
                        // When the order exists, the else branch appends the detail to it, and
                        // there qty_concat keeps the payload text without the unit abbreviations
                        // applied to new orders.
                        if (order == null)
                        {


                            // A warehouse code with no match leaves the new order's warehouse
                            // null.
                            var warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code == data.warehouse_code);
                            if(default_to_cancel_or_delete!=null)
                            {
                                default_to_cancel_or_delete.IsActive = false;
                                foreach (var s in default_to_cancel_or_delete.a_picking_detail)
                                {
                                    s.IsActive = false;
                                    s.a_order_detail.IsActive = false;
                                    s.a_picking.IsActive = false;
                                    s.a_picking.a_order.IsActive = false;
                                }
                            }
                            // The new order is Void for a cancelled payload and NotPicked
                            // otherwise, and starts active with an empty detail list that the next
                            // statement fills.
                            order = new a_order
                            {
                                order_date = data.sales_order_date_time,
                                a_warehouse = warehouse,
                                purchase_no = data.purchase_no,
                                a_order_status_id = data.is_cancelled ? (int)EnumOrderStatus.Void : (int)EnumOrderStatus.NotPicked,
                                is_allow_nominate_partial = data.is_nominate_partial,
                                is_allow_tags = data.is_allow_tagging,
                                delivery_time = data.delivery_time,
                                po_partial_desc = data.po_partial_desc,
                                IsActive = true,
                                a_order_detail = new List<a_order_detail>()
                            };



                            // An empty value gives qty 0; any other text goes through
                            // Convert.ToInt32, which throws on non-numeric input. qty_concat
                            // shortens unit words, so "12 bottles" becomes "12 btls". The three
                            // list fields start as the empty JSON array "[]".
                            order.a_order_detail.Add(new a_order_detail
                            {
                                a_item_master = item_master,
                                qty = details.value == "" ? 0 : Convert.ToInt32(details.value),
                                qty_concat = details.get.Replace("bottles", "btls").Replace("strips", "str").Replace("capsules", "caps").Replace("tablets", "tabs"),
                                IsActive = true,
                                disabled_inventory_code_ids = "[]",
                                disabled_inventory_set = "[]",
                                packed_by = "[]",
                                a_order_detail_status_id = default_to_cancel_or_delete!=null && default_to_cancel_or_delete.a_order_status_id >= (int)EnumOrderStatus.Picked ? (int)EnumOrderDetailStatus.WillCancel : (int)EnumOrderDetailStatus.NotPicked,
                                a_order = order
                            });

                            // Adding the order also inserts the detail attached through its
                            // collection, since both are saved through the same context.
                            db.a_order.Add(order);

                        }
                        else order.a_order_detail.Add(new a_order_detail
                        {
                            a_item_master = item_master,
                            qty = details.value == "" ? 0 : Convert.ToInt32(details.value),
                            qty_concat = details.get,
                            IsActive = true,
                            disabled_inventory_code_ids = "[]",
                            disabled_inventory_set = "[]",
                            packed_by = "[]",
                            a_order_detail_status_id = default_to_cancel_or_delete!=null && default_to_cancel_or_delete.a_order_status_id >= (int)EnumOrderStatus.Picked ? (int)EnumOrderDetailStatus.WillCancel : (int)EnumOrderDetailStatus.NotPicked,
                            a_order = order
                        });


                    }
                    
                }
                // Every sync of an existing order clears is_fully_nominated, whether or not a
                // delivery order is included.
                if (default_to_cancel_or_delete != null)
                    default_to_cancel_or_delete.is_fully_nominated = false;

                // Delivery order data is applied only to an order found at the start; for an order
                // created in this call it is ignored.
                if (data.do_number != null && default_to_cancel_or_delete != null)
                {
                    // Existing picking quantities of 3 and 2 with do_qty 8 give 5 < 8, so
                    // processing continues; a sum of 8 or more throws, and nothing is saved.
                    if (pickings_to_delete.Sum(s => s.qty) < data.do_qty)
                    {
                        default_to_cancel_or_delete.a_order_status_id = (int)EnumOrderStatus.PartiallyNominated;

                        foreach (var detail in data.do_details)
                        {
                            // Items are matched by code against the earlier snapshot; if an item
                            // has several picking lines, the first match is used.
                            var picking_item = pickings_to_delete.FirstOrDefault(s => s.a_order_detail.a_item_master.Code == detail.name);
                            // A matched line whose quantity differs from its order detail's
                            // quantity is overwritten with the delivery order values. A matched
                            // line whose quantity already equals it falls through to the final
                            // else and throws.
                            if (picking_item != null && picking_item.a_order_detail.qty != picking_item.qty)
                            {
                                // There is no empty-string check here, so an empty value makes
                                // Convert.ToInt32 throw a FormatException.
                                picking_item.qty = Convert.ToInt32(detail.value);
                                picking_item.qty_concat = detail.get.Replace("bottles", "btls").Replace("strips", "str").Replace("capsules", "caps").Replace("tablets", "tabs");
                                continue;
                            }
                            else if (picking_item == null)
                            {
                                // Despite the name, this holds the existing order's detail for the
                                // item code, not an item master.
                                var item_master = default_to_cancel_or_delete.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == detail.name);

                                // When the order has no detail for this item, the else branch adds
                                // one in Nominated status, with qty_remaining 0 and its own
                                // picking detail under a new Packed picking carrying the delivery
                                // order number.
                                if (item_master != null)
                                {
                                    // Searches the order's current picking collection rather than
                                    // the earlier snapshot, matching on the order detail id
                                    // instead of the item code.
                                    var default_order_detail = default_to_cancel_or_delete.a_picking_detail.FirstOrDefault(s => s.a_order_detail.id == item_master.id);
                                    if (default_order_detail == null)
                                    {
                                        // A new picking in Packed status is created with the
                                        // delivery order number and no picking job, linked to the
                                        // existing order detail through a new picking detail.
                                        default_to_cancel_or_delete.a_picking_detail.Add(new a_picking_detail
                                        {
                                            a_order_detail = item_master,
                                            qty = detail.value == "" ? 0 : Convert.ToInt32(detail.value),
                                            qty_concat = detail.get.Replace("bottles", "btls").Replace("strips", "str").Replace("capsules", "caps").Replace("tablets", "tabs"),
                                            a_order = default_to_cancel_or_delete,
                                            a_picking = new a_picking
                                            {
                                                a_order = default_to_cancel_or_delete,
                                                a_warehouse = default_to_cancel_or_delete.a_warehouse,
                                                do_number = data.do_number,
                                                IsActive = true,
                                                a_picking_status_id = (int)EnumPickingStatus.Packed,
                                                a_picking_job_id = null
                                            },
                                            IsActive = true
                                        });
                                    }
                                    else
                                    {
                                        // With a detail qty of 4 and a value of "6", qty becomes
                                        // 10 and qty_concat becomes "10 " followed by the item's
                                        // unit name; the picking line itself is left unchanged.
                                        default_order_detail.a_order_detail.qty += detail.value == "" ? 0 : Convert.ToInt32(detail.value);
                                        default_order_detail.a_order_detail.qty_concat = default_order_detail.a_order_detail.qty + " " + item_master.a_item_uom.name;

                                    }
                                }
                                else default_to_cancel_or_delete.a_order_detail.Add(new a_order_detail
                                {
                                    a_item_master = await db.a_item_master.FirstOrDefaultAsync(f => f.Code == detail.name),
                                    qty = detail.value == "" ? 0 : Convert.ToInt32(detail.value),
                                    a_order_detail_status_id = (int)EnumOrderDetailStatus.Nominated,
                                    qty_remaining = 0,
                                    disabled_inventory_code_ids = "[]",
                                    disabled_inventory_set = "[]",
                                    packed_by = "[]",
                                    a_order_detail_status_log = null,
                                    IsActive = true,

                                    a_picking_detail = new List<a_picking_detail>
                                    {
                                        new a_picking_detail
                                        {
                                            // An empty value gives 0 here, as in the detail
                                            // quantity above; the picking detail gets its order
                                            // detail link by being placed in that detail's
                                            // collection.
                                            qty = detail.value == "" ? 0 : Convert.ToInt32(detail.value),
                                            qty_concat = detail.get.Replace("bottles", "btls").Replace("strips", "str").Replace("capsules", "caps").Replace("tablets", "tabs"),
                                            a_order = default_to_cancel_or_delete,
                                            a_picking = new a_picking
                                            {
                                                a_order = default_to_cancel_or_delete,
                                                a_warehouse = default_to_cancel_or_delete.a_warehouse,
                                                do_number = data.do_number,
                                                IsActive = true,
                                                a_picking_status_id = (int)EnumPickingStatus.Packed,
                                                a_picking_job_id = null
                                            },
                                            IsActive = true
                                        }
                                    },
                                    a_order = default_to_cancel_or_delete
                                });


                            }
                            else throw new Exception("Item qty cannot be higher or equal to do qty.");


                        }

                    }
                    else
                        throw new Exception("Do pickings cannot be higher or equal to the order quantity.");
                }

                
                
                // The transaction wraps the single save. If SaveChangesAsync throws, Commit is
                // never reached, and disposing the transaction rolls it back.
                using (var transaction = db.Database.BeginTransaction())
                {
                    await db.SaveChangesAsync();

                    transaction.Commit();
                }

            }
            // Reached only when no exception was thrown, so a true status means every change was
            // committed.
            return new JsonDefaultResponse()
            {
                Status = true
            };
        }


    }
}
