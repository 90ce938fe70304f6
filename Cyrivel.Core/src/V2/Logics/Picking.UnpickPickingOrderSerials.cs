/*
 * Reverses picking for a set of item serials inside one ambient transaction. The serials are moved
 * back to the warehouse staging bin and marked unpicked, and their active picking-serial rows are
 * deactivated. Picked quantities are then recomputed from what remains picked, first on the
 * picking details and then on the order details. The picking header and its order are flagged
 * unpicked and saved by bulk updates. Inventory transaction records and log lines are built during
 * the work but written only after the transaction commits, on a background task.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Transactions;
using Dapper;
using Z.Dapper.Plus;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Update Picking Order Serials
        /// </summary>
        public static void UnpickPickingOrderSerials(int userId, int compId, int warehouseId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            // The five-minute timeout covers the whole scope, bulk updates included; if it runs
            // out, the scope aborts and nothing is committed.
            var opt = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(5) };
            var Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePickingOrderSerials",
                CompId = compId
            };

            // Required joins an existing ambient transaction or starts one, and the connection
            // opened inside it enlists. Every update below therefore rolls back together unless
            // scope.Complete is reached.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, opt))
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                // This millisecond timestamp string is shared by every serial transaction written
                // after commit, so they are recorded as one batch.
                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                List<string> logDescription = new List<string>() { };
                List<a_order> PickingOrderModified = new List<a_order>() { };

                // The staging bin is the destination bin for every unpicked serial and for every
                // transaction record.
                var bin = StandardHelper.GetStagingBinLocation(warehouseId, false, false, true);

                // Serials are read before the update below, so a_bin still holds their original
                // bin, which later becomes OriginBin.
                string sql1 = "select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId " +
                                "inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join " +
                                "a_entity_group f on e.entitygroupid = f.entitygroupid where itemserialid in @Serial";
                // Dapper splits each row into six objects at the listed key columns. The lambda
                // chains them so that y.a_bin.a_zone.WarehouseId can be reached later.
                var serials = db.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(sql1, (header, serialBin, zone, warehouse, entity, entitygroup) =>
                {
                    header.a_bin = serialBin;
                    serialBin.a_zone = zone;
                    zone.a_warehouse = warehouse;
                    warehouse.a_entity = entity;
                    entity.a_entity_group = entitygroup;

                    return header;
                }, new { Serial = pickingList.ItemSerialList.Select(x => x.ItemSerialId) }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();
                // Only ids found in the database go forward; requested ids with no matching serial
                // are dropped without error.
                List<long> SerialIds = serials.Select(s => s.ItemSerialId).ToList();
                var ItemMasterIds = serials.Select(s => s.ItemMasterId.Value).ToList().Distinct().ToList();

                //update serial
                db.Execute("update a_item_serial set IsPicked = false, BinId = @BinId where ItemSerialId in @Serial", new { Serial = SerialIds, BinId = bin.BinId });

                //update picking serial
                db.Execute("update a_picking_serial set IsPicked = false, IsActive = false, DeactivatedBy = @UserId, " +
                    "DeactivatedDate = now() where ItemSerialId in @Serial and IsActive and IsPicked", new { Serial = SerialIds, UserId = userId });

                // The filter compares PickingId with pickingList.OrderId, so that field carries
                // the picking id. The query runs after the deactivation above, so just-unpicked
                // picking serials come back with IsPicked and IsActive false.
                string sql2 = "select * from a_picking a " +
                            "inner join a_picking_detail b on a.PickingId = b.PickingId " +
                            "inner join a_picking_serial c on b.PickingDetailId = c.PickingDetailId " +
                            "inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId " +
                            "inner join a_item_serial e on c.ItemSerialId = e.ItemSerialId " +
                            "where a.PickingId = @OrderId";

                // Each result row gets its own header and detail objects, each holding exactly one
                // child, so the rows are regrouped below.
                var query = db.Query<a_picking, a_picking_detail, a_picking_serial, a_order_detail, a_item_serial, a_picking>(sql2, (header, detail, pckserial, orddtl, serial) =>
                {
                    header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                    header.a_picking_detail.Add(detail);

                    detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                    detail.a_picking_serial.Add(pckserial);

                    detail.a_order_detail = orddtl;
                    pckserial.a_item_serial = serial;

                    return header;
                },
                new { OrderId = pickingList.OrderId }, splitOn: "PickingDetailId, PickingSerialId, OrderDetailId, ItemSerialId").ToList();

                // Rows are collapsed into one picking per PickingId and one detail per
                // PickingDetailId, with each detail's serial rows gathered into its list. Only the
                // first group is kept.
                var pckorder = query.GroupBy(x => x.PickingId).Select(g => { // group by picking id
                    var agg = g.First(); // first picking for pckorder info (assume same for all).

                    // aggregate a_picking_details and set into agg.a_picking_details
                    agg.a_picking_detail = g.Select(p => p.a_picking_detail.Single()) // select all a_picking_details
                                 .GroupBy(a => a.PickingDetailId).Select(v => { // group by a_picking_details id
                                     var bt = v.First(); // first a_picking_details.

                                     // aggregate a_picking_serial and set into bt.a_picking_serial
                                     bt.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();

                                     return bt;
                                 })
                                 .ToList();

                    return agg;
                }).FirstOrDefault();

                //assign PickingModified able to track picking serial
                foreach (var detail in pckorder.a_picking_detail.ToList())
                {
                    // For example, three serials of Qty 1 with one just deactivated give PickedQty
                    // 2; a detail whose serials were all unpicked gets 0.
                    detail.PickedQty = detail.a_picking_serial.Where(x =>x.IsPicked && x.IsActive).Sum(s => s.Qty);
                    detail.a_picking_serial.ToList().ForEach(y => {
                        // A log line is added for each picking-serial row loaded for this picking,
                        // not only for the requested serials.
                        logDescription.Add("Serial [" + y.a_item_serial.Serial + "] unpicked by " + userName);
                    });
                }

                pckorder.IsPicked = false;

                // This saves the picking header, its details and the order details attached to
                // those details, with the recomputed PickedQty values.
                db.BulkUpdate(pckorder).AlsoBulkUpdate(x => x.a_picking_detail, x => x.a_picking_detail.Select(y => y.a_order_detail));

                // This runs on the same connection after the bulk update, so the picking-detail
                // PickedQty values read here are the recomputed ones.
                string sql3 = "select * from a_order a " +
                            "inner join a_order_detail b on a.OrderId = b.OrderId " +
                            "inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId " +
                            "where b.OrderId = @OrderId";

                var sql = db.Query<a_order, a_order_detail, a_picking_detail, a_order>(sql3, (header, detail, pckdetail) =>
                {
                    header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();

                    detail.a_picking_detail.Add(pckdetail);
                    header.a_order_detail.Add(detail);
                    return header;
                },
                new { OrderId = pckorder.OrderId }, splitOn: "OrderDetailId, PickingDetailId").ToList();

                // Rows are collapsed the same way, by OrderId and then OrderDetailId, and each
                // detail's picking details are gathered together.
                foreach (var order in sql.GroupBy(x => x.OrderId).Select(g => { // group by order id
                    var agg = g.First(); // first order for order info (assume same for all).

                    // aggregate a_order_detail and set into agg.a_order_details
                    agg.a_order_detail = g.Select(p => p.a_order_detail.Single()) // select all a_order_details
                                 .GroupBy(a => a.OrderDetailId).Select(v => { // group by a_order_details id
                                     var bt = v.First(); // first a_order_details.

                                     // aggregate a_picking_detail and set into bt.a_picking_details
                                     bt.a_picking_detail = v.Select(b => b.a_picking_detail.Single()).ToList();

                                     return bt;
                                 })
                                 .ToList();

                    return agg;
                }).ToList())
                {
                    foreach (var detail in order.a_order_detail.Where(x => x.IsActive))
                    {
                        // For example, two active picking details with PickedQty 2 and 3 give the
                        // order detail PickedQty 5. Inactive order details keep their old value.
                        detail.PickedQty = detail.a_picking_detail.Where(x => x.IsActive).Sum(s => s.PickedQty);
                    }

                    // The whole order is flagged unpicked even if some details still have a picked
                    // quantity.
                    order.IsPicked = false;
                    order.PickedBy = null;
                    order.PickedDate = null;

                    //assign OrderModified able to track order serial
                    PickingOrderModified.Add(order);
                }

                // One movement record is built per serial, from its old bin, zone and warehouse to
                // the staging bin. Its TransactionId is the PickingSerialId of the matching
                // picking-serial row.
                var transactions = serials.Select(y => new TransactionModel()
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.ItemMasterId,
                    Qty = y.Qty,
                    WarehouseId = pckorder.WarehouseId,
                    TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                    OriginBin = y.a_bin.BinId,
                    DestinationBin = bin.BinId,
                    OriginZone = y.a_bin.ZoneId,
                    DestinationZone = bin.ZoneId,
                    OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                    TransactionType = TransactionType.UnPickingSerial
                }).ToList();

                // Orders and their order details are saved in one bulk call.
                db.BulkUpdate(PickingOrderModified).AlsoBulkUpdate(x => x.a_order_detail);
                // The handler fires when the ambient transaction finishes. It returns early unless
                // the outcome was a commit, so a rollback writes no transactions or logs.
                Transaction.Current.TransactionCompleted += (sender, e) =>
                {
                    if (e.Transaction.TransactionInformation.Status != TransactionStatus.Committed)
                        return;
                    // This work runs on the thread pool, outside the transaction, and the caller
                    // does not wait for it. A failure is only logged, through the faulted
                    // continuation.
                    Task.Run(() =>
                    {
                        InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                        Logger.Log(TransactionType.DispatchAdvice.ToString(), logDescription);
                    }).ContinueWith(t => Logger.Log(TransactionType.DispatchAdvice.ToString(), new List<String> { t.Exception.GetBaseException().Message }), TaskContinuationOptions.OnlyOnFaulted);
                };
                // This marks the scope to commit when it is disposed. Any exception thrown earlier
                // skips this line, so disposal rolls everything back.
                scope.Complete();
            }
        }
    }
}
