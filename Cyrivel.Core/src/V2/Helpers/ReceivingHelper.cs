/*
 * Two passes over the same scanned serials. UpdateDeliveryOrderStatusPartial finds a scanned
 * serial's unreceived delivery order serial and, for the Receive status, marks it received and
 * rolls the result up to the detail quantities and the order. GetDeliveryOrderSerialPartial then
 * reads where each serial sits now and labels it a transfer receipt or a delivery. Each method
 * takes a connection from CyrivelDataEntities and runs Dapper queries over it. The Partial classes
 * are the shapes these methods return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Core.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Partial posting of delivery orders at the receiving end: only the scanned serials of an
    /// order (ItemSerialId, and OrderId as the delivery order's id) are posted; the order is
    /// received once all its lines are.
    /// </summary>
    public static class ReceivingHelper
    {
        /// <summary>
        /// Receives the scanned serials of their delivery orders by the named user: the delivery
        /// order serials and the item serials are received (the item serial goes to the bin it was
        /// scanned into, BinId, when given), the lines' received quantities are counted again and a
        /// fully received order is received. Returns the orders with the serials posted now, as
        /// they were before (their item serial still in the bin it came from).
        /// </summary>
        public static List<PartialDeliveryOrder> UpdateDeliveryOrderStatusPartial(List<JsonItemSerial> serials, DeliveryOrderStatusEnum status, string receivedBy)
        {
            // Dapper opens this connection for each call when it is closed and closes it again
            // afterwards, so no explicit Open is needed.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // The "not a.IsReceived" filter skips serials that are already received, so a
                // second posting of the same scan matches nothing. The splitOn names, in order,
                // must be the first column of each joined table as select * returns them.
                var posted = conn.Query<a_delivery_order_serial, a_delivery_order_detail, a_delivery_order, a_picking_serial, a_item_serial, a_bin, a_zone, a_delivery_order_serial>(
                    "select * from a_delivery_order_serial a " +
                    "inner join a_delivery_order_detail b on b.DeliveryOrderDetailId = a.DeliveryOrderDetailId " +
                    "inner join a_delivery_order c on c.DeliveryOrderId = b.DeliveryOrderId " +
                    "inner join a_picking_serial d on d.PickingSerialId = a.PickingSerialId " +
                    "inner join a_item_serial e on e.ItemSerialId = d.ItemSerialId " +
                    "inner join a_bin f on f.BinId = e.BinId " +
                    "inner join a_zone g on g.ZoneId = f.ZoneId " +
                    "where c.DeliveryOrderId in @OrderIds and d.ItemSerialId in @ItemSerialIds and not a.IsReceived",
                    (serial, detail, order, picking, item, bin, zone) =>
                    {
                        // This links each row into one object graph, serial to detail to order and
                        // serial to picking to item to bin to zone. The code below reaches the
                        // order id and the current bin through these links.
                        serial.a_delivery_order_detail = detail;
                        detail.a_delivery_order = order;
                        serial.a_picking_serial = picking;
                        picking.a_item_serial = item;
                        item.a_bin = bin;
                        bin.a_zone = zone;
                        return serial;
                    },
                    new { OrderIds = serials.Select(x => x.OrderId).Distinct(), ItemSerialIds = serials.Select(x => x.ItemSerialId) },
                    splitOn: "DeliveryOrderDetailId, DeliveryOrderId, PickingSerialId, ItemSerialId, BinId, ZoneId").ToList();

                // When nothing matched, no update runs, even for the Receive status.
                if (posted.Count == 0)
                    return new List<PartialDeliveryOrder>();

                // Only the orders that still had matching unreceived serials are updated, not
                // every OrderId that was passed in.
                var orderIds = posted.Select(x => x.a_delivery_order_detail.DeliveryOrderId).Distinct().ToList();
                // Any other status writes nothing and only returns the matched rows.
                if (status == DeliveryOrderStatusEnum.Receive)
                {
                    // An unknown username gives null, and ReceivedBy is then written as null.
                    var userId = conn.QueryFirstOrDefault<int?>("select UserId from a_user where Username = @Username", new { Username = receivedBy });
                    // One timestamp is shared by all the updates, so the serial, item and order
                    // rows carry the same ReceivedDate.
                    var now = DateTime.Now;

                    conn.Execute("update a_delivery_order_serial set IsReceived = 1, ReceivedBy = @UserId, ReceivedDate = @Now where DeliveryOrderSerialId in @Ids",
                        new { UserId = userId, Now = now, Ids = posted.Select(x => x.DeliveryOrderSerialId) });
                    // Dapper runs this update once for each item in the list. The bin is the
                    // scanned BinId when it is above 0, otherwise the serial's current bin; a scan
                    // with BinId 0 leaves the serial in its present bin. The picked, issued and
                    // transit flags are cleared.
                    conn.Execute("update a_item_serial set IsReceived = 1, ReceivedBy = @UserId, ReceivedDate = @Now, UpdatedDate = @Now, IsPicked = 0, IsIssued = 0, IsTransferTransit = 0, BinId = @BinId where ItemSerialId = @ItemSerialId",
                        posted.Select(x => x.a_picking_serial.a_item_serial).Select(x => new
                        {
                            UserId = userId,
                            Now = now,
                            x.ItemSerialId,
                            BinId = serials.Where(s => s.ItemSerialId == x.ItemSerialId && s.BinId > 0).Select(s => s.BinId).DefaultIfEmpty(x.BinId).First()
                        }).ToList());
                    // This recounts ReceivedQty from every received serial of the detail, not only
                    // those received now. If earlier serials of Qty 2 and Qty 3 are received now,
                    // the result is 5. Coalesce gives 0 when none are received.
                    conn.Execute("update a_delivery_order_detail b set ReceivedQty = (select coalesce(sum(d.Qty), 0) from a_delivery_order_serial a inner join a_picking_serial d on d.PickingSerialId = a.PickingSerialId " +
                        "where a.DeliveryOrderDetailId = b.DeliveryOrderDetailId and a.IsReceived) where b.DeliveryOrderId in @OrderIds", new { OrderIds = orderIds });
                    // An order is received only when no detail has Qty - ReceivedQty above 0. A
                    // detail with Qty 5 and ReceivedQty 5 passes; one with 5 and 3 keeps the order
                    // open. The "not c.IsReceived" condition keeps the date of an order that was
                    // already received.
                    conn.Execute("update a_delivery_order c set IsReceived = 1, ReceivedBy = @UserId, ReceivedDate = @Now where c.DeliveryOrderId in @OrderIds and not c.IsReceived " +
                        "and not exists (select 1 from a_delivery_order_detail b where b.DeliveryOrderId = c.DeliveryOrderId and b.Qty - b.ReceivedQty > 0)", new { UserId = userId, Now = now, OrderIds = orderIds });
                }

                // These are the parent a_order rows, matched on each delivery order's OrderId.
                var orders = conn.Query<a_order>("select * from a_order where OrderId in @OrderIds", new { OrderIds = posted.Select(x => x.a_delivery_order_detail.a_delivery_order.OrderId).Distinct() }).ToList();
                return posted.GroupBy(x => x.a_delivery_order_detail.DeliveryOrderId).Select(g =>
                {
                    // All rows in a group share the same delivery order, so the first row gives
                    // its fields.
                    var order = g.First().a_delivery_order_detail.a_delivery_order;
                    return new PartialDeliveryOrder
                    {
                        DeliveryOrderId = order.DeliveryOrderId,
                        DeliveryRefNo = order.DeliveryRefNo,
                        IsTransfer = order.IsTransfer,
                        a_order = orders.FirstOrDefault(o => o.OrderId == order.OrderId),
                        a_delivery_order_serial = g.ToList()
                    };
                }).ToList();
            }
        }

        /// <summary>
        /// The scanned serials as received: each with its quantity, the kind of movement (a
        /// warehouse transfer received, or a delivery) as the number of its TransactionType in
        /// text, and where it is received now (warehouse, zone, bin), its item, cost and batch.
        /// </summary>
        public static List<PartialDeliveryOrderSerial> GetDeliveryOrderSerialPartial(List<JsonItemSerial> serials)
        {
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // An OrderId that is missing or not flagged IsTransfer counts as a delivery.
                var transfers = conn.Query<long>("select DeliveryOrderId from a_delivery_order where DeliveryOrderId in @OrderIds and IsTransfer",
                    new { OrderIds = serials.Select(x => x.OrderId).Distinct() }).ToList();

                // This reads the serial's current bin, zone and item, so after a posting it shows
                // the bin that was just written. The inner joins leave out a serial that has no
                // bin, zone or item master row.
                var items = conn.Query<a_item_serial, a_bin, a_zone, a_item_master, a_item_serial>(
                    "select * from a_item_serial a inner join a_bin b on b.BinId = a.BinId inner join a_zone c on c.ZoneId = b.ZoneId " +
                    "inner join a_item_master d on d.ItemMasterId = a.ItemMasterId where a.ItemSerialId in @ItemSerialIds",
                    (item, bin, zone, master) => { item.a_bin = bin; bin.a_zone = zone; item.a_item_master = master; return item; },
                    new { ItemSerialIds = serials.Select(x => x.ItemSerialId) }, splitOn: "BinId, ZoneId, ItemMasterId").ToList();

                // Scanned serials that were not found are left out. A serial listed twice appears
                // twice in the result.
                return serials.Where(s => items.Any(x => x.ItemSerialId == s.ItemSerialId)).Select(s =>
                {
                    var item = items.First(x => x.ItemSerialId == s.ItemSerialId);
                    return new PartialDeliveryOrderSerial
                    {
                        ItemSerialId = item.ItemSerialId,
                        Qty = item.Qty,
                        TransactionTypeId = ((int)(transfers.Contains(s.OrderId) ? TransactionType.WAREHOUSE_TRANSFER_RECEIVE : TransactionType.DELIVERY)).ToString(),
                        a_receiving_serial = new PartialReceivingSerial
                        {
                            ItemSerialId = item.ItemSerialId,
                            ItemMasterId = item.ItemMasterId,
                            a_item = new PartialReceivingItem { ItemMasterCode = item.a_item_master.Code },
                            ReceivingWarehouseId = item.a_bin.a_zone.WarehouseId,
                            ReceivingZone = item.a_bin.a_zone,
                            ReceivingZoneId = item.a_bin.ZoneId,
                            ReceivingBin = item.a_bin,
                            ReceivingBinId = item.BinId,
                            UnitPrice = item.UnitCost,
                            BatchNo = item.Batch
                        }
                    };
                }).ToList();
            }
        }
    }

    /// <summary>A delivery order with the serials posted by a partial posting.</summary>
    public class PartialDeliveryOrder
    {
        public long DeliveryOrderId { get; set; }
        public string DeliveryRefNo { get; set; }
        public bool IsTransfer { get; set; }
        public a_order a_order { get; set; }
        /// <summary>
        /// These rows still carry the values read before the updates.
        /// </summary>
        public List<a_delivery_order_serial> a_delivery_order_serial { get; set; }
    }

    /// <summary>A serial of a partial posting, with where it is received.</summary>
    public class PartialDeliveryOrderSerial
    {
        public long ItemSerialId { get; set; }
        public decimal Qty { get; set; }
        public string TransactionTypeId { get; set; }
        public PartialReceivingSerial a_receiving_serial { get; set; }
    }

    /// <summary>
    /// The place and costing of a serial as it is received, filled by GetDeliveryOrderSerialPartial
    /// from the serial's current bin.
    /// </summary>
    public class PartialReceivingSerial
    {
        public long ItemSerialId { get; set; }
        public int? ItemMasterId { get; set; }
        public PartialReceivingItem a_item { get; set; }
        public int ReceivingWarehouseId { get; set; }
        public a_zone ReceivingZone { get; set; }
        public int ReceivingZoneId { get; set; }
        public a_bin ReceivingBin { get; set; }
        public int ReceivingBinId { get; set; }
        public decimal UnitPrice { get; set; }
        public string BatchNo { get; set; }
        /// <summary>
        /// GetDeliveryOrderSerialPartial does not set this, so it is null there.
        /// </summary>
        public string LotNo { get; set; }
    }

    public class PartialReceivingItem
    {
        public string ItemMasterCode { get; set; }
    }
}
