/*
 * Records a pick of serial-tracked stock against one picking order inside a single transaction
 * scope, so that every write commits together or none does. It loads the requested serials for the
 * request's warehouse, then loads the picking order with its details, order lines, existing
 * picking serials and their stock records as flat rows, and rebuilds them into one object graph.
 * Each requested serial is checked, its stock is adjusted, and a new picking serial is attached to
 * its detail. Picked totals are then recalculated, the whole graph is bulk merged, and serial
 * transactions, bin summaries and an activity log are written from the new picking serials.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Z.Dapper.Plus;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using System.Web;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Throws InvalidOperationException for an unknown serial, a bad quantity or a detail
        /// outside the order; the scope then ends without Complete, so the database writes roll
        /// back.
        /// </summary>
        public static void UpdatePelvilixPickingOrderPairingOld(int userId, int compId, int warehouseId, string ipAddress, string userName, long orderId, JsonItemSerialList pickingList)
        {
            TransactionOptions newTransaction = new TransactionOptions();
            // The five-minute limit covers the bulk merge and the helper writes that run inside
            // this scope.
            newTransaction.Timeout = TimeSpan.FromMinutes(5);
            LogHelper logHelper = new LogHelper() { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "UpdatePelvilixPickingOrderPairing", CompId = compId };
            Core.Helpers.LogHelper log = new Core.Helpers.LogHelper { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "UpdatePelvilixPickingOrderPairing" };
            // Required joins an ambient transaction if one exists and otherwise starts a new one;
            // nothing commits until TS.Complete at the end.
            using (TransactionScope TS = new TransactionScope(TransactionScopeOption.Required, newTransaction))
            {
                using (var conn = new Data.Model.CyrivelDataEntities().Database.Connection)
                {
                    // A timestamp to the millisecond that groups the serial transaction records of
                    // this call.
                    var refId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    var logMessages = new List<string>();
                    var transactions = new List<TransactionModel>();
                    var summaryTransactions = new List<SummaryModel>();
                    var pickedSerials = new List<a_picking_serial>();

                    // Maps PickingSerialId as an identity, so keys generated on insert are written
                    // back onto the new picking serial objects; later code reads those keys as
                    // TransactionId.
                    DapperPlusManager.Entity<a_picking_serial>()
                       .Identity(x => x.PickingSerialId)
                       .Ignore(x => x.a_delivery_order_serial)
                       .AfterAction((actionKind, x) =>
                       {
                           // Merge can insert rows as well, so both kinds push the new key down.
                           if (actionKind == DapperPlusActionKind.Insert || actionKind == DapperPlusActionKind.Merge)
                           {
                               // Points each related delivery order serial at the parent's
                               // generated key, since the navigation itself is excluded by Ignore.
                               x.a_delivery_order_serial.ToList().ForEach(s => s.PickingSerialId = x.PickingSerialId);
                           }
                       }
                    );

                    var comp = StandardHelper.GetCompany(compId);
                    // RFID serials are moved into this bin when picked.
                    var stagingBinLocation = StandardHelper.GetStagingBinLocation(warehouseId, false, false, true);

                    // Finds only the requested serials inside the request's warehouse; Dapper
                    // expands the serial sequence into an IN list, and splitOn cuts each row at
                    // BinId, ZoneId, WarehouseId, EntityId and EntityGroupId.
                    var itemSerialList = conn.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity,
                    a_entity_group,
                    a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where Serial in @Serial and d.WarehouseId = @WarehouseId",
                        (header, bin, zone, warehouse, entity,entitygroup) => {
                        // Links the chain item serial, bin, zone, warehouse, entity, entity group
                        // so the bin is available later for summary grouping.
                        header.a_bin = bin;
                        bin.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        warehouse.a_entity = entity;
                        entity.a_entity_group = entitygroup;
                        return header;
                        }, new { Serial = pickingList.ItemSerialList.Select(x => x.SerialNo), pickingList.Warehouse.WarehouseId },
                        splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId")
                         .ToList();

                    // Filters on PickingId equal to orderId and returns one row per picking detail
                    // and picking serial pair; the left joins keep details that have no serial
                    // yet.
                    var pickOrderList1 = conn
                        .Query<a_picking>(
                        "select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId inner join a_order c on c.OrderId = a.OrderId inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId " +
                        "left join a_picking_serial e on e.PickingDetailId = b.PickingDetailId " +
                        "left join a_item_serial f on f.ItemSerialId = e.ItemSerialId " +
                        "left join a_bin g on g.BinId = f.BinId " +
                        "left join a_zone h on h.ZoneId = g.ZoneId " +
                        "left join a_warehouse i on i.WarehouseId = h.WarehouseId " +
                        "left join a_entity j on j.EntityId = i.EntityId " +
                        "left join a_entity_group k on k.EntityGroupId = j.EntityGroupId " +
                        "left join a_item_master l on l.ItemMasterId = f.ItemMasterId " +
                        "left join a_item_uom m on m.ItemUomId = f.ItemUomId " +
                        "where a.PickingId = @OrderId"
                        , new[]
                        {
                            typeof(a_picking), typeof(a_picking_detail), typeof(a_order), typeof(a_order_detail), typeof(a_picking_serial),
                            typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_warehouse), typeof(a_entity),
                            typeof(a_entity_group), typeof(a_item_master), typeof(a_item_uom)
                        }
                        , (objects) =>
                        {
                            var picking = (a_picking)objects[0];
                            var pickingDetail = (a_picking_detail)objects[1];
                            var order = (a_order)objects[2];
                            var orderDetail = (a_order_detail)objects[3];
                            var pickingSerial = (a_picking_serial)objects[4];
                            var itemSerial = (a_item_serial)objects[5];
                            var bin = (a_bin)objects[6];
                            var zone = (a_zone)objects[7];
                            var warehouse = (a_warehouse)objects[8];
                            var entity = (a_entity)objects[9];
                            var entitygroup = (a_entity_group)objects[10];
                            var itemMaster = (a_item_master)objects[11];
                            var itemUom = (a_item_uom)objects[12];
                            var oPicking = picking;
                            // Every row yields its own picking instance, so this list holds only
                            // this row's detail; the grouping below merges the rows.
                            oPicking.a_picking_detail = oPicking.a_picking_detail ?? new List<a_picking_detail>();
                            oPicking.a_picking_detail.Add(pickingDetail);
                            oPicking.a_order = order;
                            pickingDetail.a_order_detail = orderDetail;
                            // A detail without serials still gets an empty list, which the
                            // picked-quantity sums and later Add calls rely on.
                            pickingDetail.a_picking_serial = pickingDetail.a_picking_serial ?? new List<a_picking_serial>();
                            // Dapper gives null for a split whose columns are all null, which is
                            // how a detail with no serial shows up here.
                            if (pickingSerial != null)
                            {
                                pickingDetail.a_picking_serial.Add(pickingSerial);
                                pickingSerial.a_item_serial = itemSerial;
                                itemSerial.a_bin = bin;
                                bin.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                warehouse.a_entity = entity;
                                entity.a_entity_group = entitygroup;
                                itemSerial.a_item_master = itemMaster;
                                itemSerial.a_item_uom = itemUom;
                            }
                            return oPicking;
                        } , new { OrderId = orderId },
                        splitOn: "PickingDetailId, OrderId, OrderDetailId, PickingSerialId, ItemSerialId, BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId")
                        .ToList();

                    // Rebuilds one picking from the flat rows by grouping on PickingId, then
                    // grouping details on PickingDetailId; for example, detail 7 arriving in two
                    // rows with serials A and B becomes one detail holding [A, B].
                    var pckorder = pickOrderList1.GroupBy(x => x.PickingId).Select(g =>
                    {
                        var pickOrder = g.First();
                        pickOrder.a_picking_detail =
                         g.Select(p => p.a_picking_detail.Single())
                         .ToList()
                         .GroupBy(a => a.PickingDetailId, (k, v) =>
                         {
                             var pickOrderDtl = v.First();
                             // A detail with no serials keeps its empty list instead of collecting
                             // the null-serial rows.
                             if (pickOrderDtl.a_picking_serial.Count != 0)
                                pickOrderDtl.a_picking_serial =
                                     v.Select(b => b.a_picking_serial.Single()).ToList();
                             return pickOrderDtl;
                         })
                         .ToList();
                        return pickOrder;
                    }).FirstOrDefault();


                    //start assigning picked serial
                    foreach (var serial in pickingList.ItemSerialList.ToList())
                    {
                        // Matches by serial text against the warehouse rows loaded above.
                        var itemSerial = itemSerialList.FirstOrDefault(x => x.Serial == serial.SerialNo);

                        if (itemSerial == null)
                            throw new InvalidOperationException("Serial " + serial.SerialNo + " was not found in the warehouse");

                        // Quantity must be positive; a non-RFID pick also may not exceed stock. A
                        // serial with Qty 10 requested twice for 6 passes once, leaving 4, then
                        // fails on the second 6.
                        if (serial.Qty <= 0 || (!serial.IsRfid && serial.Qty > itemSerial.Qty))
                            throw new InvalidOperationException("Invalid picked quantity for serial " + serial.SerialNo);

                        // An RFID serial is picked whole: it is flagged and moved to staging, and
                        // its Qty is left unchanged.
                        if (serial.IsRfid)
                        {
                            itemSerial.IsPicked = true;
                            itemSerial.IsIssued = true;
                            itemSerial.BinId = stagingBinLocation.BinId;
                        }
                        else
                        {
                            // A non-RFID serial stays in its bin and only loses the picked
                            // quantity.
                            itemSerial.Qty = itemSerial.Qty - serial.Qty;
                        }
                        // The detail is looked up only inside the loaded order, so a DetailId from
                        // another order is rejected.
                        var pickingDtl = pckorder.a_picking_detail.FirstOrDefault(x => x.PickingDetailId == serial.DetailId);
                        if (pickingDtl == null)
                            throw new InvalidOperationException("Picking detail " + serial.DetailId + " does not belong to this picking order");
                        // No key is set here; the bulk merge inserts the row and fills
                        // PickingSerialId. a_item_serial refers to the same object changed above,
                        // so the merge writes the new Qty, flags and bin.
                        var pickedSerial = new a_picking_serial()
                        {
                            ItemSerialId = itemSerial.ItemSerialId,
                            Qty = serial.Qty,
                            IsActive = true,
                            IsPicked = true,
                            PickedBy = userId,
                            PickedDate = DateTime.Now,
                            PickingDetailId = serial.DetailId,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            a_item_serial = itemSerial
                        };
                        // Adding it to the detail puts it into the merged graph and into the
                        // picked total below.
                        pickingDtl.a_picking_serial.Add(pickedSerial);
                        // Kept separately so that only this call's picks produce transactions and
                        // bin summaries.
                        pickedSerials.Add(pickedSerial);

                        // Collected messages are written in one log call at the end.
                        logMessages.Add("Serial Picked [Serial: " + serial.SerialNo + "; Qty: " + serial.Qty);

                    }

                    pckorder.a_picking_detail.ToList().ForEach(x =>
                    {
                        // The sum covers existing and new active picked serials, for example 3
                        // already picked plus 2 now gives 5, and the order line receives the same
                        // figure.
                        x.PickedQty = x.a_picking_serial.Where(a => a.IsPicked && a.IsActive).Sum(s => s.Qty);
                        x.a_order_detail.PickedQty = x.a_picking_serial.Where(a => a.IsPicked && a.IsActive).Sum(s => s.Qty);
                    });

                    //update order
                    conn
                        .BulkMerge(pckorder)
                        .AlsoBulkMerge(x => x.a_order
                            , x => x.a_picking_detail
                            , x => x.a_picking_detail.Select(s => s.a_order_detail)
                            , x => x.a_picking_detail.Select(s => s.a_picking_serial)
                            , x => x.a_picking_detail.Select(s => s.a_picking_serial.Select(v => v.a_item_serial)))
                        ;

                    //Log activity
                    transactions = pickedSerials.ToList()
                    .Select(y => new TransactionModel()
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.a_item_serial.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = pckorder.WarehouseId,
                        TransactionId = y.PickingSerialId,
                        TransactionType = TransactionType.PICK
                    }).ToList();

                    // Each bin and item total is negated to book the pick as an outflow, for
                    // example serials of 2 and 3 in one bin give -5. The grouping reads the bin
                    // loaded with the serial, so an RFID item is counted under the bin it left.
                    summaryTransactions.AddRange(pickedSerials
                        .GroupBy(x => new
                        {
                            x.a_item_serial.a_bin.BinId, x.a_item_serial.ItemMasterId
                        })
                        .Select(s => new SummaryModel
                        {
                            Bin = s.FirstOrDefault().a_item_serial.a_bin,
                            ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId,
                            TotalQty = -s.Sum(a => a.Qty)
                        }).ToList());

                    // Runs after the bulk merge, so each TransactionId carries the key generated
                    // for its new picking serial.
                    InventoryHelper.UpdateSerialTransaction(refId, transactions, userId);
                    // Receives the negated per-bin, per-item totals, booking the pick as stock
                    // leaving each bin.
                    InventoryHelper.UpdateBinSummary(summaryTransactions, compId);

                    // Logged after the database writes, under the PICK transaction type.
                    logHelper.Log(TransactionType.PICK.ToString(), logMessages);
                }

                //Commit transaction if no fail
                TS.Complete();
            }
        }
    }
}
