/*
 * Records a picking operation in one database transaction. The chosen item serials are marked
 * picked and moved to the warehouse staging bin. Each serial is attached to its picking detail,
 * picked quantities are rolled up to the picking and then to its reservation order, and both are
 * flagged complete when every active line is covered. Serial history, bin summaries and the log
 * are built in memory and only written by a background task after the transaction commits.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        public static void UpdatePickingOrderPairing(int userId, int compId, int warehouseId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            // A five minute timeout bounds the whole scope, including the bulk writes; if it runs
            // out, the transaction aborts and nothing below is kept.
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(5),
            };

            // Carries request context for the log entries written after commit or on a background
            // failure.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePickingOrderPairing",
                CompId = compId
            };

            // Connection work inside this ambient scope enlists in it, so every update below
            // commits or rolls back together.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
            {

                using (IDbConnection conn = GetConnection())
                {
                    using (DapperPlusContext context = new DapperPlusContext(conn))
                    {
                        // Timestamp to the millisecond, shared by every serial transaction record
                        // of this call.
                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        List<string> logDescription = new List<string>();
                        List<TransactionModel> transactions = new List<TransactionModel>();
                        List<SummaryModel> summaries = new List<SummaryModel>();


                        List<a_picking_serial> pickingserial = new List<a_picking_serial>();
                        List<a_order> orderpickingList = new List<a_order>();

                        context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId); //Bulk Insert update ID of the inserted rows

                        a_bin bin = StandardHelper.GetStagingBinLocation(warehouseId); // Staging with Current Warehouse

                        // Loads only the requested serials, each with its bin, zone, warehouse,
                        // entity and entity group; ids that match no row are simply absent from
                        // the result.
                        var Serials = conn.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>
                           (@"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where itemserialid in @Serial",
                            (header, db, zone, warehouse, entity, entitygroup) =>
                            {
                                header.a_bin = db;
                                db.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                warehouse.a_entity = entity;
                                entity.a_entity_group = entitygroup;

                                return header;
                            }, new { Serial = pickingList.ItemSerialList.Select(x => x.ItemSerialId) },
                            splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();

                        // Uses ids read back from the database rather than the request, so the
                        // update below touches only serials that exist.
                        List<long> serials = Serials.Select(x => x.ItemSerialId).ToList();
                        List<int> ItemMasterIds = Serials.Select(s => s.ItemMasterId.Value).Distinct().ToList();

                        //Update itemserial to Picked and Staging Bin
                        conn.Execute("update a_item_serial set IsPicked = true, BinId = @BinId where ItemSerialId in @Serial", new { Serial = serials, BinId = bin.BinId });

                        Serials.ForEach(y =>
                        {
                            logDescription.Add("Serial [" + y.Serial + "] picked by " + userName); // log each serial which is picked
                        });

                        // Subtracts the quantity from each origin bin and item; e.g. two serials
                        // of item 7 in bin 5 with Qty 3 and 2 give one entry for bin 5, item 7,
                        // TotalQty -5.
                        summaries.AddRange(Serials.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel() // All in starting Bin
                        {
                            Bin = s.FirstOrDefault().a_bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = -s.Sum(a => a.Qty) // Remove from the starting Bin
                        }
                        ).ToList());

                        // The key's BinId is the same staging bin for every serial, so this groups
                        // by item alone; the example above adds +5 for item 7 in staging.
                        summaries.AddRange(Serials.GroupBy(x => new { bin.BinId, x.ItemMasterId }).Select(s => new SummaryModel() //Staging
                        {
                            Bin = bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = s.Sum(a => a.Qty) // Increase in the Staging Bin
                        }
                        ).ToList());

                        // Looks up the picking by PickingId using the request's OrderId value; the
                        // left join keeps details that have no serials yet.
                        var picking = conn.Query<a_picking, a_picking_detail, a_order_detail, a_picking_serial, a_picking>
                            (@"select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId inner join a_order_detail c on c.OrderDetailId = b.OrderDetailId left join a_picking_serial d on d.PickingDetailId = b.PickingDetailId where a.PickingId = @OrderId",
                            (header, detail, orddtl, pckserial) => {
                                // Dapper builds new objects for each row, so each header holds one
                                // detail and each detail at most one serial; the grouping below
                                // merges them.
                                header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                header.a_picking_detail.Add(detail);
                                detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                                if (pckserial != null)
                                    detail.a_picking_serial.Add(pckserial);
                                detail.a_order_detail = orddtl;

                                return header;
                            }, new { OrderId = pickingList.OrderId },
                            splitOn: "PickingDetailId, OrderDetailId, PickingSerialId").ToList();

                        // Collapses the rows into one picking with distinct details; this is null
                        // when no picking matched, and the loop below then throws, so the scope
                        // rolls back.
                        a_picking pckorder = picking.GroupBy(x => x.PickingId).Select(g =>
                        {
                            var dd = g.First();
                            dd.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList().GroupBy(a => a.PickingDetailId).Select(v =>
                            {
                                var detail = v.First();
                                // A detail without serials comes back as one row with a null
                                // serial and an empty list, so it keeps the empty list; otherwise
                                // every row for it carries one serial.
                                if (detail.a_picking_serial.Count > 0)
                                    detail.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                return detail;
                            }).ToList();
                            return dd;
                        }).FirstOrDefault();

                        var selectedSerial = pickingList.ItemSerialList.ToList();
                        foreach (JsonItemSerial pckserial in selectedSerial)
                        {
                            // Attaches the new serial to the detail named by DetailId; a DetailId
                            // that matches no detail throws here and nothing is committed.
                            pckorder.a_picking_detail.FirstOrDefault(x => x.PickingDetailId == pckserial.DetailId).a_picking_serial.Add(new a_picking_serial()
                            {
                                ItemSerialId = pckserial.ItemSerialId,
                                Qty = pckserial.Qty,
                                IsActive = true,
                                IsPicked = true,
                                PickedBy = userId,
                                PickedDate = DateTime.Now,
                                PickingDetailId = pckserial.DetailId,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            });
                            logDescription.Add("Serial Picked [Serial: " + pckserial.SerialNo + "; Qty: " + pckserial.Qty);
                        }

                        foreach (a_picking_detail detail in pckorder.a_picking_detail.ToList())
                        {
                            // Counts existing and new serials alike, as long as they are active
                            // and picked.
                            detail.PickedQty = detail.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);
                        }

                        // Complete when each active detail has PickedQty at or above Qty, e.g. Qty
                        // 10 and PickedQty 10 gives 0 <= 0; with no active details All returns
                        // true.
                        pckorder.IsPicked = pckorder.a_picking_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);

                        if (pckorder.IsPicked)
                        {
                            pckorder.PickedBy = userId;
                            pckorder.PickedDate = DateTime.Now;
                            logDescription.Add("Picking order [" + pckorder.RefNo + "] picking completed by " + userName + "!");
                        }

                        // Updates the picking and merges its details, order details and serials:
                        // rows not yet stored, such as the serials added above, are inserted and
                        // receive their ids.
                        context.BulkUpdate(pckorder)
                               .AlsoBulkMerge(x => x.a_picking_detail,
                               x => x.a_picking_detail.Select(s => s.a_order_detail),
                               x => x.a_picking_detail.Select(s => s.a_picking_serial));

                        var transaction = Serials.Select(y => new TransactionModel()
                        {
                            TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).Where(x => x.ItemSerialId == y.ItemSerialId).FirstOrDefault().PickingSerialId,
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId,
                            Qty = y.Qty,
                            OriginBin = y.a_bin.BinId,
                            DestinationBin = bin.BinId,
                            OriginZone = y.a_bin.ZoneId,
                            DestinationZone = bin.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            WarehouseId = warehouseId,
                            TransactionType = TransactionType.PickingOrder
                        }).ToList();
                        transactions.AddRange(transaction);


                        // Runs after the merge so the picking details read here already carry the
                        // new PickedQty within the same transaction.
                        var reservation = conn.Query<a_order, a_order_detail, a_picking_detail, a_order>
                            (@"select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId where b.OrderId = @OrderId",
                            (header, detail, pckdetail) => {
                                header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                detail.a_picking_detail.Add(pckdetail);
                                header.a_order_detail.Add(detail);
                                return header;
                            }, new { OrderId = pckorder.OrderId },
                            splitOn: "OrderDetailId, PickingDetailId").ToList();
                       
                        List<a_order> orders = reservation.GroupBy(x => x.OrderId).Select(g =>
                        {
                            var dd = g.First();
                            // Same row merging as for the picking: one detail per header row, then
                            // picking details gathered per OrderDetailId.
                            dd.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList().GroupBy(a => a.OrderDetailId).Select(v =>
                            {
                                var detail = v.First();
                                detail.a_picking_detail = v.Select(i => i.a_picking_detail.Single()).ToList();
                                return detail;
                            }).ToList();
                            return dd;
                        }).ToList();

                        foreach (a_order ord in orders)
                        {
                            foreach (a_order_detail detail in ord.a_order_detail.Where(x => x.IsActive).ToList())
                            {
                                // Rolls picking back up to the order line; e.g. active picking
                                // details with PickedQty 4 and 6 give 10.
                                detail.PickedQty = detail.a_picking_detail.Where(x => x.IsActive).Sum(x => x.PickedQty);
                            }

                            // Same completion rule as the picking, applied to active order
                            // details.
                            ord.IsPicked = ord.a_order_detail.Where(x => x.IsActive).All(x => x.Qty - x.PickedQty <= 0);
                            if (ord.IsPicked)
                            {
                                ord.PickedBy = userId;
                                ord.PickedDate = DateTime.Now;

                                logDescription.Add("Reservation order [" + ord.RefNo + "] picking completed by " + userName + "!");
                            }

                            orderpickingList.Add(ord);
                        }

                        // Registered on the ambient transaction before Complete; the handler runs
                        // on commit or abort, and only a commit goes on.
                        Transaction.Current.TransactionCompleted += (sender, e) =>
                        {
                            if (e.Transaction.TransactionInformation.Status != TransactionStatus.Committed)
                                return;
                            // Runs outside the transaction, so a failure in history, summary or
                            // log writes cannot undo the committed picking.
                            Task.Run(() =>
                            {

                                InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                                InventoryHelper.UpdateSummary2(summaries, compId);

                                Logger.Log(TransactionType.PickingOrder.ToString(), logDescription);
                            }).ContinueWith(t => Logger.Log(TransactionType.PickingOrder.ToString(), new List<String> { t.Exception.GetBaseException().Message }), TaskContinuationOptions.OnlyOnFaulted);
                        };

                        conn.BulkUpdate(orderpickingList).AlsoBulkUpdate(x => x.a_order_detail);
                    }
                }
                // Marks the scope to commit on disposal; any exception before this point skips it
                // and the work rolls back.
                scope.Complete();
            }
        }
    }
}
