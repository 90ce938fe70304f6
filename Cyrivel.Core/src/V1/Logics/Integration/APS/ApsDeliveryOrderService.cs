/*
 * Cancels, creates and vehicle-tags delivery orders by reading a graph of order, picking and
 * serial rows, changing it in memory and writing it back with Dapper Plus bulk calls inside a
 * TransactionScope passed to a shared deadlock pipeline. Before a write, InventoryHelper Step1 is
 * given rows read from the database; after commit, Step2 is given its result and the re-read rows,
 * and the cancel and create paths pass the outcome to UpdateOrderTransactionWithConnAsync.
 * Cancellation also moves serials into a per-warehouse DO_CANCEL bin, rebuilds stock summaries and
 * runs a second pass over pallet parents. The private helpers create missing customers, bins and
 * reference numbers and save them at once.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.APS;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.APS
{
    /// <summary>
    /// Keeps no per-call state: each public method opens its own CyrivelDataEntities and uses that
    /// context's connection for both Entity Framework and Dapper queries, so nothing carries over
    /// from one call to the next.
    /// </summary>
    public class ApsDeliveryOrderService
    {
        /// <summary>
        /// Used only by CreateDeliveryOrderAsync, to load the picking that the new delivery is
        /// built from.
        /// </summary>
        private readonly ApsSalesOrderService _salesOrderService;

        public ApsDeliveryOrderService(ApsSalesOrderService salesOrderService)
        {
            _salesOrderService = salesOrderService;
        }

        /// <summary>
        /// Cancels the delivery named by model.DORefNo, with model.POValid choosing the mode. When
        /// true, the order, its pickings and their serials lose their issued and issued-DO marks
        /// but stay picked. When false, the order is rejected, the pickings are cancelled and the
        /// item serials are unpicked as well. In both modes the item serials are moved into the
        /// warehouse's DO_CANCEL bin and the summaries for that bin are recalculated. A second pass
        /// then handles pallets whose children were in the pickings.
        /// </summary>
        public async Task CancelDeliveryOrderAsync(int compId, int userId, ApsCancelDeliveryOrderJson model, LogHelper logger)
        {
            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                using (DbConnection connection = db.Database.Connection)
                {
                    a_delivery_order delivery = await DeliveryOrderService.GetDeliveryOrderByRefNoAsync(model.DORefNo, true);
                    // Pickings are found through the picking serial ids that this delivery's
                    // serials point to, and the loop below walks every detail and serial loaded
                    // under those pickings. Any delivery serial with a null PickingSerialId makes
                    // .Value throw here, before any change is made.
                    IEnumerable<a_picking> pickings = await PickingService.GetPickingListByPickingSerialIdsAsync(
                        delivery.a_delivery_order_detail.SelectMany(s => s.a_delivery_order_serial).Select(s => s.PickingSerialId.Value).ToArray());
                    // These lists are filled during the walk and written together inside the
                    // transaction: cancel-issuance records for every serial touched, unpick
                    // records only when POValid is false, one summary key per item, UOM and batch
                    // in the cancel bin, reloaded pallet rows, and distinct pallet parent ids.
                    List<TransactionModel> dapperSerialTransactionsForCancelIssuance = new List<TransactionModel>();
                    List<TransactionModel> dapperSerialTransactionsForUnPick = new List<TransactionModel>();
                    List<SummaryModel> dapperBinSummaries = new List<SummaryModel>();
                    List<a_item_serial> dapperPalletItemSerial = new List<a_item_serial>();
                    List<long> palletItemSerialIds = new List<long>();
                    // Fetched before any change because every serial below is moved into this bin.
                    // If no bin exists, it is created and saved in its own context, so it stays in
                    // the database even when a later step of this cancellation fails.
                    a_bin dOCancelBin = await GetDOCancelBinAsync(userId, delivery.a_order.WarehouseId);

                    // The cancel stamp is set in both modes. These changes to the delivery, order
                    // and pickings exist only in memory until the bulk update chain inside the
                    // transaction writes them.
                    delivery.IsCancelled = true;
                    delivery.CancelledBy = userId;
                    delivery.CancelledDate = DateTime.Now;
                    // With POValid, the order and pickings return to the not-issued state with
                    // users and dates cleared, and IsPicked is left as it is. Without it, the
                    // order is marked rejected and every picking is cancelled, and their issue
                    // flags are left untouched.
                    if (model.POValid)
                    {
                        delivery.a_order.IsIssuedDO = false;
                        delivery.a_order.IssuedDOBy = null;
                        delivery.a_order.IssuedDODate = null;
                        delivery.a_order.IsIssued = false;
                        delivery.a_order.IssuedBy = null;
                        delivery.a_order.IssuedDate = null;

                        foreach (a_picking picking in pickings)
                        {
                            picking.IsIssuedDO = false;
                            picking.IssuedDOBy = null;
                            picking.IssuedDODate = null;
                            picking.IsIssued = false;
                            picking.IssuedBy = null;
                            picking.IssuedDate = null;
                        }
                    }
                    else
                    {
                        delivery.a_order.IsRejected = true;
                        delivery.a_order.RejectedBy = userId;
                        delivery.a_order.RejectedDate = DateTime.Now;

                        foreach (a_picking picking in pickings)
                        {
                            picking.IsCancelled = true;
                            picking.CancelledBy = userId;
                            picking.CancelledDate = DateTime.Now;
                        }
                    }

                    // Flattened once so that the per-serial Find below can search a single list of
                    // this delivery's own serials instead of the detail tree.
                    List<a_delivery_order_serial> allDOSerials = delivery.a_delivery_order_detail.SelectMany(s => s.a_delivery_order_serial).ToList();
                    foreach (a_picking picking in pickings)
                    {
                        foreach (a_picking_detail pickingDetail in picking.a_picking_detail)
                        {
                            if (model.POValid)
                            {
                                // The order detail is reduced by what this picking detail
                                // contributed before that contribution is zeroed; reversing the
                                // two steps would subtract zero. Example: order detail IssuedDOQty
                                // 10 and picking detail IssuedDOQty 4 leave 6 on the order detail
                                // and 0 on the picking detail.
                                pickingDetail.a_order_detail.IssuedDOQty -= pickingDetail.IssuedDOQty;
                                pickingDetail.a_order_detail.IssuedQty -= pickingDetail.IssuedQty;
                                pickingDetail.IssuedDOQty = 0;
                                pickingDetail.IssuedQty = 0;
                            }

                            // Every picking serial yields one cancel-issuance record, and with a
                            // rejected order also one unpick record. It adds at most one summary
                            // key and at most one pallet parent id.
                            foreach (a_picking_serial pickingSerial in pickingDetail.a_picking_serial)
                            {
                                if (model.POValid)
                                {
                                    pickingSerial.IsIssuedDO = false;
                                    pickingSerial.IssuedDOBy = null;
                                    pickingSerial.IssuedDODate = null;
                                    pickingSerial.IsIssued = false;
                                    pickingSerial.IssuedBy = null;
                                    pickingSerial.IssuedDate = null;

                                    // Only IsIssued changes on the item serial here, so it stays
                                    // picked, and the picking serial keeps IsPicked as well; only
                                    // its bin moves to the cancel bin.
                                    pickingSerial.a_item_serial.IsIssued = false;
                                    pickingSerial.a_item_serial.BinId = dOCancelBin.BinId;
                                }
                                else
                                {
                                    // A rejected order also unpicks the item serial, while the
                                    // picking serial's own IsPicked stays set. The second pass
                                    // reads that flag from the database when it decides which
                                    // pallet children to unpick.
                                    pickingSerial.a_item_serial.IsIssued = false;
                                    pickingSerial.a_item_serial.IsPicked = false;
                                    pickingSerial.a_item_serial.BinId = dOCancelBin.BinId;
                                }

                                // Find returns null if no delivery-order serial matches, and the
                                // record then gets no delivery-order serial id. That cannot
                                // happen for pickings found through this delivery's own serials,
                                // but it can for other serials those pickings hold.
                                dapperSerialTransactionsForCancelIssuance.Add(new TransactionModel
                                {
                                    ItemSerialId = pickingSerial.a_item_serial.ItemSerialId,
                                    ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                    Qty = pickingSerial.a_item_serial.Qty,
                                    WarehouseId = picking.WarehouseId,
                                    TransactionType = TransactionType.DOCancelIssuance,
                                    TransactionId = allDOSerials.Find(s => s.PickingSerialId == pickingSerial.PickingSerialId)?.DeliveryOrderSerialId ?? 0
                                });

                                // Written only for rejected orders. It uses
                                // TransactionType.CancelIssuance and is keyed by the picking
                                // serial id rather than by a delivery serial id.
                                if (!model.POValid)
                                {
                                    dapperSerialTransactionsForUnPick.Add(new TransactionModel
                                    {
                                        ItemSerialId = pickingSerial.a_item_serial.ItemSerialId,
                                        ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                        Qty = pickingSerial.a_item_serial.Qty,
                                        WarehouseId = picking.WarehouseId,
                                        TransactionType = TransactionType.CancelIssuance,
                                        TransactionId = pickingSerial.PickingSerialId
                                    });
                                }

                                // The summary list holds one entry per item master, UOM and batch.
                                // Bin is compared by reference, and both places that add entries
                                // use the same dOCancelBin object. Example: three serials of one
                                // item and UOM in batch B1 and one in batch B2 give two entries.
                                if (dapperBinSummaries.Find(s => s.Bin == dOCancelBin
                                    && s.ItemMasterId == pickingSerial.a_item_serial.ItemMasterId
                                    && s.ItemUomId == pickingSerial.a_item_serial.ItemUomId
                                    && s.Batch == pickingSerial.a_item_serial.Batch) == null)
                                {
                                    dapperBinSummaries.Add(new SummaryModel
                                    {
                                        Bin = dOCancelBin,
                                        ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                        ItemUomId = pickingSerial.a_item_serial.ItemUomId,
                                        Batch = pickingSerial.a_item_serial.Batch
                                    });
                                }

                                // A null ParentSerialId becomes 0 and is skipped. Positive ids are
                                // kept once each, so a pallet with many children in these pickings
                                // is processed a single time.
                                long parentSerialId = pickingSerial.a_item_serial.ParentSerialId.GetValueOrDefault();
                                if (parentSerialId > 0 && !palletItemSerialIds.Exists(s => s == parentSerialId))
                                {
                                    palletItemSerialIds.Add(parentSerialId);
                                }
                            }
                        }
                    }

                    // Pallet parents are not in the loaded graph, so they are read directly,
                    // updated to match their children and added to the same transaction and
                    // cancel-issuance lists.
                    if (palletItemSerialIds.Count > 0)
                    {
                        // Only active pallet rows come back, so an inactive parent id gets no flag
                        // change and no transaction record.
                        List<a_item_serial> palletItemSerials = (await connection.QueryAsync<a_item_serial>(
                            "SELECT * FROM a_item_serial WHERE IsActive AND ItemSerialId IN @Ids;",
                            new { Ids = palletItemSerialIds.ToArray() })).ToList();

                        foreach (a_item_serial palletItemSerial in palletItemSerials)
                        {
                            // A pallet mirrors its children's IsIssued and, for a rejected order,
                            // IsPicked, but its BinId is not changed. Its record leaves
                            // TransactionId at the model default and takes the warehouse from the
                            // delivery's order instead of from a picking.
                            palletItemSerial.IsIssued = false;
                            if (!model.POValid)
                            {
                                palletItemSerial.IsPicked = false;
                            }

                            dapperPalletItemSerial.Add(palletItemSerial);
                            dapperSerialTransactionsForCancelIssuance.Add(new TransactionModel
                            {
                                ItemSerialId = palletItemSerial.ItemSerialId,
                                ItemMasterId = palletItemSerial.ItemMasterId,
                                Qty = palletItemSerial.Qty,
                                WarehouseId = delivery.a_order.WarehouseId,
                                TransactionType = TransactionType.DOCancelIssuance
                            });
                        }
                    }

                    // Order, picking and delivery rows are read with AsNoTracking from the
                    // database, so Step1 sees the stored state from before the cancellation, not
                    // the in-memory entities already changed above.
                    var dapperOrderTran = new List<OrderTransactionModel>();
                    a_order order = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == delivery.OrderId);
                    // The argument position tells the helper the kind of row: the second slot
                    // holds an order, the third a picking and the fourth a delivery, with the
                    // other slots null.
                    var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, order);
                    var pickingTranList = new List<OrderTransactionModel>();

                    foreach (a_picking picking in pickings)
                    {
                        a_picking pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == picking.PickingId);
                        pickingTranList.Add(await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pickingFromDb));
                    }

                    a_delivery_order deliveryFromDb = await db.a_delivery_order.AsNoTracking().FirstOrDefaultAsync(s => s.DeliveryOrderId == delivery.DeliveryOrderId);
                    var deliveryTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, null, deliveryFromDb);

                    // The five-minute timeout covers all the bulk writes below. Async flow is
                    // enabled so that the ambient transaction follows the awaits in this method.
                    var scopeOptions = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(5) };
                    using (var scope = new TransactionScope(TransactionScopeOption.Required, scopeOptions, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // Built on the same connection the reads used, so the bulk writes run on
                        // that connection under the ambient scope.
                        DapperPlusContext context = new DapperPlusContext(connection);

                        V2.DeadlockResilience.DapperExtensions.pipeline.Execute(() =>
                        {
                            // The chain writes the delivery with its order (the one the flags
                            // above are set on), then the pickings, then picking detail with
                            // order detail, then picking serial and item serial. This persists
                            // every change made to the graph above in one pass.
                            context.BulkUpdate(delivery)
                                .AlsoBulkUpdate(s => s.a_order)
                                .BulkUpdate(pickings)
                                .ThenBulkUpdate(s => s.a_picking_detail)
                                .AlsoBulkUpdate(s => s.a_order_detail)
                                .ThenBulkUpdate(s => s.a_picking_serial)
                                .ThenBulkUpdate(s => s.a_item_serial);

                            // Each transaction batch gets its own stamp, formatted as a 17-digit
                            // year-to-millisecond string taken when the call is made.
                            if (dapperSerialTransactionsForCancelIssuance.Any())
                            {
                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForCancelIssuance, userId);
                            }

                            if (dapperSerialTransactionsForUnPick.Any())
                            {
                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForUnPick, userId);
                            }

                            // Pallet rows are written on their own because they were loaded
                            // outside the delivery-picking graph that the chain above updates.
                            if (dapperPalletItemSerial.Any())
                            {
                                context.BulkUpdate(dapperPalletItemSerial);
                            }

                            if (dapperBinSummaries.Any())
                            {
                                // UpdateSummary_MultiUom turns the item, UOM and batch keys for
                                // the cancel bin into warehouse, zone, bin and item-master summary
                                // rows. Each row is merged together with its log child.
                                SummariesCollectionModel summariesCollection = InventoryHelper.UpdateSummary_MultiUom(dapperBinSummaries, compId, context, connection);
                                context.BulkMerge(summariesCollection.WarehouseSummary).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                                context.BulkMerge(summariesCollection.ZoneSummary).AlsoBulkMerge(s => s.a_zone_summary_log);
                                context.BulkMerge(summariesCollection.BinSummary).AlsoBulkMerge(s => s.a_bin_summary_log);
                                context.BulkMerge(summariesCollection.ItemMasterSummary).AlsoBulkMerge(s => s.a_item_master_summary_log);
                            }
                        });

                        // Without Complete, disposing the scope rolls back every write above, and
                        // the code after it still runs against the unchanged rows.
                        scope.Complete();
                    }

                    // Re-read after commit, so Step2 gets the row as stored and can be compared
                    // with the Step1 snapshot taken earlier.
                    order = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == delivery.OrderId);
                    orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, null, order);
                    dapperOrderTran.Add(orderTran);

                    foreach (a_picking picking in pickings)
                    {
                        a_picking pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == picking.PickingId);
                        // A picking snapshot is matched to its picking by TransactionId. A picking
                        // without a matching snapshot is left out of the transaction list.
                        OrderTransactionModel foundTran = pickingTranList.Find(s => s.TransactionId == picking.PickingId);
                        if (foundTran != null)
                        {
                            foundTran = await InventoryHelper.UpdateOrderTransactionStep2Async(foundTran, null, null, pickingFromDb);
                            dapperOrderTran.Add(foundTran);
                        }
                    }

                    deliveryFromDb = await db.a_delivery_order.AsNoTracking().FirstOrDefaultAsync(s => s.DeliveryOrderId == delivery.DeliveryOrderId);
                    deliveryTran = await InventoryHelper.UpdateOrderTransactionStep2Async(deliveryTran, null, null, null, deliveryFromDb);
                    dapperOrderTran.Add(deliveryTran);

                    // Both this call and the later pallet pass record the change as
                    // OperationType.Unclosed.
                    await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, userId, logger.Username, logger.ClientIP, compId, OperationType.Unclosed);

                    // Second pass over the pallets: after the first commit, every delivery serial
                    // whose item serial has one of these pallets as parent is loaded, including
                    // serials on other delivery orders.
                    if (palletItemSerialIds.Count > 0)
                    {
                        List<a_item_serial> palletItemSerials = (await connection.QueryAsync<a_item_serial>(
                            "SELECT * FROM a_item_serial WHERE IsActive AND ItemSerialId IN @Ids;",
                            new { Ids = palletItemSerialIds.ToArray() })).ToList();

                        // Each row is split into six objects. splitOn lists, in order, the column
                        // where each following table's columns begin, and the lambda links them
                        // back into one delivery-serial graph.
                        List<a_delivery_order_serial> deliveryOrderSerials = (await connection.QueryAsync(
                            @"
                            SELECT * FROM a_delivery_order_serial ds
                            INNER JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId
                            INNER JOIN a_item_serial its ON its.ItemSerialId = ps.ItemSerialId
                            INNER JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId
                            INNER JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId
                            INNER JOIN a_order o ON o.OrderId = d.OrderId
                            WHERE its.ParentSerialId IN @Ids;",
                            (a_delivery_order_serial ds, a_picking_serial ps, a_item_serial its, a_delivery_order_detail dd, a_delivery_order d, a_order o) =>
                            {
                                d.a_order = o;
                                dd.a_delivery_order = d;
                                ds.a_delivery_order_detail = dd;
                                ps.a_item_serial = its;
                                ds.a_picking_serial = ps;

                                return ds;
                            }, new
                            {
                                Ids = palletItemSerialIds.ToArray()
                            }, splitOn: "PickingSerialId, ItemSerialId, DeliveryOrderDetailId, DeliveryOrderId, OrderId")).ToList();

                        List<long> pickingSerialIds = new List<long>();
                        foreach (a_item_serial palletItemSerial in palletItemSerials)
                        {
                            // The children of one pallet are grouped by the delivery order mapped
                            // on each of their rows, and those groups are checked together.
                            List<a_delivery_order_serial> palletChildDOSerials = deliveryOrderSerials.Where(s => s.a_picking_serial.a_item_serial.ParentSerialId == palletItemSerial.ItemSerialId).ToList();
                            if (palletChildDOSerials.Any())
                            {
                                var grp = palletChildDOSerials.GroupBy(s => s.a_delivery_order_detail.a_delivery_order).ToList();
                                // Children are unpicked only when every group's delivery is
                                // cancelled and the orders are mixed: at least one rejected and at
                                // least one not. Example: a pallet with children on delivery A
                                // (cancelled, order rejected) and delivery B (cancelled, order not
                                // rejected) qualifies. If both orders are rejected, or neither is,
                                // nothing is added.
                                if (grp.TrueForAll(s => s.Key.IsCancelled))
                                {
                                    if (!grp.TrueForAll(s => !s.Key.a_order.IsRejected))
                                    {
                                        if (!grp.TrueForAll(s => s.Key.a_order.IsRejected))
                                        {
                                            // Only serials still marked picked are added; a null
                                            // PickingSerialId here would throw.
                                            pickingSerialIds.AddRange(palletChildDOSerials.Where(s => s.a_picking_serial.IsPicked).Select(s => s.PickingSerialId.Value));
                                        }
                                    }
                                }
                            }
                        }

                        if (pickingSerialIds.Any())
                        {
                            // Loads each chosen picking serial with its item serial, picking
                            // detail, order detail, picking and order, so that quantities and
                            // header flags can be adjusted.
                            List<a_picking_serial> pickingSerials = (await connection.QueryAsync(
                                @"
                            SELECT * FROM a_picking_serial ps
                            INNER JOIN a_item_serial its ON its.ItemSerialId = ps.ItemSerialId
                            INNER JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId
                            INNER JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId
                            INNER JOIN a_picking p ON p.PickingId = pd.PickingId
                            INNER JOIN a_order o ON o.OrderId = p.OrderId
                            WHERE ps.PickingSerialId IN @Ids;",
                                (a_picking_serial ps, a_item_serial its, a_picking_detail pd, a_order_detail od, a_picking p, a_order o) =>
                                {
                                    ps.a_item_serial = its;
                                    p.a_order = o;
                                    pd.a_picking = p;
                                    pd.a_order_detail = od;
                                    ps.a_picking_detail = pd;

                                    return ps;
                                }, new
                                {
                                    Ids = pickingSerialIds.ToArray()
                                }, splitOn: "ItemSerialId, PickingDetailId, OrderDetailId, PickingId, OrderId")).ToList();

                            // The first pass already wrote these lists, so they are emptied and
                            // reused for this pass's records and summary keys.
                            dapperSerialTransactionsForUnPick.Clear();
                            dapperBinSummaries.Clear();
                            var dapperPickingDetail = new List<a_picking_detail>();
                            var dapperPicking = new List<a_picking>();
                            var dapperOrderDetail = new List<a_order_detail>();
                            var dapperOrder = new List<a_order>();
                            foreach (a_picking_serial pickingSerial in pickingSerials)
                            {
                                // Quantities and picking or order headers are adjusted only for
                                // serials whose order is not rejected. The serial-level unpick
                                // below applies to all of them.
                                if (!pickingSerial.a_picking_detail.a_picking.a_order.IsRejected)
                                {
                                    // Every row carries its own picking detail object, so the
                                    // first one seen for an id is kept and later serials subtract
                                    // from it. Example: PickedQty 10 with serials of 3 and 2
                                    // becomes 7 on the first row's object and then 5 on that same
                                    // object.
                                    var pickingDetailTemp = dapperPickingDetail.Find(s => s.PickingDetailId == pickingSerial.PickingDetailId);
                                    if (pickingDetailTemp != null)
                                    {
                                        pickingDetailTemp.PickedQty -= pickingSerial.Qty;
                                    }
                                    else
                                    {
                                        pickingSerial.a_picking_detail.PickedQty -= pickingSerial.Qty;
                                        dapperPickingDetail.Add(pickingSerial.a_picking_detail);
                                    }

                                    // The order detail uses the same first-seen accumulation,
                                    // keyed by OrderDetailId.
                                    var orderDetailTemp = dapperOrderDetail.Find(s => s.OrderDetailId == pickingSerial.a_picking_detail.OrderDetailId);
                                    if (orderDetailTemp != null)
                                    {
                                        orderDetailTemp.PickedQty -= pickingSerial.Qty;
                                    }
                                    else
                                    {
                                        pickingSerial.a_picking_detail.a_order_detail.PickedQty -= pickingSerial.Qty;
                                        dapperOrderDetail.Add(pickingSerial.a_picking_detail.a_order_detail);
                                    }

                                    // Each picking and each order is reset only once, the first
                                    // time one of its serials is seen. Later rows for the same id
                                    // are skipped.
                                    if (dapperPicking.Find(s => s.PickingId == pickingSerial.a_picking_detail.PickingId) == null)
                                    {
                                        pickingSerial.a_picking_detail.a_picking.IsPicked = false;
                                        pickingSerial.a_picking_detail.a_picking.PickedBy = null;
                                        pickingSerial.a_picking_detail.a_picking.PickedDate = null;
                                        dapperPicking.Add(pickingSerial.a_picking_detail.a_picking);
                                    }

                                    if (dapperOrder.Find(s => s.OrderId == pickingSerial.a_picking_detail.a_picking.OrderId) == null)
                                    {
                                        pickingSerial.a_picking_detail.a_picking.a_order.IsPicked = false;
                                        pickingSerial.a_picking_detail.a_picking.a_order.PickedBy = null;
                                        pickingSerial.a_picking_detail.a_picking.a_order.PickedDate = null;
                                        dapperOrder.Add(pickingSerial.a_picking_detail.a_picking.a_order);
                                    }
                                }

                                // The picking serial and its item serial are both unpicked, and
                                // the item serial moves to the cancel bin of the delivery being
                                // cancelled.
                                pickingSerial.IsPicked = false;
                                pickingSerial.a_item_serial.IsPicked = false;
                                pickingSerial.a_item_serial.BinId = dOCancelBin.BinId;

                                // WarehouseId comes from the cancelled delivery's order, not from
                                // the picking loaded on this row.
                                dapperSerialTransactionsForUnPick.Add(new TransactionModel
                                {
                                    ItemSerialId = pickingSerial.a_item_serial.ItemSerialId,
                                    ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                    Qty = pickingSerial.a_item_serial.Qty,
                                    WarehouseId = delivery.a_order.WarehouseId,
                                    TransactionType = TransactionType.CancelIssuance,
                                    TransactionId = pickingSerial.PickingSerialId
                                });

                                if (dapperBinSummaries.Find(s => s.Bin == dOCancelBin
                                    && s.ItemMasterId == pickingSerial.a_item_serial.ItemMasterId
                                    && s.ItemUomId == pickingSerial.a_item_serial.ItemUomId
                                    && s.Batch == pickingSerial.a_item_serial.Batch) == null)
                                {
                                    dapperBinSummaries.Add(new SummaryModel
                                    {
                                        Bin = dOCancelBin,
                                        ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                        ItemUomId = pickingSerial.a_item_serial.ItemUomId,
                                        Batch = pickingSerial.a_item_serial.Batch
                                    });
                                }
                            }

                            // Step1 snapshots are taken for every order and picking collected
                            // above, read from the database before the second write.
                            var dapperOrderTranForUnpick = new List<OrderTransactionModel>();
                            var orderTranListForUnpick = new List<OrderTransactionModel>();
                            var pickingTranListUnpick = new List<OrderTransactionModel>();
                            foreach (long orderId in dapperOrder.Select(s => s.OrderId))
                            {
                                a_order orderFromDb = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == orderId);
                                orderTranListForUnpick.Add(await InventoryHelper.UpdateOrderTransactionStep1Async(null, orderFromDb));
                            }

                            foreach (long pickingId in dapperPicking.Select(s => s.PickingId))
                            {
                                a_picking pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == pickingId);
                                pickingTranListUnpick.Add(await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pickingFromDb));
                            }

                            // This scope uses default options: the transaction manager's default
                            // timeout and no async flow option. The delegate inside it does not
                            // await.
                            using (var scope = new TransactionScope())
                            {
                                DapperPlusContext context = new DapperPlusContext(connection);

                                V2.DeadlockResilience.DapperExtensions.pipeline.Execute(() =>
                                {
                                    // Writes the picking serials together with their attached item
                                    // serials, then the collected headers, details, transaction
                                    // records and summaries.
                                    context.BulkUpdate(pickingSerials)
                                        .ThenBulkUpdate(s => s.a_item_serial);

                                    if (dapperOrder.Any())
                                    {
                                        context.BulkUpdate(dapperOrder);
                                    }

                                    if (dapperOrderDetail.Any())
                                    {
                                        context.BulkUpdate(dapperOrderDetail);
                                    }

                                    if (dapperPicking.Any())
                                    {
                                        context.BulkUpdate(dapperPicking);
                                    }

                                    if (dapperPickingDetail.Any())
                                    {
                                        context.BulkUpdate(dapperPickingDetail);
                                    }

                                    if (dapperSerialTransactionsForUnPick.Any())
                                    {
                                        InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForUnPick, userId);
                                    }

                                    if (dapperBinSummaries.Any())
                                    {
                                        SummariesCollectionModel summariesCollection = InventoryHelper.UpdateSummary_MultiUom(dapperBinSummaries, compId, context, connection);
                                        context.BulkMerge(summariesCollection.WarehouseSummary).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                                        context.BulkMerge(summariesCollection.ZoneSummary).AlsoBulkMerge(s => s.a_zone_summary_log);
                                        context.BulkMerge(summariesCollection.BinSummary).AlsoBulkMerge(s => s.a_bin_summary_log);
                                        context.BulkMerge(summariesCollection.ItemMasterSummary).AlsoBulkMerge(s => s.a_item_master_summary_log);
                                    }
                                });

                                scope.Complete();
                            }

                            foreach (long orderId in dapperOrder.Select(s => s.OrderId))
                            {
                                // Snapshots are matched by id and by OrderType.Sales, so only an
                                // order snapshot can pair with an order id here.
                                OrderTransactionModel existOrderTran = orderTranListForUnpick
                                    .Find(s => s.TransactionId == orderId && s.OrderType == OrderType.Sales);

                                if (existOrderTran != null)
                                {
                                    a_order orderFromDb = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == orderId);
                                    existOrderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(existOrderTran, null, orderFromDb);
                                    dapperOrderTranForUnpick.Add(existOrderTran);
                                }
                            }

                            foreach (long pickingId in dapperPicking.Select(s => s.PickingId))
                            {
                                // Picking snapshots are matched by id and by OrderType.Picking.
                                OrderTransactionModel existOrderTran = pickingTranListUnpick
                                    .Find(s => s.TransactionId == pickingId && s.OrderType == OrderType.Picking);

                                if (existOrderTran != null)
                                {
                                    a_picking pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == pickingId);
                                    existOrderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(existOrderTran, null, null, pickingFromDb);
                                    dapperOrderTranForUnpick.Add(existOrderTran);
                                }
                            }

                            // Skipped when no order or picking snapshot matched, which happens
                            // when every chosen serial belonged to a rejected order.
                            if (dapperOrderTranForUnpick.Count > 0)
                            {
                                await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTranForUnpick, userId, logger.Username, logger.ClientIP, compId, OperationType.Unclosed);
                            }
                        }
                    }

                    // Logged only after both passes and their transaction records are done.
                    await logger.LogAsync(compId, nameof(CancelDeliveryOrderAsync), "Delivery Order (" + model.DORefNo + ") is cancelled.");
                }
            }
            catch (Exception ex)
            {
                // Logs the exception and rethrows it with its stack intact, so writes already
                // committed in the first scope stay in place.
                logger.ExceptionLog(compId, nameof(CancelDeliveryOrderAsync), ex);
                throw;
            }
        }

        /// <summary>
        /// Builds a new delivery order from the picking found by model.RefNo and model.RouteId. It
        /// copies warehouse, customer, dates, transporter and address onto the picking and its
        /// order, marks the picking and its serials as issued to a delivery, and returns the stored
        /// delivery reloaded by id.
        /// </summary>
        public async Task<a_delivery_order> CreateDeliveryOrderAsync(int compId, int userId, ApsCreateSalesOrderJson model, LogHelper logger)
        {
            try
            {
                a_picking picking;
                a_delivery_order newDelivery;

                using (CyrivelDataEntities db = new CyrivelDataEntities())
                using (DbConnection connection = db.Database.Connection)
                {
                    // With a warehouse code, the match is by code. Without one, the first active
                    // warehouse the query returns is used. If nothing matches, existWarehouse is
                    // null and reading its id below throws, which the catch logs and rethrows.
                    a_warehouse existWarehouse = !string.IsNullOrEmpty(model.WarehouseCode)
                        ? await connection.QueryFirstOrDefaultAsync<a_warehouse>(
                            "SELECT * FROM a_warehouse WHERE Code = @Code;",
                            new { Code = model.WarehouseCode })
                        : await connection.QueryFirstOrDefaultAsync<a_warehouse>(
                            "SELECT * FROM a_warehouse WHERE IsActive;");

                    // Finds the customer, or creates and saves it at once in its own context, so
                    // it exists even if this method fails later.
                    int customerId = await GetCustomerIdAsync(compId, userId, model.CustomerCode, model.CustomerName);

                    // The parse result is ignored. Text that does not parse leaves parsedDocDate
                    // at default(DateTime), and that value becomes the order's ApprovalDate.
                    _ = DateTime.TryParse(model.DocDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDocDate);
                    DateTime? deliveryDate = null;
                    // An empty string leaves the delivery date null. Non-empty text that fails to
                    // parse gives default(DateTime) rather than null.
                    if (!string.IsNullOrEmpty(model.ExpDeliveryDate))
                    {
                        _ = DateTime.TryParse(model.ExpDeliveryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedExpDeliveryDate);
                        deliveryDate = parsedExpDeliveryDate;
                    }

                    picking = await _salesOrderService.GetPickingByRefNoAndRoutIdAsync(model.RefNo, model.RouteId, true);
                    // Changes to the picking and its order stay in memory until the bulk update
                    // chain inside the transaction writes them.
                    picking.WarehouseId = existWarehouse.WarehouseId;
                    picking.IsIssuedDO = true;
                    picking.IssuedDOBy = userId;
                    picking.IssuedDODate = DateTime.Now;
                    picking.UpdatedBy = userId;
                    picking.UpdatedDate = DateTime.Now;
                    picking.Transporter = model.TransporterName;
                    picking.DeliveryDate = deliveryDate;

                    picking.a_order.CustomerId = customerId;
                    picking.a_order.WarehouseId = existWarehouse.WarehouseId;
                    picking.a_order.DeliveryDate = deliveryDate;
                    picking.a_order.ApprovalDate = parsedDocDate;
                    picking.a_order.ShipRemark = model.DeliveryAddress;
                    picking.a_order.UpdatedBy = userId;
                    picking.a_order.UpdatedDate = DateTime.Now;

                    // Read before the insert so the new row carries the reference number. See
                    // GetDeliveryOrderUniqueRefNo for how repeats within one second are handled.
                    string refNo = await GetDeliveryOrderUniqueRefNo(connection);

                    newDelivery = new a_delivery_order
                    {
                        OrderId = picking.OrderId,
                        DeliveryRefNo = refNo,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // Only active picking details become delivery details. Each detail's Qty is
                    // the picking detail's Qty, while the issued quantities below are summed from
                    // the serials.
                    foreach (a_picking_detail p in picking.a_picking_detail.Where(s => s.IsActive))
                    {
                        var deliveryDetail = new a_delivery_order_detail
                        {
                            ItemMasterId = p.a_order_detail.ItemMasterId,
                            ItemUomId = p.a_order_detail.ItemUomId,
                            Qty = p.Qty
                        };

                        // Every serial under an active picking detail gets a delivery serial
                        // pointing back to it. Its quantity is added to the issued-DO totals, and
                        // the serial is marked issued to a delivery.
                        foreach (a_picking_serial s in p.a_picking_serial)
                        {
                            deliveryDetail.a_delivery_order_serial.Add(new a_delivery_order_serial
                            {
                                PickingSerialId = s.PickingSerialId
                            });
                            // Example: serials of 2 and 3 under one picking detail raise both the
                            // picking detail's and the order detail's IssuedDOQty by 5.
                            p.IssuedDOQty += s.Qty;
                            p.a_order_detail.IssuedDOQty += s.Qty;
                            s.IsIssuedDO = true;
                        }

                        newDelivery.a_delivery_order_detail.Add(deliveryDetail);
                    }

                    // The order and picking get Step1 snapshots from the database. The delivery
                    // does not exist yet, so it gets none.
                    var dapperOrderTran = new List<OrderTransactionModel>();
                    a_order order = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == picking.OrderId);
                    var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, order);
                    a_picking pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == picking.PickingId);
                    var pickingTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pickingFromDb);

                    var scopeOptions = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(5) };
                    using (var scope = new TransactionScope(TransactionScopeOption.Required, scopeOptions, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        DapperPlusContext context = new DapperPlusContext(connection);

                        V2.DeadlockResilience.DapperExtensions.pipeline.Execute(() =>
                        {
                            // Marking the keys as identity makes the bulk insert read the
                            // generated ids back onto the objects. The lambdas below depend on
                            // those ids.
                            context.Entity<a_delivery_order>().Identity(s => s.DeliveryOrderId);
                            context.Entity<a_delivery_order_detail>().Identity(s => s.DeliveryOrderDetailId);
                            context.Entity<a_delivery_order_serial>().Identity(s => s.DeliveryOrderSerialId);

                            // Parents are inserted before children. Each lambda copies the id just
                            // generated for its parent into the children before returning them for
                            // insertion.
                            context.BulkInsert(newDelivery)
                                .ThenBulkInsert(s =>
                                {
                                    foreach (a_delivery_order_detail d in s.a_delivery_order_detail)
                                    {
                                        d.DeliveryOrderId = s.DeliveryOrderId;
                                    }
                                    return s.a_delivery_order_detail;
                                })
                                .ThenBulkInsert(s =>
                                {
                                    foreach (a_delivery_order_serial ds in s.a_delivery_order_serial)
                                    {
                                        ds.DeliveryOrderDetailId = s.DeliveryOrderDetailId;
                                    }
                                    return s.a_delivery_order_serial;
                                });

                            // Set only after the insert, when newDelivery holds its generated id;
                            // setting it earlier would store the unset default.
                            picking.DeliveryOrderId = newDelivery.DeliveryOrderId;
                            context.BulkUpdate(picking)
                                .ThenBulkUpdate(s => s.a_picking_detail)
                                .ThenBulkUpdate(s => s.a_picking_serial);

                            // Writes the order fields set above together with the order details
                            // whose IssuedDOQty was raised.
                            context.BulkUpdate(picking.a_order)
                                .ThenBulkUpdate(s => s.a_order_detail);
                        });

                        scope.Complete();
                    }

                    // The order and picking are re-read after commit to finish their Step1
                    // snapshots.
                    a_order orderFromDb = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == picking.OrderId);
                    orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, null, orderFromDb);
                    dapperOrderTran.Add(orderTran);
                    pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == picking.PickingId);
                    pickingTran = await InventoryHelper.UpdateOrderTransactionStep2Async(pickingTran, null, null, pickingFromDb);
                    dapperOrderTran.Add(pickingTran);

                    a_delivery_order deliveryFromDb = await db.a_delivery_order.AsNoTracking().FirstOrDefaultAsync(s => s.DeliveryOrderId == newDelivery.DeliveryOrderId);
                    // The delivery gets a null previous snapshot because it did not exist before
                    // the write. All three records are stored as OperationType.Create.
                    var deliveryOrderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(null, null, null, null, deliveryFromDb);
                    dapperOrderTran.Add(deliveryOrderTran);

                    if (dapperOrderTran.Any())
                    {
                        await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, userId, logger.Username, logger.ClientIP, compId, OperationType.Create);
                    }

                    await logger.LogAsync(compId, nameof(CreateDeliveryOrderAsync), "Delivery Order (" + newDelivery.DeliveryRefNo + ") is created.");

                    // The result is reloaded by the new id rather than returned from the in-memory
                    // graph built here.
                    return await DeliveryOrderService.GetDeliveryOrderByDeliveryOrderIdAsync(newDelivery.DeliveryOrderId, true);
                }
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, nameof(CreateDeliveryOrderAsync), ex);
                throw;
            }
        }

        /// <summary>
        /// Builds "DO" followed by the current Unix time in seconds and repeats until no delivery
        /// holds that number.
        /// </summary>
        private static async Task<string> GetDeliveryOrderUniqueRefNo(DbConnection connection)
        {
            string refNo;
            bool isDuplicate;
            do
            {
                // Example: a second request within the same second finds the first one's number,
                // waits 500 ms and tries again. The number changes once the clock reaches the next
                // second, after one or two waits.
                refNo = $"DO{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}";

                string countSql = "SELECT COUNT(1) FROM a_delivery_order WHERE DeliveryRefNo = @DeliveryRefNo";
                int count = await connection.ExecuteScalarAsync<int>(countSql, new { DeliveryRefNo = refNo });
                isDuplicate = count > 0;
                if (isDuplicate)
                {
                    await Task.Delay(500);
                }
            } while (isDuplicate);
            return refNo;
        }

        /// <summary>
        /// Links the deliveries named in model.DORefNo to the vehicle with model.VehicleNo in this
        /// company, creating the vehicle if needed. It stores the serialized TagEPC as the
        /// vehicle's Description and sets VehicleId on each of those deliveries. With Status
        /// "Edit", it removes their links to the vehicle named by OldVehicleNo.
        /// </summary>
        public async Task<a_vehicle> RegisterVehicleAsync(int compId, int userId, ApsRegisterVehicleJson model, LogHelper logger)
        {
            try
            {
                a_vehicle existVehicle;
                List<a_delivery_order> existDOList;
                List<a_delivery_order_vehicle> deliveryVehiclesToDelete;
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                using (DbConnection connection = db.Database.Connection)
                {
                    // Only reference numbers that exist come back. Unknown ones are dropped
                    // without an error, and everything below works only on the deliveries found.
                    existDOList = (await connection.QueryAsync<a_delivery_order>(
                       "SELECT * FROM a_delivery_order WHERE DeliveryRefNo IN @DeliveryRefNoList;",
                       new
                       {
                           DeliveryRefNoList = model.DORefNo.ToArray()
                       })).ToList();

                    existVehicle = await connection.QueryFirstOrDefaultAsync<a_vehicle>(
                        "SELECT * FROM a_vehicle WHERE Code = @Code AND CompanyId = @CompanyId;",
                        new
                        {
                            Code = model.VehicleNo,
                            CompanyId = compId
                        });

                    // A new vehicle gets one link per delivery found. Their VehicleId is filled in
                    // during the merge, once the vehicle's id is known.
                    if (existVehicle == null)
                    {
                        existVehicle = new a_vehicle
                        {
                            CompanyId = compId,
                            Code = model.VehicleNo,
                            Description = JsonConvert.SerializeObject(model.TagEPC),
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        foreach (a_delivery_order delivery in existDOList)
                        {
                            existVehicle.a_delivery_order_vehicle.Add(new a_delivery_order_vehicle
                            {
                                DeliveryOrderId = delivery.DeliveryOrderId,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            });
                        }
                    }
                    else
                    {
                        // An existing vehicle gets its Description replaced, and links are added
                        // only for deliveries not already linked to it, so no duplicate link rows
                        // are created.
                        existVehicle.UpdatedBy = userId;
                        existVehicle.UpdatedDate = DateTime.Now;
                        existVehicle.Description = JsonConvert.SerializeObject(model.TagEPC);

                        List<a_delivery_order_vehicle> linkedDeliveryVehicles = (await connection.QueryAsync<a_delivery_order_vehicle>(
                            "SELECT * FROM a_delivery_order_vehicle WHERE VehicleId = @VehicleId;",
                            new
                            {
                                VehicleId = existVehicle.VehicleId
                            })).ToList();

                        foreach (a_delivery_order delivery in existDOList)
                        {
                            if (linkedDeliveryVehicles.Find(s => s.DeliveryOrderId == delivery.DeliveryOrderId) == null)
                            {
                                existVehicle.a_delivery_order_vehicle.Add(new a_delivery_order_vehicle
                                {
                                    VehicleId = existVehicle.VehicleId,
                                    DeliveryOrderId = delivery.DeliveryOrderId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now
                                });
                            }
                        }
                    }

                    deliveryVehiclesToDelete = new List<a_delivery_order_vehicle>();
                    // Editing looks up the previous vehicle by code in this company. Only its
                    // links to the deliveries in this request are deleted; its other links stay.
                    if (model.Status == "Edit" && !string.IsNullOrWhiteSpace(model.OldVehicleNo))
                    {
                        var oldVehicle = await connection.QueryFirstOrDefaultAsync<a_vehicle>(
                            "SELECT * FROM a_vehicle WHERE Code = @Code AND CompanyId = @CompanyId;",
                            new
                            {
                                Code = model.OldVehicleNo,
                                CompanyId = compId
                            });
                        if (oldVehicle != null)
                        {
                            List<a_delivery_order_vehicle> existDeliveryVehicleList = (await connection.QueryAsync<a_delivery_order_vehicle>(
                                "SELECT * FROM a_delivery_order_vehicle WHERE VehicleId = @VehicleId;",
                                new
                                {
                                    VehicleId = oldVehicle.VehicleId
                                })).ToList();

                            foreach (a_delivery_order delivery in existDOList)
                            {
                                a_delivery_order_vehicle existDeliveryVehicle = existDeliveryVehicleList.Find(s => s.DeliveryOrderId == delivery.DeliveryOrderId);
                                if (existDeliveryVehicle != null)
                                {
                                    deliveryVehiclesToDelete.Add(existDeliveryVehicle);
                                }
                            }
                        }
                    }

                    // Rows read before the write for each delivery found are passed to Step1.
                    var dapperOrderTran = new List<OrderTransactionModel>();
                    var deliveryTranList = new List<OrderTransactionModel>();
                    foreach (long deliveryOrderId in existDOList.Select(s => s.DeliveryOrderId))
                    {
                        a_delivery_order deliveryFromDb = await db.a_delivery_order.AsNoTracking().FirstOrDefaultAsync(s => s.DeliveryOrderId == deliveryOrderId);
                        deliveryTranList.Add(await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, null, deliveryFromDb));
                    }

                    // The vehicle merge, the link inserts, the delivery updates and the link
                    // deletes commit or roll back together.
                    var scopeOptions = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(5) };
                    using (var scope = new TransactionScope(TransactionScopeOption.Required, scopeOptions, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        DapperPlusContext context = new DapperPlusContext(connection);

                        V2.DeadlockResilience.DapperExtensions.pipeline.Execute(() =>
                        {
                            // The identity mapping reads a newly generated VehicleId back onto
                            // existVehicle. The lambda then copies it into every link before the
                            // links are merged.
                            context.Entity<a_vehicle>().Identity(s => s.VehicleId);

                            context.BulkMerge(existVehicle)
                                .ThenBulkMerge(s =>
                                {
                                    foreach (a_delivery_order_vehicle vehicle in s.a_delivery_order_vehicle)
                                    {
                                        vehicle.VehicleId = s.VehicleId;
                                    }
                                    return s.a_delivery_order_vehicle;
                                });

                            foreach (a_delivery_order deliveryOrder in existDOList)
                            {
                                // Assigned after the merge, so a newly created vehicle's generated
                                // id is the one written to the deliveries.
                                deliveryOrder.VehicleId = existVehicle.VehicleId;
                            }
                            context.BulkUpdate(existDOList);

                            if (deliveryVehiclesToDelete.Any())
                            {
                                // The deletes run after the new links are merged, inside the same
                                // scope.
                                context.BulkDelete(deliveryVehiclesToDelete);
                            }
                        });

                        scope.Complete();
                    }

                    foreach (long deliveryOrderId in existDOList.Select(s => s.DeliveryOrderId))
                    {
                        OrderTransactionModel existDeliveryTran = deliveryTranList
                                .Find(s => s.TransactionId == deliveryOrderId && s.OrderType == OrderType.Delivery);

                        if (existDeliveryTran != null)
                        {
                            a_delivery_order deliveryFromDb = await db.a_delivery_order.AsNoTracking().FirstOrDefaultAsync(s => s.DeliveryOrderId == deliveryOrderId);
                            existDeliveryTran = await InventoryHelper.UpdateOrderTransactionStep2Async(existDeliveryTran, null, null, null, deliveryFromDb);
                            dapperOrderTran.Add(existDeliveryTran);
                        }
                    }

                    // The log message uses the vehicle code from the request, as stored on
                    // existVehicle.
                    await logger.LogAsync(compId, nameof(RegisterVehicleAsync), "Vehicle (" + existVehicle.Code + ") registered successfully");

                    return existVehicle;
                }
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, nameof(RegisterVehicleAsync), ex);
                throw;
            }
        }

        /// <summary>
        /// Looks up the customer by code within the company. A new customer is added to the
        /// first active customer group, and a "Default" group is created when there is none. Each
        /// insert is saved immediately.
        /// </summary>
        private async Task<int> GetCustomerIdAsync(int compId, int userId, string customerCode, string customerName)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // A match requires both the code and the company. If none matches, a new customer
                // is created under the given code and name.
                a_customer existCustomer = await db.a_customer.FirstOrDefaultAsync(s => s.Code == customerCode && s.CompanyId == compId);
                if (existCustomer != null)
                {
                    return existCustomer.CustomerId;
                }

                var defaultCustomerGroup = await db.a_customer_group.FirstOrDefaultAsync(s => s.IsActive);
                if (defaultCustomerGroup == null)
                {
                    defaultCustomerGroup = new a_customer_group
                    {
                        Code = "Default",
                        Description = "Default",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_customer_group.Add(defaultCustomerGroup);
                    // Saving now gives the new group its CustomerGroupId, which the customer row
                    // below needs.
                    await db.SaveChangesAsync();
                }

                var newCustomer = new a_customer
                {
                    CustomerGroupId = defaultCustomerGroup.CustomerGroupId,
                    CompanyId = compId,
                    Code = customerCode,
                    Description = customerName,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };
                db.a_customer.Add(newCustomer);
                // After SaveChangesAsync, the generated CustomerId is on newCustomer and is
                // returned.
                await db.SaveChangesAsync();

                return newCustomer.CustomerId;
            }
        }

        /// <summary>
        /// Returns an active DO_CANCEL bin in the given warehouse, creating the bin type, a zone
        /// and the bin as needed. Each created row is saved at once in this method's own context,
        /// so the next object can use its generated id.
        /// </summary>
        private async Task<a_bin> GetDOCancelBinAsync(int userId, int warehouseId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                DbConnection connection = db.Database.Connection;

                // Any active bin of type DO_CANCEL in any zone of the warehouse qualifies. The
                // joins give the bin its type, zone and warehouse objects.
                var sql = @"
                    SELECT * FROM a_bin b
                    INNER JOIN a_bin_type bt ON bt.BinTypeId = b.BinTypeId
                    INNER JOIN a_zone z ON z.ZoneId = b.ZoneId
                    INNER JOIN a_warehouse w ON w.WarehouseId = z.WarehouseId
                    WHERE b.IsActive AND bt.Code = @BinTypeCode AND w.WarehouseId = @WarehouseId;";

                var result = await connection.QueryAsync<a_bin, a_bin_type, a_zone, a_warehouse, a_bin>(
                    sql,
                    (b, bt, z, w) =>
                    {
                        z.a_warehouse = w;
                        b.a_bin_type = bt;
                        b.a_zone = z;
                        return b;
                    },
                    new
                    {
                        BinTypeCode = "DO_CANCEL",
                        WarehouseId = warehouseId
                    }, splitOn: "BinTypeId, ZoneId, WarehouseId");
                // If several bins qualify, the first row returned is used.
                a_bin existBin = result.FirstOrDefault();
                if (existBin != null)
                {
                    return existBin;
                }

                // The bin type is looked up by code alone, and it is created only when no type
                // with that code exists.
                a_bin_type dOCancelBinType = await db.a_bin_type.FirstOrDefaultAsync(s => s.Code == "DO_CANCEL");
                if (dOCancelBinType == null)
                {
                    dOCancelBinType = new a_bin_type
                    {
                        Code = "DO_CANCEL",
                        Description = "DO Cancel Bin Type",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_bin_type.Add(dOCancelBinType);
                    await db.SaveChangesAsync();
                }

                // The first active zone of the warehouse is used. A "Default Zone" is created only
                // when the warehouse has none.
                a_zone existZone = await db.a_zone.FirstOrDefaultAsync(s => s.IsActive && s.WarehouseId == warehouseId);
                if (existZone == null)
                {
                    existZone = new a_zone
                    {
                        WarehouseId = warehouseId,
                        Code = "Default Zone",
                        Description = "Default Zone",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_zone.Add(existZone);
                    await db.SaveChangesAsync();
                }

                // Checks again for an active DO_CANCEL bin, now limited to the chosen zone, and
                // creates one there if none exists.
                existBin = await db.a_bin.FirstOrDefaultAsync(s => s.IsActive && s.ZoneId == existZone.ZoneId && s.BinTypeId == dOCancelBinType.BinTypeId);
                if (existBin == null)
                {
                    existBin = new a_bin
                    {
                        ZoneId = existZone.ZoneId,
                        BinTypeId = dOCancelBinType.BinTypeId,
                        Code = "DO Cancel Bin",
                        Description = "DO Cancel Bin",
                        CurrentQty = 0,
                        CapacityMethod = "SERIAL",
                        OccupiedPercentage = 0,
                        CapacityActivated = false,
                        IsRack = false,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };
                    db.a_bin.Add(existBin);
                    await db.SaveChangesAsync();
                }

                // Only the zone is attached on this path, without the bin type or warehouse that
                // the SQL path sets. The cancel path reads only BinId and uses the bin object as a
                // summary key.
                existBin.a_zone = existZone;
                return existBin;
            }
        }
    }
}
