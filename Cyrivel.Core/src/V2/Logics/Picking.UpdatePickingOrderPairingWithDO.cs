/*
 * Records a batch of scanned item serials against one picking order and issues a delivery order
 * for the order it is paired with, all inside one ambient transaction. It loads the scanned
 * serials with their bin-to-entity-group chain, and the picking order with its details and
 * serials. It adds a picked serial for each scan, recalculates quantities and completion, and
 * bulk-saves the picking tree so the new serials get their identities. It then reloads the paired
 * order and builds the delivery order records from those identities. It moves the serials into the
 * staging bin and writes serial transactions and bin summaries on the same connection. A log is
 * queued once the transaction commits.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Linq;
using Z.Dapper.Plus;
using static Dapper.SqlMapper;
using System.Data.Common;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Update picking order with delivery order
        /// </summary>
        /// <param name="pickingList"></param>
        /// <param name="userId"></param>
        public static void UpdatePickingOrderPairingWithDO(int userId, int compId, int warehouseId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            // The scope aborts if the whole method runs longer than five minutes, so a large scan
            // list must finish inside that window.
            TransactionOptions transactionOpt = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(5)
            };

            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePickingOrderPairing",
                CompId = compId
            };

            // Required joins an ambient transaction if a caller already has one, so the final
            // Complete then only votes and the commit happens in the outer scope.
            using (var transaction = new TransactionScope(TransactionScopeOption.Required, transactionOpt))
            {
                // The entity context's underlying connection is reused for every Dapper query and
                // bulk operation below, so all of them run inside the same scope.
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // A single millisecond-resolution timestamp string is passed to the
                        // serial-transaction write at the end, so every movement from this call
                        // shares one transaction id.
                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        List<string> logDescription = new List<string>();
                        List<TransactionModel> transactions = new List<TransactionModel>();
                        List<SummaryModel> summaries = new List<SummaryModel>();

                        // Registering the identity makes the bulk merge below write generated
                        // PickingSerialId values back onto the new a_picking_serial objects, which
                        // the transaction and delivery-order serial records later read.
                        context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId);

                        //Nested object update mapping
                        context.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).AfterAction((ActionType, x) =>
                        {
                            // After a detail row is inserted or merged, its new identity is copied
                            // onto its serials, so the nested ThenBulkInsert of serials carries a
                            // valid foreign key.
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_delivery_order_serial.ToList().ForEach(s => s.DeliveryOrderDetailId = x.DeliveryOrderDetailId);
                            }
                        });

                        // Same pattern one level up: the delivery order is inserted first, its
                        // identity is pushed into each detail, and then the details' own hook
                        // passes their identities on to the serials.
                        context.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_delivery_order_detail.ToList().ForEach(s => s.DeliveryOrderId = x.DeliveryOrderId);
                            }
                        });

                        // The staging bin is the destination for every serial moved here and for
                        // the positive side of the bin summaries.
                        a_bin stagingBin = StandardHelper.GetStagingBinLocation(warehouseId, connection, false, false, true);

                        string binSqlQuery = @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where itemserialid in @Serial";

                        // Dapper multi-mapping cuts each row at the splitOn columns into six
                        // objects and links them into one chain, so y.a_bin.a_zone.WarehouseId is
                        // reachable later. The ID list expands into the IN clause. Scanned IDs
                        // with no matching row are simply absent from the result.
                        List<a_item_serial> itemSerials = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(binSqlQuery, (header, by, zone, warehouse, entity, entitygroup) =>
                         {
                             header.a_bin = by;
                             by.a_zone = zone;
                             zone.a_warehouse = warehouse;
                             warehouse.a_entity = entity;
                             entity.a_entity_group = entitygroup;
                             return header;
                         }, new { Serial = pickingList.ItemSerialList.Select(x => x.ItemSerialId) }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();

                        // Only serial IDs that were actually found are kept, and this list drives
                        // the bin update later, so unmatched scans are never moved.
                        List<long> testx = itemSerials.Select(s => s.ItemSerialId).ToList();

                        string sqlQuery = @"select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId inner join a_order_detail c on c.OrderDetailId = b.OrderDetailId left join a_picking_serial d on d.PickingDetailId = b.PickingDetailId where a.PickingId = @OrderId";

                        // The left join yields one row per picking serial, or one row with a null
                        // serial for a detail that has none, so each mapped header holds exactly
                        // one detail and that detail holds zero or one serial.
                        List<a_picking> Postx = connection.Query<a_picking, a_picking_detail, a_order_detail, a_picking_serial, a_picking>(sqlQuery,
                             (header, detail, orddtl, pckserial) =>
                             {
                                 // Dapper builds fresh objects per row, so these null-coalesces
                                 // only guarantee that the lists exist before the single Add on
                                 // each row.
                                 header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                 header.a_picking_detail.Add(detail);
                                 detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                                 // A null here comes from the left join on a detail with no
                                 // serials, and it leaves that detail's list empty instead of
                                 // holding a null entry.
                                 if (pckserial != null)
                                 {
                                     detail.a_picking_serial.Add(pckserial);
                                 }
                                 detail.a_order_detail = orddtl;
                                 return header;
                             }, new { OrderId = pickingList.OrderId }, splitOn: "PickingDetailId, OrderDetailId, PickingSerialId").ToList();

                        // Collapses the per-row copies back into one tree by grouping on PickingId
                        // and then PickingDetailId; FirstOrDefault gives null when the order has
                        // no rows.
                        a_picking pckorder = Postx
                            .GroupBy(x => x.PickingId)
                            .Select(g =>
                            {
                                a_picking db = g.First();
                                // Single is valid because each mapped header carries exactly one
                                // detail. Example: a detail with three serials arrives as three
                                // rows, and grouping keeps one detail object.
                                db.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList().GroupBy(a => a.PickingDetailId).Select(v =>
                                  {
                                      a_picking_detail dtlItem = v.First();
                                      // If the first copy has no serial, the detail came from a
                                      // single null-serial row and stays empty. Otherwise every
                                      // row carries one serial, and Single collects all three into
                                      // one list.
                                      if (dtlItem.a_picking_serial.Count > 0)
                                          dtlItem.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                      return dtlItem;
                                  }).ToList();
                                return db;
                            }).FirstOrDefault();

                        // Each scan is attached to the loaded detail whose PickingDetailId equals
                        // its DetailId, as a new serial already marked picked, issued and issued
                        // on a delivery order.
                        pickingList.ItemSerialList.ToList().ForEach(pckserial =>
                        {
                            pckorder.a_picking_detail.FirstOrDefault(x => x.PickingDetailId == pckserial.DetailId)
                            .a_picking_serial.Add(new a_picking_serial()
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
                                IsIssued = true
                            });
                        });

                        //Calculate each detail qty
                        foreach (var grp in pckorder.a_picking_detail.ToList())
                        {
                            // Existing and newly added serials both count, as long as they are
                            // active and picked. Example: Qty 10 with 4 already picked plus 3
                            // scanned gives PickedQty 7, and 10 - 7 = 3 keeps the order
                            // unfinished.
                            decimal sum = grp.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);
                            grp.PickedQty = sum;
                            grp.IssuedDOQty = sum;
                            grp.IssuedQty = sum;
                        }

                        //Check picking completed or not
                        pckorder.IsPicked = pckorder.a_picking_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);
                        // Update picking order header if picking completed
                        if (pckorder.IsPicked)
                        {
                            // Reached only when every active detail has Qty - PickedQty <= 0. All
                            // also returns true when no detail is active, so such an order is
                            // marked complete.
                            pckorder.IsIssued = true;
                            pckorder.IsIssuedDO = true;
                            pckorder.IssuedBy = userId;
                            pckorder.IssuedDate = DateTime.Now;
                            pckorder.IssuedDOBy = userId;
                            pckorder.IssuedDODate = DateTime.Now;
                            pckorder.PickedBy = userId;
                            pckorder.PickedDate = DateTime.Now;

                            logDescription.Add($"Picking order [{pckorder.RefNo}] issued by {userName}!");
                        }

                        //Bulk update
                        context.BulkUpdate(pckorder)
                            .AlsoBulkMerge(x => x.a_picking_detail,
                                x => x.a_picking_detail.Select(s => s.a_order_detail),
                                x => x.a_picking_detail.Select(s => s.a_picking_serial));

                        // This runs after the bulk update and merge above, so each new serial
                        // already has its PickingSerialId. That ID becomes the transaction id of
                        // each movement, which goes from the serial's current bin, zone and
                        // warehouse to the staging bin.
                        List<TransactionModel> trans = itemSerials.Select(y => new TransactionModel
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId,
                            Qty = y.Qty,
                            WarehouseId = warehouseId,
                            TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                            OriginBin = y.a_bin.BinId,
                            DestinationBin = stagingBin.BinId,
                            OriginZone = y.a_bin.ZoneId,
                            DestinationZone = stagingBin.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            TransactionType = TransactionType.Picking,
                        }).ToList();

                        // Transactions are collected whether or not a paired order is found, so
                        // serial movements are written even when no delivery order is issued.
                        transactions.AddRange(trans);

                        // This runs after the picking tree was saved on the same connection and
                        // transaction, so it reads the PickedQty values just written. Inner joins
                        // drop order details that have no picking detail.
                        string sqlQuery2 = @"select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId where b.OrderId = @OrderId";

                        a_order pairedOrder = connection.Query<a_order, a_order_detail, a_picking_detail, a_order>(sqlQuery2,
                            (header, detail, pckdetail) =>
                            {
                                header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                // Each row's detail holds the one picking detail from that row,
                                // and the regrouping below gathers them per OrderDetailId.
                                detail.a_picking_detail.Add(pckdetail);
                                header.a_order_detail.Add(detail);

                                return header;
                            }, new { OrderId = pckorder.OrderId }, splitOn: "OrderDetailId, PickingDetailId").ToList()
                            .GroupBy(x => x.OrderId).Select(g =>
                            {
                                // Same regrouping as for the picking order: one header per
                                // OrderId, one detail per OrderDetailId, and each detail holds all
                                // of its picking details.
                                a_order db = g.First();
                                db.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList().GroupBy(a => a.OrderDetailId).Select(v =>
                                {
                                    a_order_detail dtlItem = v.First();
                                    dtlItem.a_picking_detail = v.Select(i => i.a_picking_detail.Single()).ToList();
                                    return dtlItem;
                                }).ToList();
                                return db;
                            }).FirstOrDefault();

                        // With no paired order, no delivery order, quantity roll-up, bin move or
                        // summaries happen. Only the picking save and the serial transactions go
                        // through.
                        if (pairedOrder != null)
                        {
                            // The reference number comes from the current Unix time in
                            // milliseconds, and the transfer flag is copied from the paired order.
                            a_delivery_order delivery_order = new a_delivery_order()
                            {
                                DeliveryRefNo = $"DO{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                                IsTransfer = pairedOrder.IsTransfer,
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
                                OrderId = pairedOrder.OrderId,
                            };

                            // One delivery-order detail per scanned picking detail; Qty is the
                            // summed Qty of its scanned serials. Example: three serials of Qty 2
                            // give Qty 6.
                            pickingList.ItemSerialList.GroupBy(x => x.DetailId).ToList().ForEach(detail =>
                            {
                                // ItemMasterId comes from the order detail behind the scanned
                                // picking detail. Each delivery-order serial points at the active
                                // picking serial for that ItemSerialId, whose identity the earlier
                                // merge filled in.
                                delivery_order.a_delivery_order_detail.Add(new a_delivery_order_detail()
                                {
                                    ItemMasterId = pckorder.a_picking_detail.FirstOrDefault(x => x.PickingDetailId == detail.Key).a_order_detail.ItemMasterId,
                                    Qty = detail.Sum(x => x.Qty),
                                    SyncUpdatedDate = DateTime.Now,
                                    a_delivery_order_serial = detail.Select(x => new a_delivery_order_serial()
                                    {
                                        PickingSerialId = pckorder.a_picking_detail.SelectMany(p => p.a_picking_serial).FirstOrDefault(ps => ps.ItemSerialId == x.ItemSerialId && ps.IsActive).PickingSerialId,
                                        LastSyncedDate = DateTime.Now
                                    }).ToList()
                                });
                            });

                            //Calculate each detail qty
                            foreach (var grp in pairedOrder.a_order_detail.Where(x => x.IsActive))
                            {
                                // The order detail's quantities are the sum of its active picking
                                // details' PickedQty. Example: two picking details with 3 and 4
                                // picked give 7, and completion follows with the same Qty -
                                // PickedQty <= 0 rule.
                                decimal sum = grp.a_picking_detail.Where(x => x.IsActive).Sum(x => x.PickedQty);
                                grp.PickedQty = sum;
                                grp.IssuedDOQty = sum;
                                grp.IssuedQty = sum;
                            }

                            //Check picking completed or not
                            pairedOrder.IsPicked = pairedOrder.a_order_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);
                            // Update order header if picking completed
                            if (pairedOrder.IsPicked)
                            {
                                // Header issue and pick fields are stamped only when every active
                                // order detail is fully picked.
                                pairedOrder.IsIssued = true;
                                pairedOrder.IsIssuedDO = true;
                                pairedOrder.IssuedBy = userId;
                                pairedOrder.IssuedDate = DateTime.Now;
                                pairedOrder.IssuedDOBy = userId;
                                pairedOrder.IssuedDODate = DateTime.Now;
                                pairedOrder.PickedBy = userId;
                                pairedOrder.PickedDate = DateTime.Now;

                                logDescription.Add($"Reservation order [{pairedOrder.RefNo}] picking completed by {userName}!");
                            }

                            //Move serials to staging bin
                            if (!pairedOrder.IsTransfer)
                            {
                                // For a non-transfer order the serials are only flagged picked and
                                // issued and moved to the staging bin.
                                connection.Execute("update a_item_serial set IsPicked = true, IsIssued = true, BinId = @BinId where ItemSerialId in @Serial", new { Serial = testx, BinId = stagingBin.BinId });
                            }
                            else
                            {
                                // For a transfer order they are also marked in transit and no
                                // longer received, then moved to the same staging bin.
                                connection.Execute("update a_item_serial set IsReceived = false, IsTransferTransit = true, IsPicked = true, IsIssued = true, BinId = @BinId where ItemSerialId in @Serial", new { Serial = testx, BinId = stagingBin.BinId });
                            }

                            // One log line per serial is added alongside the header lines
                            // collected earlier.
                            itemSerials.ForEach(y => logDescription.Add($"Serial [{y.Serial}] issued by {userName}"));

                            //Summary
                            List<SummaryModel> pickOutSummary = itemSerials.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel()
                            {
                                Bin = s.FirstOrDefault().a_bin,
                                ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                TotalQty = -s.Sum(a => a.Qty)
                            }).ToList();

                            // Out-summaries are grouped by original bin and item with negative
                            // totals. Example: serials of one item, Qty 1 and 3 in bin A and Qty 2
                            // in bin B, give -4 for A and -2 for B.
                            summaries.AddRange(pickOutSummary);

                            // Grouping on the staging bin plus item gives one positive row per
                            // item. For the example above that is +6, which balances the two
                            // negative rows.
                            List<SummaryModel> pickInSummary = itemSerials.GroupBy(x => new { BinId = stagingBin.BinId, x.ItemMasterId }).Select(s => new SummaryModel()
                            {
                                Bin = stagingBin,
                                ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                TotalQty = s.Sum(a => a.Qty)
                            }).ToList();

                            // After the summaries, the order and its details are bulk-updated.
                            // Then the delivery order is inserted, and the AfterAction hooks pass
                            // the new identities down to the details and serials.
                            summaries.AddRange(pickInSummary);

                            //Bulk update
                            connection.BulkUpdate(pairedOrder).AlsoBulkUpdate(x => x.a_order_detail);

                            //Initial insert with nested insert
                            context.BulkInsert(delivery_order)
                                .ThenBulkInsert(x => x.a_delivery_order_detail)
                                .ThenBulkInsert(i => i.a_delivery_order_serial);
                        }

                        // Runs on the open connection inside the scope, before the using blocks
                        // dispose it, so its work is covered by the commit. The log opens its own
                        // connection, so it is written only once the scope has committed.
                        {
                            //Update transaction
                            InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.ReservationPicking, connection).Wait();

                            //Update summary
                            InventoryHelper.UpdateSummary2(summaries, compId, connection);

                            // Transaction.Current is this scope's transaction. The handler runs on
                            // both commit and rollback, and the status check means log lines are
                            // written only for a commit, on a background task that the method does
                            // not wait for.
                            Transaction.Current.TransactionCompleted += (sender, e) =>
                            {
                                if (e.Transaction.TransactionInformation.Status == TransactionStatus.Committed)
                                    Task.Run(() => Logger.Log(TransactionType.ReservationPicking.ToString(), logDescription));
                            };
                        }
                    }
                }
                // Commits only if no step threw.
                transaction.Complete();
            }
        }
    }
}
