/*
 * Marks a batch of item serials as received for one user and rolls that up to the receiving orders
 * containing them. Serials are loaded with their bin chain up to the entity group, then flagged as
 * received in both serial tables. The matching orders are rebuilt as header, detail and serial
 * trees to recompute line quantities and order completion. Inventory transactions, bin summaries
 * and a log are then written, and orders with their touched details are bulk updated inside one
 * new transaction scope.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        public static void UpdateReceivingSerials(int compId, int userId, string userName, string ipAddress, List<long> serials)
        {
            var tranOption = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
            var log = new LogHelper { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "UpdateReceivingSerials", CompId = compId };
            // RequiresNew starts a scope apart from any transaction of the caller, so this batch
            // commits or rolls back on its own.
            using (var t = new TransactionScope(TransactionScopeOption.RequiresNew, tranOption))
            {
                using (var c = GetConnection())
                {
                    var timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    var updatedOrders = new List<a_receiving>();
                    var logDescription = new List<string>();
                    var qry = "select * from a_item_serial a ";
                    qry += "inner join a_bin b on a.BinId = b.BinId ";
                    qry += "inner join a_zone c on b.ZoneId = c.ZoneId ";
                    qry += "inner join a_warehouse d on c.warehouseid = d.warehouseid ";
                    qry += "inner join a_entity e on d.entityid = e.entityid ";
                    qry += "inner join a_entity_group f on e.entitygroupid = f.entitygroupid ";
                    qry += "where a.ItemSerialId in @Serial";
                    // Inner joins drop ids with no serial row or no full bin-to-entity-group
                    // chain, so those ids are ignored from here on.
                    var result = c.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(qry, (header, bin, zone, warehouse, entity, entitygroup) => { header.a_bin = bin; bin.a_zone = zone; zone.a_warehouse = warehouse; warehouse.a_entity = entity; entity.a_entity_group = entitygroup; return header; }, new { Serial = serials }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();
                    var serialIds = result.Select(s => s.ItemSerialId).ToList();
                    // Both updates use the ids actually found, not the raw input list.
                    c.Execute("update a_item_serial set IsReceived = true, ReceivedBy = @UserId, ReceivedDate = now() where ItemSerialId in @Serial", new { Serial = serialIds, UserId = userId });
                    c.Execute("update a_receiving_serial set IsReceived = true, ReceivedBy = @UserId, ReceivedDate = now() where ItemSerialId in @Serial", new { Serial = serialIds, UserId = userId });
                    // Appending to null works because concatenating null with a string yields that
                    // string.
                    qry = null;
                    qry += "select * from a_receiving a ";
                    qry += "inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId ";
                    qry += "inner join a_receiving_serial c on b.ReceivingDetailId = c.ReceivingDetailId ";
                    qry += "inner join a_item_serial d on c.ItemSerialId = d.ItemSerialId ";
                    qry += "where d.ItemSerialId in @Serial ";
                    qry += "and c.IsReceived";
                    // Dapper builds fresh objects for every row, so each header here holds exactly
                    // one detail with one serial, which the regrouping below relies on.
                    var rcvheaders = c.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_item_serial, a_receiving>(qry, (header, detail, rcvserial, serial) => { header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>(); header.a_receiving_detail.Add(detail); detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>(); detail.a_receiving_serial.Add(rcvserial); rcvserial.a_item_serial = serial; return header; }, new { Serial = serialIds }, splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId").ToList();
                    // Keeps one header per ReceivingId and gathers its serials under each
                    // ReceivingDetailId; e.g. three rows, two for detail 5 and one for detail 6,
                    // become one order with two details.
                    var orders = rcvheaders.GroupBy(x => x.ReceivingId).Select(g => { var group = g.First(); group.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList().GroupBy(a => a.ReceivingDetailId).Select(v => { var detail = v.First(); detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList(); return detail; }).ToList(); return group; }).ToList();
                    foreach (var order in orders)
                    {
                        foreach (var m in order.a_receiving_detail.ToList())
                        {
                            // Only serials from this call reach the sum, so it is added to what the
                            // line had already received earlier.
                            m.ReceivedQty = m.ReceivedQty + m.a_receiving_serial.Sum(s => s.Qty);
                            m.a_receiving_serial.ToList().ForEach(y => { logDescription.Add($"Serial [{y.a_item_serial.Serial}] received by {userName}"); });
                        }
                        var otherDetails = c.Query<a_receiving_detail>("select * from a_receiving_detail where ReceivingId = @Id and IsActive", new { Id = order.ReceivingId }).Where(d => !order.a_receiving_detail.Any(x => x.ReceivingDetailId == d.ReceivingDetailId)).ToList();
                        // The order is received only when no line, touched or not, has Qty above
                        // ReceivedQty; e.g. Qty 10 with 6 already received plus 4 now leaves 0
                        // remaining.
                        order.IsReceived = order.a_receiving_detail.Concat(otherDetails).Any(s => s.Qty - s.ReceivedQty > 0) ? false : true;
                        if (order.IsReceived)
                        {
                            order.ReceivedBy = userId; order.ReceivedDate = DateTime.Now;
                            logDescription.Add($"Receiving order [{order.ReceivingRefNo}] received by {userName}!");
                        }
                        // Open orders are queued too so their details' new quantities are saved.
                        updatedOrders.Add(order);
                    }
                    // Serials of qty 1, 1 and 2 for one item in one bin give a single summary with
                    // TotalQty 4.
                    var summary = result.GroupBy(x => new { x.BinId, x.ItemMasterId })
                        .Select(s => new SummaryModel { Bin = s.FirstOrDefault().a_bin, ItemMasterId = s.FirstOrDefault().ItemMasterId, TotalQty = s.Sum(a => a.Qty) })
                        .ToList();

                    // TransactionId is the ReceivingSerialId that ties the serial to its receiving
                    // line.
                    var transactions = result.Select(y => new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = y.a_bin.a_zone.WarehouseId,
                        OriginBin = y.a_bin.BinId,
                        OriginZone = y.a_bin.ZoneId,
                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                        TransactionId = orders.SelectMany(x => x.a_receiving_detail.SelectMany(s => s.a_receiving_serial)).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).ReceivingSerialId,
                        TransactionType = TransactionType.RECEIVING
                    }).ToList();

                    InventoryHelper.UpdateSerialTransaction(timestamp, transactions, userId);
                    InventoryHelper.UpdateBinSummary(summary, compId);
                    log.Log(TransactionType.RECEIVING.ToString(), logDescription);
                    // The otherDetails read for the check are not attached to the orders, so they
                    // are not written.
                    c.BulkUpdate(updatedOrders).AlsoBulkUpdate(s => s.a_receiving_detail);
                }
                // Without Complete, disposing the scope rolls back the serial flags and order
                // updates.
                t.Complete();
            }
        }
    }
}
