/*
 * Records a handheld scan of serials for one picking order, all inside a single transaction scope.
 * It first moves the scanned serials that are actively assigned to the order into the warehouse
 * staging bin and marks them picked. It then reloads the picking order and recomputes picked
 * quantities on its details and header, and does the same for the customer order's lines and
 * header. The stock summaries, movement records and log lines are built during the transaction.
 * They are only handed to background work once the transaction has committed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Update picking order serial when scanned by PDA
        /// </summary>
        /// <remarks>
        /// Scanned serial by PDA will move to staging area
        /// </remarks>
        /// <param name="pickingList">Picking list received by PDA with scanned serial as list</param>
        public static void UpdatePickingOrderSerials(int userId, int compId, int warehouseId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            // The timeout covers everything done inside the scope below; if it is exceeded, the
            // transaction aborts and the updates are rolled back.
            TransactionOptions opt = new TransactionOptions();
            opt.Timeout = TimeSpan.FromMinutes(5);
            // The commit callback captures this logger, so it outlives the method call.
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePickingOrderSerials",
                CompId = compId
            };
            // Required joins any transaction the caller already has, in which case the commit and
            // the completion event belong to that outer transaction.
            using (var tran = new TransactionScope(TransactionScopeOption.Required, opt))
            {
                // Every Dapper and bulk call below uses this one connection, so they all enlist in
                // the scope.
                using (DbConnection db = new CyrivelDataEntities().Database.Connection)
                {
                    // A local timestamp down to milliseconds (17 characters) that groups the
                    // serial movements recorded after commit.
                    String TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    List<String> logDescription = new List<String>();
                    List<SummaryModel> summaries = new List<SummaryModel>();
                    //get staging bin
                    a_bin stagingLocation;

                    List<a_order> updateResult = new List<a_order>();

                    // Every picked serial goes to this bin, which is then the destination in the
                    // summaries and the movement records.
                    stagingLocation = StandardHelper.GetStagingBinLocation(warehouseId, false, false, true);

                    // Only serials that were scanned and are actively assigned to this picking
                    // order are loaded, so any other scanned ids are dropped. The query runs
                    // before the updates below, so the in-memory BinId and bin are still the
                    // origin location.
                    List<a_item_serial> pickedSerials = db.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(
                        "select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where a.ItemSerialId in @Serial and a.ItemSerialId in (select ps.ItemSerialId from a_picking_serial ps inner join a_picking_detail pd on ps.PickingDetailId = pd.PickingDetailId where pd.PickingId = @OrderId and ps.IsActive)",
                        (header, ar, zone, warehouse, entity, entitygroup) =>
                        {
                            // Linking the bin, zone and warehouse lets later code read the origin
                            // zone and warehouse through the bin.
                            header.a_bin = ar;
                            ar.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            warehouse.a_entity = entity;
                            entity.a_entity_group = entitygroup;
                            return header;
                        }, new { Serial = pickingList.ItemSerialList.Select(x => x.ItemSerialId), OrderId = pickingList.OrderId }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();
                    // Only these filtered ids are moved and flagged, not the raw scanned list.
                    List<long> pickedSerial = pickedSerials.Select(s => s.ItemSerialId).ToList();

                    List<int> pickedItemMasterIds = pickedSerials.Select(s => s.ItemMasterId.Value).Distinct().ToList();

                    //update picked serial from bin
                    db.Execute("update a_item_serial set IsPicked = true, IsReserved = false, BinId = @BinId where ItemSerialId in @Serial", new { Serial = pickedSerial, BinId = stagingLocation.BinId });
                    // The not-picked condition means a serial scanned again keeps its first
                    // PickedBy and PickedDate.
                    db.Execute("update a_picking_serial set IsPicked = true, PickedBy = @UserId, PickedDate = now() where ItemSerialId in @Serial and IsActive and !IsPicked and PickingDetailId in (select pd.PickingDetailId from a_picking_detail pd where pd.PickingId = @OrderId)", new { Serial = pickedSerial, UserId = userId, OrderId = pickingList.OrderId });

                    // One negative entry per origin bin and item. For example, two serials of item
                    // 7 in bin 3 with Qty 5 each give (bin 3, item 7, -10).
                    summaries.AddRange(pickedSerials.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel
                    {
                        Bin = s.FirstOrDefault().a_bin,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = -(s.Sum(a => a.Qty))
                    }).ToList());
                    // The staging BinId is the same for every row, so this groups by item only.
                    // The example above gives (staging, item 7, +10), which nets the move out of
                    // the origin bins.
                    summaries.AddRange(pickedSerials.GroupBy(x => new { stagingLocation.BinId, x.ItemMasterId }).Select(s => new SummaryModel
                    {
                        Bin = stagingLocation,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = s.Sum(a => a.Qty)
                    }).ToList());


                    //query all picking order
                    var order = db.Query<a_picking, a_picking_detail, a_picking_serial, a_order_detail, a_item_serial, a_picking>(
                        "select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId left join a_picking_serial c on b.PickingDetailId = c.PickingDetailId inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId left join a_item_serial e on c.ItemSerialId = e.ItemSerialId where a.PickingId = @OrderId"
                        , (header, detail, pckserial, orddtl, serial) =>
                        {

                            // Dapper builds a new header for each joined row, so each header here
                            // holds exactly one detail.
                            header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                            header.a_picking_detail.Add(detail);
                            // Because the join is a left join, a detail with no serials comes back
                            // with a null serial, and nothing is attached.
                            if (pckserial != null)
                            {
                                detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                                detail.a_picking_serial.Add(pckserial);
                                pckserial.a_item_serial = serial;
                            }

                            detail.a_order_detail = orddtl;
                            return header;

                        }, new { OrderId = pickingList.OrderId }, splitOn: "PickingDetailId, PickingSerialId, OrderDetailId, ItemSerialId").ToList();
                    // Rows are merged back into one picking order. Details are grouped by id, and
                    // each row's single serial is gathered, so detail A with serials s1 and s2
                    // (two rows) becomes A with [s1, s2]. The count check keeps Single from
                    // running on details that have no serials.
                    a_picking pckorder = order.GroupBy(x => x.PickingId).Select(g =>
                    {

                        var pckdt = g.First();
                        pckdt.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).GroupBy(a => a.PickingDetailId).Select(v =>
                        {
                            var pdfirst = v.First();
                            if (pdfirst.a_picking_serial.Count > 0)
                            {
                                pdfirst.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                            }
                            return pdfirst;
                        }).ToList();
                        return pckdt;
                    }).FirstOrDefault();

                    //compare picked serials to picking lists
                    foreach (var pckDetail in pckorder.a_picking_detail.ToList())
                    {
                        // The serials were reloaded after this scan's update, so the sum already
                        // includes the serials picked now. Only rows that are both active and
                        // picked count.
                        pckDetail.PickedQty = pckDetail.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);
                        pckDetail.a_picking_serial.ToList().ForEach(y =>
                        {
                            // A line is logged for every serial on the detail, including ones
                            // picked earlier or not yet picked.
                            logDescription.Add("Serial [" + y.a_item_serial.Serial + "] picked by " + userName);
                        });
                    }

                    // Only active details count. A detail with Qty 10 and PickedQty 10 gives 0 <=
                    // 0 and is done. If there are no active details, All returns true.
                    pckorder.IsPicked = pckorder.a_picking_detail.Where(s => s.IsActive).All(x => (x.Qty - x.PickedQty) <= 0);
                    if (pckorder.IsPicked)
                    {
                        pckorder.PickedBy = userId;
                        pckorder.PickedDate = DateTime.Now;

                        logDescription.Add("Picking order [" + pckorder.RefNo + "] picking completed by " + userName + "!");
                    }

                    // This has to run before the order query below, which reads each picking
                    // detail's PickedQty back from the database.
                    db
                        .BulkUpdate(pckorder)
                        .AlsoBulkUpdate(x => x.a_picking_detail, x => x.a_picking_detail.Select(y => y.a_order_detail));
                    //update reserved quantity
                    var orders = db.Query<a_order, a_order_detail, a_picking_detail, a_order>(
                        "select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId where b.OrderId = @OrderId"
                        , (header, detail, pckdetail) =>
                        {

                            // As with the picking query, each row brings one order detail and one
                            // picking detail.
                            header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                            detail.a_picking_detail.Add(pckdetail);
                            header.a_order_detail.Add(detail);
                            return header;

                        }, new { OrderId = pckorder.OrderId }, splitOn: "OrderDetailId, PickingDetailId").ToList().GroupBy(x => x.OrderId).Select(g =>
                        {

                            // Each order line collects all of its picking details, which may come
                            // from more than one picking order.
                            var pckdt = g.First();
                            pckdt.a_order_detail = g.Select(p => p.a_order_detail.Single()).GroupBy(a => a.OrderDetailId).Select(v =>
                            {
                                var pdfirst = v.First();
                                pdfirst.a_picking_detail = v.Select(i => i.a_picking_detail.Single()).ToList();
                                return pdfirst;
                            }).ToList();
                            return pckdt;
                        }).ToList();
                    foreach (var reservation in orders)
                    {
                        foreach (var reservationLine in reservation.a_order_detail.Where(x => x.IsActive))
                        {
                            // For example, a line with Qty 20 and active picking details of 12 and
                            // 8 gets PickedQty 20 and counts as done.
                            reservationLine.PickedQty = reservationLine.a_picking_detail.Where(x => x.IsActive).Sum(x => x.PickedQty);
                        }
                        // Same completion rule as the picking header: every active line must have
                        // PickedQty greater than or equal to Qty.
                        reservation.IsPicked = reservation.a_order_detail.Where(s => s.IsActive).All(x => (x.Qty - x.PickedQty) <= 0);
                        if (reservation.IsPicked)
                        {
                            reservation.PickedBy = userId;
                            reservation.PickedDate = DateTime.Now;

                            logDescription.Add("Reservation order [" + reservation.RefNo + "] picking completed by " + userName + "!");
                        }
                        // Every order is saved, whether or not it is complete.
                        updateResult.Add(reservation);
                    }

                    // One movement per picked serial, from its origin bin, zone and warehouse
                    // (still held in memory) to staging. TransactionId is the id of the matching
                    // picking serial row.
                    List<TransactionModel> transactions = pickedSerials.Select(y => new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId,
                        Qty = y.Qty,

                        WarehouseId = pckorder.WarehouseId,
                        TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,

                        OriginBin = y.a_bin.BinId,
                        DestinationBin = stagingLocation.BinId,
                        OriginZone = y.a_bin.ZoneId,
                        DestinationZone = stagingLocation.ZoneId,
                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,

                        TransactionType = TransactionType.CustomerOrder
                    }).ToList();

                    // Saves the order headers and their lines. The picking details hanging off the
                    // lines are not included here.
                    db.BulkUpdate(updateResult).AlsoBulkUpdate(x => x.a_order_detail);

                    // The scope was created without async flow, so this work does not run in the
                    // ambient transaction. It starts only once the scope has committed, and a
                    // failure here does not roll back the picking updates.
                    Transaction.Current.TransactionCompleted += (sender, e) =>
                    {
                        // On abort or timeout nothing runs, so the summaries, movements and log
                        // lines are discarded along with the updates.
                        if (e.Transaction.TransactionInformation.Status != TransactionStatus.Committed)
                            return;
                        // The caller does not wait for this work. The three steps run in order,
                        // and the first exception stops the rest and is logged by message through
                        // the continuation.
                        Task.Run(() =>
                        {
                            InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                            InventoryHelper.UpdateSummary2(summaries, compId);
                            Logger.Log(TransactionType.CustomerOrder.ToString(), logDescription);
                        }).ContinueWith(t => Logger.Log(TransactionType.CustomerOrder.ToString(), new List<String> { t.Exception.GetBaseException().Message }), TaskContinuationOptions.OnlyOnFaulted);
                    };
                }

                // If an exception occurs before this point, the scope is disposed without
                // completing, so it rolls back. If that happens after the handler is registered,
                // the handler sees a status that is not Committed.
                tran.Complete();
            }
        }
    }

}
