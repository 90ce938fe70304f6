/*
 * Issues a picking order against a list of scanned item serials and, when the order has picked
 * details, raises a delivery order for it, all inside one transaction scope. The scanned serials
 * are moved to the warehouse staging bin and flagged picked and issued. A picking serial is added
 * per scanned entry, and picked quantities are recomputed upward from picking details to the
 * order. Generated keys flow from the picking serial insert into the inventory transactions and
 * delivery order serials. Stock summaries and serial transactions are written on the same
 * connection, and the log is written only after commit.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// pickingList.OrderId is matched against a_picking.PickingId, and every DetailId must be a
        /// PickingDetailId of that picking. If the picking is not found, or a DetailId is not among
        /// its details, FirstOrDefault returns null and the call throws before Complete, so nothing
        /// is committed.
        /// </summary>
        public static void UpdatePickingOrderPairingWithDO_Lannedor(int userId, int compId, int warehouseId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            //Start DB Transaction 
            var txnOptions = new TransactionOptions();
            // Work that runs past five minutes aborts the scope and rolls back every write below.
            txnOptions.Timeout = TimeSpan.FromMinutes(5);
            // Built outside the scope and used only by the TransactionCompleted handler at the
            // end.
            var Logger = new LogHelper() { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "UpdatePickingOrderPairing", CompId = compId };
            using (var trans = new TransactionScope(TransactionScopeOption.Required, txnOptions))
            {
                // Every Dapper query, Dapper Plus bulk call and helper call below shares this one
                // connection, so all of them run inside the scope.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    using (DapperPlusContext context = new DapperPlusContext(conn))
                    {
                        // A 17-digit local timestamp string down to milliseconds; it is passed to
                        // the serial transaction helper as the batch id.
                        var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        List<string> logDescription = new List<string>();
                        var transactions = new List<TransactionModel>();
                        var summaries = new List<SummaryModel>();

                        // Mapping the identity makes the merge at the bulk update write generated
                        // PickingSerialId values back onto the new picking serials, which the
                        // transaction rows and delivery order serials read later.
                        context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId);
                        // Copies each new DeliveryOrderDetailId onto its serials before
                        // ThenBulkInsert writes them, so the serial rows carry the right foreign
                        // key.
                        context.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_delivery_order_serial.ToList().ForEach(s =>
                                {
                                    s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
                                });
                            }
                        });

                        // Copies the new DeliveryOrderId onto its details before they are
                        // inserted.
                        context.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_delivery_order_detail.ToList().ForEach(s =>
                                {
                                    s.DeliveryOrderId = x.DeliveryOrderId;
                                });
                            }
                        });

                        var bin = StandardHelper.GetStagingBinLocation(warehouseId, conn, false, false, true);
                        // Requested serials not found in a_item_serial are simply absent from the
                        // result. The splitOn list has to follow the join order so each column
                        // block maps to the right type.
                        var serials = conn.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>("select * " +
                            "from a_item_serial a " +
                            "inner join a_bin b on a.BinId = b.BinId " +
                            "inner join a_zone c on b.ZoneId = c.ZoneId " +
                            "inner join a_warehouse d on c.warehouseid = d.warehouseid " +
                            "inner join a_entity e on d.entityid = e.entityid " +
                            "inner join a_entity_group f on e.entitygroupid = f.entitygroupid " +
                            "where itemserialid in @Serial",
                            (header, by, zone, warehouse, entity, entitygroup) =>
                            {
                                // The bin, zone and warehouse links are read later as the origin
                                // of each transaction row.
                                header.a_bin = by;
                                by.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                warehouse.a_entity = entity;
                                entity.a_entity_group = entitygroup;
                                return header;
                            },
                            new
                            {
                                Serial = pickingList.ItemSerialList.Select(x => x.ItemSerialId)
                            },
                            null, true, "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();
                        var serialIds = serials.Select(x => x.ItemSerialId).ToList();
                        var itemMasters = serials.Select(x => x.ItemMasterId.Value).Distinct().ToList();

                        // Only the database rows change here; the in-memory serials keep their old
                        // BinId and a_bin, which the summaries and transaction rows below use as
                        // the origin.
                        conn.Execute("update a_item_serial " +
                            "set IsPicked = true, IsIssued = true, BinId = @BinId where ItemSerialId in @Serial", new { Serial = serialIds, BinId = bin.BinId });

                        serials.ForEach(y =>
                        {
                            logDescription.Add("Serial [" + y.Serial + "] issued by " + userName);
                        });
                        // Removal rows, one per origin bin and item. For example, two serials of
                        // one item in one bin with Qty 2 and 5 give a row with TotalQty -7.
                        summaries.AddRange(serials.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel()
                        {
                            Bin = s.FirstOrDefault().a_bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = -s.Sum(a => a.Qty)
                        }).ToList());


                        // Matching addition rows for the staging bin; the key's BinId is the same
                        // for every serial, so this groups by item alone. The example above gives
                        // +7 in the staging bin.
                        summaries.AddRange(serials.GroupBy(x => new { bin.BinId, x.ItemMasterId }).Select(s => new SummaryModel()
                        {
                            Bin = bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = s.Sum(a => a.Qty)
                        }).ToList());

                        var q = "select * " +
                        "from a_picking a " +
                        "inner join a_picking_detail b on a.PickingId = b.PickingId " +
                        "inner join a_order_detail c on c.OrderDetailId = b.OrderDetailId " +
                        "left join a_picking_serial d on d.PickingDetailId = b.PickingDetailId " +
                        "where a.PickingId = @OrderId";

                        // Dapper returns one header object per row, each with one detail and at
                        // most one serial. The left join yields a null serial for a detail that
                        // has none.
                        var pck = conn.Query<a_picking, a_picking_detail, a_order_detail, a_picking_serial, a_picking>(q, (header, detail, orddtl, pckserial) =>
                        {
                            // Each row gets its own header instance, so these lists hold a single
                            // element per row; the grouping below depends on that for Single.
                            header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                            header.a_picking_detail.Add(detail);
                            detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                            if (pckserial != null)
                                detail.a_picking_serial.Add(pckserial);
                            detail.a_order_detail = orddtl;
                            return header;
                        }, new
                        {
                            OrderId = pickingList.OrderId
                        },
                         null, true, "PickingDetailId, OrderDetailId, PickingSerialId").ToList();

                        // Folds the rows into one picking: details are grouped by PickingDetailId
                        // and each detail's serials are gathered from its rows. With no rows the
                        // result is null.
                        var pckorder = pck.GroupBy(x => x.PickingId).Select(g =>
                        {
                            var mergedPicking = g.First();
                            mergedPicking.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).GroupBy(a => a.PickingDetailId).Select(v =>
                            {
                                var a = v.First();
                                // Because of the left join, a detail has either one row with a
                                // null serial, leaving an empty list, or rows that each carry a
                                // serial.
                                if (a.a_picking_serial.Count > 0)
                                    a.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                return a;
                            }).ToList();

                            return mergedPicking;
                        }).FirstOrDefault();

                        // The submitted Qty is used, not the Qty read from a_item_serial. These
                        // new serials have no key until the bulk merge inserts them.
                        pickingList.ItemSerialList.ToList().ForEach(pckserial =>
                        {
                            pckorder.a_picking_detail.FirstOrDefault(x=>x.PickingDetailId == pckserial.DetailId).a_picking_serial.Add(
                                new a_picking_serial()
                                {
                                    ItemSerialId = pckserial.ItemSerialId,
                                    Qty = pckserial.Qty,
                                    IsActive = true,
                                    IsPicked = true,
                                    PickedBy = userId,
                                    PickedDate = DateTime.Now,
                                    PickingDetailId = pckserial.DetailId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    IsIssuedDO = true,
                                    IsIssued = true,
                                });
                        });

                        foreach (var detail in pckorder.a_picking_detail.ToList())
                        {
                            // Counts existing and new active picked serials. For example, 3
                            // already picked plus 2 scanned now gives 5.
                            var sum = detail.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);
                            detail.PickedQty = sum;
                            detail.IssuedDOQty = sum;
                            detail.IssuedDOQty = sum;
                        }
                        // Complete when every active detail has Qty minus PickedQty at or below
                        // zero, e.g. Qty 5 and PickedQty 5. With no active details All is true.
                        pckorder.IsPicked = pckorder.a_picking_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);
                        if (pckorder.IsPicked)
                        {
                            pckorder.IssuedBy = userId;
                            pckorder.IssuedDate = DateTime.Now;
                            pckorder.IssuedDOBy = userId;
                            pckorder.IssuedDODate = DateTime.Now;
                            pckorder.PickedBy = userId;
                            pckorder.PickedDate = DateTime.Now;

                            logDescription.Add("Picking order [" + pckorder.RefNo + "] issued by " + userName + "!");
                        }
                        // This runs before any read of PickingSerialId, because the merge inserts
                        // the new picking serials and fills in their generated keys.
                        context.BulkUpdate(pckorder).AlsoBulkMerge(x => x.a_picking_detail, (x => x.a_picking_detail.Select(s => s.a_order_detail)), (x => x.a_picking_detail.Select(s => s.a_picking_serial)));

                        // One transaction row per serial found, typed Picking, running from its
                        // original bin to the staging bin. TransactionId takes the PickingSerialId
                        // of the first picking serial with the same ItemSerialId.
                        var transacts = serials.Select(y => new TransactionModel()
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId,
                            Qty = y.Qty,
                            WarehouseId = warehouseId,
                            TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                            OriginBin = y.a_bin.BinId,
                            DestinationBin = bin.BinId,
                            OriginZone = y.a_bin.ZoneId,
                            DestinationZone = bin.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            TransactionType = TransactionType.Picking
                        }).ToList();
                        transactions.AddRange(transacts);
                        // The inner joins keep only order details that have picking details, and
                        // the order id comes from the loaded picking.
                        var q1 = "select * " +
                        "from a_order a " +
                        "inner join a_order_detail b on a.OrderId = b.OrderId " +
                        "inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId " +
                        "where b.OrderId = @OrderId";

                        var orderRows = conn.Query<a_order, a_order_detail, a_picking_detail, a_order>(q1, (header, detail, pickingdtl) =>
                        {
                            header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                            detail.a_picking_detail.Add(pickingdtl);
                            header.a_order_detail.Add(detail);
                            return header;
                        }, new
                        {
                            OrderId = pckorder.OrderId
                        },
                         null, true, "OrderDetailId, PickingDetailId");

                        // The same row folding as for the picking: one order, details grouped by
                        // OrderDetailId, picking details gathered per detail.
                        var order = orderRows.GroupBy(x => x.OrderId).Select(g =>
                        {
                            var mergedOrder = g.First();
                            mergedOrder.a_order_detail = g.Select(p => p.a_order_detail.Single()).GroupBy(a => a.OrderDetailId).Select(v =>
                            {
                                var a = v.First();
                                a.a_picking_detail = v.Select(i => i.a_picking_detail.Single()).ToList();
                                return a;
                            }).ToList();

                            return mergedOrder;
                        }).FirstOrDefault();
                        // order is null when it has no details with picking details. In
                        // that case no delivery order is created and the reservation order is not
                        // updated.
                        if (order != null)
                        {
                            // The reference number is "DO " followed by the current UTC Unix time
                            // in milliseconds.
                            var deliveryOrder = new a_delivery_order()
                            {
                                DeliveryRefNo = "DO " + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                                IsTransfer = order.IsTransfer,
                                IsActive = true,
                                IsIssued = true,
                                IsReceived = false,
                                IsPutaway = false,
                                IsLoan = false,
                                IsReturn = false,
                                IsClosed = false,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                IssuedBy = userId,
                                IssuedDate = DateTime.Now,
                                OrderId = order.OrderId,
                            };
                            // One delivery order detail per DetailId. For example, three entries
                            // for one detail with Qty 1, 1 and 2 give a detail with Qty 4 and
                            // three serials. The item comes from that picking detail's order
                            // detail.
                            pickingList.ItemSerialList.GroupBy(x => x.DetailId).ToList().ForEach
                            (
                                detail =>
                                {
                                    deliveryOrder.a_delivery_order_detail.Add(
                                        new a_delivery_order_detail()
                                        {
                                            ItemMasterId = pckorder.a_picking_detail.FirstOrDefault(x => x.PickingDetailId == detail.Key).a_order_detail.ItemMasterId,
                                            Qty = detail.Sum(x => x.Qty),
                                            SyncUpdatedDate = DateTime.Now,
                                            a_delivery_order_serial = detail.Select(x => new a_delivery_order_serial()
                                            {
                                                PickingSerialId = pckorder.a_picking_detail.SelectMany(p => p.a_picking_serial).FirstOrDefault(ps => ps.ItemSerialId == x.ItemSerialId).PickingSerialId,
                                                LastSyncedDate = DateTime.Now
                                            }).ToList()
                                        }
                                    );
                                });

                            // Each active order detail takes the total PickedQty of its active
                            // picking details; inactive order details keep their values.
                            order.a_order_detail.Where(x => x.IsActive).ToList().ForEach(detail =>
                            {
                                var sum = detail.a_picking_detail.Where(x => x.IsActive).Sum(x => x.PickedQty);
                                detail.PickedQty = sum;
                                detail.IssuedDOQty = sum;
                                detail.IssuedDOQty = sum;
                            });

                            // The same completion rule as the picking, applied to the order's
                            // active details.
                            order.IsPicked = order.a_order_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);
                            if (order.IsPicked)
                            {
                                order.IssuedBy = userId;
                                order.IssuedDate = DateTime.Now;
                                order.IssuedDOBy = userId;
                                order.IssuedDODate = DateTime.Now;
                                order.PickedBy = userId;
                                order.PickedDate = DateTime.Now;

                                logDescription.Add("Reservation order [" + order.RefNo + "] picking completed by " + userName + "!");
                            }

                            // Writes the order and its details only; their picking details were
                            // already saved through the picking merge.
                            conn.BulkUpdate(order).AlsoBulkUpdate(x => x.a_order_detail);

                            // The chained inserts depend on the AfterAction hooks to pass each
                            // parent's new key down to its children.
                            context.BulkInsert(deliveryOrder).ThenBulkInsert(x => x.a_delivery_order_detail).ThenBulkInsert(i => i.a_delivery_order_serial);
                        }

                        // Blocks on the async helper so it finishes on this connection inside the
                        // scope. The batch is typed IssueDO, while each row carries Picking.
                        Helpers.InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.IssueDO, conn).GetAwaiter().GetResult();
                        // Applies the negative and positive bin deltas collected above.
                        Helpers.InventoryHelper.UpdateSummary2(summaries, compId, conn);
                        // The log opens its own connection, so it is written only once the scope
                        // has committed.
                        Transaction.Current.TransactionCompleted += (sender, e) =>
                        {
                            // Runs only when the scope commits. The log runs on a thread-pool
                            // task, so the caller does not wait for it.
                            if (e.Transaction.TransactionInformation.Status == TransactionStatus.Committed)
                                Task.Run(() => Logger.Log(TransactionType.IssueDO.ToString(), logDescription));
                        };
                    }
                }

                // Any exception before this line skips Complete, and disposing the scope then
                // rolls back every write above.
                trans.Complete();
            }

        }
    }
}
