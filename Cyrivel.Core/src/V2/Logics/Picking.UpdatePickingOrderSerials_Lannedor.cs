/*
 * Records a pick of item serials for one picking inside a single database transaction, then runs
 * the inventory and logging writes only after that transaction has committed. The requested
 * serials are first filtered against the picking's active serial rows, and only those are moved to
 * the warehouse's staging bin and flagged as picked. The picking and order rows are then reloaded,
 * and PickedQty is recomputed bottom-up: from serials to picking details, then from picking
 * details to order details. Bin quantity deltas, per-serial transaction records and log lines are
 * built inside the scope but are written by a deferred action that runs after the scope is
 * disposed.
 */
namespace Cyrivel.Core.V2.Logics
{
    using Cyrivel.Core.V2.Helpers;
    using Cyrivel.Core.V2.Models;
    using Cyrivel.Data.Model;
    using Dapper;
    using JsonDataClass;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data;
    using System.Web;
    using System.Threading.Tasks;
    using System.Transactions;
    using Z.Dapper.Plus;   

    public static partial class Picking
    {
        /// <summary>
        /// Moves the requested serials to staging and marks them picked. It then refreshes
        /// PickedQty on the picking and order lines, and writes inventory and log records once the
        /// transaction has committed.
        /// </summary>
        public static void UpdatePickingOrderSerials_Lannedor(int userId, int compId, int warehouseId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            // The five-minute timeout covers every query and bulk update below, because they all
            // run in this one scope.
            TransactionOptions opts = new TransactionOptions();
            opts.Timeout = TimeSpan.FromMinutes(5);

            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePickingOrderSerials",
                CompId = compId
            };
            // This stays null until the scope body finishes its reads. If any step throws first,
            // the exception leaves the method and the deferred writes never run.
            Action afterCommit = null;
            // With Required, the scope joins an ambient transaction if the caller already has one;
            // in that case the outer transaction decides whether anything commits.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, opts))
            {

                using (IDbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    // This 17-character local-time stamp goes to the serial transaction writer as
                    // the batch id. It is separate from the per-serial TransactionId set below.
                    string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    a_bin bin = StandardHelper.GetStagingBinLocation(warehouseId, false, false, true);

                    List<string> logDescription = new List<string>();

                    // The subquery keeps only serials that have an active picking-serial row under
                    // this picking. The parameter named OrderId is compared with PickingId here. A
                    // requested id that fails the filter is dropped without error, and everything
                    // after works only on the serials that pass.
                    string sql = @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join
                                 a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where a.itemserialid in @Serial
                                 and a.itemserialid in (select ps.ItemSerialId from a_picking_serial ps inner join a_picking_detail pd on ps.PickingDetailId = pd.PickingDetailId
                                 where pd.PickingId = @OrderId and ps.IsActive)";

                    // Each row splits at the listed key columns into six objects. This builds the
                    // serial-to-entity-group chain, so that a_bin.a_zone.WarehouseId can be read
                    // later without more queries.
                    var itemserials =
                        conn.Query<
                                    a_item_serial,
                                    a_bin,
                                    a_zone,
                                    a_warehouse,
                                    a_entity,
                                    a_entity_group,
                            a_item_serial>(sql,
                                    (header, ar, zone, warehouse, entity, entitygroup) =>
                                    {
                                        header.a_bin = ar;
                                        ar.a_zone = zone;
                                        zone.a_warehouse = warehouse;
                                        warehouse.a_entity = entity;
                                        entity.a_entity_group = entitygroup;
                                        return header;
                                    },
                                    new { Serial = pickingList.ItemSerialList.Select(x => x.ItemSerialId), OrderId = pickingList.OrderId },
                                    splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();

                    // These are the filtered ids, not the raw request, so serials that failed the
                    // filter are never updated.
                    var serialIds2 = itemserials.Select(s => s.ItemSerialId).ToList();


                    var masterIds = itemserials.Select(s => s.ItemMasterId.Value).Distinct().ToList();

                    //update serial table and to stage
                    conn.Execute("update a_item_serial set IsPicked = true, IsReserved = false, BinId = @BinId where ItemSerialId in @Serial", new { Serial = serialIds2, BinId = bin.BinId });
                    // The IsActive and IsPicked conditions leave rows that were already picked
                    // untouched, so their original PickedBy and PickedDate survive a repeated
                    // request.
                    conn.Execute("update a_picking_serial set IsPicked = true, PickedBy = @UserId, PickedDate = now() where ItemSerialId in @Serial and IsActive and !IsPicked", new { Serial = serialIds2, UserId = userId });

                    // The objects in itemserials still hold the bins they were read from, because
                    // the UPDATE above does not change them. For example, three Qty-1 serials of
                    // master M from bin A and two from bin B give (A, M, -3), (B, M, -2) and then
                    // (staging, M, +5).
                    List<SummaryModel> summaries = new();


                    //decrease current bin
                    summaries.AddRange(itemserials.GroupBy(x => new { binid = x.BinId, masterid = x.ItemMasterId }).Select(s => new SummaryModel
                    {
                        Bin = s.FirstOrDefault().a_bin,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = -s.Sum(a => a.Qty)
                    }).ToList());

                    //increase destination bin
                    summaries.AddRange(itemserials
                        .GroupBy(x => new { binid = bin.BinId, masterid = x.ItemMasterId })
                        .Select(s => new SummaryModel
                        {
                            Bin = bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = s.Sum(a => a.Qty)
                        }).ToList());


                    //update order detail
                    sql = @"select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId
                            left join a_picking_serial c on b.PickingDetailId = c.PickingDetailId inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId left join a_item_serial e on c.ItemSerialId = e.ItemSerialId
                            where a.PickingId = @OrderId";


                    // The LEFT JOIN on a_picking_serial keeps details that have no serials. Dapper
                    // builds new objects for every row, so each returned a_picking holds one
                    // detail with at most one serial.
                    var pickorders =
                        conn.Query<a_picking, a_picking_detail, a_picking_serial, a_order_detail, a_item_serial, a_picking>(
                                    sql,
                                    (header, detail, pckserial, orddtl, serial) =>
                                    {
                                        header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                        header.a_picking_detail.Add(detail);

                                        // A detail with no serial rows comes back with a null
                                        // pckserial, so it gets no serial list entry.
                                        if (pckserial != null)
                                        {
                                            detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                                            detail.a_picking_serial.Add(pckserial);
                                            pckserial.a_item_serial = serial;
                                        }

                                        detail.a_order_detail = orddtl;

                                        return header;
                                    },
                                    new { OrderId = pickingList.OrderId },
                                    splitOn: "PickingDetailId, PickingSerialId, OrderDetailId, ItemSerialId")
                            .ToList();

                    // This merges the one-row-per-serial results. For a detail D with serials S1
                    // and S2, the two rows are collapsed into the first D instance, whose list
                    // becomes [S1, S2].
                    var pickorder = pickorders.GroupBy(x => x.PickingId).Select(x =>
                                    {
                                        var e = x.FirstOrDefault();
                                        e.a_picking_detail = x.Select(p => p.a_picking_detail.Single()).GroupBy(x => x.PickingDetailId).Select(v =>
                                        {
                                            var pd = v.FirstOrDefault();

                                            // Only a detail whose first row carried a serial has
                                            // its list rebuilt from all of its rows.
                                            if (pd.a_picking_serial.Count > 0)
                                            {
                                                pd.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                            }

                                            return pd;
                                        }).ToList();

                                        return e;
                                    }
                                ).FirstOrDefault();


                    // The picking serials were read after the UPDATE above, so IsPicked already
                    // includes this request. For example, three active Qty-1 serials with two of
                    // them picked give PickedQty 2.
                    foreach (var pd in pickorder.a_picking_detail.ToList())
                    {
                        pd.PickedQty = pd.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);

                        // A log line is added for every serial attached to the detail, including
                        // ones picked earlier or now inactive, and not only for the serials
                        // requested now.
                        pd.a_picking_serial.ToList().ForEach(y => logDescription.Add($"Serial [{y.a_item_serial.Serial}] picked by {userName}"));
                    }

                    // This writes the picking, its details with their new PickedQty, and the
                    // attached order details back as they were loaded.
                    conn.BulkUpdate(pickorder)
                        .AlsoBulkUpdate(x => x.a_picking_detail,
                                        x => x.a_picking_detail.Select(y => y.a_order_detail));


                    // This read has to come after the bulk update, so that the joined picking
                    // details carry the PickedQty values just written. Here @OrderId is the real
                    // order id taken from the picking.
                    sql = @"select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId
                             where b.OrderId = @OrderId";

                    var orders = conn.Query<a_order, a_order_detail, a_picking_detail, a_order>(
                                    sql,
                                    (header, detail, pckdetail) =>
                                    {
                                        header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                        // There is no null guard here, unlike the picking mapping.
                                        // It relies on the detail's a_picking_detail collection
                                        // already existing.
                                        detail.a_picking_detail.Add(pckdetail);
                                        header.a_order_detail.Add(detail);
                                        return header;
                                    },
                                    new { OrderId = pickorder.OrderId },
                                    splitOn: "OrderDetailId, PickingDetailId")
                            .ToList();

                    List<a_order> orders2 = new();

                    foreach (var order in orders
                        .GroupBy(x => x.OrderId)
                        .Select(x =>
                        {
                            var a = x.FirstOrDefault();
                            a.a_order_detail = x.Select(p => p.a_order_detail.Single()).GroupBy(x => x.OrderDetailId).Select(v =>
                            {
                                var pd = v.FirstOrDefault();
                                // The INNER JOIN gives exactly one picking detail per row, so
                                // every row adds one picking detail to its order detail.
                                pd.a_picking_detail = v.Select(i => i.a_picking_detail.Single()).ToList();
                                return pd;
                            }).ToList();

                            return a;
                        }
                                ).ToList())
                    {
                        // Only active order details are recalculated. The sum covers all active
                        // picking details of the order detail, so picks from different pickings
                        // add up; for example, pickings with PickedQty 3 and 2 give 5.
                        foreach (var orddtl in order.a_order_detail.Where(x => x.IsActive))
                        {
                            orddtl.PickedQty = orddtl.a_picking_detail.Where(x => x.IsActive).Sum(x => x.PickedQty);
                        }
                        orders2.Add(order);
                    }

                    // One record is made for each moved serial. Its TransactionId is the
                    // PickingSerialId of the first picking-serial row that has the same
                    // ItemSerialId. The origin fields come from the bin the serial was in before
                    // the move.
                    List<TransactionModel> transactions = itemserials.Select(y => new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = pickorder.WarehouseId,
                        TransactionId = pickorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                        OriginBin = y.a_bin.BinId,
                        DestinationBin = bin.BinId,
                        OriginZone = y.a_bin.ZoneId,
                        DestinationZone = bin.ZoneId,
                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                        TransactionType = TransactionType.Picking
                    }).ToList();

                    // The order headers and their recalculated details are written inside the same
                    // scope as the picking update.
                    conn.BulkUpdate(orders2)
                        .AlsoBulkUpdate(x => x.a_order_detail);

                    // Runs on the calling thread only after the scope has committed, so it never
                    // writes for a rolled-back pick, and its failures reach the caller.
                    afterCommit = () =>
                    {
                        InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);

                        InventoryHelper.UpdateSummary2(summaries, compId);

                        Logger.Log(TransactionType.Picking.ToString(), logDescription);
                    };
                }

                

                // Complete only marks the scope. The commit happens when the using block disposes
                // it, which is after the connection has closed.
                scope.Complete();
            }

            // This runs after the commit. If it throws, the picking and order changes are already
            // saved and are not undone.
            afterCommit?.Invoke();

        }
    }
}
