/*
 * Syncs an incoming order payload with the stored lines of one order in one company.
 * CreateOrderDetails and UpdateOrder follow the same path. They load all the order's lines and
 * walk data.items. For each item they update the active line whose item code equals the item's
 * name, deactivate that line with a direct SQL update when its quantity is zero, or queue a new
 * line when no active line matches. Queued lines are attached to the active order with data.id,
 * the header total is recomputed by UpdateOrder_OrderHDTotalAmount, and the changes are saved.
 * Failures raised inside the try come back as a JsonDefaultResponse with code 500 and the
 * exception message.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using JsonDataClass;
using JsonDataClass.Garvonia;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Returns success with "Record Created." even when no item matched or was queued, since an
        /// empty item list simply skips both loops. Each SaveChanges commits on its own, so a
        /// failure partway leaves earlier items saved.
        /// </summary>
        public async Task<JsonDefaultResponse> CreateOrderDetails(OrderFormat data, int compId, int userId)
        {
            JsonDefaultResponse jdr = new JsonDefaultResponse();
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                try
                {
                    #region existing process
                    // Loads every line of the order for this company, including inactive ones.
                    List<a_order_detail> existing = await db.a_order_detail.Include(i => i.a_item_master).Where(w => w.OrderId == data.id && w.CompId == compId).ToListAsync();
                    // Collects new lines across the whole loop so they are attached and totalled
                    // in one pass after it.
                    List<a_order_detail> existing_NewDT_ToAdd = new List<a_order_detail>();
                    
                    foreach (var details in data.items)
                    {
                        #region Update Existing Detail Inactive 
                        // Matches on item code against the active lines of the order only, so a
                        // previously deactivated line goes to the add path instead.
                        a_order_detail updateExisting = existing.FirstOrDefault(s => s.IsActive && s.a_item_master.Code == details.name);
                        if (updateExisting != null)
                        {
                            // Existing Update Detail
                            a_order_detail detail = db.a_order_detail.Include(i => i.a_order).FirstOrDefault(w => w.OrderId == data.id && w.CompId == compId && w.IsActive && w.a_item_master.Code == details.name);
                            detail.ProductQty = (decimal?)details.quantity;
                            detail.UnitPrice = (decimal?)details.rate;
                            detail.TotalAmount = (decimal?)details.total_amount;
                            detail.LinePick = details.pick_quantity;
                            detail.LineOrder = details.order_quantity;
                            detail.LineShort = details.short_quantity;
                            detail.UpdateById = userId;
                            // Stores a fixed UTC+8 clock time rather than server local time; every
                            // timestamp in this file uses the same offset.
                            detail.UpdateDate = DateTime.UtcNow.AddHours(8);
                            // A zero quantity still writes the zero values above, then also
                            // removes the line from the active set.
                            if (details.quantity == 0m)
                            {
                                ADO _ADO = new ADO();
                                // Runs outside the entity context. It marks every active line of
                                // this order and company whose item master code matches, which
                                // covers duplicates as well. The context sends only changed
                                // columns on the next save, so the IsActive value written here is
                                // not overwritten by the tracked entity.
                                int effected = await _ADO.ExecuteNonQueryAsync("Update a_order_detail set IsActive = 0, InactiveReason = @InactiveReason where PK in (SELECT a.PK FROM a_order_detail a JOIN a_order b ON a.OrderId = b.Id JOIN a_item_master c ON a.ProductId = c.Id WHERE a.CompId = @CompId AND a.IsActive = 1 AND a.OrderId = @OrderId AND c.Code = @ItemCode) ",
                                    new List<ADOModel.SPPARAM>
                                    {
                                    new ADOModel.SPPARAM { ParamName = "CompId", Value = (compId, typeof(int)) },
                                    new ADOModel.SPPARAM { ParamName = "OrderId", Value = (data.id, typeof(int)) },
                                    new ADOModel.SPPARAM { ParamName = "ItemCode", Value = (detail.a_item_master.Code, typeof(string)) },
                                    new ADOModel.SPPARAM { ParamName = "InactiveReason", Value = ("Removed From Portal.", typeof(string)) }
                                    });
                            }
                            // Commits the line's new quantities before the header is recalculated.
                            await db.SaveChangesAsync();
                            // Change detection stays off while the header is reset and is turned
                            // back on before the second save. Any exception in between leaves it
                            // off for the rest of this context.
                            db.Configuration.AutoDetectChangesEnabled = false;

                            a_order order = detail.a_order;
                            // Puts the updated line in the order's detail collection before the
                            // total is recomputed.
                            order.a_order_detail.Add(detail);

                            // Recomputed for every matched item, so with three matched items the
                            // header total is recalculated and saved three times, ending on the
                            // last state.
                            await UpdateOrder_OrderHDTotalAmount(order, compId, userId);

                            // HD Clear Status
                            order.ApprovedById = null;
                            order.Approved_Date = null;
                            order.Packed_Date = null;
                            order.DeliveredById = null;
                            order.Delivered_Date = null;
                            order.PickingStatusById = null;
                            order.Picking_Updated_Date = null;
                            order.BilledById = null;
                            order.Billed_Date = null;
                            // Status is reset to the row with Id 1, loaded from the database so
                            // the reference is a tracked entity.
                            order.a_status = await db.a_status.FirstOrDefaultAsync(w => w.Id == 1);
                            order.UpdateById = userId;
                            order.UpdateDate = DateTime.UtcNow.AddHours(8);
                            // PostingDate must be set first because DeliverDate is derived from
                            // it; a null TranDate throws here and ends in the 500 response.
                            order.PostingDate = properDate(order.TranDate.Value);
                            order.DeliverDate = properDate(order.PostingDate.Value);
                            
                            db.Configuration.AutoDetectChangesEnabled = true;
                            // With detection re-enabled, this save picks up the header changes
                            // made while it was off.
                            await db.SaveChangesAsync();
                        }
                        #endregion

                        #region Add Item Detail
                        // Runs after the update block on purpose. A line just deactivated for zero
                        // quantity is no longer active in the database, so this lookup misses it;
                        // the matched-line check keeps a fresh line from being queued for it.
                        a_order_detail existingItem_toAdd = await db.a_order_detail.Include(i => i.a_item_master).FirstOrDefaultAsync(s => s.a_item_master.Code == details.name && s.OrderId == data.id && s.CompId == compId && s.IsActive);
                        // Both checks must miss, the in-memory match and the fresh active-line
                        // lookup. An item name that appears twice in the payload and is not yet on
                        // the order is queued twice, because the queue itself is not searched.
                        if (existingItem_toAdd == null && updateExisting == null)
                        {
                            // The new line gets no OrderId here; it is tied to the order when it
                            // is added to the order's detail collection below.
                            existing_NewDT_ToAdd.Add(new a_order_detail
                            {
                                UUID = (string)details.item_uuid,
                                a_item_master = db.a_item_master.FirstOrDefault(w => w.Code == details.name),
                                ProductQty = (decimal?)details.quantity,
                                UnitPrice = (decimal?)details.rate,
                                TotalAmount = (decimal?)details.total_amount,
                                LineOrder = (decimal?)details.order_quantity,
                                LinePick = (decimal?)details.pick_quantity,
                                LineShort = (decimal?)details.short_quantity,
                                LineDO = 0,
                                CompId = compId,
                                CreatedById = userId,
                                CreatedDate = DateTime.UtcNow.AddHours(8),
                                UpdateById = userId,
                                UpdateDate = DateTime.UtcNow.AddHours(8),
                            });
                        }
                        #endregion
                    }

                    // Header work and the last save run only when at least one line was queued;
                    // otherwise updates above were already saved per item.
                    if (existing_NewDT_ToAdd != null && existing_NewDT_ToAdd.Count > 0)
                    {
                        // Only an active order of this company is used; if none exists, order is
                        // null and the next line throws into the catch.
                        a_order order = await db.a_order.FirstOrDefaultAsync(f => f.Id == data.id && f.CompId == compId && f.IsActive);
                        // Adds the queued new lines to the order's detail collection alongside the
                        // existing lines, so the total below is computed against all of them.
                        existing_NewDT_ToAdd.ForEach(d => order.a_order_detail.Add(d));

                        #region HD
                        order.UpdateById = userId;
                        order.UpdateDate = DateTime.UtcNow.AddHours(8);
                        order.ApprovedById = null;
                        order.Approved_Date = null;
                        order.Packed_Date = null;
                        order.DeliveredById = null;
                        order.Delivered_Date = null;
                        order.PickingStatusById = null;
                        order.Picking_Updated_Date = null;
                        order.BilledById = null;
                        order.Billed_Date = null;
                        order.a_status = await db.a_status.FirstOrDefaultAsync(w => w.Id == 1);

                        // Runs after the new lines are attached, so for an order with lines
                        // totalling 100 plus a queued line of 40 the total covers 140.
                        await UpdateOrder_OrderHDTotalAmount(order, compId, userId);
                        #endregion

                        await db.SaveChangesAsync();
                    }
                    #endregion
                    // Reached only if every save above succeeded.
                    jdr = new JsonDefaultResponse { statename = "success", statecode = "200", statedesc = "Record Created." };
                } 
                catch (Exception e)
                {
                    // Only the message text is returned; saves committed before the failure are
                    // not undone.
                    jdr = new JsonDefaultResponse { statename = "Error", statecode = "500", statedesc = e.Message.ToString() };
                }
            }
            return jdr;
        }

        /// <summary>
        /// Unlike CreateOrderDetails, also deactivates active lines missing from the payload and
        /// rewrites the header's entity, customer, warehouse, dates and remark for each matched
        /// item. It leaves status and approval fields untouched.
        /// </summary>
        public async Task<JsonDefaultResponse> UpdateOrder(OrderFormat data, int compId, int userId)
        {
            JsonDefaultResponse jdr = new JsonDefaultResponse();
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                try
                {
                    var existingOrder = await db.a_order.FirstOrDefaultAsync(f => f.Id == data.id && f.CompId == compId && f.IsActive);
                    // Accepts an entity only if its two types form a Customer–Warehouse pair in
                    // either order. If none matches, entity is null and the next line throws into
                    // the catch.
                    a_entity entity = await db.a_entity.Include(i => i.a_entity_type).Include(i => i.a_entity_type1).FirstOrDefaultAsync(w => w.Code == data.entity.name && w.IsActive == true && ((w.a_entity_type.Name == "Customer" && w.a_entity_type1.Name == "Warehouse") || (w.a_entity_type.Name == "Warehouse" && w.a_entity_type1.Name == "Customer")));
                    // The payload's entity and entities names take opposite roles by entity type.
                    // If entity is type Warehouse, the warehouse comes from entity.name and the
                    // customer from entities.name; otherwise the two swap, as on the next line.
                    a_warehouse warehouse = entity.a_entity_type.Name == "Warehouse" ? await db.a_warehouse.FirstOrDefaultAsync(w => w.Code == data.entity.name && w.IsActive == true) : await db.a_warehouse.FirstOrDefaultAsync(w => w.Code == data.entities.name && w.IsActive == true);
                    a_customer customer = entity.a_entity_type.Name == "Customer" ? await db.a_customer.FirstOrDefaultAsync(w => w.Code == data.entity.name && w.IsActive == true) : await db.a_customer.FirstOrDefaultAsync(w => w.Code == data.entities.name && w.IsActive == true);

                    #region update existing details
                    List<a_order_detail> existing = await db.a_order_detail.Include(i => i.a_item_master).Where(w => w.OrderId == data.id && w.CompId == compId).ToListAsync();
                    // Computed once before the loop. For active lines A and B and payload items A
                    // and C, only B lands here; A is updated and C is queued.
                    List<a_order_detail> newDetail_toDelete = existing.Where(s => s.IsActive && !data.items.Any(x => x.name == s.a_item_master.Code)).ToList();
                    List<a_order_detail> existing_NewDT_ToAdd = new List<a_order_detail>();

                    foreach (var item in data.items)
                    {

                        #region Update Existing Detail Inactive 
                        // Uses the list loaded before the loop, so a line deactivated earlier in
                        // this loop still counts as active for a repeated item name.
                        a_order_detail updateExisting = existing.FirstOrDefault(s => s.IsActive && s.a_item_master.Code == item.name);
                        if (updateExisting != null)
                        {
                            // Existing Update Detail
                            a_order_detail detail = db.a_order_detail.Include(i => i.a_order).FirstOrDefault(w => w.OrderId == data.id && w.CompId == compId && w.IsActive && w.a_item_master.Code == item.name);
                            detail.ProductQty = (decimal?)item.quantity;
                            detail.UnitPrice = (decimal?)item.rate;
                            detail.TotalAmount = (decimal?)item.total_amount;
                            detail.LinePick = ((decimal?)item.pick_quantity == 0m && (decimal?)item.quantity > 0m) ? 0m : (decimal?)item.pick_quantity;
                            detail.LineOrder = ((decimal?)item.order_quantity == 0m && (decimal?)item.quantity > 0m) ? 0m : (decimal?)item.order_quantity;
                            detail.LineShort = ((decimal?)item.short_quantity == 0m && (decimal?)item.quantity > 0m) ? 0m : (decimal?)item.short_quantity;
                            // Unlike CreateOrderDetails, the delivery quantity is copied from the
                            // payload instead of left as is.
                            detail.LineDO = (decimal?)item.delivery_quantity;
                            detail.UpdateById = userId;
                            detail.UpdateDate = DateTime.UtcNow.AddHours(8);
                            // Same parameterised deactivation as in CreateOrderDetails, applied to
                            // all active lines of this order with the item's code.
                            if (item.quantity == 0m)
                            {
                                #region
                                ADO _ADO = new ADO();
                                int effected = await _ADO.ExecuteNonQueryAsync("Update a_order_detail set IsActive = 0, InactiveReason = @InactiveReason where PK in (SELECT a.PK FROM a_order_detail a JOIN a_order b ON a.OrderId = b.Id JOIN a_item_master c ON a.ProductId = c.Id WHERE a.CompId = @CompId AND a.IsActive = 1 AND a.OrderId = @OrderId AND c.Code = @ItemCode) ",
                                    new List<ADOModel.SPPARAM>
                                    {
                                    new ADOModel.SPPARAM { ParamName = "CompId", Value = (compId, typeof(int)) },
                                    new ADOModel.SPPARAM { ParamName = "OrderId", Value = (data.id, typeof(int)) },
                                    new ADOModel.SPPARAM { ParamName = "ItemCode", Value = (detail.a_item_master.Code, typeof(string)) },
                                    new ADOModel.SPPARAM { ParamName = "InactiveReason", Value = ("Removed From Portal.", typeof(string)) }
                                    });
                                #endregion
                            }
                            // Saves the line values for this item before detection is switched off
                            // for the header work.
                            await db.SaveChangesAsync();

                            // Turned off here and turned back on once the header is set. Changes
                            // made after this point may depend on the explicit saves that follow.
                            db.Configuration.AutoDetectChangesEnabled = false;
                            // No save follows inside this block, so the header values set below
                            // are written by the save after the loop, once detection is on again.
                            a_order order = detail.a_order;
                            order.a_order_detail.Add(detail);

                            // Total is recomputed per matched item before the header fields are
                            // reassigned.
                            await UpdateOrder_OrderHDTotalAmount(order, compId, userId);

                            #region HD
                            // Assigned on every matched item with the same payload values, so
                            // repeated assignments leave one result.
                            order.a_entity = entity;
                            order.a_customer = customer;
                            order.a_warehouse = warehouse;
                            // Takes the delivery warehouse code straight from the payload,
                            // independent of the warehouse entity resolved above.
                            order.DeliverToWarehouseCode = data.warehouse.name;
                            // DeliverDate and PostingDate both come from the payload's
                            // delivery_date; a value Convert cannot parse throws into the catch.
                            order.DeliverDate = Convert.ToDateTime(data.delivery_date);
                            order.PostingDate = Convert.ToDateTime(data.delivery_date);
                            order.Remark = data.remark;
                            order.UpdateById = userId;
                            order.UpdateDate = DateTime.UtcNow.AddHours(8);
                            #endregion
                            db.Configuration.AutoDetectChangesEnabled = true;
                        }
                        #endregion
                        #region Add Item Detail
                        // Checks the database for an active line with this code, which misses any
                        // line deactivated by the SQL above.
                        a_order_detail existingItem_toAdd = await db.a_order_detail.Include(i => i.a_item_master).FirstOrDefaultAsync(s => s.a_item_master.Code == item.name && s.OrderId == data.id && s.CompId == compId && s.IsActive);
                        // A matched line is never re-added, even when it was just deactivated for
                        // zero quantity.
                        if (existingItem_toAdd == null && updateExisting == null)
                        {
                            // New lines get their order through the collection add below, not
                            // through OrderId here.
                            existing_NewDT_ToAdd.Add(new a_order_detail
                            {
                                UUID = (string)item.item_uuid,
                                a_item_master = db.a_item_master.FirstOrDefault(w => w.Code == item.name),
                                ProductQty = (decimal?)item.quantity,
                                UnitPrice = (decimal?)item.rate,
                                TotalAmount = (decimal?)item.total_amount,
                                LineOrder = (decimal?)item.order_quantity,
                                LinePick = ((decimal?)item.pick_quantity == 0m && (decimal?)item.quantity > 0m) ? 0m : (decimal?)item.pick_quantity,
                                LineShort = ((decimal?)item.short_quantity == 0m && (decimal?)item.quantity > 0m) ? 0m : (decimal?)item.short_quantity,
                                LineDO = (decimal?)item.delivery_quantity,
                                CompId = compId,
                                CreatedById = userId,
                                CreatedDate = DateTime.UtcNow.AddHours(8),
                                UpdateById = userId,
                                UpdateDate = DateTime.UtcNow.AddHours(8),
                            });

                        }
                        #endregion
                    }
                    // These flags are written to tracked entities, so they persist only if a later
                    // SaveChanges runs. That save follows directly below.
                    newDetail_toDelete.ForEach(s => s.IsActive = false);
                    newDetail_toDelete.ForEach(s => s.InactiveReason = "Remove Existing Item From portal. - Line 352");
                    // Commits the removals and any header values assigned in the loop, whether or
                    // not any new lines follow.
                    await db.SaveChangesAsync();

                    if (existing_NewDT_ToAdd != null && existing_NewDT_ToAdd.Count > 0)
                    {
                        // Looked up again as an active order of this company; null here throws
                        // into the catch after earlier saves have committed.
                        a_order order = await db.a_order.FirstOrDefaultAsync(f => f.Id == data.id && f.CompId == compId && f.IsActive);
                        // Adds the new lines to the detail collection before the total is
                        // recalculated.
                        existing_NewDT_ToAdd.ForEach(d => order.a_order_detail.Add(d));

                        // Runs after the new lines are added, so the total includes them together
                        // with the lines already on the order.
                        await UpdateOrder_OrderHDTotalAmount(order, compId, userId);

                        #region HD
                        order.UpdateById = userId;
                        order.UpdateDate = DateTime.UtcNow.AddHours(8);
                        #endregion

                        await db.SaveChangesAsync();
                    }
                    #endregion
                    // Returned even when the payload changed nothing.
                    jdr = new JsonDefaultResponse { statename = "success", statecode = "200", statedesc = "Record Updated." };
                } catch (Exception e)
                {
                    // Only the message is reported; any saves already made stay in place.
                    jdr = new JsonDefaultResponse { statename = "Error", statecode = "500", statedesc = e.Message.ToString() };
                }
            }
            return jdr;
        }
    }
}
