/*
 * Moves a batch of item serials into one target bin inside a single ambient transaction, and marks
 * the matching receiving serials and orders as put away. It loads the target bin and each serial's
 * current bin, each with its zone, warehouse, entity and entity group, then rewrites BinId for all
 * the serials in one statement. From the serials' original bins it builds stock summaries that
 * subtract quantity from the origin bins and add it to the target. It then loads every receiving
 * order that holds any of the serials, rebuilds the order, detail and serial tree from flat rows,
 * flags put-away state and bulk-writes the tree back. Transaction records, summaries and a log
 * entry are written last, before the scope completes.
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
        /// <summary>
        /// putawaySerials supplies the ItemSerialId values used by every query and by the update;
        /// serials that are not found by the join queries are still moved by the update but get no
        /// log line, summary or transaction.
        /// </summary>
        public static void UpdateSerialBin(int compId, int userId, string userName, string ipAddress, int binId, JsonItemSerialList putawaySerials)
        {
            // All database work below, including the bulk update and the helper calls, must finish
            // within five minutes or the scope aborts.
            TransactionOptions transactionOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(5)
            };

            // Collects context for the single log call at the end; the descriptions are gathered
            // in logDescription as the method runs.
            LogHelper logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateSerialBin",
                CompId = compId
            };

            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, transactionOptions))
            {
                using (var context = new CyrivelDataEntities())
                {
                    // A millisecond timestamp such as 20240101093015123 shared by all transaction
                    // rows written in this call.
                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    a_bin bin;

                    //#Lists
                    List<string> logDescription = new List<string>();
                    // Loaded before the bin update, so each serial's a_bin still points at its
                    // origin bin; the logs, negative summaries and transaction origins depend on
                    // this.
                    List<a_item_serial> baseSerials;
                    List<a_receiving> orders = new List<a_receiving>();
                    List<TransactionModel> transactions = new List<TransactionModel>();
                    List<SummaryModel> summaries = new List<SummaryModel>();

                    //#Query
                    //* Get Bin
                    bin = context.Database.Connection
                        .Query<a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_bin>(
                            "select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid" +
                            " inner join a_warehouse c on b.warehouseid = c.warehouseid" +
                            " inner join a_entity d on c.entityid = d.entityid" +
                            " inner join a_entity_group e on d.entitygroupid = e.entitygroupid" +
                            " where BinId = @BinId",
                            (header, zone, warehouse, entity, entitygroup) =>
                            {
                                // Wires the joined rows into one object graph so bin.a_zone.ZoneId
                                // and WarehouseId can be read later for the transaction records.
                                header.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                warehouse.a_entity = entity;
                                entity.a_entity_group = entitygroup;

                                return header;
                            },
                            new { BinId = binId },
                            splitOn: "ZoneId, WarehouseId, EntityId, EntityGroupId"
                        )
                        .FirstOrDefault();

                    //* Get Serials
                    baseSerials = context.Database.Connection
                        .Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(
                            "select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId" +
                            " inner join a_zone c on b.ZoneId = c.ZoneId" +
                            " inner join a_warehouse d on c.warehouseid = d.warehouseid" +
                            " inner join a_entity e on d.entityid = e.entityid" +
                            " inner join a_entity_group f on e.entitygroupid = f.entitygroupid" +
                            " where itemserialid in @Serial",
                            (header, serialBin, zone, warehouse, entity, entitygroup) =>
                            {
                                // Same chain as the bin query but rooted at each serial, giving
                                // its origin zone and warehouse.
                                header.a_bin = serialBin;
                                serialBin.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                warehouse.a_entity = entity;
                                entity.a_entity_group = entitygroup;

                                return header;
                            },
                            new { Serial = putawaySerials.ItemSerialList.Select(x => x.ItemSerialId) },
                            splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId"
                        )
                        .ToList();

                    //* Update Serial
                    baseSerials.ForEach(y =>
                    {
                        //Log
                        logDescription.Add("Serial [" + y.Serial + "] putaway from location " + y.a_bin.Code + " to location " + bin.Code + " by " + userName);
                    });

                    // One set-based statement moves all listed serials; the in-memory baseSerials
                    // keep their old BinId and a_bin.
                    context.Database.Connection.Execute("update a_item_serial set BinId = @BinId where ItemSerialId in @Serial", new
                    {
                        BinId = bin.BinId,
                        Serial = putawaySerials.ItemSerialList.Select(x => x.ItemSerialId)
                    });

                    //* Summary
                    summaries.AddRange(
                        baseSerials.GroupBy(x => new
                        {
                            x.BinId,
                            x.ItemMasterId
                        })
                        .Select(s => new SummaryModel
                        {
                            Bin = s.FirstOrDefault().a_bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = -s.Sum(a => a.Qty)
                        })
                        .ToList()
                    );

                    // The key's BinId is the same target for every serial, so this groups by item
                    // only. Example: serials of item 10 with qty 2 and 3 in bin 5 and qty 1 in bin
                    // 7, moved to bin 9, give summaries (5, 10, -5), (7, 10, -1) and (9, 10, +6).
                    summaries.AddRange(
                        baseSerials.GroupBy(x => new
                        {
                            BinId = bin.BinId,
                            x.ItemMasterId
                        })
                        .Select(s => new SummaryModel
                        {
                            Bin = bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = s.Sum(a => a.Qty)
                        })
                        .ToList()
                    );

                    //* Update Received Qty
                    orders = context.Database.Connection
                        .Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(
                            "select * from a_receiving a inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId" +
                            " inner join a_receiving_serial c on b.ReceivingDetailId = c.ReceivingDetailId" +
                            " where a.ReceivingId in (select distinct b.receivingid from a_receiving_serial a inner join a_receiving_detail b on a.ReceivingDetailId = b.ReceivingDetailId where a.ItemSerialId in @Serials)",
                            (header, detail, serial) =>
                            {
                                // Each mapped row yields a new header holding exactly one detail
                                // and one serial, so the same order and detail repeat across rows
                                // and are merged below.
                                header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                header.a_receiving_detail.Add(detail);

                                detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                detail.a_receiving_serial.Add(serial);

                                return header;
                            },
                            new { Serials = putawaySerials.ItemSerialList.Select(x => x.ItemSerialId) },
                            splitOn: "ReceivingDetailId, ReceivingSerialId"
                        )?.ToList();

                    // The query returns every serial on the affected orders, not only the moved
                    // ones, so the put-away quantities below count all of them.
                    if (orders != null)
                    {
                        // Rebuilds the tree: an order with two details of three serials arrives as
                        // six rows and becomes one order with two details holding three serials
                        // each; Single works because every row object has one child.
                        orders = orders
                        .GroupBy(x => x.ReceivingId)
                        .Select(g =>
                        {
                            a_receiving a = g.First();
                            a.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                .ToList()
                                .GroupBy(x => x.ReceivingDetailId)
                                .Select(v =>
                                {
                                    a_receiving_detail b = v.First();
                                    b.a_receiving_serial = v.Select(x => x.a_receiving_serial.Single()).ToList();

                                    return b;
                                })
                                .ToList();

                            return a;
                        }).ToList();

                        //* Serials
                        foreach (a_item_serial serial in baseSerials)
                        {
                            // Finds the receiving serial for this moved serial; serials not tied
                            // to any receiving order are skipped.
                            a_receiving_serial putawaySerial = orders.SelectMany(x => x.a_receiving_detail)
                                .SelectMany(x => x.a_receiving_serial)
                                .Where(x => x.ItemSerialId == serial.ItemSerialId)
                                .FirstOrDefault();

                            if (putawaySerial != null)
                            {
                                // A serial already put away is left unchanged, so its original
                                // put-away user and date stay, and its order is not re-evaluated
                                // on its behalf.
                                if (!putawaySerial.IsPutaway)
                                {
                                    putawaySerial.IsPutaway = true;
                                    putawaySerial.PutawayBy = userId;
                                    putawaySerial.PutawayDate = DateTime.Now;

                                    // Locates the order that owns the detail containing this
                                    // receiving serial.
                                    a_receiving order = orders
                                        .Where(x => x.ReceivingId == orders.SelectMany(a => a.a_receiving_detail).Where(b => b.ReceivingDetailId == putawaySerial.ReceivingDetailId).FirstOrDefault().ReceivingId)
                                        .FirstOrDefault();

                                    // Recomputes each active detail's PutawayQty from its active,
                                    // received and put-away serials, which now include the one
                                    // just flagged.
                                    foreach (a_receiving_detail details in order.a_receiving_detail.Where(x => x.IsActive).ToList())
                                    {
                                        details.PutawayQty = details.a_receiving_serial
                                            .Where(x => x.IsActive && x.IsReceived && x.IsPutaway)
                                            .Sum(x => x.Qty);
                                    }

                                    // An order is only marked put away once, and only after it is
                                    // received or closed.
                                    if (!order.IsPutaway)
                                    {
                                        if (order.IsReceived || order.IsClosed)
                                        {
                                            // Every detail, including any inactive one, must be
                                            // active and have PutawayQty at least equal to
                                            // ReceivedQty; an order with an inactive detail is
                                            // therefore not marked put away.
                                            if (order.a_receiving_detail.All(x => x.PutawayQty - x.ReceivedQty >= 0 && x.IsActive))
                                            {
                                                order.IsPutaway = true;
                                                order.PutawayBy = userId;
                                                order.PutawayDate = DateTime.Now;

                                                order.UpdatedBy = userId;
                                                order.UpdatedDate = DateTime.Now;

                                                logDescription.Add("Order Putaway[Order No: " + order.ReceivingRefNo + "]");
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // One record per found serial, from its origin bin, zone and warehouse to
                        // the target's; TransactionId holds its ReceivingSerialId, or null when it
                        // is on no receiving order.
                        transactions.AddRange(
                            baseSerials.Select(y =>
                            {
                                return new TransactionModel
                                {
                                    ItemSerialId = y.ItemSerialId,
                                    ItemMasterId = y.ItemMasterId,
                                    Qty = y.Qty,
                                    WarehouseId = y.a_bin.a_zone.WarehouseId,
                                    OriginBin = y.a_bin.BinId,
                                    DestinationBin = bin.BinId,
                                    OriginZone = y.a_bin.a_zone.ZoneId,
                                    DestinationZone = bin.a_zone.ZoneId,
                                    OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                    TransactionId = orders.SelectMany(x => x.a_receiving_detail).SelectMany(x => x.a_receiving_serial).Where(x => x.ItemSerialId == y.ItemSerialId).FirstOrDefault()?.ReceivingSerialId,
                                    DestinationWarehouse = bin.a_zone.WarehouseId,
                                    TransactionType = TransactionType.SerialBin
                                };
                            })
                            .ToList()
                        );

                        //* Update Order
                        context.Database.Connection.BulkUpdate(orders)
                            .AlsoBulkUpdate(s => s.a_receiving_detail,
                                s => s.a_receiving_detail.SelectMany(r => r.a_receiving_serial));
                    }

                    //Transaction
                    InventoryHelper.UpdateSerialTransaction(transactionId, transactions, userId);
                    // Both helpers receive the lists built above; the transaction list is filled
                    // only inside the orders block.
                    InventoryHelper.UpdateSummary2(summaries, compId);

                    //Log
                    logHelper.Log(TransactionType.SerialBin.ToString(), logDescription);
                }

                // Completing only after all steps means any exception above leaves the scope
                // uncommitted, and its disposal rolls the enlisted work back.
                transactionScope.Complete();
            }
        }
    }
}
