/*
 * Marks picked serials as issued for the delivery orders named in a request. It then rolls that
 * issued state up from picking serials to picking details, order details, pickings, orders and
 * delivery orders, and records the stock movement. All reads and writes share one connection
 * inside one transaction scope: Dapper multi-mapping loads pickings, orders and delivery orders as
 * object graphs, which are cross-linked and updated in memory and then written back with Dapper
 * Plus bulk merges. Issuance transactions and bin, zone and warehouse summaries are refreshed for
 * the issued serials at the issuance staging bin. Only once the scope has been left normally are
 * the affected delivery orders posted to APS in a background task.
 */
using JsonDataClass;
using JsonDataClass.Sync;
using JsonDataClass.V2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V1.Logics.Integration.APS;
using System.Data.SqlClient;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using System.Transactions;
using Dapper;
using Z.Dapper.Plus;
using System.Data.Common;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        /// <summary>
        /// Each entry of requestBody.Serials supplies picking ids, delivery order serial ids and an
        /// item serial id. Any exception inside the scope leaves it without Complete, so every
        /// write made through the shared connection is rolled back and the caller gets the
        /// exception instead of a response.
        /// </summary>
        public static async Task<JsonPostingResponse> UpdateAPSDeliveryOrders(int userId, string userName, int compId, string ipAddress, JsonSerialPosting requestBody)
        {
            var resp = new JsonPostingResponse();
            // Five minutes covers all queries, bulk merges and helper calls below.
            // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits of the
            // inventory helpers.
            var transOptions = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5), IsolationLevel = IsolationLevel.ReadCommitted };
            var log = new LogHelper();
            log.Controller = "Issuance";
            log.ClientIP = ipAddress;
            log.Username = userName;
            log.Action = "UpdateDeliveryOrderBySerials";
            log.CompId = compId;

            // Filled inside the transaction and read only after it, by the background APS posting
            // at the end of the method.
            var selectedDeliveryOrderIdList = new List<long>(); // use to call void 
            using (var scope = new TransactionScope(TransactionScopeOption.Required, transOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The Entity Framework context only supplies its underlying connection. Dapper
                // queries, Execute calls, the inventory helpers and the Dapper Plus context all
                // use this one connection, so they take part in the same ambient transaction.
                using (DbConnection sqlConnection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(sqlConnection))
                    {
                        // These registrations give Dapper Plus the table name and identity column
                        // of each summary and log entity that the bulk merges at the end write.
                        context.Entity<a_warehouse_summary_log>()
                           .Table("a_warehouse_summary_log")
                           .Identity(x => x.WarehouseSummaryLogId);

                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                // Once a summary row is inserted or merged its identity is known,
                                // and it is copied into each of its log rows. The AlsoBulkMerge of
                                // the logs relies on this to write the right parent id; the log
                                // collection itself is ignored as a column of the summary.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                                }
                            });

                        context.Entity<a_zone_summary_log>()
                               .Table("a_zone_summary_log")
                               .Identity(x => x.ZoneSummaryLogId);

                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                // Same parent-id hand-off as for warehouse summaries, here from
                                // zone summary to zone summary logs.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                                }
                            });

                        context.Entity<a_bin_summary_log>()
                               .Table("a_bin_summary_log")
                               .Identity(x => x.BinSummaryLogId);

                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                // Same parent-id hand-off, from bin summary to bin summary logs.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });
                                }
                            });

                        // Item serial ids of every picking serial issued by this request; they
                        // drive the inventory transaction and summary updates.
                        var containerIdList = new List<long>();

                        // Returns one row per active picking serial of the requested pickings,
                        // joined up to its detail and picking and down to its item serial. Because
                        // the joins are inner, a picking detail with no active serial produces no
                        // row.
                        var sqlGetOrder = @"
                                        SELECT *
                                        FROM a_picking pck
                                        INNER JOIN a_picking_detail pckdtl
                                            ON pckdtl.PickingId = pck.PickingId
                                        INNER JOIN a_picking_serial pckserial
                                            ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                            AND pckserial.IsActive
                                        INNER JOIN a_item_serial itmserial
                                            ON pckserial.ItemSerialId = itmserial.ItemSerialId
                                        WHERE pck.PickingId IN @Orders
                        ";

                        var pckCols = new[]
                        {
                                typeof(a_picking),
                                typeof(a_picking_detail),
                                typeof(a_picking_serial),
                                typeof(a_item_serial)
                            };

                        // Dapper calls this once per row with new objects, so each returned
                        // picking holds exactly one detail, which holds one serial. The grouping
                        // below merges these one-row graphs.
                        Func<object[], a_picking> pckMap = (objects) =>
                        {
                            var pck = (a_picking)objects[0];
                            var dtl = (a_picking_detail)objects[1];
                            var sr = (a_picking_serial)objects[2];
                            var itm = (a_item_serial)objects[3];

                            var returnPck = pck;

                            dtl.a_picking = pck;

                            if (sr != null)
                            {
                                sr.a_item_serial = itm;
                                sr.a_picking_detail = dtl; 
                                dtl.a_picking_serial.Add(sr);
                            }
                            // add from the end first since detail is existing for child
                            pck.a_picking_detail.Add(dtl);

                            return returnPck;
                        };

                        // Every picking id of every request entry is passed, and Dapper expands
                        // the list into the IN clause. splitOn names the first column of each
                        // following type, in the order of pckCols.
                        var pckorders = sqlConnection.Query<a_picking>(sqlGetOrder, pckCols, pckMap,
                                       new
                                       {
                                           Orders = requestBody.Serials.SelectMany(x => x.PickingIds)
                                       },
                                       splitOn: "PickingDetailId, PickingSerialId, ItemSerialId"
                                   ).ToList();

                        if (pckorders != null)
                        {
                            // Folds the rows back into one picking per PickingId and one detail
                            // per PickingDetailId. Single works because each row graph carries
                            // exactly one detail and one serial. Example: a picking with one
                            // detail and three serials arrives as three pickings and leaves as one
                            // picking whose detail has three serials. The first row's picking and
                            // detail objects are kept.
                            pckorders = pckorders.GroupBy(x => x.PickingId).Select(g =>
                            {
                                var groupedPck = g.First();
                                groupedPck.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList().GroupBy(a => a.PickingDetailId).Select(v =>
                                {
                                    var groupedDtl = v.First();
                                    groupedDtl.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                    return groupedDtl;
                                }).ToList();

                                return groupedPck;
                            }).ToList();

                            // Loads the sales orders behind the pickings with all their details,
                            // in the same one-row-per-detail form, which is folded by OrderId
                            // below.
                            var sqlGetOrder2 = @"
                                        SELECT *
                                        FROM a_order ord
                                        INNER JOIN a_order_detail orddtl
                                            ON orddtl.OrderId = ord.OrderId
                                        WHERE ord.OrderId IN @Orders
                            ";

                            var Cols = new[]
                            {
                                typeof(a_order),
                                typeof(a_order_detail)
                            };

                            Func<object[], a_order> mapping = (objects) =>
                            {
                                var header = (a_order)objects[0];
                                var detail = (a_order_detail)objects[1];

                                var returnheader = header;

                                detail.a_order = header;

                                // add from the end first since detail is existing for child
                                header.a_order_detail.Add(detail);

                                return returnheader;
                            };

                            // Only the order ids of the folded pickings are queried; an order with
                            // several pickings appears more than once in the parameter list.
                            var orders = sqlConnection.Query<a_order>(sqlGetOrder2, Cols, mapping,
                               new
                               {
                                   Orders = pckorders.Select(x => x.OrderId)
                               },
                               splitOn: "OrderDetailId"
                            ).ToList();

                            orders = orders.GroupBy(x => x.OrderId).Select(g =>
                            {
                                var groupedOrder = g.First();
                                groupedOrder.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList();
                                return groupedOrder;
                            }).ToList();

                            // Loads every delivery order of those orders, whatever its status,
                            // with its details and serials. A delivery order with no serial rows
                            // is not returned, because the joins are inner.
                            var sqlGetDeliveryOrder = @"
                                        SELECT *
                                        FROM a_delivery_order dlvord
                                        INNER JOIN a_delivery_order_detail dlvdtl
                                            ON dlvord.DeliveryOrderId = dlvdtl.DeliveryOrderId
                                        INNER JOIN a_delivery_order_serial dlvserial
                                            ON dlvdtl.DeliveryOrderDetailId = dlvserial.DeliveryOrderDetailId
                                        WHERE dlvord.OrderId IN @Orders
                            ";

                            var deliveryorderCols = new[]
                            {
                                typeof(a_delivery_order),
                                typeof(a_delivery_order_detail),
                                typeof(a_delivery_order_serial)
                            };

                            Func<object[], a_delivery_order> deliveryorderMap = (objects) =>
                            {
                                var deliveryOrder = (a_delivery_order)objects[0];
                                var deliveryOrderDetail = (a_delivery_order_detail)objects[1];
                                var deliveryOrderSerial = (a_delivery_order_serial)objects[2];

                                var returnDeliveryOrder = deliveryOrder;

                                deliveryOrderDetail.a_delivery_order = deliveryOrder;
                                deliveryOrderSerial.a_delivery_order_detail = deliveryOrderDetail;
                                deliveryOrderDetail.a_delivery_order_serial.Add(deliveryOrderSerial);

                                // add from the end first since detail is existing for child
                                deliveryOrder.a_delivery_order_detail.Add(deliveryOrderDetail);

                                return returnDeliveryOrder;
                            };

                            // Delivery orders are selected by the pickings' sales order ids.
                            // Delivery orders of the same orders that are not named in the request
                            // are therefore loaded and processed too.
                            var deliveryOrderList = sqlConnection.Query<a_delivery_order>(sqlGetDeliveryOrder, deliveryorderCols, deliveryorderMap,
                                       new
                                       {
                                           Orders = pckorders.Select(x => x.OrderId)
                                       },
                                       splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId"
                            ).ToList();

                            // Same fold as for pickings: one delivery order per DeliveryOrderId
                            // and one detail per DeliveryOrderDetailId, each holding all its
                            // serials.
                            var updatedDeliveryOrderList = deliveryOrderList.GroupBy(x => x.DeliveryOrderId).Select(g =>
                            {
                                var groupedDlvryOrdr = g.First();
                                groupedDlvryOrdr.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList().GroupBy(a => a.DeliveryOrderDetailId).Select(v =>
                                {
                                    var groupedDlvryOrdrDtl = v.First();
                                    groupedDlvryOrdrDtl.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                                    return groupedDlvryOrdrDtl;
                                }).ToList();

                                return groupedDlvryOrdr;
                            }).ToList();

                            // These distinct delivery order ids are what the background APS
                            // posting iterates after the scope ends.
                            selectedDeliveryOrderIdList = updatedDeliveryOrderList
                                .Select((order) => order.DeliveryOrderId)
                                .GroupBy((deliveryOrderId) => deliveryOrderId)
                                .Select((group) => group.First())
                                .ToList(); // backup first, in case below code modify the order

                            // Update ALL pickings
                            foreach (var deliveryOrder in updatedDeliveryOrderList)
                            {
                                foreach (var detail in deliveryOrder.a_delivery_order_detail)
                                {
                                    foreach (var serial in detail.a_delivery_order_serial)
                                    {
                                        // Links each delivery order serial to its picking serial
                                        // by PickingSerialId. The link stays null when that
                                        // picking serial was not loaded, for example because it is
                                        // inactive or belongs to a picking not named in the
                                        // request. The closing check further down counts such a
                                        // serial as not issued.
                                        serial.a_picking_serial = pckorders
                                        .SelectMany((pd) => pd.a_picking_detail)
                                        .SelectMany((ps) => ps.a_picking_serial)
                                        .Where((i) => i.PickingSerialId == serial.PickingSerialId)
                                        .FirstOrDefault();
                                    }
                                }
                            }

                            // Update ALL orders
                            foreach (var order in orders)
                            {
                                // Gives each order its delivery orders and pickings from the
                                // loaded lists, so the closing step can reach delivery orders
                                // through picking.a_order.
                                order.a_delivery_order = updatedDeliveryOrderList
                                    .Where(x => x.OrderId == order.OrderId)
                                    .ToList();

                                order.a_picking = pckorders
                                    .Where(x => x.OrderId == order.OrderId)
                                    .ToList();
                            }

                            foreach (var pckorder in pckorders)
                            {
                                // Several pickings of one order receive the same order object, so
                                // changes made through any of them land on one instance.
                                pckorder.a_order = orders.FirstOrDefault((x) => x.OrderId == pckorder.OrderId);

                                foreach (var detail in pckorder.a_picking_detail)
                                {
                                    // Ties each picking detail to the order detail with the same
                                    // OrderDetailId, so that the issued quantity can be copied
                                    // onto it below.
                                    detail.a_order_detail = orders
                                       .FirstOrDefault((x) => x.OrderId == pckorder.OrderId)
                                       .a_order_detail
                                       .FirstOrDefault((d) => d.OrderDetailId == detail.OrderDetailId);
                                }
                            }

                            // update Delivery Order Detail and Picking Detail Serial
                            foreach (var reqBody in requestBody.Serials)
                            {
                                // update delivery Order Detail
                                foreach (var dlvryserialId in reqBody.DeliveryOrderSerialIds)
                                {
                                    // Finds each requested delivery order serial among the loaded
                                    // graphs and marks its linked picking serial issued in memory,
                                    // collecting the item serial id for the inventory step. The id
                                    // is expected to belong to a loaded delivery order whose
                                    // serial links to a loaded picking serial, because the result
                                    // and its link are used directly.
                                    var dlvSerial = updatedDeliveryOrderList
                                       .SelectMany((x) => x.a_delivery_order_detail)
                                       .SelectMany((i) => i.a_delivery_order_serial)
                                       .FirstOrDefault((d) => d.DeliveryOrderSerialId == dlvryserialId);

                                    // IssuedDate uses local time, as do the other issued dates set
                                    // below.
                                    dlvSerial.a_picking_serial.IsIssued = true;
                                    dlvSerial.a_picking_serial.IssuedBy = userId;
                                    dlvSerial.a_picking_serial.IssuedDate = DateTime.Now;

                                    containerIdList.Add(dlvSerial.a_picking_serial.ItemSerialId);
                                }

                                // for pallet, need to mark all it's child for issued
                                sqlConnection.Execute(@"UPDATE a_item_serial SET IsIssued = true WHERE ParentSerialId = @Pallet OR ItemSerialId = @Pallet", new { Pallet = reqBody.ItemSerialId });
                            }

                            // update issued qty for picking header
                            foreach (var pckorder in pckorders)
                            {
                                foreach (var detail in pckorder.a_picking_detail)
                                {
                                    // Issued quantity is recomputed from all active issued serials
                                    // of the detail, not only those in this request, and the same
                                    // value is written to the linked order detail. Example: a
                                    // detail of Qty 10 with active serials of 4 and 6, only the 4
                                    // issued, gets IssuedQty 4; once both are issued it gets 10.
                                    var issuedQty = detail.a_picking_serial
                                        .Where((x) => x.IsIssued && x.IsActive)
                                        .Sum((s) => s.Qty);

                                    detail.IssuedQty = issuedQty;
                                    detail.a_order_detail.IssuedQty = issuedQty;
                                }

                                // A picking closes only when every one of its details has Qty
                                // minus IssuedQty at or below zero: with the example above, 10 - 4
                                // = 6 keeps it open and 10 - 10 = 0 closes it. Closing the picking
                                // also marks its order issued.
                                if (pckorder.a_picking_detail.All((x) => x.Qty - x.IssuedQty <= 0))
                                {
                                    pckorder.IsIssued = true;
                                    pckorder.a_order.IsIssued = true;

                                    pckorder.IssuedBy = userId;
                                    pckorder.IssuedDate = DateTime.Now;
                                    pckorder.a_order.IssuedBy = userId;
                                    pckorder.a_order.IssuedDate = DateTime.Now;

                                    // The delivery order is closed only when every serial on it
                                    // has an issued picking serial, not just the serials in this
                                    // request.
                                    // Only a delivery order that is not cancelled is closed.
                                    foreach (var dlvryorder in pckorder.a_order.a_delivery_order.Where((x) => x.OrderId == pckorder.OrderId && !x.IsCancelled))
                                    {
                                        // A null picking serial link makes the check false, so a
                                        // delivery order with any unlinked serial stays open.
                                        var isAllSerialIssued = dlvryorder
                                                                .a_delivery_order_detail
                                                                .SelectMany((d) => d.a_delivery_order_serial)
                                                                .Select((ds) => ds.a_picking_serial)
                                                                .All((ps) => ps != null && ps.IsIssued);

                                        if (isAllSerialIssued)
                                        {
                                            dlvryorder.IsIssued = true;
                                            dlvryorder.IssuedBy = userId;
                                            dlvryorder.IssuedDate = DateTime.Now;
                                        }
                                    }
                                }
                            }

                            // close order detail
                            context.BulkMerge(pckorders.SelectMany(x => x.a_picking_detail).Select(x => x.a_order_detail));

                            // close order header
                            context.BulkMerge(pckorders.Select(x => x.a_order).Distinct());

                            // Every delivery order of the touched orders is merged, including
                            // those left unchanged, so their in-memory state is written back as
                            // loaded.
                            context.BulkMerge(pckorders.Select(x => x.a_order).Distinct().SelectMany(o => o.a_delivery_order));

                            // Pickings are merged first, then their details, then their serials,
                            // then the serials' delivery order serials. Each level is taken from
                            // the graph of the level before.
                            context.BulkMerge(pckorders)
                                .ThenBulkMerge((order) => order.SelectMany((x) => x.a_picking_detail))
                                .ThenBulkMerge((detail) => detail.SelectMany((x) => x.a_picking_serial))
                                .ThenBulkMerge(ps => ps.SelectMany(x => x.a_delivery_order_serial));

                            // transaction and summaries

                            var issuanceStagingBin = StandardHelper.GetStagingBinLocation(pckorders.FirstOrDefault().WarehouseId, false, false, true);

                            // Loads the collected item serials with their bin, zone and warehouse.
                            // A serial whose bin chain cannot be joined is left out of the
                            // inventory update, because the joins are inner.
                            var boxesSerialist = @"
                                        SELECT * 
                                        FROM a_item_serial a 
                                        INNER JOIN a_bin b 
                                            ON a.BinId = b.BinId 
                                        INNER JOIN a_zone c 
                                            ON b.ZoneId = c.ZoneId
                                        INNER JOIN a_warehouse d 
                                            ON c.warehouseid = d.warehouseid
                                        WHERE ItemSerialId IN @Serials";

                            // Hooks each serial to its bin, the bin to its zone and the zone to
                            // its warehouse, so each returned serial carries its location.
                            Func<a_item_serial, a_bin, a_zone, a_warehouse, a_item_serial> boxesGetColMapping = (header, bin, zone, warehouse) =>
                            {
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                return header;
                            };

                            // splitOn names the first column of a_bin, a_zone and a_warehouse in
                            // turn.
                            var boxesSerialList = sqlConnection.Query(boxesSerialist, boxesGetColMapping, new { Serials = containerIdList }, splitOn: "BinId, ZoneId, WarehouseId").ToList();

                            if (boxesSerialList != null && boxesSerialList.Count > 0)
                            {
                                // Builds one issuance transaction per serial. Qty is negated, so a
                                // serial of 5 is recorded as -5, and origin and destination are
                                // both the staging bin found above. TransactionId is the id of the
                                // delivery order serial whose picking serial carries this item
                                // serial. WarehouseId comes from the first picking, so all serials
                                // are booked against one warehouse.
                                var data = boxesSerialList.Select((y) => new TransactionModel
                                {
                                    ItemSerialId = y.ItemSerialId,
                                    ItemMasterId = (int)y.ItemMasterId,
                                    ItemUomId = (int)y.ItemUomId,
                                    TransactionId = updatedDeliveryOrderList.SelectMany((x) => x.a_delivery_order_detail)
                                                                            .SelectMany((i) => i.a_delivery_order_serial)
                                                                            .FirstOrDefault((x) => x.a_picking_serial != null && x.a_picking_serial.ItemSerialId == y.ItemSerialId).DeliveryOrderSerialId,
                                    Qty = -y.Qty,
                                    TransactionType = TransactionType.Issuance,
                                    WarehouseId = pckorders.FirstOrDefault().WarehouseId,
                                    OriginBin = issuanceStagingBin.BinId,
                                    DestinationBin = issuanceStagingBin.BinId,
                                    OriginZone = issuanceStagingBin.ZoneId,
                                    DestinationZone = issuanceStagingBin.ZoneId,
                                    OriginWarehouse = issuanceStagingBin.a_zone.WarehouseId,
                                    DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId
                                }).ToList();

                                // Builds one summary key per item and unit of measure at the
                                // staging bin. Serials of item 5 unit 1, item 5 unit 1 and item 7
                                // unit 2 yield two keys.
                                var summaries = boxesSerialList
                                .GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                .Select(od => new SummaryModelSimple
                                {
                                    BinDetail = new BinDetailSimple
                                    {
                                        BinId = issuanceStagingBin.BinId,
                                        ZoneId = issuanceStagingBin.ZoneId,
                                        WarehouseId = issuanceStagingBin.a_zone.WarehouseId
                                    },
                                    ItemMasterId = (int)od.Key.ItemMasterId,
                                    ItemUomId = (int)od.Key.ItemUomId
                                })
                                .ToList();

                                if (data.Count > 0)
                                {
                                    // The current local time, formatted down to milliseconds, is
                                    // passed as the first argument. Passing the shared connection
                                    // keeps this write inside the transaction.
                                    await InventoryHelper.UpdateSerialTransactionWithConnAsync(DateTime.Now.ToString("yyyyMMddHHmmssfff"), data, userId, userName, ipAddress, compId, TransactionType.Issuance, sqlConnection);
                                }

                                if (summaries.Count > 0)
                                {
                                    var inventorySumary = new InventorySummary();
                                    // Bin, zone and warehouse summaries are fetched in that order
                                    // for the same keys. Each list is merged together with its
                                    // logs only when it is non-empty, and the AfterAction
                                    // registered earlier fills in each log's parent id.
                                    inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaries, sqlConnection).ConfigureAwait(false);
                                    if (inventorySumary.BinSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(x => x.a_bin_summary_log);
                                    }
                                    inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaries, sqlConnection).ConfigureAwait(false);
                                    if (inventorySumary.ZoneSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(x => x.a_zone_summary_log);
                                    }
                                    inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaries, sqlConnection).ConfigureAwait(false);
                                    if (inventorySumary.WarehouseSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(x => x.a_warehouse_summary_log);
                                    }
                                }
                            }

                            // These values reach the caller only if Complete below is reached; an
                            // exception anywhere above leaves the method before that.
                            resp.Success = true;
                            resp.Message = "Successfully updated!";
                        }
                    }
                }

                // Marks the scope to commit; the commit itself happens when the scope is disposed
                // at the closing brace.
                scope.Complete();
                
            }

            // The caller is created outside the transaction scope and is shared by every post in
            // the background loop.
            var apsLmsCaller = new ApsLmsCaller();
            // The APS posting runs on a thread-pool task that is not awaited, so the response is
            // returned without waiting for it and a failed post does not change it. Ids are posted
            // one at a time in list order, each with an empty last argument.
            _ = Task.Run(async () =>
            {
                foreach (var id in selectedDeliveryOrderIdList)
                {
                    await apsLmsCaller.PostDOIssuance(compId, userId, id, "").ConfigureAwait(false);
                }
            });

            return resp;
        }

    }
}
