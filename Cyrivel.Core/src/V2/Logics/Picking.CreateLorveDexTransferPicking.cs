/*
 * Records a transfer picking for a set of scanned item serials inside one database transaction. It
 * loads the requested active serials with their bin, zone, warehouse and item data. It then either
 * builds a new order, picking and delivery order for the request's order number, or extends the
 * picking already stored under that number. Every picked serial is moved to the warehouse's
 * issuance staging bin and marked picked and issued. The whole graph is written by one chained
 * Dapper Plus bulk merge, whose AfterAction mappings copy each generated identity into the child
 * rows before those children are merged. Stock transactions and bin summaries are then posted
 * through InventoryHelper on the same connection, and the scope is completed only after all of
 * these succeed.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        #region Create LorveDex Transfer
        /// <summary>
        /// Returns a response with Success true once everything is saved and the scope completed.
        /// If none of the requested serial ids match an active serial, it returns Success false
        /// with "Serials not found" and writes nothing. Exceptions from the queries, the merge or
        /// the helpers are not caught, so they leave the method and the scope rolls back.
        /// </summary>
        public static async Task<JsonBatchResponse> CreateLorveDexTransferPicking(int userId, int compId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            // The transaction runs under read-committed isolation and aborts if it is still open
            // after one minute, which bounds how long the picking, order and serial rows stay
            // locked.
            var opt = new TransactionOptions { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };

            var resp = new JsonBatchResponse();
            var sb = new V2.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "CreatePelvilixTransferPicking",
                CompId = compId
            };

            var tn = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "CreatePelvilixTransferPicking"
            };

            var entity = StandardHelper.GetCompany(compId);

            // Async flow must be enabled because the body awaits several queries; without it the
            // ambient transaction would not follow the continuations. The Dapper Plus context
            // wraps the same connection, so the entity mappings below apply only to merges made
            // through this context.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, opt, TransactionScopeAsyncFlowOption.Enabled))
            using (var conn = new CyrivelDataEntities().Database.Connection)
            using (var context = new DapperPlusContext(conn))
            {
                #region Variables 
                // A millisecond timestamp string used as the batch id handed to the serial
                // transaction helper; two calls in the same millisecond get the same value.
                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var items = new List<string>();
                var transactions = new List<TransactionModel>();
                var summaries = new List<SummaryModel>();
                var pickings = new List<a_picking_serial>();
                var orders = new List<a_order>();
                List<a_item_serial> serials = null;
                var delivery = new a_delivery_order();
                // The issuance staging bin of the request's warehouse is the destination of every
                // picked serial and of the transaction records, and it is looked up on the open
                // connection.
                var issuanceStagingBin = StandardHelper.GetStagingBinLocationWithConn(pickingList.Warehouse.WarehouseId, conn, false, false, true);
                #endregion

                #region Mapping
                // Each mapping below names the identity column of a table and, after an insert or
                // merge, copies the id just generated into the matching foreign key of its child
                // rows. This is how new children get valid parent ids before their own merge runs
                // further down the chain. Here each delivery order serial hanging off a picking
                // serial receives that picking serial's id.
                context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        var updateList = x.a_delivery_order_serial.ToList();
                        updateList.ForEach(s => s.PickingSerialId = x.PickingSerialId);
                    }
                });

                // After a delivery order detail is saved, its delivery order serials receive its
                // DeliveryOrderDetailId, so they must be merged after their detail.
                context.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        var updateList = x.a_delivery_order_serial.ToList();
                        updateList.ForEach(s => s.DeliveryOrderDetailId = x.DeliveryOrderDetailId);
                    }
                });

                // After a delivery order is saved, its details receive the DeliveryOrderId before
                // the details are merged in the next step of the chain.
                context.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        var updateList = x.a_delivery_order_detail.ToList();
                        updateList.ForEach(s => s.DeliveryOrderId = x.DeliveryOrderId);
                    }
                });

                // Picking details are both identity and merge key, so a detail loaded with its
                // stored id is updated in place and one with no id yet is inserted; the new id is
                // then copied into its picking serials.
                context.Entity<a_picking_detail>().Identity(x => x.PickingDetailId, true).Key(i => i.PickingDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        var updateList = x.a_picking_serial.ToList();
                        updateList.ForEach(s => s.PickingDetailId = x.PickingDetailId);
                    }
                });

                // After an order detail is saved, the picking details attached to it receive its
                // OrderDetailId. This only works for picking details added to the order detail's
                // own a_picking_detail collection, which both build paths do.
                context.Entity<a_order_detail>().Identity(x => x.OrderDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        var updateList = x.a_picking_detail.ToList();
                        updateList.ForEach(s => s.OrderDetailId = x.OrderDetailId);
                    }
                });

                // After the picking header is saved, its details receive the PickingId; together
                // with the order detail step, this gives each picking detail both foreign keys
                // before it is merged.
                context.Entity<a_picking>().Identity(x => x.PickingId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        var updateList = x.a_picking_detail.ToList();
                        updateList.ForEach(s => s.PickingId = x.PickingId);
                    }
                });

                // The order is the root of the chain. Once it has an id, that id is copied into
                // its pickings, order details and delivery orders, which is why a new picking and
                // delivery order can be built with an OrderId that is still unset.
                context.Entity<a_order>().Identity(x => x.OrderId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_picking.ToList().ForEach(s => s.OrderId = x.OrderId);
                        x.a_order_detail.ToList().ForEach(s => s.OrderId = x.OrderId);
                        x.a_delivery_order.ToList().ForEach(s => s.OrderId = x.OrderId);
                    }
                });
                #endregion

                // The serial lookup runs inside the pipeline from the deadlock-resilience helpers;
                // the result is captured through the outer serials variable.
                DapperExtensions.pipeline.Execute(() =>
                {
                    // Loads only the active serials whose ids are in the request, joining up
                    // through bin, zone, warehouse, entity and entity group, plus item master and
                    // UOM. Dapper expands the in @Serials list into one parameter per id.
                    // Requested ids that are missing or inactive simply produce no row.
                    serials = conn.Query<a_item_serial>(
                        @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid inner join a_item_master g on g.ItemMasterId = a.ItemMasterId inner join a_item_uom h on h.ItemUomId = a.ItemUomId where ItemSerialId in @Serials and a.IsActive",
                        new[] { typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_warehouse), typeof(a_entity), typeof(a_entity_group), typeof(a_item_master), typeof(a_item_uom) },
                        objects =>
                        {
                            // The objects arrive in the order of the types array, split at the
                            // splitOn columns, so each cast must stay aligned with that array.
                            var serial = (a_item_serial)objects[0];
                            var bin = (a_bin)objects[1];
                            var zone = (a_zone)objects[2];
                            var warehouse = (a_warehouse)objects[3];
                            var company = (a_entity)objects[4];
                            var entitygroup = (a_entity_group)objects[5];
                            var item = (a_item_master)objects[6];
                            var itemuom = (a_item_uom)objects[7];

                            // Links the loaded rows into one graph, so later code can reach a
                            // serial's warehouse through a_bin.a_zone and use the origin bin when
                            // posting transactions.
                            serial.a_bin = bin;
                            bin.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            warehouse.a_entity = company;
                            company.a_entity_group = entitygroup;
                            serial.a_item_master = item;
                            serial.a_item_uom = itemuom;

                            return serial;
                        },
                        param: new { Serials = pickingList.ItemSerialList.Select(x => x.ItemSerialId) },
                        splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId"
                        ).ToList();
                });

                // Any matching serial is enough to proceed; the rest of the request list is still
                // used to build details and picking serials even for ids that did not load.
                if (serials != null && serials.Count > 0)
                {
                    #region Create Order
                    a_picking pckorder = null;
                    a_order order = null;
                    a_delivery_order deliveryorder = null;

                    // Check Order existing 
                    var sql = @"
                                        SELECT *
                                        FROM a_picking pck
                                        INNER JOIN a_picking_detail pckdtl
                                            ON pckdtl.PickingId = pck.PickingId
                                        LEFT JOIN a_picking_serial pckserial
                                            ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                            AND pckserial.IsActive
                                        WHERE pck.RefNo = @Order
                                    ";

                    // Dapper's multi-map creates new header and detail objects for each row, so
                    // each returned picking carries exactly one detail and at most one serial;
                    // they are merged back together below.
                    var allPicking = (await conn.QueryAsync<a_picking, a_picking_detail, a_picking_serial, a_picking>(sql,
                        (header, orderDetail, subDetail) =>
                        {
                            var orderRow = header;

                            orderDetail.a_picking = header;

                            if (subDetail != null)
                            {
                                subDetail.a_picking_detail = orderDetail;
                                orderDetail.a_picking_serial.Add(subDetail);
                            }
                            orderRow.a_picking_detail.Add(orderDetail);

                            return orderRow;
                        },
                        param: new { Order = pickingList.OrderNo },
                        splitOn: "PickingDetailId, PickingSerialId"
                        ).ConfigureAwait(false)).ToList();

                    // A match means this call extends an earlier transfer picking under the same
                    // order number instead of creating a new one.
                    if (allPicking != null && allPicking.Count > 0)
                    {

                        // Rebuilds one picking per PickingId from the per-row copies, then one
                        // detail per PickingDetailId with all of its serials. For example, rows
                        // (7,10,100), (7,10,101) and (7,11,null) give picking 7 with detail 10
                        // holding serials 100 and 101, and detail 11 with none. If several
                        // pickings share the order number, the first group is used.
                        pckorder = allPicking.GroupBy(x => x.PickingId).Select(g =>
                        {
                            var row = g.First();
                            row.a_picking_detail = g
                                .Select(p => p.a_picking_detail.Single())
                                .GroupBy(a => a.PickingDetailId)
                                .Select(v =>
                                {
                                    var row1 = v.First();

                                    // A detail with no active serials produces a single row with a
                                    // null serial, so an empty list on the first copy means there
                                    // is nothing to collect; the Single call in the next line
                                    // relies on each row carrying at most one serial.
                                    if (row1.a_picking_serial.Count > 0)
                                    {
                                        row1.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                    }

                                    return row1;
                                }).ToList();

                            return row;
                        }).FirstOrDefault();

                        #region Get Exist Order
                        // Loads the order behind the picking together with its details; because of
                        // the inner join, only an order with at least one detail comes back.
                        sql = @"
                                        SELECT *
                                        FROM a_order ord
                                        INNER JOIN a_order_detail orddtl
                                            ON orddtl.OrderId = ord.OrderId
                                        WHERE ord.OrderId = @Order
                                    ";

                        var allOrder = (await conn.QueryAsync<a_order, a_order_detail, a_order>(sql,
                            (header, detail) =>
                            {
                                var row = header;

                                detail.a_order = header;

                                row.a_order_detail.Add(detail);

                                return row;
                            },
                            param: new { Order = pckorder.OrderId },
                            splitOn: "OrderDetailId").ConfigureAwait(false)).ToList();

                        // Merges the per-row order copies into one order holding all of its
                        // details, taking the first if the query returned more than one.
                        order = allOrder.GroupBy(x => x.OrderId).Select(g =>
                        {
                            var row = g.First();
                            row.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList();

                            return row;
                        }).FirstOrDefault();

                        #endregion

                        #region Get Exist Delivery Order
                        // Loads the delivery order of the same order with its details; the inner
                        // join again returns only delivery orders that have details.
                        sql = @"
                                        SELECT *
                                        FROM a_delivery_order dlvord
                                        INNER JOIN a_delivery_order_detail dlvdtl
                                            ON dlvord.DeliveryOrderId = dlvdtl.DeliveryOrderId
                                        WHERE dlvord.OrderId = @Order
                                    ";

                        var alldelivery = (await conn.QueryAsync<a_delivery_order, a_delivery_order_detail, a_delivery_order>(sql,
                            (header, detail) =>
                            {
                                var row = header;

                                detail.a_delivery_order = header;

                                row.a_delivery_order_detail.Add(detail);

                                return row;
                            },
                            param: new { Order = pckorder.OrderId },
                            splitOn: "DeliveryOrderDetailId").ConfigureAwait(false)).ToList();

                        // One delivery order per DeliveryOrderId is rebuilt the same way, and the
                        // first one is kept as the delivery order to extend.
                        deliveryorder = alldelivery.GroupBy(x => x.DeliveryOrderId).Select(g =>
                        {
                            var row = g.First();
                            row.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList();

                            return row;
                        }).FirstOrDefault();

                        #endregion

                        // Reconnects the loaded order, picking and delivery order into a single
                        // graph, so the merge chain starting at the order can reach them all and
                        // the existing rows keep their ids and are updated.
                        order.a_delivery_order = new List<a_delivery_order> { deliveryorder };
                        order.a_picking = new List<a_picking> { pckorder };
                        pckorder.a_order = order;

                        // Each loaded picking detail is linked to its order detail by
                        // OrderDetailId; the extend branch matches items and updates quantities
                        // through this link.
                        foreach (var detail in pckorder.a_picking_detail)
                        {
                            detail.a_order_detail = order.a_order_detail.FirstOrDefault(d => d.OrderDetailId == detail.OrderDetailId);

                            detail.a_picking = pckorder;
                        }
                    }

                    // The request rows, not the loaded serials, drive the grouping and the picking
                    // serial creation below.
                    var jsonList = pickingList.ItemSerialList.ToList();

                    // Every loaded serial is marked picked and issued and moved to the staging
                    // bin; a_bin still refers to the bin loaded by the query, which the
                    // transactions below use as the origin.
                    serials.ForEach(x =>
                    {
                        x.IsPicked = true;
                        x.IsIssued = true;
                        x.BinId = issuanceStagingBin.BinId;
                    });

                    // No earlier picking exists for this order number, so a complete new order,
                    // picking and delivery order graph is built.
                    if (pckorder == null)
                    {
                        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var refno = timestamp.ToString();

                        // Create Order
                        order = new a_order
                        {
                            RefNo = pickingList.OrderNo,
                            CompanyId = compId,
                            WarehouseId = pickingList.Warehouse.WarehouseId,
                            IsLoan = false,
                            IsApproved = true,
                            IsRejected = false,
                            DocType = "Auto",
                            IsActive = true,
                            IsReserved = false,
                            IsCancelled = false,
                            CustomerId = 1,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                        };

                        // Create Picking Order
                        pckorder = new a_picking
                        {
                            RefNo = pickingList.OrderNo,
                            WarehouseId = pickingList.Warehouse.WarehouseId,
                            DocType = "Auto",
                            IsActive = true,
                            IsClosed = false,
                            IsCancelled = false,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            OrderId = order.OrderId
                        };

                        // Create Delivery Order
                        deliveryorder = new a_delivery_order
                        {
                            DeliveryRefNo = pickingList.OrderNo,
                            IsActive = true,
                            IsReceived = !order.IsTransfer,
                            IsPutaway = false,
                            IsLoan = false,
                            IsReturn = false,
                            IsClosed = false,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IssuedBy = userId,
                            IssuedDate = DateTime.Now,
                            OrderId = order.OrderId,
                            SyncUpdatedDate = DateTime.Now,
                        };

                        // Add Order Detail
                        var orderDetail = jsonList
                            .GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select((y, index) => new a_order_detail
                            {
                                ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                                LineNo = index + 1,
                                Qty = y.Sum(v => v.Qty),
                                PickedQty = y.Sum(v => v.Qty),
                                IssuedQty = y.Sum(v => v.Qty),
                                IssuedDOQty = y.Sum(v => v.Qty),
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                            }).ToList();

                        // Each order detail gets exactly one picking detail with the same four
                        // quantities, added to the order detail's own collection so the order
                        // detail mapping can pass its id on.
                        orderDetail.ForEach(db =>
                        {
                            db.a_picking_detail.Add(new a_picking_detail
                            {
                                Qty = db.Qty,
                                PickedQty = db.PickedQty,
                                IssuedQty = db.IssuedQty,
                                IssuedDOQty = db.IssuedDOQty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                a_order_detail = db,
                                a_picking = pckorder,
                            });
                        });

                        // Create Picking Detail
                        var details = orderDetail.SelectMany(x => x.a_picking_detail).Distinct().ToList();
                        // Each picking detail gets one picking serial per request row with the
                        // same item and UOM. Each is linked to its loaded serial, or to null when
                        // that id did not load, and each receives one delivery order serial.
                        foreach (var dtl in details)
                        {
                            var serial = jsonList
                                .Where(y => y.ItemMasterId == dtl.a_order_detail.ItemMasterId && y.ItemUomId == dtl.a_order_detail.ItemUomId)
                                .Select(x =>
                                {
                                    return new a_picking_serial
                                    {
                                        ItemSerialId = x.ItemSerialId,
                                        IsIssuedDO = false,
                                        IsIssued = true,
                                        Qty = x.Qty,
                                        IsActive = true,
                                        IsPicked = true,
                                        PickedBy = userId,
                                        PickedDate = DateTime.Now,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        a_picking_detail = dtl,
                                        a_item_serial = serials.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId),
                                        LastSyncedDate = DateTime.Now
                                    };
                                }).ToList();

                            foreach (var ser in serial.ToList())
                            {
                                ser.a_delivery_order_serial.Add(new a_delivery_order_serial
                                {
                                    a_picking_serial = ser,
                                    LastSyncedDate = DateTime.Now,
                                });
                            }

                            dtl.a_picking_serial = serial.ToList();
                        }

                        // The picking header takes the details built above, so the chain step that
                        // merges pckorder's details sees them.
                        pckorder.a_picking_detail = details.ToList();

                        // Collects every delivery order serial just created, to be split among the
                        // delivery order details.
                        var pickSn = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial.SelectMany(v => v.a_delivery_order_serial)).ToList();

                        // Delivery order details are built in the same order as the order details,
                        // one per line, carrying only the item and the summed quantity.
                        var deliveryOrderDetails = orderDetail.Select(x => new a_delivery_order_detail
                        {
                            ItemMasterId = x.ItemMasterId,
                            Qty = x.Qty,
                            SyncUpdatedDate = DateTime.Now,
                        }).ToList();

                        // The position of a delivery detail in its list is also the position of
                        // its order detail, so IndexOf pairs them. Serials are matched by
                        // reference to that order detail object, not by item id, so two lines with
                        // the same item and different UOMs stay apart.
                        foreach (var dtl in deliveryOrderDetails)
                        {
                            // Each delivery detail takes the delivery serials of its own order
                            // detail (item and UOM).
                            dtl.a_delivery_order_serial = pickSn.Where(x => x.a_picking_serial.a_picking_detail.a_order_detail == orderDetail[deliveryOrderDetails.IndexOf(dtl)]).ToList();
                        }

                        deliveryorder.a_delivery_order_detail = deliveryOrderDetails.ToList();

                        // The new order's collections are filled last, so the merge chain that
                        // starts at the order reaches the details, the picking and the delivery
                        // order.
                        order.a_order_detail = orderDetail;
                        order.a_picking.Add(pckorder);
                        order.a_delivery_order.Add(deliveryorder);
                    }
                    else
                    {

                        // When the picking already exists, the request rows are again grouped by
                        // item and UOM, and each group either joins an existing picking detail or
                        // becomes a new line.
                        var pickingGroups = jsonList
                            .GroupBy(x => new { x.ItemMasterId, x.ItemUomId });

                        foreach (var dtl in pickingGroups)
                        {
                            // From Exist Picking Detail
                            var exist = pckorder.a_picking_detail
                                .FirstOrDefault(d => d.a_order_detail.ItemMasterId == dtl.Key.ItemMasterId);

                            // No detail carries this item yet, so a new order detail, picking
                            // detail, picking serials and delivery detail are created and attached
                            // to the loaded graph.
                            if (exist == null)
                            {
                                // Add New Picking Detail
                                var orderDetail = new a_order_detail
                                {
                                    ItemMasterId = dtl.Key.ItemMasterId.Value,
                                    ItemUomId = dtl.Key.ItemUomId.Value,
                                    LineNo = pckorder.a_picking_detail.LastOrDefault().a_order_detail.LineNo + 1,
                                    Qty = dtl.Sum(v => v.Qty),
                                    PickedQty = dtl.Sum(v => v.Qty),
                                    IssuedQty = dtl.Sum(v => v.Qty),
                                    IssuedDOQty = dtl.Sum(v => v.Qty),
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                };

                                // The new picking detail copies the order detail quantities and
                                // points back to the existing picking.
                                var pickingDetail = new a_picking_detail
                                {
                                    Qty = orderDetail.Qty,
                                    PickedQty = orderDetail.PickedQty,
                                    IssuedQty = orderDetail.IssuedQty,
                                    IssuedDOQty = orderDetail.IssuedDOQty,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    a_order_detail = orderDetail,
                                    a_picking = pckorder,
                                };

                                // Add Picking Detail Serial
                                var detailSn = jsonList
                                .Where(y => y.ItemMasterId == dtl.Key.ItemMasterId && y.ItemUomId == dtl.Key.ItemUomId)
                                .Select(x =>
                                {
                                    return new a_picking_serial
                                    {
                                        ItemSerialId = x.ItemSerialId,
                                        IsIssuedDO = false,
                                        IsIssued = true,
                                        Qty = x.Qty,
                                        IsActive = true,
                                        IsPicked = true,
                                        PickedBy = userId,
                                        PickedDate = DateTime.Now,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        a_picking_detail = pickingDetail,
                                        a_item_serial = serials.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId),
                                        LastSyncedDate = DateTime.Now
                                    };
                                }).ToList();

                                // Adding the picking detail to the order detail's collection lets
                                // the order detail mapping give it its OrderDetailId after the
                                // merge.
                                orderDetail.a_picking_detail.Add(pickingDetail);
                                pickingDetail.a_picking_serial.AddRange(detailSn);

                                pckorder.a_picking_detail.Add(pickingDetail);

                                foreach (var sn in detailSn.ToList())
                                {
                                    sn.a_delivery_order_serial.Add(new a_delivery_order_serial
                                    {
                                        a_picking_serial = sn,
                                        LastSyncedDate = DateTime.Now,
                                    });
                                }

                                // Gathers delivery serials across all picking details; the item
                                // filter below keeps only those of this new item. Since no other
                                // detail carried that item, these are the serials just created.
                                var deliverySn = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial.SelectMany(v => v.a_delivery_order_serial)).ToList();

                                var deliverydetail = new a_delivery_order_detail
                                {
                                    ItemMasterId = orderDetail.ItemMasterId,
                                    Qty = orderDetail.Qty,
                                    SyncUpdatedDate = DateTime.Now,
                                };

                                deliverydetail.a_delivery_order_serial = deliverySn.Where(x => x.a_picking_serial.a_picking_detail.a_order_detail.ItemMasterId == deliverydetail.ItemMasterId).ToList();

                                deliveryorder.a_delivery_order_detail.Add(deliverydetail);

                                // pckorder.a_order is the loaded order linked earlier, so the new
                                // order detail is merged as part of the order's detail list.
                                pckorder.a_order.a_order_detail.Add(orderDetail);
                            }
                            else
                            {
                                // Add Picking Detail
                                exist.Qty += dtl.Sum(v => v.Qty);
                                // The picking detail grows by the group's summed quantity; for
                                // example, an existing quantity of 5 plus three request rows of 1
                                // gives 8.
                                exist.PickedQty += dtl.Sum(v => v.Qty);
                                exist.IssuedQty += dtl.Sum(v => v.Qty);
                                exist.IssuedDOQty += dtl.Sum(v => v.Qty);
                                exist.UpdatedBy = userId;
                                exist.UpdatedDate = DateTime.Now;

                                // The picking header and, further down, the order header only get
                                // their update audit fields touched; their own quantities are not
                                // changed.
                                exist.a_picking.UpdatedBy = userId;
                                exist.a_picking.UpdatedDate = DateTime.Now;

                                // Order Detail
                                exist.a_order_detail.Qty += dtl.Sum(v => v.Qty);
                                // The linked order detail's quantities are increased by the same
                                // group sum.
                                exist.a_order_detail.PickedQty += dtl.Sum(v => v.Qty);
                                exist.a_order_detail.IssuedDOQty += dtl.Sum(v => v.Qty);
                                exist.a_order_detail.UpdatedBy = userId;
                                exist.a_order_detail.UpdatedDate = DateTime.Now;

                                exist.a_picking.a_order.UpdatedBy = userId;
                                exist.a_picking.a_order.UpdatedDate = DateTime.Now;

                                // Add Picking Detail Serial
                                var detailSn = jsonList
                                .Where(y => y.ItemMasterId == dtl.Key.ItemMasterId && y.ItemUomId == dtl.Key.ItemUomId)
                                .Select(x =>
                                {
                                    // New serials are appended to the existing detail; each is
                                    // linked to its loaded item serial where one was found.
                                    return new a_picking_serial
                                    {
                                        ItemSerialId = x.ItemSerialId,
                                        IsIssuedDO = true,
                                        Qty = x.Qty,
                                        IsActive = true,
                                        IsPicked = true,
                                        PickedBy = userId,
                                        PickedDate = DateTime.Now,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        a_picking_detail = exist,
                                        a_item_serial = serials.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId),
                                        LastSyncedDate = DateTime.Now
                                    };
                                }).ToList();

                                // The existing detail's list now holds both the stored serials and
                                // the new ones; the merge chain merges all of them, and the stored
                                // ones keep their ids.
                                exist.a_picking_serial.AddRange(detailSn);

                                // Each new picking serial gets one delivery order serial, whose
                                // ids are filled in by the picking serial and delivery detail
                                // mappings during the merge.
                                foreach (var sn in detailSn.ToList())
                                {
                                    sn.a_delivery_order_serial.Add(new a_delivery_order_serial
                                    {
                                        a_picking_serial = sn,
                                        LastSyncedDate = DateTime.Now,
                                    });
                                }

                                // This gathers the delivery serials of this group only and appends
                                // them to the delivery detail of the matching item, which is
                                // created when it does not exist yet.
                                var deliverySn = detailSn.SelectMany(v => v.a_delivery_order_serial).ToList();

                                // The delivery detail for this item is looked up by item id in the
                                // delivery order loaded earlier.
                                var deliveryDetail = deliveryorder.a_delivery_order_detail
                                    .FirstOrDefault(x => x.ItemMasterId == exist.a_order_detail.ItemMasterId);
                                if (deliveryDetail == null)
                                {
                                    // A delivery detail created here takes the order detail's
                                    // total quantity after the increase above.
                                    deliveryDetail = new a_delivery_order_detail
                                    {
                                        ItemMasterId = exist.a_order_detail.ItemMasterId,
                                        Qty = exist.a_order_detail.Qty,
                                        SyncUpdatedDate = DateTime.Now,
                                    };
                                    deliveryorder.a_delivery_order_detail.Add(deliveryDetail);
                                }
                                deliveryDetail.a_delivery_order_serial.AddRange(deliverySn);
                            }
                        }
                    }

                    #region Save Order
                    // Merges the whole graph in parent-to-child order. That order is what lets
                    // each AfterAction fill the next step's foreign keys: order, order details,
                    // picking, picking details, picking serials, delivery order, delivery details,
                    // then delivery serials. The lambdas that return pckorder and deliveryorder
                    // switch the chain to those graphs. The final BulkMerge writes the flag and
                    // bin changes of the item serials.
                    context.BulkMerge(order).ThenBulkMerge(x => x.a_order_detail).ThenBulkMerge(x => pckorder)
                        .ThenBulkMerge(x => x.a_picking_detail).ThenBulkMerge(x => x.SelectMany(v => v.a_picking_serial))
                        .ThenBulkMerge(x => deliveryorder).ThenBulkMerge(x => x.a_delivery_order_detail).ThenBulkMerge(x => x.SelectMany(v => v.a_delivery_order_serial))
                        .BulkMerge(serials);
                    #endregion
                    #endregion

                    #region Transaction
                    // One transaction per item, taking its serial, origin bin, zone and warehouse
                    // from the first serial of the group and its quantity as minus the serial
                    // count. For example, three serials of one item give a quantity of -3. The
                    // PickingSerialId used as TransactionId exists only because the merge above
                    // has already run.
                    transactions = serials.GroupBy(y => y.ItemMasterId).Select(group => new TransactionModel
                    {
                        ItemSerialId = group.First().ItemSerialId,
                        ItemMasterId = group.Key.Value,
                        TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == group.First().ItemSerialId)?.PickingSerialId,
                        Qty = -group.Count(),
                        IsPickingSerial = true,
                        TransactionType = TransactionType.Picking,
                        WarehouseId = group.First().a_bin.a_zone.WarehouseId,
                        OriginBin = group.First().a_bin.BinId,
                        DestinationBin = issuanceStagingBin.BinId,
                        OriginZone = group.First().a_bin.ZoneId,
                        DestinationZone = issuanceStagingBin.ZoneId,
                        OriginWarehouse = group.First().a_bin.a_zone.WarehouseId,
                        DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId,
                        Remark = pickingList.OrderNo
                    }).ToList();

                    (summaries = serials.GroupBy(x => new { x.ItemMasterId, x.a_bin.BinId }).Select(y => new SummaryModel
                    {
                        Bin = y.FirstOrDefault().a_bin,
                        ItemMasterId = y.FirstOrDefault().ItemMasterId,
                    }).ToList())
                    .AddRange(serials.GroupBy(x => x.ItemMasterId).Select(y => new SummaryModel
                    {
                        Bin = issuanceStagingBin,
                        ItemMasterId = y.Key.Value
                    })
                    .ToList());

                    #region Save Transaction
                    if (transactions.Count > 0)
                    {
                        // The helper gets the same connection, so its writes fall under the same
                        // transaction scope as the merge.
                        await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.Picking, conn);
                    }
                    #endregion

                    #region Save Summary
                    if (summaries.Count > 0)
                    {
                        InventoryHelper.UpdateSummary2(summaries, compId, conn);
                    }
                    #endregion

                    #region Save Changes
                    // Nothing is committed before this point. An exception in any earlier step
                    // leaves the scope incomplete, and everything merged so far is rolled back
                    // when the scope is disposed.
                    scope.Complete();
                    #endregion

                    resp.Success = true;
                    resp.Message = "Successfully picked for transfer";
                    #endregion
                }
                else
                {
                    // The scope is left without Complete, but no rows were written on this path.
                    resp.Success = false;
                    resp.Message = "Serials not found";
                }

                return resp;
            }
        }
        #endregion
    }
}
