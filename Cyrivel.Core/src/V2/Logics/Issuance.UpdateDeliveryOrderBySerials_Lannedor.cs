/*
 * Issues the picked stock behind a set of delivery-order serial ids, all inside one transaction.
 * It loads the order details reached through those serials, marks each picked picking serial and
 * its item serial as issued, adds their quantities to the order and picking details, and writes
 * that graph back. It then reloads the affected delivery orders, pickings and orders from the
 * database, so the flags set next see the values just written, and marks each one issued when
 * nothing on it is left outstanding. Stock transactions, negative bin summary entries and history
 * log lines follow, and when the company has integration enabled, the delivery orders are reported
 * to the ERP in the background.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V1.Logics.Integration.Lannedor;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Polly;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        /// <summary>
        /// Takes DeliveryOrderSerialId values in serials; userId and userName stamp the issued
        /// records and history lines, and compId selects the company for the bin summary, the log
        /// and the integration flag.
        /// </summary>
        public static void UpdateDeliveryOrderBySerials_Lannedor(int userId, string userName, int compId, string ipAddress,
            List<long> serials)
        {
            // A five-minute limit for the whole scope; work that runs longer aborts the
            // transaction, and nothing below is committed.
            var _txOpts = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
            var Logger = new LogHelper { Controller = "Issuance", ClientIP = ipAddress, Username = userName, Action = "UpdateDeliveryOrderBySerials" };

            // Required joins the caller's ambient transaction if there is one and otherwise starts
            // a new one, so every bulk update below commits or rolls back together.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, _txOpts))
            {
                using (var connection = GetConnection())
                {
                    #region init
                    // A 17-digit timestamp down to milliseconds, passed as the reference for this
                    // batch's serial transactions.
                    var refString = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    List<string> history = new List<string>();
                    List<TransactionModel> transactions = new List<TransactionModel>();
                    List<SummaryModel> summary = new List<SummaryModel>();
                    // Each joined row yields a fresh set of objects wired into a single chain from
                    // order detail to delivery order, and the split columns mark where each
                    // table's columns begin. Rows repeat for each delivery order serial of the
                    // same order detail, and the grouping below merges them.
                    var headers = connection.Query<a_order_detail, a_picking_detail, a_picking_serial, a_item_serial, a_delivery_order_serial, a_delivery_order_detail, a_delivery_order, a_order_detail>(
                        @"select * from a_order_detail a inner join a_picking_detail b on b.OrderDetailId = a.OrderDetailId inner join a_picking_serial c on c.PickingDetailId = b.PickingDetailId 
                      inner join a_item_serial d on d.ItemSerialId = c.ItemSerialId inner join a_delivery_order_serial e on e.PickingSerialId = c.PickingSerialId inner join a_delivery_order_detail f 
                      on f.DeliveryOrderDetailId = e.DeliveryOrderDetailId inner join a_delivery_order g on g.DeliveryOrderId = f.DeliveryOrderId where e.DeliveryOrderSerialId in @Serials",
                        (header, pckdtl, pckserial, itemserial, serial, orddtl, order) =>
                        {
                            header.a_picking_detail.Add(pckdtl);
                            pckdtl.a_picking_serial.Add(pckserial);
                            pckserial.a_item_serial = itemserial;
                            pckserial.a_delivery_order_serial.Add(serial);
                            serial.a_delivery_order_detail = orddtl;
                            orddtl.a_delivery_order = order;
                            return header;
                        }, new { Serials = serials },
                        null, true, "PickingDetailId , PickingSerialId, ItemSerialId, DeliveryOrderSerialId, DeliveryOrderDetailId, DeliveryOrderId")
                        .ToList();

                    // Collapses duplicate rows: one order detail per OrderDetailId, one picking
                    // detail per PickingDetailId, one picked picking serial per PickingSerialId. Single()
                    // relies on each mapped row holding exactly one child.
                    headers = headers.GroupBy(a => a.OrderDetailId).Select(b =>
                    {
                        var order = b.First();
                        // The first row's order detail object is kept, and its picking details are
                        // taken from every row in the group, one per row, and then deduplicated.
                        order.a_picking_detail = b.Select(c => c.a_picking_detail.Single()).ToList().GroupBy(d => d.PickingDetailId).Select(e =>
                        {
                            var pckdtl = e.First();
                            // Keeps only the first row's picking serial for each PickingSerialId,
                            // so only that row's delivery order serial stays attached and feeds
                            // deliveryOrderIds below.
                            pckdtl.a_picking_serial = e.Select(f => f.a_picking_serial.Single()).Where(g => g.IsPicked).GroupBy(g => g.PickingSerialId).Select(i => i.First()).ToList();
                            return pckdtl;
                        }).ToList();
                        return order;
                    }).ToList();

                    // Ids are gathered across all order details and may repeat, which the IN lists
                    // in the queries below tolerate.
                    List<long> pickingIds = new List<long>();
                    List<long> deliveryOrderIds = new List<long>();
                    List<long> orderIds = new List<long>();
                    List<int> binids = new List<int>();

                    foreach (var hdr in headers)
                    {
                        // Only serials already picked are kept above, so the quantities and
                        // item-serial flags below cover just those.
                        hdr.a_picking_detail.SelectMany(x => x.a_picking_serial).Where(x => x.IsPicked).ToList().ForEach(v =>
                        {
                            v.IsIssued = true;
                            v.IssuedBy = userId;
                            v.IssuedDate = DateTime.Now;
                        });
                        // Issued quantity grows by the sum over all fetched serials, for example serials
                        // of 2 and 3 add 5 to IssuedQty.
                        hdr.IssuedQty += hdr.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().Sum(v => v.Qty);
                        // Each picking detail gains only the quantity of its own kept serials.
                        hdr.a_picking_detail.ToList().ForEach(l => l.IssuedQty += l.a_picking_serial.ToList().Sum(x => x.Qty));
                        hdr.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().ForEach(w => w.a_item_serial.IsIssued = true);
                        // The delivery orders reached through the kept serials; they decide which
                        // delivery orders are reloaded and flagged later.
                        deliveryOrderIds.AddRange(hdr.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().SelectMany(v => v.a_delivery_order_serial).ToList()
                                                                          .Select(m => m.a_delivery_order_detail.a_delivery_order.DeliveryOrderId).ToList());
                        pickingIds.AddRange(hdr.a_picking_detail.Select(x => x.PickingId).ToList());
                        orderIds.Add(hdr.OrderId);
                        // The bin of every kept item serial, used for the warehouse lookup and the
                        // bin summary.
                        binids.AddRange(hdr.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().Select(z => z.a_item_serial.BinId).ToList());
                    }

                    // Writes order details, picking details, picking serials and item serials, in
                    // that order. This must come before the queries below, because they read
                    // IssuedQty and the picking serials' IsIssued from the database, so the new
                    // values decide the issued flags.
                    connection.BulkUpdate(headers).ThenBulkUpdate(x => x.a_picking_detail).ThenBulkUpdate(v => v.a_picking_serial).ThenBulkUpdate(w => w.a_item_serial);

                    // Loads each bin with its zone and warehouse, which supply the WarehouseId for
                    // the transactions.
                    var bin = connection.Query<a_bin, a_zone, a_warehouse, a_bin>(@"select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId inner join a_warehouse w on w.WarehouseId = z.WarehouseId where b.BinId in @binId", (header, zone, warehouse) =>
                    {
                        header.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        return header;
                    }, new { binId = binids }, null, true, "ZoneId, WarehouseId").ToList();

                    // Reloads each collected delivery order with all of its serials, not only the
                    // requested ones, so the check below covers every serial on the order.
                    var dos = connection.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial,
                        a_delivery_order>("select * from a_delivery_order a inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId " +
                    "inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId where a.DeliveryOrderId in @OrderId",
                    (header, dtl, serial, pckserial) =>
                    {
                        // Creates the list when the entity leaves it null, since each row brings a
                        // fresh object.
                        header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                        header.a_delivery_order_detail.Add(dtl);
                        dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                        dtl.a_delivery_order_serial.Add(serial);
                        serial.a_picking_serial = pckserial;
                        return header;
                    }, new { OrderId = deliveryOrderIds }, null, true, "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId").ToList();

                    // One delivery order per id, with one detail per DeliveryOrderDetailId and one
                    // serial per DeliveryOrderSerialId, merged in the same way as the headers
                    // above.
                    var finalDeliveryOrders = dos.GroupBy(x => x.DeliveryOrderId).Select(v =>
                    {
                        var deliveryOrder = v.First();
                        deliveryOrder.a_delivery_order_detail = v.Select(x => x.a_delivery_order_detail.Single()).ToList().GroupBy(x => x.DeliveryOrderDetailId).Select(q =>
                        {
                            var add = q.First();
                            add.a_delivery_order_serial = q.Select(s => s.a_delivery_order_serial.Single()).ToList().GroupBy(w => w.DeliveryOrderSerialId).Select(u => u.First()).ToList();
                            return add;
                        }).ToList();
                        return deliveryOrder;
                    }).ToList();

                    // Picking headers with their details; the details' IssuedQty already includes
                    // this call's increments.
                    var picks = connection.Query<a_picking, a_picking_detail, a_picking>("select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId where a.PickingId in @OrderId", (header, dtl) =>
                    {
                        header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                        header.a_picking_detail.Add(dtl); return header;
                    }, new { OrderId = pickingIds }, null, true, "PickingDetailId").ToList();
                    // One picking per PickingId, carrying every detail row of that picking.
                    picks = picks.GroupBy(x => x.PickingId).Select(v =>
                    {
                        var add = v.First();
                        add.a_picking_detail = v.Select(x => x.a_picking_detail.Single()).ToList();
                        return add;
                    }).ToList();

                    var orders = connection.Query<a_order, a_order_detail, a_order>("select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId where a.OrderId in @OrderId", (header, dtl) =>
                    {
                        header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                        header.a_order_detail.Add(dtl); return header;
                    }, new { OrderId = orderIds }, null, true, "OrderDetailId").ToList();
                    orders = orders.GroupBy(x => x.OrderId).Select(v =>
                    {
                        var add = v.First();
                        add.a_order_detail = v.Select(x => x.a_order_detail.Single()).ToList();
                        return add;
                    }).ToList();

                    foreach (var pick in picks)
                    {
                        // A picking counts as issued when every detail has Qty - IssuedQty at or
                        // below zero and the picking is picked. For example, Qty 5 with IssuedQty
                        // 5 gives 0 and counts, while IssuedQty 3 leaves 2 and does not. The flag
                        // is written either way, so a false result overwrites the stored value.
                        pick.IsIssued = (pick.a_picking_detail.All(s => (s.Qty - s.IssuedQty) <= 0) && pick.IsPicked) ? true : false;
                        if (pick.IsIssued)
                        {
                            pick.IssuedBy = userId;
                            pick.IssuedDate = DateTime.Now;
                            history.Add("Reservation order [" + pick.RefNo + "] issuance completed by " + userName + "!");
                        }
                    }

                    foreach (var order in orders)
                    {
                        // The same rule applies to orders, checked over all of each order's
                        // details.
                        order.IsIssued = (order.a_order_detail.All(s => (s.Qty - s.IssuedQty) <= 0) && order.IsPicked) ? true : false;
                        if (order.IsIssued)
                        {
                            order.IssuedBy = userId;
                            order.IssuedDate = DateTime.Now;
                            history.Add("Reservation order [" + order.RefNo + "] issuance completed by " + userName + "!");
                        }
                    }

                    foreach (var delivery in finalDeliveryOrders)
                    {
                        // A delivery order is issued only when none of its serials links to a
                        // picking serial that is still unissued in the database.
                        delivery.IsIssued = delivery.a_delivery_order_detail.SelectMany(x => x.a_delivery_order_serial).Any(x => !x.a_picking_serial.IsIssued) ? false : true;
                        if (delivery.IsIssued)
                        {
                            delivery.IssuedBy = userId;
                            delivery.IssuedDate = DateTime.Now;
                            history.Add("Delivery order [" + delivery.DeliveryRefNo + "] issuance completed by " + userName + "!");
                        }
                    }


                    // Creates one ReservationIssuance transaction per kept serial, using the item
                    // serial's own Qty. When the serial's bin was not loaded, the warehouse of the
                    // first loaded bin is used.
                    transactions.AddRange(headers.SelectMany(x => x.a_picking_detail).ToList().SelectMany(v => v.a_picking_serial).ToList()
                        .Select(w => new TransactionModel
                        {
                            ItemSerialId = w.a_item_serial.ItemSerialId,
                            ItemMasterId = w.a_item_serial.ItemMasterId,
                            Qty = w.a_item_serial.Qty,
                            WarehouseId = bin.Any(s => s.BinId == w.a_item_serial.BinId) ?
                              bin.FirstOrDefault(s => s.BinId == w.a_item_serial.BinId).a_zone.WarehouseId : bin.FirstOrDefault().a_zone.WarehouseId,
                            TransactionType = TransactionType.ReservationIssuance
                        }).ToList());

                    // Groups item serials by bin and item and records their total as a negative
                    // quantity. For example, serials of 2 and 4 in the same bin for one item give
                    // a single entry of -6. Bin is null when that BinId was not loaded.
                    summary.AddRange(headers.SelectMany(x => x.a_picking_detail).ToList().SelectMany(v => v.a_picking_serial).ToList().Select(w => w.a_item_serial).GroupBy(m => new { m.BinId, m.ItemMasterId })
                        .Select(s => new SummaryModel
                        {
                            Bin = bin.FirstOrDefault(b => b.BinId == s.Key.BinId),
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = -s.Sum(a => a.Qty)
                        }).ToList());

                    #endregion           


                    // Both inventory calls receive the lists built above, and refString from the
                    // start goes with this batch's transactions.
                    InventoryHelper.UpdateSerialTransaction(refString, transactions, userId);
                    InventoryHelper.UpdateBinSummary(summary, compId);
                    foreach (var item in history)
                    {
                        // Writes one log entry per completion message, under the
                        // ReservationIssuance type.
                        Logger.Log(compId, TransactionType.ReservationIssuance.ToString(), item, null);
                    }

                    // Writes the issued flags and stamps of orders, pickings and delivery orders
                    // last, after all of them have been computed.
                    connection.BulkUpdate(orders).BulkUpdate(picks).BulkUpdate(finalDeliveryOrders);
                    // The ERP report runs on a background task that is not awaited. The integration
                    // flag is read on this connection beforehand, and the task's outcome does not
                    // affect the transaction.
                    var isIntegEnabled = connection.QueryFirstOrDefault<bool>(@"SELECT EnableIntegration FROM a_company where CompanyId = @compid", new { compid = compId });
                    // Posts a report for every reloaded delivery order, issued or not, one after
                    // another, reusing the same Logger.
                    Task.Run(async () =>
                    {
                        if (isIntegEnabled)
                        {
                            var api = new LannedorMonitorErpApi(compId, userId, Logger);
                            foreach (var item in finalDeliveryOrders)
                            {
                                await api.PostReportDeliveries(item.DeliveryOrderId);
                            }
                        }
                    });
                }
                // Marks the transaction to commit when the scope is disposed. Any exception before
                // this point, such as a Single() finding more than one child, skips this call and
                // rolls back every update.
                scope.Complete();
            }
        }
    }
}
