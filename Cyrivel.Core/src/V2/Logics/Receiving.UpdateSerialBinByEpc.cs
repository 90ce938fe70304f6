/*
 * Moves scanned item serials, identified by their encoded EPC, into one target bin and records
 * that move as putaway against the given receiving orders, all inside one transaction scope. It
 * loads the target bin and the scanned serials with their location chains, rewrites each serial's
 * bin, and builds bin summary deltas for the source and target bins. It then loads the orders'
 * received but not yet put-away serials, adds the scanned quantities to each detail's PutawayQty,
 * and marks an order put away once no detail has quantity left. Scanned serials outside those
 * orders still get a Putaway transaction, after which inventory, bin summaries and the log are
 * updated.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Z.Dapper.Plus;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        public static void UpdateSerialBinByEpc(int compId, int userId, string userName, string ipAddress, int binId, List<int> orderId, List<string> serials)
        {
            // The five-minute timeout covers every query, the bulk update and the helper calls
            // below, since they all run in this one scope.
            var option = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
            var log = new LogHelper { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "UpdateSerialBin", CompId = compId };

            using (var scope = new TransactionScope(TransactionScopeOption.Required, option))
            {
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    // Timestamp down to milliseconds; it becomes the one transaction id shared by
                    // every TransactionModel sent to UpdateSerialTransaction.
                    var trxId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    var logDescription = new List<string>();

                    var listReceiving = new List<a_receiving>();
                    var trx = new List<TransactionModel>();
                    var summary = new List<SummaryModel>();
                    var putawaySerials = new List<long>();

                    // A bin id with no row yields null here, and the later reads of bin.Code and
                    // bin.BinId would then throw, so the caller must pass an existing bin.
                    var bin = conn.Query<a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_bin>("select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid inner join a_warehouse c on b.warehouseid = c.warehouseid inner join a_entity d on c.entityid = d.entityid inner join a_entity_group e on d.entitygroupid = e.entitygroupid where BinId = @BinId", (header, zone, warehouse, entity, entitygroup) =>
                    {
                        header.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        warehouse.a_entity = entity;
                        entity.a_entity_group = entitygroup;

                        return header;
                    }, new { BinId = binId }, splitOn: "ZoneId, WarehouseId, EntityId, EntityGroupId").FirstOrDefault();

                    // Loaded before the update below, so each serial's BinId and a_bin still
                    // describe the location it is leaving.
                    var sItem = conn.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where EncodedEPC in @Serial", (header, ex, zone, warehouse, entity, entitygroup) =>
                    {
                        header.a_bin = ex;
                        ex.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        warehouse.a_entity = entity;
                        entity.a_entity_group = entitygroup;

                        return header;
                    }, new { Serial = serials }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();

                    // Built from the pre-update rows, which is why the old bin code is still
                    // available.
                    sItem.ForEach(y => logDescription.Add($"Serial [{y.Serial}] putaway from location {y.a_bin.Code} to location {bin.Code} by {userName}"));

                    // Matches on the same EPC list used for the query, so every loaded serial is
                    // moved to the target bin.
                    conn.Execute("update a_item_serial set BinId = @BinId where EncodedEPC in @Serial", new { BinId = bin.BinId, Serial = serials });

                    // Source side of the move: for each old bin and item, the negated total
                    // quantity; two serials of one item in one bin with quantities 3 and 2 give a
                    // single entry of -5.
                    summary.AddRange(sItem.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel
                    {
                        Bin = s.First().a_bin,
                        ItemMasterId = s.First().ItemMasterId,
                        TotalQty = -s.Sum(a => a.Qty)
                    }).ToList());

                    // The key's bin part is the same for every row, so this yields one positive
                    // entry per item for the target bin, mirroring the negative entries above.
                    summary.AddRange(sItem.GroupBy(x => new { bin.BinId, x.ItemMasterId }).Select(s => new SummaryModel
                    {
                        Bin = bin,
                        ItemMasterId = s.First().ItemMasterId,
                        TotalQty = s.Sum(a => a.Qty)
                    }).ToList());

                    // Only serials that are received and not yet put away are returned, so each
                    // row carries one header, one detail and one serial.
                    var order = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>("select * from a_receiving a inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId inner join a_receiving_serial c on b.ReceivingDetailId = c.ReceivingDetailId where a.ReceivingId in @OrderId and c.IsReceived and !c.IsPutaway", (header, detail, serial) =>
                    {
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);

                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                        detail.a_receiving_serial.Add(serial);

                        return header;
                    }, new { OrderId = orderId }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                    if (order != null)
                    {
                        //kemaskini putaway
                        foreach (var o in order.GroupBy(x => x.ReceivingId).Select(g =>
                        {
                            var a = g.First();

                            // Folds the flat rows back into one header per ReceivingId and one
                            // detail per ReceivingDetailId; Single works because each mapped row
                            // holds exactly one detail and one serial.
                            a.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList().GroupBy(x => x.ReceivingDetailId).Select(v =>
                            {
                                var b = v.First();

                                b.a_receiving_serial = v.Select(x => x.a_receiving_serial.Single()).ToList();

                                return b;
                            }).ToList();

                            return a;
                        }).ToList())
                        {
                            foreach (var d in o.a_receiving_detail.ToList())
                            {
                                // These ids drive both the flag update and the removal from sItem
                                // further down.
                                putawaySerials.AddRange(d.a_receiving_serial.Where(x => sItem.Exists(s => s.ItemSerialId == x.ItemSerialId)).Select(x => x.ItemSerialId).ToList());

                                // Sum of the scanned pending serials of the detail, added to the
                                // PutawayQty.
                                d.PutawayQty += d.a_receiving_serial.Where(x => sItem.Exists(s => s.ItemSerialId == x.ItemSerialId)).Sum(s => s.Qty);
                                // TransactionId points at the receiving serial row, linking the
                                // inventory movement to this order.
                                trx.AddRange(d.a_receiving_serial.Where(x => !x.IsPutaway && sItem.Exists(s => s.ItemSerialId == x.ItemSerialId)).Select(y => new TransactionModel
                                {
                                    ItemSerialId = y.ItemSerialId,
                                    ItemMasterId = d.ItemMasterId,
                                    Qty = y.Qty,
                                    WarehouseId = o.WarehouseId,
                                    TransactionId = y.ReceivingSerialId,
                                    TransactionType = TransactionType.Putaway
                                }).ToList());
                            }

                            // An order counts as put away only when every detail has ReceivedQty
                            // minus PutawayQty at zero or below; a detail with 10 received and 8
                            // put away keeps it false.
                            o.IsPutaway = o.a_receiving_detail.Any(s => s.ReceivedQty - s.PutawayQty > 0) ? false : true;
                            // Put-away user and date are stamped only when the order is also
                            // received or closed.
                            if (o.IsPutaway && (o.IsReceived || o.IsClosed))
                            {
                                o.PutawayBy = userId;
                                o.PutawayDate = DateTime.Now;
                                logDescription.Add($"Receiving order [{o.ReceivingRefNo}] putaway completed by {userName}!");
                            }

                            listReceiving.Add(o);
                        }

                        conn.Execute("update a_receiving_serial set IsPutaway = b'1', PutawayBy = @UserId, PutawayDate = now() where ItemSerialId in @Serial and isreceived = b'1' and isputaway = b'0'", new { Serial = putawaySerials, UserId = userId });

                        // Writes the changed PutawayQty of each detail together with the order
                        // flags.
                        conn.BulkUpdate(listReceiving).AlsoBulkUpdate(s => s.a_receiving_detail);

                        // Removing the order-matched serials keeps the generic transactions below
                        // from duplicating the ones already built per receiving serial.
                        sItem.RemoveAll(x => putawaySerials.Exists(y => y == x.ItemSerialId));
                    }

                    // Serials left here belong to none of the orders' pending lines and are still
                    // logged as putaway, with no TransactionId.
                    trx.AddRange(sItem.Select(y => new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = y.a_bin.a_zone.WarehouseId,
                        TransactionType = TransactionType.Putaway
                    }).ToList());

                    InventoryHelper.UpdateSerialTransaction(trxId, trx, userId);
                    InventoryHelper.UpdateBinSummary(summary, compId);

                    log.Log(TransactionType.Putaway.ToString(), logDescription);
                }

                // Reached only if nothing above threw; without it, disposing the scope rolls back
                // the bin move and all order updates.
                scope.Complete();
            }
        }
    }
}
