/*
 * Imports a batch of reservation orders from an external format as order and picking records,
 * creating new orders or updating open ones. All entities, warehouses, customers, existing orders
 * and items the batch refers to are read up front in a few bulk queries. Each incoming order is
 * then checked against those in-memory sets and turned into a new `a_order` graph or folded into
 * the loaded one. Every changed graph is written with one Dapper Plus merge inside a transaction
 * scope. The entity mappings set up first copy each generated parent key into its children during
 * that merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Standard;
using Newtonsoft.Json;
using Z.Dapper.Plus;
namespace Cyrivel.Core.Logics
{
    public partial class Picking
    {
        /// <summary>
        /// Walks `data` in order and gives no per-order feedback: an order whose warehouse, entity
        /// or customer cannot be resolved is skipped silently. `userid` stamps the
        /// Created/Updated/Deactivated fields, and `compid` is used only as the company of newly
        /// created orders. The response is marked successful only after the merge has run and the
        /// scope is completed; an exception before that leaves `Success` unset and propagates to
        /// the caller.
        /// </summary>
        public static async Task<JsonDefaultResponse> CreateWELVELIA(List<ReservationOrderFormat> data, int userid, int compid)
        {
            // Returned as is when an exception escapes; the only field this method sets is
            // `Success`, at the very end.
            var response = new JsonDefaultResponse();
            var message = string.Empty;

            // Every query and the final merge run on this one connection inside the ambient
            // transaction, which flows across the awaits because of
            // `TransactionScopeAsyncFlowOption.Enabled`. If anything throws before
            // `scope.Complete()`, disposing the scope leaves the merge uncommitted.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            using (var context = new DapperPlusContext(connection))
            {
                // The mapping marks `OrderDetailId` as the generated key and keeps the navigation
                // list out of the column map. After a detail is inserted or merged, its new id is
                // pushed into its picking details. This only works if details are merged before
                // picking details, which is the order used by the chained merge at the end.
                context.Entity<a_order_detail>()
                       .Identity(orderDetail => orderDetail.OrderDetailId)
                       .Ignore(orderDetail => orderDetail.a_picking_detail)
                       .AfterAction((ActionType, orderDetail) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               orderDetail.a_picking_detail.ToList().ForEach(pickingDetail => pickingDetail.OrderDetailId = orderDetail.OrderDetailId);
                           }
                       });

                // After an order row is written, its `OrderId` is copied into both child lists, so
                // the detail and picking merges that follow carry the right foreign key. The
                // anonymous type in `Ignore` excludes both navigation properties at once.
                context.Entity<a_order>()
                       .Identity(order => order.OrderId)
                       .Ignore(order => new { order.a_order_detail, order.a_picking })
                       .AfterAction((ActionType, order) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               order.a_order_detail.ToList().ForEach(orderDetail => orderDetail.OrderId = order.OrderId);
                               order.a_picking.ToList().ForEach(picking => picking.OrderId = order.OrderId);
                           }
                       });

                // Picking details are the leaves of the graph, so they need no after-action. By
                // the time they are merged, their `OrderDetailId` and `PickingId` have been filled
                // in by the two parent callbacks.
                context.Entity<a_picking_detail>()
                       .Identity(pickingDetail => pickingDetail.PickingDetailId);

                // Same pattern as for details: the picking's generated `PickingId` is copied into
                // its picking details. Picking details thus get their second foreign key here,
                // before their own merge runs last.
                context.Entity<a_picking>()
                       .Identity(picking => picking.PickingId)
                       .Ignore(picking => picking.a_picking_detail)
                       .AfterAction((ActionType, picking) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               picking.a_picking_detail.ToList().ForEach(pickingDetail => pickingDetail.PickingId = picking.PickingId);
                           }
                       });

                // SELECT EXISTING INFORMATIONS

                #region SELECT EXISTING ENTITY

                var existingEntity = await connection.QueryAsync<a_entity>("SELECT EntityId, Code FROM a_entity WHERE Code IN @entity AND IsActive",
                    new
                    {
                        entity = data.Select(x => x.Entity).Distinct().ToList()
                    }
                );

                #endregion

                #region SELECT EXISTING WAREHOUSE

                // Warehouses are loaded for any active entity in the batch. Lookups further down
                // match on Code and the order's own entity.
                var existingWarehouse = await connection.QueryAsync<a_warehouse>("SELECT WarehouseId, Code, EntityId FROM a_warehouse WHERE Code IN @warehouse AND EntityId IN @entityId AND IsActive",
                    new
                    {
                        warehouse = data.Select(x => x.Warehouse).Distinct().ToList(),
                        entityId = existingEntity.Select(x => x.EntityId).Distinct().ToList()
                    }
                );

                #endregion

                #region SELECT EXISTING CUSTOMER

                // `DEFAULT` is always added to the lookup because an order with a blank customer
                // is switched to that code further down. Without it, such orders would find no
                // customer and be dropped.
                var existingCustomer = await connection.QueryAsync<a_customer>("SELECT CustomerId, Code FROM a_customer WHERE Code IN @customer AND IsActive",
                    new
                    {
                        customer = new[] { "DEFAULT" }.Concat(data.Select(x => x.Customer)).Distinct().ToList()
                    }
                );

                #endregion

                #region SELECT EXISTING ORDERS

                // Inner joins mean an order is found only if it has at least one detail, a picking
                // and a picking detail tied to a detail. An order missing any of these is not
                // matched later and is treated as new.
                var selectOrderQuery = "SELECT * FROM a_order A INNER JOIN a_order_detail B ";
                selectOrderQuery += "ON A.OrderId = B.OrderId ";
                selectOrderQuery += "INNER JOIN a_picking C on A.OrderId = C.OrderId ";
                selectOrderQuery += "INNER JOIN a_picking_detail D on B.OrderDetailId = D.OrderDetailId ";
                // Both filters are lists of distinct values from the whole batch. So this can
                // return orders matching one batch item's key and another's type; the per-order
                // lookup at the existing-order match narrows it back to the exact pair.
                selectOrderQuery += "WHERE A.PORefNo IN @integrationKey AND A.ShipRemark IN @orderType";

                // `splitOn` names the first column of each following table, so Dapper cuts each
                // joined row into four objects at `OrderDetailId`, `PickingId` and
                // `PickingDetailId`. Each row yields fresh objects.
                var orderData = await connection.QueryAsync<a_order, a_order_detail, a_picking, a_picking_detail, a_order>(
                    selectOrderQuery, (order, orderDetail, picking, pickingDetail) =>
                    {
                        // Each row's objects are wired into one-element lists here. The grouping
                        // below merges the per-row copies into one graph per order.
                        order.a_order_detail = new List<a_order_detail>();
                        order.a_order_detail.Add(orderDetail);
                        order.a_picking = new List<a_picking>();
                        order.a_picking.Add(picking);

                        picking.a_picking_detail = new List<a_picking_detail>();
                        picking.a_picking_detail.Add(pickingDetail);

                        return order;

                    },
                    new
                    {
                        integrationKey = data.Select(x => x.IntegrationKey).Distinct().ToList(),
                        orderType = data.Select(x => x.ShipRemark.ToString()).Distinct().ToList()
                    },
                    splitOn: "OrderDetailId, PickingId, PickingDetailId");

                // Rebuilds one graph per `OrderId` from the flattened rows. Example: an order with
                // details B1 and B2 under picking C gives rows (A,B1,C,D1) and (A,B2,C,D2). The
                // first A is kept with details [B1, B2], and C, grouped by `PickingId`, gets
                // picking details [D1, D2].
                var existingOrder = orderData.GroupBy(order => order.OrderId).Select(x =>
                {
                    var o = x.First();
                    o.a_order_detail = x.Select(order => order.a_order_detail.Single()).ToList();
                    // Pickings are grouped a second time because the same picking repeats on every
                    // row of its order. Only the first copy per `PickingId` is kept, carrying
                    // every picking detail from those rows.
                    o.a_picking = x.Select(order => order.a_picking.Single())
                                    .GroupBy(pick => pick.PickingId).Select(b =>
                                    {
                                        var p = b.First();
                                        p.a_picking_detail = b.Select(pick => pick.a_picking_detail.Single()).ToList();

                                        return p;
                                    }).ToList();

                    return o;
                }).ToList();

                #endregion

                #region SELECT EXISTING ITEMS
                // Items are looked up by code across every reservation line in the batch. The UOM
                // query below depends on the ids found here, so an unknown item code also means no
                // UOMs for that line.
                var existingItem = await connection.QueryAsync<a_item_master>("SELECT * FROM a_item_master WHERE Code IN @itemCode AND IsActive",
                    new
                    {
                        itemCode = data.SelectMany(x => x.ReservationDetails).Select(x => x.ItemMaster).Distinct().ToList()
                    }
                );

                // All active UOMs of the found items, including base and non-base ones. Later code
                // picks the base UOM for storage and the sent UOM for its `Multiplier`.
                var existItemUOM = await connection.QueryAsync<a_item_uom>("SELECT * FROM a_item_uom WHERE ItemMasterId IN @itemMasterId AND IsActive",
                    new
                    {
                        itemMasterId = existingItem.Select(x => x.ItemMasterId).Distinct().ToList()
                    }
                );
                #endregion

                // Collects only the graphs that should be written: new orders that passed
                // validation and existing orders reached by the update branch.
                var result = new List<a_order>();

                // Each incoming order goes down exactly one path: it is skipped, built as a new
                // order, or merged into its loaded counterpart. No database call happens inside
                // this loop; all lookups use the sets loaded above.
                foreach (var order in data)
                {
                    var refno = order.RefNo;

                    // Reset for every incoming order. Inside the detail loops the two item fields
                    // are reassigned per line.
                    var itemMasterId = 0;
                    var itemUomId = 0;

                    var warehouseId = 0;
                    var customerId = 0;

                    #region CHECK STEP

                    // Warehouse and entity codes are both required. A blank customer is allowed
                    // because it falls back to `DEFAULT`.
                    var whCheck = string.IsNullOrEmpty(order.Warehouse);
                    var etyCheck = string.IsNullOrEmpty(order.Entity);
                    var ctmCheck = string.IsNullOrEmpty(order.Customer);

                    // PORefNo and ShipRemark are both compared here, as in the query above.
                    var existOrder = existingOrder.FirstOrDefault(x => x.PORefNo == order.IntegrationKey.ToString() && x.ShipRemark == order.ShipRemark);

                    // The warehouse must exist under the entity the order names, not just any
                    // entity in the batch. Example: warehouse `W1` loaded for entities 5 and 7,
                    // with the order naming the entity whose id is 7, matches only the row whose
                    // `EntityId` is 7.
                    if (!whCheck && !etyCheck)
                    {
                        // if warehouse code is exist
                        var existWarehouse = existingWarehouse.FirstOrDefault(x => x.Code == order.Warehouse && existingEntity.Any(e => e.Code == order.Entity && e.EntityId == x.EntityId));
                        if (existWarehouse != null)
                        {
                            warehouseId = existWarehouse.WarehouseId;

                            // if customer is null
                            if (ctmCheck)
                            {
                                // This writes back into the caller's input object. The customer
                                // lookup and any later use of `order.Customer` see `DEFAULT`.
                                order.Customer = "DEFAULT";
                            }

                            // if customer code is exist
                            var existCustomer = existingCustomer.FirstOrDefault(x => x.Code == order.Customer);
                            if (existCustomer != null)
                            {
                                customerId = existCustomer.CustomerId;

                                // No matching order is loaded, so a new one is built. An existing
                                // order only reaches the update branch when it is not picked,
                                // issued or closed; otherwise it is left unchanged and nothing is
                                // written for it.
                                if (existOrder == null)
                                {
                                    // create new order
                                    var ordr = new a_order()
                                    {
                                        CompanyId = compid,
                                        WarehouseId = warehouseId,
                                        RefNo = order.RefNo,
                                        DocType = order.DocType.ToString(),
                                        CustomerId = customerId,
                                        IsActive = true,
                                        CreatedBy = userid,
                                        CreatedDate = DateTime.Now,
                                        ShipRemark = order.ShipRemark,
                                        PORefNo = order.IntegrationKey.ToString(),
                                    };

                                    // A new order gets exactly one picking. Every valid line adds
                                    // its picking detail to this same object.
                                    var pick = new a_picking()
                                    {
                                        WarehouseId = warehouseId,
                                        RefNo = order.RefNo,
                                        DocType = order.DocType.ToString(),
                                        IsActive = true,
                                        CreatedBy = userid,
                                        CreatedDate = DateTime.Now,
                                    };

                                    // Turns false only for an `SO` order that has a line with
                                    // missing item, UOM or a non-positive quantity. Such an order
                                    // is then dropped as a whole.
                                    var isPass = true;

                                    if (order.ReservationDetails.Count > 0 && order.ReservationDetails != null)
                                    {
                                        foreach (var detail in order.ReservationDetails)
                                        {
                                            // Reset per line so a line that fails lookup never
                                            // reuses the previous line's ids.
                                            itemMasterId = 0;
                                            itemUomId = 0;

                                            var itemChk = string.IsNullOrEmpty(detail.ItemMaster);
                                            var itemUomChk = string.IsNullOrEmpty(detail.ItemUOM);
                                            // Zero and negative quantities both count as invalid.
                                            var quantityChk = detail.Quantity <= 0;

                                            // For an `EXPO` order, a line is kept only when its
                                            // destination contains `EXPO` and its source does not.
                                            // Example: destination `EXPO-A` with source `WH1`
                                            // passes, while source `EXPO-B` is skipped. Other ship
                                            // remarks skip neither test.
                                            if (order.ShipRemark != "EXPO" || detail.Destination.Contains("EXPO"))
                                            {
                                                if (order.ShipRemark != "EXPO" || !detail.Source.Contains("EXPO"))
                                                {
                                                    // An unknown item code, or a UOM not found for the
                                                    // item, just drops the line. Only the field checks
                                                    // here can reject the whole order, through the
                                                    // `else` below.
                                                    if (!itemChk && !itemUomChk && !quantityChk)
                                                    {
                                                        var existItem = existingItem.FirstOrDefault(x => x.Code == detail.ItemMaster);
                                                        if (existItem != null)
                                                        {
                                                            itemMasterId = existItem.ItemMasterId;

                                                            // A line is added only when the item has a base UOM
                                                            // and the sent UOM is found for it.
                                                            // The line is stored in base units, with the
                                                            // quantity scaled by the multiplier of the UOM it
                                                            // was sent in.
                                                            var baseUom = existItemUOM.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.IsBase);
                                                            // `sentUom` must belong to this item, since the same
                                                            // UOM code can exist for many items.
                                                            var sentUom = existItemUOM.FirstOrDefault(x => x.Code == detail.ItemUOM && x.ItemMasterId == itemMasterId);
                                                            decimal multiplier = 1;
                                                            if (baseUom != null && sentUom != null)
                                                            {
                                                                // The stored UOM is the base one whatever UOM was
                                                                // sent, so `Qty` is always in base units.
                                                                itemUomId = baseUom.ItemUomId;

                                                                // This example shows the conversion: 3 of a UOM with
                                                                // multiplier 12 is stored as Qty 36. A line whose sent
                                                                // UOM code is not found for the item is skipped.
                                                                multiplier = sentUom.Multiplier;

                                                                // `LineNo` takes the line's integration key. Later
                                                                // imports match existing lines on it in both the
                                                                // update loop and the deactivation loop.
                                                                var orderDetail = new a_order_detail()
                                                                {
                                                                    LineNo = detail.IntegrationKey,
                                                                    ItemMasterId = itemMasterId,
                                                                    ItemUomId = itemUomId,
                                                                    Qty = detail.Quantity * multiplier,
                                                                    IsActive = true,
                                                                    Remark = detail.Destination,
                                                                    CreatedBy = userid,
                                                                    CreatedDate = DateTime.Now
                                                                };
                                                                ordr.a_order_detail.Add(orderDetail);

                                                                // add on picking
                                                                // add on pickingDetail
                                                                var pickDetail = new a_picking_detail()
                                                                {
                                                                    Qty = detail.Quantity * multiplier,
                                                                    IsActive = true,
                                                                    Remark = detail.Destination,
                                                                    Batch = detail.Batch,
                                                                    CreatedBy = userid,
                                                                    CreatedDate = DateTime.Now
                                                                };
                                                                // The picking detail is attached to both parents.
                                                                // The after-actions of the detail merge and the
                                                                // picking merge each fill one of its two foreign
                                                                // keys before it is merged itself.
                                                                pick.a_picking_detail.Add(pickDetail);

                                                                orderDetail.a_picking_detail.Add(pickDetail);

                                                                // The same picking object is added once for every
                                                                // valid line; a_picking is a set, so the order
                                                                // holds it, and the merge sees it, once.
                                                                ordr.a_picking.Add(pick);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Only `SO` orders are rejected for an invalid line,
                                                        // and the `break` stops scanning further lines. For
                                                        // other remarks the bad line is just left out.
                                                        if (order.ShipRemark == "SO")
                                                        {
                                                            isPass = false;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // An order whose lines were all skipped is not written, so
                                        // no header-only orders or pickings are created.
                                        if (ordr.a_order_detail.Count > 0 && isPass)
                                        {
                                            result.Add(ordr);
                                        }
                                    }
                                }
                                else if (!existOrder.IsPicked && !existOrder.IsIssued && !existOrder.IsClosed)
                                {
                                    // Tracks header changes only, and decides whether the header
                                    // gets Updated stamps. Line changes are tracked separately per
                                    // detail.
                                    var isUpdated = false;

                                    #region UPDATE ORDER HEADER

                                    if (existOrder.RefNo != order.RefNo)
                                    {
                                        existOrder.RefNo = order.RefNo;
                                        // The order's picking is found by `OrderId`. The loaded
                                        // graph holds pickings of this order only, so this picks
                                        // its first picking. The header's `RefNo` is mirrored on
                                        // it so both stay aligned.
                                        existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).RefNo = order.RefNo;
                                        isUpdated = true;
                                    }

                                    // `customerId` was resolved above, possibly to `DEFAULT`. A
                                    // blank customer in a re-sent order therefore moves an
                                    // existing order to `DEFAULT`.
                                    if (existOrder.CustomerId != customerId)
                                    {
                                        existOrder.CustomerId = customerId;
                                        isUpdated = true;
                                    }

                                    // Re-sending a cancelled order revives it, on the order and
                                    // its picking both.
                                    if (existOrder.IsCancelled)
                                    {
                                        existOrder.IsActive = true;
                                        existOrder.IsCancelled = false;
                                        existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).IsActive = true;
                                        existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).IsCancelled = false;
                                        isUpdated = true;
                                    }

                                    // Uses the details as loaded, before this import's line
                                    // changes. It reactivates the order only if some stored line
                                    // is still active; the final check after the line loops can
                                    // undo this.
                                    if (!existOrder.IsActive)
                                    {
                                        if (existOrder.a_order_detail.Select(x => x.IsActive).Contains(true))
                                        {
                                            existOrder.IsActive = true;
                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).IsActive = true;
                                            isUpdated = true;
                                        }
                                    }

                                    if (isUpdated)
                                    {
                                        existOrder.UpdatedBy = userid;
                                        existOrder.UpdatedDate = DateTime.Now;
                                    }
                                    #endregion

                                    #region UPDATE ORDER DETAIL
                                    //Loop dtl tp add update or delete
                                    var orderDetailWoModify = existOrder.a_order_detail.ToList(); //untuk membandingkan atau klk barang yg tdk dikembalikan dari detail
                                    // Each incoming line is matched on `LineNo` to a stored line.
                                    // Unmatched lines are added; matched lines have item, UOM,
                                    // batch, remark, activity and quantity reconciled.
                                    foreach (var detail in order.ReservationDetails)
                                    {
                                        var detailItem = existingItem.FirstOrDefault(x => x.Code == detail.ItemMaster);//untuk blik barang yg bner ny dlu di cek apakah barang itu ada atau tdk di master
                                        // Same `EXPO` source and destination rules as for a new
                                        // order, evaluated per line. The first one is re-evaluated
                                        // below against the stored remark when the line already
                                        // exists.
                                        var expoRemarkChecker = order.ShipRemark != "EXPO" || detail.Destination.Contains("EXPO");
                                        var expoRemarkChecker1 = order.ShipRemark != "EXPO" || !detail.Source.Contains("EXPO");
                                        if (detailItem != null)
                                        {
                                            var itemuom = existItemUOM.FirstOrDefault(x => x.ItemMasterId == detailItem.ItemMasterId && x.Code == detail.ItemUOM);
                                            var sameDetail = orderDetailWoModify.FirstOrDefault(x => x.LineNo == detail.IntegrationKey);
                                            if (sameDetail != null)
                                            {
                                                expoRemarkChecker = order.ShipRemark != "EXPO" || sameDetail.Remark.Contains("EXPO");
                                            }
                                            // A sent UOM not found for the item leaves the stored
                                            // line as it is. Because the line is still in the
                                            // incoming list, the removal loop below does not
                                            // deactivate it either.
                                            if (itemuom != null)//CHECK ITEM UOM NONACTIVE
                                            {
                                                if (sameDetail == null)
                                                {
                                                    if (expoRemarkChecker)
                                                    {
                                                        if (expoRemarkChecker1)
                                                        {
                                                            itemMasterId = detailItem.ItemMasterId;
                                                            // As for a new order, a line added to an existing
                                                            // order is stored in the base UOM, with its Qty
                                                            // multiplied.
                                                            itemUomId = existItemUOM.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.IsBase)?.ItemUomId ?? itemuom.ItemUomId;
                                                            var multiplier = existItemUOM.FirstOrDefault(x => x.Code == detail.ItemUOM && x.ItemMasterId == itemMasterId).Multiplier;
                                                            var orderDetail = new a_order_detail()
                                                            {
                                                                LineNo = detail.IntegrationKey,
                                                                ItemMasterId = itemMasterId,
                                                                ItemUomId = itemUomId,
                                                                Qty = detail.Quantity * multiplier,
                                                                IsActive = true,
                                                                CreatedBy = userid,
                                                                CreatedDate = DateTime.Now,
                                                                Remark = detail.Destination
                                                            };
                                                            existOrder.a_order_detail.Add(orderDetail);
                                                            var pickDetail = new a_picking_detail()
                                                            {
                                                                Qty = detail.Quantity * multiplier,
                                                                IsActive = true,
                                                                Batch = detail.Batch,
                                                                CreatedBy = userid,
                                                                CreatedDate = DateTime.Now,
                                                                Remark = detail.Destination
                                                            };
                                                            // The new picking detail joins the order's single
                                                            // picking. Being linked to both the new order detail
                                                            // and that picking, it gets both keys during the
                                                            // merge.
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.Add(pickDetail);
                                                            orderDetail.a_picking_detail.Add(pickDetail);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    itemMasterId = detailItem.ItemMasterId;
                                                    // Computes the same base-UOM id as for an added
                                                    // line, so a stored line converges on the base UOM
                                                    // when it is re-sent.
                                                    itemUomId = existItemUOM.FirstOrDefault(x => x.ItemMasterId == itemMasterId && x.IsBase)?.ItemUomId ?? itemuom.ItemUomId;
                                                    bool goingUpdateSame = false;
                                                    bool goingUpdateTrue = false;
                                                    var multiplier = existItemUOM.FirstOrDefault(x => x.Code == detail.ItemUOM && x.ItemMasterId == itemMasterId).Multiplier;
                                                    // Item and UOM may only be swapped while nothing has
                                                    // been picked on the line. Once `PickedQty` is
                                                    // non-zero, the stored item and UOM stay even if the
                                                    // sender changed them.
                                                    if (sameDetail.ItemMasterId != itemMasterId && sameDetail.PickedQty == 0)
                                                    {
                                                        sameDetail.ItemMasterId = itemMasterId;
                                                        goingUpdateSame = true;
                                                    }

                                                    if (sameDetail.ItemUomId != itemUomId && sameDetail.PickedQty == 0)
                                                    {
                                                        sameDetail.ItemUomId = itemUomId;
                                                        goingUpdateSame = true;
                                                    }
                                                    // The picking detail is found by the order detail it
                                                    // belongs to. It can be missing, in which case batch
                                                    // changes are not applied.
                                                    var samePickDetail = existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail
                                                        .FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId);
                                                    if (samePickDetail != null)
                                                    {
                                                        if (samePickDetail.Batch != detail.Batch)
                                                        {
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail
                                                            .FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).Batch = detail.Batch;
                                                            goingUpdateSame = true;
                                                        }
                                                    }
                                                    // An `EXPO` line whose source is now `EXPO` is
                                                    // turned off on both the order detail and the
                                                    // picking detail. `goingUpdateTrue` is set either
                                                    // way so the reactivation step below does not switch
                                                    // it back on.
                                                    if (order.ShipRemark == "EXPO") //wms
                                                    {
                                                        if (detail.Source.Contains("EXPO")) // dri wms ke wms
                                                        {
                                                            if (sameDetail.IsActive) // wms
                                                            {
                                                                sameDetail.IsActive = false;
                                                                sameDetail.Remark = detail.Destination;
                                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).Remark = detail.Destination;
                                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).IsActive = false;
                                                                sameDetail.DeactivatedBy = userid;
                                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).DeactivatedBy = userid;
                                                                sameDetail.DeactivatedDate = DateTime.Now;
                                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).DeactivatedDate = DateTime.Now;
                                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).UpdatedBy = userid;
                                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).UpdatedDate = DateTime.Now;
                                                                goingUpdateSame = true;
                                                                goingUpdateTrue = true;
                                                            }
                                                            else
                                                            {
                                                                goingUpdateTrue = true;
                                                            }
                                                        }
                                                    }
                                                    // When an `EXPO` line's destination changes, the new
                                                    // destination decides the state. An `EXPO`
                                                    // destination reactivates the line; any other one
                                                    // deactivates it and blocks reactivation.
                                                    if (sameDetail.Remark != detail.Destination && order.ShipRemark == "EXPO") // edit wms ke dri wms
                                                    {
                                                        if (detail.Destination.Contains("EXPO"))// wms ke wms
                                                        {
                                                            sameDetail.Remark = detail.Destination;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).Remark = detail.Destination;
                                                            sameDetail.IsActive = true;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).IsActive = true;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).UpdatedBy = userid;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).UpdatedDate = DateTime.Now;
                                                            goingUpdateSame = true;
                                                        }
                                                        else  // ini klu wms ke regular karna di bikin csm nonactive ya dri wms
                                                        {
                                                            sameDetail.IsActive = false;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).IsActive = false;
                                                            sameDetail.Remark = detail.Destination;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).Remark = detail.Destination;
                                                            sameDetail.DeactivatedBy = userid;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).DeactivatedBy = userid;
                                                            sameDetail.DeactivatedDate = DateTime.Now;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).DeactivatedDate = DateTime.Now;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).UpdatedBy = userid;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).UpdatedDate = DateTime.Now;
                                                            goingUpdateSame = true;
                                                            goingUpdateTrue = true;
                                                        }

                                                    }
                                                    else if (detail.Destination != null && !detail.Destination.Contains("EXPO") && order.ShipRemark == "EXPO")
                                                    {
                                                        goingUpdateTrue = true;
                                                    }

                                                    // This compares the incoming quantity, converted to
                                                    // base units, with the stored Qty, which is already
                                                    // multiplied.
                                                    if (sameDetail.Qty != detail.Quantity * multiplier)
                                                    {
                                                        // Once some quantity is issued, Qty changes only if
                                                        // the new base quantity exceeds the issued amount. If
                                                        // not, the stored value is kept.
                                                        if (sameDetail.IssuedQty > 0)
                                                        {
                                                            // Both sides get the same expression. Example:
                                                            // issued 10, stored 24, incoming 2 × 12 = 24 gives
                                                            // no change; incoming 1 × 6 = 6 keeps 24; incoming 3
                                                            // × 12 = 36 sets 36.
                                                            sameDetail.Qty = detail.Quantity * multiplier > sameDetail.IssuedQty ? detail.Quantity * multiplier : sameDetail.Qty;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).Qty = detail.Quantity * multiplier > sameDetail.IssuedQty ? detail.Quantity * multiplier : sameDetail.Qty;
                                                        }
                                                        else
                                                        {
                                                            // With nothing issued, the incoming base quantity
                                                            // replaces the stored one on the order detail and
                                                            // its picking detail.
                                                            sameDetail.Qty = detail.Quantity * multiplier;
                                                            existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).Qty = detail.Quantity * multiplier;
                                                        }
                                                        existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).UpdatedBy = userid;
                                                        existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).UpdatedDate = DateTime.Now;
                                                        goingUpdateSame = true;
                                                    }

                                                    // A matched line that is inactive comes back on,
                                                    // together with its picking detail, the order and
                                                    // the picking, unless an `EXPO` rule above decided
                                                    // it must stay off.
                                                    if (!sameDetail.IsActive && !goingUpdateTrue)
                                                    {
                                                        sameDetail.IsActive = true;
                                                        existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).IsActive = true;
                                                        existOrder.IsActive = true;
                                                        existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).IsActive = true;
                                                        goingUpdateSame = true;
                                                    }

                                                    // Only lines that actually changed get Updated
                                                    // stamps and are re-added to the order's detail
                                                    // list.
                                                    if (goingUpdateSame)
                                                    {
                                                        sameDetail.UpdatedBy = userid;
                                                        sameDetail.UpdatedDate = DateTime.Now;
                                                        existOrder.a_order_detail.Add(sameDetail);
                                                    }
                                                }
                                            }
                                        }
                                        else //if item not found
                                        {
                                            // An incoming line whose item code is not an active
                                            // item deactivates the stored line with that `LineNo`
                                            // and its picking detail. No Deactivated or Updated
                                            // stamps are written here.
                                            var sameDetail = orderDetailWoModify.FirstOrDefault(x => x.LineNo == detail.IntegrationKey);
                                            if (sameDetail != null)
                                            {
                                                sameDetail.IsActive = false;
                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == sameDetail.OrderDetailId).IsActive = false;
                                            }
                                        }
                                    }

                                    //loop dtl nya utk delete dan jadiin nonactive
                                    foreach (var existDetail in orderDetailWoModify)
                                    {
                                        var orderDetailExist = order.ReservationDetails.FirstOrDefault(x => x.IntegrationKey == existDetail.LineNo);
                                        if (orderDetailExist == null)
                                        {
                                            if (existDetail.IssuedQty <= 0 && existDetail.IsActive == true)
                                            {
                                                existDetail.IsActive = false;
                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == existDetail.OrderDetailId).IsActive = false;
                                                existDetail.DeactivatedBy = userid;
                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == existDetail.OrderDetailId).DeactivatedBy = userid;
                                                existDetail.DeactivatedDate = DateTime.Now;
                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == existDetail.OrderDetailId).DeactivatedDate = DateTime.Now;

                                                existDetail.UpdatedBy = userid;
                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == existDetail.OrderDetailId).UpdatedBy = userid;
                                                existDetail.UpdatedDate = DateTime.Now;
                                                existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).a_picking_detail.FirstOrDefault(x => x.OrderDetailId == existDetail.OrderDetailId).UpdatedDate = DateTime.Now;
                                                existOrder.a_order_detail.Add(existDetail);
                                            }
                                        }
                                    }

                                    // Runs after all line changes. An order left with no active
                                    // line is deactivated with its picking, which can undo the
                                    // header reactivation above.
                                    if (!existOrder.a_order_detail.Select(x => x.IsActive).Contains(true))
                                    {
                                        existOrder.IsActive = false;
                                        existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).IsActive = false;
                                    }

                                    // A loaded order always has at least one detail from the join.
                                    // So every order reaching the update branch is added to the
                                    // merge, changed or not.
                                    if (existOrder.a_order_detail.Count > 0)
                                    {
                                        result.Add(existOrder);
                                    }

                                    #endregion
                                }
                            }
                        }
                    }
                    #endregion
                }

                // One merge writes the whole graph. New rows are inserted and loaded rows are
                // updated by identity key. The chain order matters: orders, then details, then
                // pickings, then picking details. Each parent's after-action fills child keys
                // before that child's merge runs.
                context.BulkMerge(result)
                        .AlsoBulkMerge(order => order.a_order_detail.ToList())
                        .AlsoBulkMerge(order => order.a_picking.ToList())
                        .AlsoBulkMerge(order => order.a_picking.SelectMany(x => x.a_picking_detail).ToList());

                // Marks the transaction to commit when the scope is disposed. Any exception above
                // skips this, so nothing from this batch is kept.
                scope.Complete();

                response.Success = true;
            }

            return response;
        }
    }
}
