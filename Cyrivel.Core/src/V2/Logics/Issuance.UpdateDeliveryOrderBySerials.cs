/*
 * Issues stock for a set of delivery order serials inside one transaction scope with a five-minute
 * timeout. It loads the order details tied to those serials, together with their picking details,
 * picking serials, item serials and delivery orders. It marks the picked serials and their item
 * serials issued, adds the picked quantities to the issued totals and bulk writes those rows. It
 * then reloads the affected pickings, orders and delivery orders and flags each one issued when
 * nothing is left to issue. Finally it records issuance transactions and negative bin summaries
 * through InventoryHelper, logs the completion messages and writes the three header sets back.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        /// <summary>
        /// userId is stamped as IssuedBy on serials and completed headers, userName goes into the
        /// log and the messages, and compId feeds both the log and the bin summary update. The
        /// serials are DeliveryOrderSerialId values matched by the first query.
        /// </summary>
        public static void UpdateDeliveryOrderBySerials(int userId, string userName, int compId, string ipAddress, List<long> serials)
        {
            // Five minutes replaces the scope's default timeout; if the whole method, bulk writes
            // and helper calls included, runs past it, the transaction is aborted.
            TransactionOptions transactionoption = new TransactionOptions();
            transactionoption.Timeout = TimeSpan.FromMinutes(5);

            // The log context is built up front but only written near the end, after all inventory
            // updates have run.
            LogHelper log = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateDeliveryOrderBySerials",
                CompId = compId
            };

            // Required joins an ambient transaction if the caller already has one and starts a new
            // one otherwise.
            using (TransactionScope tr = new TransactionScope(TransactionScopeOption.Required, transactionoption))
            {
                using (IDbConnection conn = GetConnection())
                {
                    // Millisecond-precision timestamp passed to UpdateSerialTransaction together
                    // with this call's transactions.
                    var uid = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    List<string> messages = new List<string>();
                    List<TransactionModel> transactions = new List<TransactionModel>();
                    List<SummaryModel> summaries = new List<SummaryModel>();

                    // Each result row joins one delivery order serial back through its picking
                    // serial to the order detail and forward to its delivery order detail and
                    // delivery order. splitOn names the first column of each following table in
                    // the order of the type arguments, so the column order of the select * joins
                    // must match it.
                    var pckheaders = conn.Query<
                        a_order_detail,
                        a_picking_detail,
                        a_picking_serial,
                        a_item_serial,
                        a_delivery_order_serial,
                        a_delivery_order_detail,
                        a_delivery_order,
                        a_order_detail
                    >(
                        @"select * from a_order_detail a inner join a_picking_detail b on b.OrderDetailId = a.OrderDetailId inner join a_picking_serial c on c.PickingDetailId = b.PickingDetailId inner join a_item_serial d on d.ItemSerialId = c.ItemSerialId inner join a_delivery_order_serial e on e.PickingSerialId = c.PickingSerialId inner join a_delivery_order_detail f on f.DeliveryOrderDetailId = e.DeliveryOrderDetailId inner join a_delivery_order g on g.DeliveryOrderId = f.DeliveryOrderId where e.DeliveryOrderSerialId in @Serials",
                        (header, pckdtl, pckserial, itemserial, serial, orddtl, order) =>
                        {
                            // Each row builds its own object chain, so these collections hold one
                            // element per row until the grouping below merges them.
                            header.a_picking_detail.Add(pckdtl);
                            pckdtl.a_picking_serial.Add(pckserial);
                            pckserial.a_item_serial = itemserial;
                            pckserial.a_delivery_order_serial.Add(serial);
                            serial.a_delivery_order_detail = orddtl;
                            orddtl.a_delivery_order = order;
                            return header;
                        },
                        new { Serials = serials },
                        splitOn: "PickingDetailId , PickingSerialId, ItemSerialId, DeliveryOrderSerialId, DeliveryOrderDetailId, DeliveryOrderId"
                    ).ToList().GroupBy(a => a.OrderDetailId).Select(b =>
                    {
                        // The first row's object stands for the order detail, and its picking
                        // detail list is replaced by the list merged from all rows in the group.
                        var model = b.First();
                        // Each joined row carries exactly one picking detail and one serial, so
                        // Single() unwraps the row. Grouping by id then merges rows that repeat
                        // the same picking detail or serial across several delivery order serials.
                        // Only picked serials are kept, so unpicked ones are not issued or deducted.
                        model.a_picking_detail = b.Select(c => c.a_picking_detail.Single()).ToList().GroupBy(d => d.PickingDetailId).Select(e =>
                            {
                                var add = e.First();
                                // Because the serials are deduplicated by PickingSerialId, a
                                // serial linked to several delivery order serials adds its Qty to
                                // the issued totals only once.
                                add.a_picking_serial = e.Select(g => g.a_picking_serial.Single()).Where(g => g.IsPicked).ToList().GroupBy(h => h.PickingSerialId).Select(i => i.First()).ToList();
                                return add;
                            }).ToList();
                        return model;
                    }).ToList();

                    List<long> orderIds = new List<long>();
                    List<long> orderserials = new List<long>();
                    List<long> pickingIds = new List<long>();
                    List<int> binIds = new List<int>();
                    // An order detail whose serials are all unpicked still stays in the list with
                    // empty serial lists. It adds zero to IssuedQty, but its OrderId and
                    // PickingIds are still collected.
                    foreach (var item in pckheaders)
                    {
                        // picking serial
                        item.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList()
                        .Where(x => x.IsPicked).ToList().ForEach(v => { v.IsIssued = true; v.IssuedBy = userId; v.IssuedDate = DateTime.Now; });
                        // Adds the Qty of the picked serials in the group to the amount already
                        // issued. Example: serials of 2 and 3 add 2 when only the first is picked.
                        item.IssuedQty += item.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().Where(v => v.IsPicked).Sum(v => v.Qty);
                        // Each picking detail gets only its own picked quantity, so the order
                        // detail's increase equals the sum over its picking details. Example:
                        // picked serials of 2 and 4 under two picking details add 2 and 4 to them
                        // and 6 to the order detail.
                        foreach (var pckdtl in item.a_picking_detail.ToList())
                        {
                            pckdtl.IssuedQty += pckdtl.a_picking_serial.ToList().Where(x => x.IsPicked).Sum(x => x.Qty);
                        }
                        // item serial
                        item.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().ForEach(w => { w.a_item_serial.IsIssued = true; });

                        // orderserials holds DeliveryOrderIds, not serial ids, and collects the
                        // delivery orders of every order detail for the later delivery order
                        // query.
                        orderserials.AddRange(item.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().SelectMany(v => v.a_delivery_order_serial).ToList().Select(m => m.a_delivery_order_detail.a_delivery_order.DeliveryOrderId).ToList());
                        // Pickings of every order detail are collected for the completion check.
                        pickingIds.AddRange(item.a_picking_detail.Select(x => x.PickingId).ToList());

                        // Added once per order detail, so an order with several loaded details
                        // appears several times; the IN query below still returns each order row
                        // once.
                        orderIds.Add(item.OrderId);

                        // Bins of every order detail's serials are collected for the lookup.
                        // Warehouse resolution below falls back when a bin is not found.
                        binIds.AddRange(item.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().Select(z => z.a_item_serial.BinId).ToList());

                    }
                    // Writes the order details, then their picking details, picking serials and
                    // item serials, as changed above. It runs before the reloads below, so those
                    // queries on the same connection and transaction read the new IssuedQty and
                    // IsIssued values.
                    conn.BulkUpdate(pckheaders)
                        .ThenBulkUpdate(x => x.a_picking_detail)
                        .ThenBulkUpdate(v => v.a_picking_serial)
                        .ThenBulkUpdate(w => w.a_item_serial);

                    // Bins are loaded with their zone and warehouse so that each serial's
                    // warehouse can be resolved by BinId when the transactions are built.
                    var bin = conn.Query<a_bin, a_zone, a_warehouse, a_bin>(
                            @"select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId inner join a_warehouse w on w.WarehouseId = z.WarehouseId where b.BinId in @binId",
                            (header, zone, warehouse) =>
                            {
                                header.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                return header;
                            },
                            new { binId = binIds },
                            splitOn: "ZoneId, WarehouseId"
                        ).ToList();

                    // orderserials carries DeliveryOrderIds, so this reloads every detail and
                    // serial of the affected delivery orders, not only those passed in, which the
                    // completion check needs.
                    var orders = conn.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>(
                        @"select * from a_delivery_order a inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId where a.DeliveryOrderId in @OrderId",
                        (header, dtl, serial, pckserial) =>
                        {
                            // Each row yields a new header object. The grouping below keeps the
                            // first row's object and rebuilds its lists from all rows.
                            header.a_delivery_order_detail = header.a_delivery_order_detail == null ? new List<a_delivery_order_detail>() : header.a_delivery_order_detail;
                            header.a_delivery_order_detail.Add(dtl);

                            dtl.a_delivery_order_serial = dtl.a_delivery_order_serial == null ? new List<a_delivery_order_serial>() : dtl.a_delivery_order_serial;
                            dtl.a_delivery_order_serial.Add(serial);

                            serial.a_picking_serial = pckserial;
                            return header;
                        },
                        new { OrderId = orderserials },
                        splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId"
                    ).ToList().GroupBy(x => x.DeliveryOrderId).Select(v =>
                    {
                        // Details and serials are merged by id, so a delivery order spread over
                        // many rows ends up with each detail and serial once.
                        var model = v.First();
                        model.a_delivery_order_detail = v.Select(p => p.a_delivery_order_detail.Single()).ToList().GroupBy(o => o.DeliveryOrderDetailId).Select(q =>
                        {
                            var detail = q.First();
                            detail.a_delivery_order_serial = q.Select(s => s.a_delivery_order_serial.Single()).ToList().GroupBy(t => t.DeliveryOrderSerialId).Select(u => u.First()).ToList();
                            return detail;
                        }).ToList();
                        return model;
                    }).ToList();

                    // The parameter is named OrderId but carries the PickingIds gathered in the
                    // loop.
                    var pickings = conn.Query<a_picking, a_picking_detail, a_picking>(
                        @"select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId where a.PickingId in @OrderId",
                        (header, dtl) =>
                        {
                            header.a_picking_detail = header.a_picking_detail == null ? new List<a_picking_detail>() : header.a_picking_detail;
                            header.a_picking_detail.Add(dtl);

                            return header;
                        },
                        new { OrderId = pickingIds },
                        splitOn: "PickingDetailId"
                    ).ToList().GroupBy(x => x.PickingId).Select(v =>
                    {
                        var model = v.First();
                        // No deduplication is needed here, since this two-table join gives exactly
                        // one row per picking detail.
                        model.a_picking_detail = v.Select(p => p.a_picking_detail.Single()).ToList();
                        return model;
                    }).ToList();

                    // Loads every detail of each affected order, not only the updated ones, so the
                    // check below sees the whole order.
                    var generalorders = conn.Query<a_order, a_order_detail, a_order>(
                        @"select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId where a.OrderId in @OrderId",
                        (header, dtl) =>
                        {
                            header.a_order_detail = header.a_order_detail == null ? new List<a_order_detail>() : header.a_order_detail;
                            header.a_order_detail.Add(dtl);

                            return header;
                        },
                        new { OrderId = orderIds },
                        splitOn: "OrderDetailId"
                    ).ToList().GroupBy(x => x.OrderId).Select(v =>
                    {
                        var model = v.First();
                        model.a_order_detail = v.Select(p => p.a_order_detail.Single()).ToList();
                        return model;
                    }).ToList();

                    foreach (var item in pickings)
                    {
                        // A picking is issued only when no detail has Qty minus IssuedQty above
                        // zero. Example: details at 5/5 and 3/2 leave 1 outstanding, so the
                        // picking stays open; at 3/3 it completes. A detail issued beyond its Qty
                        // also counts as done.
                        item.IsIssued = item.a_picking_detail.Any(s => s.Qty - s.IssuedQty > 0) ? false : true;
                        if (item.IsIssued)
                        {
                            item.IssuedBy = userId;
                            item.IssuedDate = DateTime.Now;
                            messages.Add("Reservation order [" + item.RefNo + "] issuance completed by " + userName + "!");
                        }
                    }

                    foreach (var item in generalorders)
                    {
                        // The same rule applies per order: when every detail has IssuedQty at
                        // least equal to Qty, the order is stamped with the user and time and gets
                        // a completion message.
                        item.IsIssued = item.a_order_detail.Any(s => s.Qty - s.IssuedQty > 0) ? false : true;
                        if (item.IsIssued)
                        {
                            item.IssuedBy = userId;
                            item.IssuedDate = DateTime.Now;
                            messages.Add("Reservation order [" + item.RefNo + "] issuance completed by " + userName + "!");
                        }
                    }

                    foreach (var item in orders)
                    {
                        // A delivery order completes only when every serial across all its details
                        // points to a picking serial flagged IsIssued, including those flagged by
                        // this call.
                        item.IsIssued = item.a_delivery_order_detail.SelectMany(x => x.a_delivery_order_serial).Any(x => !x.a_picking_serial.IsIssued) ? false : true;
                        if (item.IsIssued)
                        {
                            item.IssuedBy = userId;
                            item.IssuedDate = DateTime.Now;
                            messages.Add("Delivery order [" + item.DeliveryRefNo + "] issuance completed by " + userName + "!");
                        }
                    }

                    // transactions
                    transactions.AddRange(
                        pckheaders
                        .SelectMany(x => x.a_picking_detail)
                        .SelectMany(v => v.a_picking_serial)
                        .Select(w => new TransactionModel
                        {
                            ItemSerialId = w.a_item_serial.ItemSerialId,
                            ItemMasterId = w.a_item_serial.ItemMasterId,
                            Qty = w.a_item_serial.Qty,
                            WarehouseId = bin.Any(s => s.BinId == w.a_item_serial.BinId) ? bin.FirstOrDefault(s => s.BinId == w.a_item_serial.BinId).a_zone.WarehouseId : bin.FirstOrDefault().a_zone.WarehouseId,
                            TransactionType = TransactionType.Issuance
                        }).ToList()
                    );

                    // summaries
                    summaries.AddRange(
                        pckheaders
                        .SelectMany(x => x.a_picking_detail)
                        .SelectMany(v => v.a_picking_serial)
                        .Select(w => w.a_item_serial)
                        .GroupBy(m => new { binid = m.BinId, master = m.ItemMasterId })
                        .Select(s => new SummaryModel
                        {
                            Bin = bin.FirstOrDefault(b => b.BinId == s.Key.binid),
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = s.Sum(a => a.Qty) * -1
                        }).ToList()
                    );

                    // transactions holds one Issuance record per picked serial, with the item
                    // serial's Qty and the warehouse of its bin, or of the first loaded bin when
                    // its own bin was not found. summaries groups the item serials by bin and item
                    // master with a negated total; for example, serials of 3 and 4 in one bin and
                    // master give -7.
                    InventoryHelper.UpdateSerialTransaction(uid, transactions, userId);
                    InventoryHelper.UpdateBinSummary(summaries, compId);
                    // Logs the messages from the completion checks under the text Issuance, which
                    // is what Enum.GetName returns for that member.
                    log.Log(Enum.GetName(typeof(TransactionType), TransactionType.Issuance), messages);

                    // Header flags are written last; headers that did not complete are written
                    // too, with IsIssued set to false.
                    conn.BulkUpdate(generalorders).BulkUpdate(pickings).BulkUpdate(orders);
                }
                // Reached only if every step above succeeded; an exception before it leaves the
                // scope uncompleted, so disposing it rolls the transaction back.
                tr.Complete();
            }
        }
    }
}
