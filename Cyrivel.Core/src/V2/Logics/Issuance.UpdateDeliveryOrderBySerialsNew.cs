/*
 * Issues a batch of picked stock by its delivery-order serial IDs and rolls the effect up through
 * every record above it. The serials are loaded with their picking, order, item, bin and zone
 * records and flagged as issued, and those rows are written back in bulk. The affected delivery
 * orders and orders are then reloaded in full, and their issued quantities and completion flags
 * are recomputed from that state. Stock transactions and bin summaries are posted before the
 * order, picking and delivery-order headers are written. No step runs inside a shared database
 * transaction, so a failure partway leaves the earlier writes in place.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Z.Dapper.Plus;
using JsonDataClass;
using Dapper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        /// <summary>
        /// issueList supplies the DeliveryOrderSerialId values to issue, and userId and the current
        /// time are stamped on everything marked issued.
        /// </summary>
        public static void UpdateDeliveryOrderBySerialsNew(int userId, string userName, int compId, string ipAddress, JsonItemSerialList issueList)
        {
            var log = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateDeliveryOrderBySerials",
                CompId = compId
            };

            // The connection comes from the entity context, but all reads and writes go through
            // Dapper and Dapper Plus, with transaction: null on every query.
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                // Holds 17 digits (year, month, day, hour, minute, second, millisecond) and is
                // passed as the shared id for every stock transaction this call records.
                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var releaseOrderNumbers = new List<string>();
                var transactionModelList = new List<TransactionModel>();
                var summaryModelList = new List<SummaryModel>();

                // Mapping for bulk insert or merge of containers: once the database assigns
                // ContainerId, it is copied into each child detail so the children can be saved
                // with the right foreign key.
                DapperPlusManager.Entity<a_container>()
                    .Identity(x => x.ContainerId)
                    .Ignore(x => x.a_container_detail)
                    .AfterAction((ActionType, x) =>
                    {
                        //Only want these statements to be executed for bulk insert
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_container_detail.ToList().ForEach(s =>
                            {
                                s.ContainerId = x.ContainerId;
                            });
                        }
                    });

                // Same pattern for vehicles: after an insert or merge, the generated VehicleId is
                // copied onto each attached delivery order.
                DapperPlusManager.Entity<a_vehicle>()
                    .Identity(x => x.VehicleId)
                    .Ignore(x => x.a_delivery_order)
                    .AfterAction((ActionType, x) =>
                    {
                        //Only want these statements to be executed for bulk insert
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_delivery_order.ToList().ForEach(s =>
                            {
                                s.VehicleId = x.VehicleId;
                            });
                        }
                    });

                // Loads one row per requested delivery-order serial. splitOn names the first
                // column of each joined table in join order, so Dapper can cut each row into the
                // nine objects in the types array.
                var result = db.Query<a_delivery_order_serial>(@"select * from a_delivery_order_serial a inner join a_delivery_order_detail b on a.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial c on c.PickingSerialId = a.PickingSerialId inner join a_picking_detail d on d.PickingDetailId = c.PickingDetailId inner join a_order_detail e on e.OrderDetailId = d.OrderDetailId inner join a_order f on f.OrderId = e.OrderId inner join a_item_serial g on g.ItemSerialId = c.ItemSerialId inner join a_bin h on h.BinId = g.BinId inner join a_zone i on i.ZoneId = h.ZoneId where a.DeliveryOrderSerialId in @Serials",
                    new[] { typeof(a_delivery_order_serial), typeof(a_delivery_order_detail), typeof(a_picking_serial), typeof(a_picking_detail), typeof(a_order_detail), typeof(a_order), typeof(a_item_serial), typeof(a_bin), typeof(a_zone) },
                    objects =>
                    {
                        var deliveryOrderSerial = (a_delivery_order_serial)objects[0];
                        var deliveryOrderDetail = (a_delivery_order_detail)objects[1];
                        var pickingSerial = (a_picking_serial)objects[2];
                        var pickingDetail = (a_picking_detail)objects[3];
                        var orderDetail = (a_order_detail)objects[4];
                        var order = (a_order)objects[5];
                        var itemSerial = (a_item_serial)objects[6];
                        var bin = (a_bin)objects[7];
                        var zone = (a_zone)objects[8];

                        // Links the objects into a single chain from the serial down to its zone
                        // and order, which the later steps walk to reach the order flags, bin and
                        // warehouse.
                        deliveryOrderSerial.a_delivery_order_detail = deliveryOrderDetail;
                        deliveryOrderSerial.a_picking_serial = pickingSerial;
                        pickingSerial.a_picking_detail = pickingDetail;
                        pickingSerial.a_item_serial = itemSerial;
                        itemSerial.a_bin = bin;
                        bin.a_zone = zone;
                        pickingDetail.a_order_detail = orderDetail;
                        orderDetail.a_order = order;

                        return deliveryOrderSerial;
                    },
                    new { Serials = issueList.ItemSerialList.Select(x => x.DeliveryOrderSerialId).ToList() },
                    transaction: null, splitOn: "DeliveryOrderDetailId, PickingSerialId, PickingDetailId, OrderDetailId, OrderId, ItemSerialId, BinId, ZoneId"
                );

                foreach (var serial in result)
                {
                    // Each loaded serial issues both its picking serial and the underlying item
                    // serial.
                    serial.a_picking_serial.IsIssued = true;
                    serial.a_picking_serial.IssuedBy = userId;
                    serial.a_picking_serial.IssuedDate = DateTime.Now;
                    serial.a_picking_serial.a_item_serial.IsIssued = true;
                    // On a transfer order the item leaves as in transit rather than received,
                    // since it is headed to another location, not to a customer.
                    if (serial.a_picking_serial.a_picking_detail.a_order_detail.a_order.IsTransfer)
                    {
                        serial.a_picking_serial.a_item_serial.IsReceived = false;
                        serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                    }
                }

                // Writes the delivery-order serials along with their picking serial, item serial,
                // picking detail and order detail through the navigation paths. The recalculations
                // below reload these rows, so this write has to happen first.
                db.BulkUpdate(result).AlsoBulkUpdate(x => x.a_picking_serial, x => x.a_picking_serial.a_item_serial, x => x.a_picking_serial.a_picking_detail, x => x.a_picking_serial.a_picking_detail.a_order_detail);

                // Reloads every serial of each affected delivery order, not only the ones in this
                // batch, so completion can be judged against the whole order.
                var resultDeliveryOrders = db.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>(
                    @"select * from a_delivery_order a inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId where a.DeliveryOrderId in @OrderId",
                    (header, dtl, serial, pckserial) =>
                    {
                        // Dapper builds new objects for each row, so every header returned here
                        // holds exactly one detail and one serial until the grouping below merges
                        // them.
                        header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                        header.a_delivery_order_detail.Add(dtl);

                        dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                        dtl.a_delivery_order_serial.Add(serial);
                        serial.a_picking_serial = pckserial;

                        return header;
                    }, new { OrderId = result.Select(x => x.a_delivery_order_detail.DeliveryOrderId).ToList() }, transaction: null, splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId"
                ).ToList().GroupBy(x => x.DeliveryOrderId).Select(g =>
                {
                    // Keeps the first header object for each delivery order and rebuilds its
                    // detail list, one entry per DeliveryOrderDetailId, each carrying the serials
                    // from all rows in its group.
                    var mappedDeliveryOrders = g.First();
                    mappedDeliveryOrders.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).GroupBy(a => a.DeliveryOrderDetailId).Select(v =>
                    {
                        var mappedDeliveryOrderDetails = v.First();
                        if (mappedDeliveryOrderDetails.a_delivery_order_serial.Count > 0)
                            mappedDeliveryOrderDetails.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                        return mappedDeliveryOrderDetails;
                    }).ToList();
                    return mappedDeliveryOrders;
                }).ToList();

                // The filter uses the picking IDs of the issued serials, so only orders with a
                // picking touched by this batch are loaded, together with all their details and
                // picking serials.
                var orders = db.Query<a_order, a_order_detail, a_picking, a_picking_detail, a_picking_serial, a_order>(
                    @"select * from a_order a inner join a_order_detail b on a.orderid = b.orderid inner join a_picking c on a.orderid = c.orderid inner join a_picking_detail d on b.orderdetailid = d.orderdetailid inner join a_picking_serial e on d.pickingdetailid = e.pickingdetailid where c.pickingid in @OrderId",
                    (order, orddtl, pckorder, pckdtl, pckserial) =>
                    {
                        order.a_order_detail = order.a_order_detail ?? new List<a_order_detail>();
                        order.a_order_detail.Add(orddtl);

                        order.a_picking = order.a_picking ?? new List<a_picking>();
                        order.a_picking.Add(pckorder);

                        pckorder.a_picking_detail = pckorder.a_picking_detail ?? new List<a_picking_detail>();
                        pckorder.a_picking_detail.Add(pckdtl);

                        pckdtl.a_picking_serial = pckdtl.a_picking_serial ?? new List<a_picking_serial>();
                        pckdtl.a_picking_serial.Add(pckserial);

                        return order;
                    }, new { OrderId = result.Select(x => x.a_picking_serial.a_picking_detail.PickingId).ToList() }, transaction: null, splitOn: "OrderDetailId, PickingId, PickingDetailId, PickingSerialId"
                ).ToList().GroupBy(x => x.OrderId).Select(g =>
                {
                    // Same merge as above, one level deeper: order details are deduplicated by id,
                    // pickings by PickingId, picking details by PickingDetailId, and each picking
                    // detail collects one picking serial per row.
                    var mappedOrders = g.First();
                    mappedOrders.a_order_detail = g.Select(p => p.a_order_detail.Single()).GroupBy(l => l.OrderDetailId).Select(c => c.First()).ToList();
                    mappedOrders.a_picking = g.Select(p => p.a_picking.Single()).GroupBy(a => a.PickingId).Select(v =>
                    {
                        var mappedPickings = v.First();
                        mappedPickings.a_picking_detail = v.Select(d => d.a_picking_detail.Single()).GroupBy(e => e.PickingDetailId).Select(k =>
                        {
                            var mappedPickingDetails = k.First();
                            mappedPickingDetails.a_picking_serial = k.Select(z => z.a_picking_serial.Single()).ToList();
                            return mappedPickingDetails;
                        }).ToList();
                        return mappedPickings;
                    }).ToList();

                    return mappedOrders;
                }).ToList();

                foreach (var order in orders)
                {
                    // Pickings that are inactive or already issued are left unchanged.
                    foreach (var pickingOrder in order.a_picking.Where(x => x.IsActive && !x.IsIssued).ToList())
                    {
                        //Validate issued pickings
                        foreach (var detail in pickingOrder.a_picking_detail.Where(x => x.IsActive).ToList())
                        {
                            // Recomputes the total from the serials rather than adding this batch
                            // to it; for example, issued serials of 2 and 3 plus one unissued
                            // serial of 1 give 5.
                            var issued = detail.a_picking_serial.Where(x => x.IsActive && x.IsPicked && x.IsIssued).Sum(a => a.Qty);
                            detail.IssuedQty = issued;
                            // Copies the same total onto the matching order detail so that the
                            // order-level check below sees it.
                            order.a_order_detail.FirstOrDefault(x => x.OrderDetailId == detail.OrderDetailId).IssuedQty = issued;
                        }
                        // A picking counts as issued only when every one of its details is active
                        // and has nothing left to issue.
                        if (pickingOrder.a_picking_detail.All(s => s.Qty - s.IssuedQty <= 0 && s.IsActive))
                        {
                            pickingOrder.IsIssued = true;
                            pickingOrder.IssuedBy = userId;
                            pickingOrder.IssuedDate = DateTime.Now;
                        }
                    }

                    //Validate orders
                    var allOrderDetails = db.Query<a_order_detail>("select * from a_order_detail where OrderId = @OrderId", new { order.OrderId })
                        .Select(s => order.a_order_detail.FirstOrDefault(x => x.OrderDetailId == s.OrderDetailId) ?? s).ToList();
                    // All details of the order are reloaded, with the in-memory copies updated
                    // above used in their place, so details outside this picking still count. A
                    // detail with Qty 10 and IssuedQty 10 passes (0 <= 0), while any detail still
                    // short or inactive keeps the order open.
                    if (allOrderDetails.All(s => s.Qty - s.IssuedQty <= 0 && s.IsActive))
                    {
                        order.IsIssued = true;
                        order.IssuedBy = userId;
                        order.IssuedDate = DateTime.Now;
                    }
                }

                foreach (var deliveryOrder in resultDeliveryOrders)
                {
                    // Check the pickings
                    foreach (var dtl in deliveryOrder.a_delivery_order_detail.ToList())
                    {
                        // The loop overwrites the flag for each detail and stops at the first one
                        // with an unissued or inactive serial, so it ends true only if every
                        // detail passes. A delivery order with no details keeps its loaded value.
                        deliveryOrder.IsIssued = dtl.a_delivery_order_serial.All(x => x.a_picking_serial.IsIssued && x.a_picking_serial.IsActive);
                        if (!deliveryOrder.IsIssued)
                            break;
                    }
                    if (deliveryOrder.IsIssued)
                    {
                        deliveryOrder.IssuedBy = userId;
                        deliveryOrder.IssuedDate = DateTime.Now;

                        // Builds a completion message for each delivery order that became fully
                        // issued.
                        releaseOrderNumbers.Add($"Delivery order [{deliveryOrder.DeliveryRefNo}] issuance completed by {userName}!");
                    }
                }

                #region Transaction

                // Records one issuance transaction per item serial, using the bin, zone and
                // warehouse the item came from.
                transactionModelList.AddRange(result.Select(x => x.a_picking_serial.a_item_serial)
                    .Select(y => new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = y.a_bin.a_zone.WarehouseId,
                        OriginBin = y.a_bin.BinId,
                        OriginZone = y.a_bin.ZoneId,
                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                        TransactionType = TransactionType.Issuance,
                    })
                    .ToList());

                // Groups the issued serials by bin and item and records the outflow as a negative
                // total; serials of 4 and 6 for one item in one bin give TotalQty -10.
                summaryModelList.AddRange(result.Select(x => x.a_picking_serial.a_item_serial)
                    .GroupBy(x => new { x.BinId, x.ItemMasterId })
                    .Select(s => new SummaryModel
                    {
                        Bin = s.FirstOrDefault().a_bin,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = -s.Sum(a => a.Qty)
                    })
                    .ToList());

                // Both helpers run after the item serials have been written and before the order
                // and delivery-order headers are saved.
                InventoryHelper.UpdateSerialTransaction(transactionId, transactionModelList, userId);
                InventoryHelper.UpdateSummary2(summaryModelList, compId);

                #endregion

                // Writes orders, order details, pickings and picking details. Picking serials are
                // not part of this write because they were already saved together with the
                // delivery-order serials.
                db.BulkUpdate(orders)
                    .AlsoBulkUpdate(x => x.a_order_detail.ToList())
                    .AlsoBulkUpdate(x => x.a_picking.ToList())
                    .AlsoBulkUpdate(x => x.a_picking.SelectMany(y => y.a_picking_detail).ToList());

                // Only the delivery-order headers change here, so their details and serials are
                // not rewritten.
                db.BulkUpdate(resultDeliveryOrders);
            }
        }
    }
}
