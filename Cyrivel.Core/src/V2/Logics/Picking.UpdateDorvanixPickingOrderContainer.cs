/*
 * Amends the picked serials of one or more pickings after a carton scan or handheld rescan, all
 * inside one RequiresNew transaction on a single connection. It loads the pickings named by the
 * request with their details and active serials, links orders and delivery orders onto them,
 * deactivates serials that were not rescanned or that moved carton, adds new scans, recomputes
 * picked quantities and completion stamps, and merges that graph. It then builds inventory
 * transactions and summary keys, moves item serials between staging bins and recounts cartons.
 * Finally it reloads the pickings, refreshes bin, zone and warehouse summaries, writes the
 * transactions in one batch and, when integration is enabled, posts scanning amendments.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass.Dorvanix.V2;
using Z.Dapper.Plus;
using TransactionType = JsonDataClass.TransactionType;

#endregion

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Returns true whenever the whole amendment runs without an exception, and any failure
        /// inside surfaces as a thrown exception. requestBody.OrderId and the OrderId of each
        /// scanned serial are used as picking ids. ContainerId switches on carton mode, and each
        /// serial's IsNew flag decides whether it is added as a new picking serial or kept as
        /// already picked.
        /// </summary>
        public static async Task<bool> UpdateDorvanixPickingOrderContainer(
            JsonOutboundCartonAmendPosting requestBody,
            int userId,
            string userName,
            string ipAddress,
            int compId)
        {
            // This logger is read only in the summary catch block near the end, where it records
            // the exception together with the summary keys. The user name is resolved from userId
            // once, here.
            LogHelper logger = new LogHelper
            {
                Controller = "Picking",
                Action = "UpdateDorvanixPickingOrderContainer",
                Username = AclHelper.GetUserName(userId)
            };

            // All work shares one ReadCommitted transaction that times out after one minute. A
            // slow integration lookup or summary step inside the scope can abort the whole
            // amendment.
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };

            // RequiresNew keeps this amendment out of any caller's transaction. Async flow is
            // enabled so the ambient transaction survives the awaits below.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, options,
                TransactionScopeAsyncFlowOption.Enabled))
            using (var dpcontext = new CyrivelDataEntities())
            using (var connection = dpcontext.Database.Connection)
            using (var context = new DapperPlusContext(connection))
            {
                // The AfterAction hooks copy each generated parent identity into its child rows
                // after insert or merge. That is how picking serials and summary rows reach the
                // child tables with valid foreign keys.
                context.Entity<a_picking_serial>()
                    .Identity(x => x.PickingSerialId)
                    .AfterAction((kind, x) =>
                    {
                        // Only insert and merge hand back an identity, so update or delete leaves
                        // the child rows as they are. ToList takes a snapshot of the navigation
                        // collection before the loop assigns the new id to each delivery-order
                        // serial.
                        if ((kind == DapperPlusActionKind.Insert) || (kind == DapperPlusActionKind.Merge))
                            x.a_delivery_order_serial.ToList().ForEach(s => { s.PickingSerialId = x.PickingSerialId; });
                    });

                // The identity mapping lets BulkMerge of a newly created carton row fill in its
                // ItemSerialId. The carton update further down then stores that id as
                // ParentSerialId on each scanned serial.
                context.Entity<a_item_serial>()
                    .Identity(x => x.ItemSerialId);

                // Log rows carry their own generated key. AlsoBulkMerge therefore writes them as
                // separate rows after the parent's hook has copied the summary id into them.
                context.Entity<a_warehouse_summary_log>()
                    .Table("a_warehouse_summary_log")
                    .Identity(x => x.WarehouseSummaryLogId);

                // Ignoring the log navigation keeps Dapper Plus from treating it as a column. The
                // log rows are written separately through AlsoBulkMerge.
                context.Entity<a_warehouse_summary>()
                    .Table("a_warehouse_summary")
                    .Identity(x => x.WarehouseSummaryId)
                    .Ignore(x => x.a_warehouse_summary_log)
                    .AfterAction((kind, x) =>
                    {
                        // The warehouse summary hook follows the picking serial pattern. Each log
                        // row receives the parent's id after the parent's insert or merge and
                        // before AlsoBulkMerge writes the logs.
                        if ((kind == DapperPlusActionKind.Insert) || (kind == DapperPlusActionKind.Merge))
                            x.a_warehouse_summary_log.ToList()
                                .ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                    });

                // Zone log rows are mapped like warehouse log rows, each with its own identity
                // column.
                context.Entity<a_zone_summary_log>()
                    .Table("a_zone_summary_log")
                    .Identity(x => x.ZoneSummaryLogId);

                // Zone summaries use the same parent and log arrangement as warehouse summaries.
                // The log navigation is kept out of the column list and is filled by the hook
                // instead.
                context.Entity<a_zone_summary>()
                    .Table("a_zone_summary")
                    .Identity(x => x.ZoneSummaryId)
                    .Ignore(x => x.a_zone_summary_log)
                    .AfterAction((kind, x) =>
                    {
                        // The hook copies ZoneSummaryId into each pending zone log row after an
                        // insert or merge of its parent.
                        if ((kind == DapperPlusActionKind.Insert) || (kind == DapperPlusActionKind.Merge))
                            x.a_zone_summary_log.ToList()
                                .ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                    });

                // Bin log rows are mapped with their own identity, like the zone and warehouse
                // logs.
                context.Entity<a_bin_summary_log>()
                    .Table("a_bin_summary_log")
                    .Identity(x => x.BinSummaryLogId);

                // Bin summaries are merged first in the summary step, and their logs follow
                // through AlsoBulkMerge once this hook has set the parent key.
                context.Entity<a_bin_summary>()
                    .Table("a_bin_summary")
                    .Identity(x => x.BinSummaryId)
                    .Ignore(x => x.a_bin_summary_log)
                    .AfterAction((kind, x) =>
                    {
                        // The hook copies BinSummaryId into each pending bin log row after the
                        // parent's insert or merge.
                        if ((kind == DapperPlusActionKind.Insert) || (kind == DapperPlusActionKind.Merge))
                            x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });
                    });

                // Holds active candidate serials whose ItemSerialId is not among the request's
                // kept (non-new) serials. They are deactivated first. Later, those still marked
                // picked in a_item_serial are sent back to receiving staging with an unpick
                // transaction.
                var unpickedSerials = new List<a_picking_serial>();
                // Holds active picking rows of serials scanned as new with a nonzero
                // OrderSerialId. Their old rows are deactivated, their old cartons are recounted,
                // and a carton-change transaction is recorded against those rows.
                var differentCartonSerials = new List<a_picking_serial>();

                // The receiving and issuance staging bins are resolved once for the request
                // warehouse. Non-ECOM moves always use these two bins.
                var receivingStagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, connection);
                // This lookup uses a different flag combination from the receiving bin lookup.
                // Non-ECOM outbound moves, carton attachment and non-ECOM carton-change
                // transactions all target the bin it returns.
                var issuanceStagingBin =
                    StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, connection, false, false, true);
                // Only its EnableIntegration flag is read, at the end of the method, to decide
                // whether scanning amendments are posted.
                var company = StandardHelper.GetCompany(compId);

                // Assigned from the first load and assigned again from the reload near the end.
                // Code after the reload, including the integration step, therefore works on rows
                // that also include deactivated serials.
                List<a_picking> pckorders = null;

                // Collects every inventory transaction built by the scenarios below. None of them
                // is written until the single batch call near the end, which runs after the
                // summaries are refreshed.
                var transactions = new List<TransactionModel>();
                // Holds bin keys whose counts must be recomputed. Entries come from the new-serial
                // and unpick scenarios, can repeat, and pass through Distinct before use.
                var summaries = new List<SummaryModelSimple>();

                // Holds newly scanned serials that passed the joined lookup. Besides driving
                // transactions and summaries, its Count sets or grows a carton's Qty. In ECOM
                // non-carton mode these loaded rows are also the ones written back.
                var result = new List<a_item_serial>();
                // Collects rows from both the unpicked list and the different-carton list. A
                // serial that lands in both is simply deactivated twice with the same values.
                var deactivateSerials = new List<a_picking_serial>();

                // Supplies the EntityId used by the ECOM locality test and by every brand-based
                // staging lookup.
                var warehouse = StandardHelper.GetWarehouse(requestBody.WarehouseId, connection);

                // Filled in the detect step, either from the carton's serials or from all serials
                // of the main picking. unpickedSerials is drawn from it.
                var candidateSerials = new List<a_picking_serial>();

                // The ids are requestBody.OrderId plus the OrderId of each scanned serial, made
                // distinct. A picking named only by a serial moved from another order is therefore
                // loaded and amended too.
                var sql = @"
                                        SELECT *
                                        FROM a_picking pck
                                        INNER JOIN a_picking_detail pckdtl
                                            ON pckdtl.PickingId = pck.PickingId
                                        LEFT JOIN a_picking_serial pckserial
                                            ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                            AND pckserial.IsActive
                                        WHERE pck.PickingId IN @Orders
                                    ";

                // Only active serials are joined in this first load. Every later decision about
                // what is unpicked or moved works from active rows only.
                var pickingRows = await connection.QueryAsync<a_picking, a_picking_detail, a_picking_serial, a_picking>(sql,
                (header, detail, serial) =>
                {
                    // Dapper calls this once per joined row. For example, one picking with 2
                    // details of 3 serials each returns 6 header copies, which are regrouped
                    // below.
                    var row = header;

                    // The back-link points at this row's header copy. After regrouping, the kept
                    // detail can still point at a discarded copy until the attach loop resets
                    // detail.a_picking.
                    detail.a_picking = header;

                    // A detail with no active serials still yields one row through the LEFT JOIN,
                    // with a null serial. That detail is kept with an empty serial list.
                    if (serial != null)
                    {
                        serial.a_picking_detail = detail;
                        detail.a_picking_serial.Add(serial);
                    }

                    header.a_picking_detail.Add(detail);

                    return row;
                },
                new
                {
                    Orders = requestBody.Serials.Select(s => s.OrderId)
                        .Concat(new List<long> { (long)requestBody.OrderId }).Distinct()
                },
                splitOn: "PickingDetailId, PickingSerialId").ConfigureAwait(false);

                // The rows are materialised once, so the grouping below enumerates a list and does
                // not run the query again.
                var pckgs = pickingRows.ToList();

                // ToList never returns null, so this block also runs for an empty result.
                // pckorders then becomes an empty list and the amendment block further down is
                // skipped.
                if (pckgs != null)
                {
                    // Dapper's multi-mapping gives each row its own header and detail instances,
                    // so the same picking appears once per joined row. Grouping on PickingId, and
                    // then on PickingDetailId, rebuilds a single graph where each detail owns
                    // every serial row that came back for it.
                    pckorders = pckgs.GroupBy(x => x.PickingId)
                        .Select(g =>
                        {
                            // The first copy becomes the canonical picking. The other copies only
                            // contribute their detail.
                            var first = g.First();

                            // Each mapped row added exactly one detail to its header copy, which
                            // is why Single() holds here. Copies of the same detail are then
                            // merged by PickingDetailId.
                            first.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList()
                                .GroupBy(a => a.PickingDetailId).Select(v =>
                                {
                                    // The first copy of each detail is kept, and its
                                    // PickingDetailId, quantities and OrderDetailId stand for
                                    // every copy.
                                    var firstDetail = v.First();

                                    // Only details that actually have serials are rebuilt. A
                                    // detail with no active serials has its list left empty,
                                    // because each of its rows carries a null serial and Single()
                                    // would throw on it.
                                    if (firstDetail.a_picking_serial.Count > 0)
                                    {
                                        // The new list takes one serial from each joined row in
                                        // row order, so a detail returned in 4 rows ends with 4
                                        // serials.
                                        firstDetail.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                    }

                                    return firstDetail;
                                }).ToList();

                            return first;
                        }).ToList();

                    // Orders are fetched by the OrderId of each loaded picking, because the
                    // request ids were matched as picking ids.
                    sql = @"
                                        SELECT *
                                        FROM a_order ord
                                        INNER JOIN a_order_detail orddtl
                                            ON orddtl.OrderId = ord.OrderId
                                        WHERE ord.OrderId IN @Orders
                                    ";

                    // The inner join leaves out any order without detail rows, so a picking of
                    // such an order gets a null a_order in the attach step.
                    var od = await connection.QueryAsync<a_order, a_order_detail, a_order>(sql,
                        (header, detail) =>
                        {
                            var row = header;

                            detail.a_order = header;
                            header.a_order_detail.Add(detail);

                            return row;
                        },
                        new
                        {
                            Orders = pckorders.Select(x => x.OrderId)
                        },
                        splitOn: "OrderDetailId").ConfigureAwait(false);

                    var orders = od.ToList();

                    // Orders are regrouped the same way as pickings, giving one canonical order
                    // per OrderId that holds one detail per joined row.
                    orders = orders.GroupBy(x => x.OrderId)
                        .Select(g =>
                        {
                            var first = g.First();

                            first.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList();

                            return first;
                        }).ToList();

                    // Delivery orders are matched by OrderId, so one order can bring back several
                    // delivery orders, and all of them are attached below.
                    sql = @"
                                        SELECT *
                                        FROM a_delivery_order dlvord
                                        INNER JOIN a_delivery_order_detail dlvdtl
                                            ON dlvord.DeliveryOrderId = dlvdtl.DeliveryOrderId
                                        WHERE dlvord.OrderId IN @Orders
                                    ";

                    // The inner join leaves out delivery orders that have no detail lines.
                    var dl = await connection.QueryAsync<a_delivery_order, a_delivery_order_detail, a_delivery_order>(
                            sql,
                            (header, detail) =>
                            {
                                var row = header;

                                detail.a_delivery_order = header;
                                header.a_delivery_order_detail.Add(detail);

                                return row;
                            },
                            new
                            {
                                Orders = pckorders.Select(x => x.OrderId)
                            },
                            splitOn: "DeliveryOrderDetailId")
                        .ConfigureAwait(false);

                    var dlvord = dl.ToList();
                    // Regrouping gives one header per DeliveryOrderId holding all of its detail
                    // lines.
                    var dlv = dlvord.GroupBy(x => x.DeliveryOrderId)
                            .Select(g =>
                            {
                                var first = g.First();

                                first.a_delivery_order_detail =
                                    g.Select(p => p.a_delivery_order_detail.Single()).ToList();

                                return first;
                            })
                            .ToList();

                    //attach delivery order and picking order to orders
                    foreach (var order in orders)
                    {
                        // The quantity update and the new-serial link reach delivery orders only
                        // through this list on the order.
                        order.a_delivery_order = dlv.Where(x => x.OrderId == order.OrderId).ToList();
                        // Every loaded picking of the order is linked back, so two pickings of one
                        // order share the same order instance.
                        order.a_picking = pckorders.Where(x => x.OrderId == order.OrderId).ToList();
                    }

                    // After this loop each picking detail reaches its order detail and its
                    // delivery orders through navigation. The quantity update and the new-serial
                    // code depend on those links.
                    foreach (var pckorder in pckorders)
                    {
                        //attach order to picking   
                        pckorder.a_order = orders.FirstOrDefault(x => x.OrderId == pckorder.OrderId);

                        //attach order detail to picking detail
                        foreach (var detail in pckorder.a_picking_detail)
                        {
                            // The order is looked up again here instead of reusing
                            // pckorder.a_order. Either way, a picking whose OrderId has no a_order
                            // row gives a null here and throws.
                            detail.a_order_detail = orders.FirstOrDefault(x => x.OrderId == pckorder.OrderId)
                                .a_order_detail.FirstOrDefault(d => d.OrderDetailId == detail.OrderDetailId);

                            //attach picking to picking detail
                            detail.a_picking = pckorder;
                        }
                    }
                }

                // Every step from deactivation through integration sits inside this block, so an
                // empty load skips all of them.
                if (pckorders != null && pckorders.Count > 0)
                {
                    #region Detect Unpicked Serials
                    //detect if there are serials to deactivate, removing picked serials

                    //scenario 1: carton scan (clear all unscanned serials in the carton)
                    //scenario 2: item outbound handscan 
                    //scenario 3: item outbound handscan EINV

                    if (!string.IsNullOrEmpty(requestBody.ContainerId))
                    {
                        // In carton mode the candidates come from every loaded picking, but only
                        // those whose Container equals the scanned carton. Without a container,
                        // all serials of the main picking are candidates.
                        candidateSerials = pckorders.SelectMany(x => x.a_picking_detail)
                            .SelectMany(x => x.a_picking_serial)
                            .Where(x => x.Container == requestBody.ContainerId)
                            .ToList();
                    }
                    else
                    {
                        // This throws when the requested OrderId was not among the loaded
                        // pickings, because FirstOrDefault returns null and is then dereferenced.
                        candidateSerials = pckorders.FirstOrDefault(x => x.PickingId == requestBody.OrderId).a_picking_detail.SelectMany(x => x.a_picking_serial).ToList();
                    }
                    #endregion

                    // With no candidates nothing is deactivated, and both unpickedSerials and
                    // differentCartonSerials stay empty, so their later scenarios do nothing. New
                    // serials are still saved and moved.
                    if (candidateSerials.Count > 0)
                    {
                        //remove duplication
                        unpickedSerials = candidateSerials.Where(x => x.IsActive && !requestBody.Serials.Where(a => !a.IsNew).Any(y => y.ItemSerialId == (ulong)x.ItemSerialId)).ToList();

                        #region Deactivate Same Carton Unscanned Serials

                        // Deactivate Unscanned Serials (Carton Scan)
                        if (unpickedSerials.Count() > 0)
                        {
                            // The unpicked rows are queued for deactivation together with any
                            // different-carton rows found next.
                            deactivateSerials.AddRange(unpickedSerials);
                        }

                        // The match compares ItemSerialId only, across every loaded picking. The
                        // OrderSerialId value itself is never compared, only tested for being
                        // nonzero.
                        if (requestBody.Serials.Count > 0)
                        {
                            // A new scan that names an OrderSerialId is a serial already active on
                            // some loaded picking under another carton. Its old row is deactivated
                            // so the serial is counted only once, under the new carton.
                            differentCartonSerials = pckorders.SelectMany(x => x.a_picking_detail)
                                   .SelectMany(x => x.a_picking_serial)
                                   .Where(x => x.IsActive && requestBody.Serials.Where(a => a.IsNew && a.OrderSerialId != 0).Any(y => y.ItemSerialId == (ulong)x.ItemSerialId))
                                   .ToList();

                            // Deactivate Unscanned Serials (Carton Scan Different Carton)
                            if (differentCartonSerials.Count > 0)
                            {
                                deactivateSerials.AddRange(differentCartonSerials);
                            }
                        }
                        #endregion

                        #region Update Current Order Picked Qty

                        // Deactivation is applied to the instance found in the loaded graph by
                        // PickingSerialId, so that the bulk merge below writes it back. A serial
                        // without a match is skipped silently.
                        foreach (var serial in deactivateSerials)
                        {
                            // Both lists were drawn from this same graph, so the lookup returns
                            // the first graph row with that PickingSerialId.
                            var db = pckorders.SelectMany(x => x.a_picking_detail)
                                 .SelectMany(x => x.a_picking_serial)
                                 .FirstOrDefault(x => x.PickingSerialId == serial.PickingSerialId);

                            if (db != null)
                            {
                                // The row is kept and only marked inactive. This flag and the
                                // stamps are written by the cascaded merge of picking serials
                                // below.
                                db.IsActive = false;
                                db.DeactivatedBy = userId;
                                db.DeactivatedDate = DateTime.Now;
                            }
                        }
                        #endregion
                    }

                    #region Save New Serial & Reactivate Unpicked Serial

                    #region Save

                    // newSerials is a deferred query over the request, so each enumeration here
                    // re-reads requestBody.Serials.
                    var newSerials = requestBody.Serials.Where(x => x.IsNew);

                    // Count() enumerates the deferred query once only to test for entries, and the
                    // loop then enumerates it again.
                    if (newSerials.Count() > 0)
                    {
                        foreach (var serial in newSerials)
                        {
                            // A new serial whose DetailId is not a detail of any loaded picking is
                            // dropped without a row and without an error. It still takes part in
                            // the bin move further down.
                            var existDetail = pckorders.SelectMany(x => x.a_picking_detail).FirstOrDefault(x => x.PickingDetailId == serial.DetailId);

                            // The detail found here is the canonical one from the regrouped graph,
                            // so the new row joins the list that the quantity recount reads.
                            if (existDetail != null)
                            {
                                // The delivery-order detail is matched by OrderId and ItemMasterId
                                // only. This assumes one delivery order per order and one line per
                                // item. A missing match throws on a null reference.
                                var existDeliveryOrderDetail = pckorders.SelectMany(x => x.a_order.a_delivery_order).FirstOrDefault(d => d.OrderId == existDetail.a_order_detail.OrderId)
                                                .a_delivery_order_detail.FirstOrDefault(dd => dd.ItemMasterId == existDetail.a_order_detail.ItemMasterId);

                                // The new row starts active, picked and issued to delivery order
                                // with Qty 1, stamped with the current user. IsPickedInvalid
                                // copies the scan's accept-invalid flag. Its PickingSerialId stays
                                // 0 until the merge.
                                var addSerial = new a_picking_serial
                                {
                                    ItemSerialId = (long)serial.ItemSerialId,
                                    IsIssuedDO = true,
                                    Qty = 1,
                                    IsActive = true,
                                    IsPicked = true,
                                    PickedBy = userId,
                                    PickedDate = DateTime.Now,
                                    IsPickedInvalid = serial.IsAcceptInvalid,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PickingDetailId = serial.DetailId,
                                    LastSyncedDate = DateTime.Now,
                                    Container = !string.IsNullOrEmpty(requestBody.ContainerId) ? requestBody.ContainerId : null
                                };

                                // The delivery-order serial is linked through the navigation
                                // property. The AfterAction configured on a_picking_serial copies
                                // the generated PickingSerialId into it after insert or merge,
                                // because the id does not exist until then.
                                addSerial.a_delivery_order_serial.Add(new a_delivery_order_serial
                                {
                                    a_picking_serial = addSerial,
                                    DeliveryOrderDetailId = existDeliveryOrderDetail.DeliveryOrderDetailId,
                                    LastSyncedDate = DateTime.Now
                                });

                                // Adding the row to the detail's list is what makes the recount
                                // below include it and what makes the cascaded ThenBulkMerge
                                // insert it.
                                existDetail.a_picking_serial.Add(addSerial);
                            }
                        }
                    }

                    #endregion

                    #region Update

                    // This runs for every loaded picking, including one that only lost a serial to
                    // another carton.
                    pckorders.ToList().ForEach(id =>
                    {
                        id.a_picking_detail.ToList()
                            .ForEach(detail =>
                            {
                                // Picked quantity is recomputed from scratch as the sum of Qty
                                // over picked, active serials, not adjusted by a difference. For
                                // example, 5 active serials plus 2 new ones minus 1 deactivated
                                // gives 6. That 6 is written to the picking detail, the order
                                // detail and the delivery-order detail alike.
                                var pickedQty = detail.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);

                                // When a detail has no picked active serials, the sum is 0, so its
                                // picked and issued quantities become 0 on all three levels.
                                detail.PickedQty = pickedQty;
                                detail.IssuedDOQty = pickedQty;
                                detail.a_order_detail.PickedQty = pickedQty;
                                detail.a_order_detail.IssuedDOQty = pickedQty;
                                // The delivery-order line is found by order and item, the same
                                // match used when a new serial's delivery-order link is created,
                                // so both paths point at the same line.
                                detail.a_picking.a_order.a_delivery_order
                                    .FirstOrDefault(o => o.OrderId == detail.a_order_detail.OrderId)
                                    .a_delivery_order_detail
                                    .FirstOrDefault(d => d.ItemMasterId == detail.a_order_detail.ItemMasterId).Qty = pickedQty;
                            });

                        // When a detail falls below its required Qty, the completion stamps on
                        // both the picking and the order are cleared. When every detail matches
                        // exactly, both are stamped complete. Any other state, such as
                        // over-picking, leaves the flags unchanged.
                        if (id.a_picking_detail.Any(x => x.PickedQty < x.Qty) && id.IsPicked)
                        {
                            // The delivery-order issue flag and its stamps are cleared together
                            // with the picked flag. The linked order is reset the same way, so its
                            // flags follow this picking.
                            id.IsPicked = false;
                            id.PickedBy = null;
                            id.PickedDate = null;
                            id.IsIssuedDO = false;
                            id.IssuedDOBy = null;
                            id.IssuedDODate = null;

                            id.a_order.IsPicked = false;
                            id.a_order.PickedBy = null;
                            id.a_order.PickedDate = null;
                            id.a_order.IsIssuedDO = false;
                            id.a_order.IssuedDOBy = null;
                            id.a_order.IssuedDODate = null;
                        }
                        else if (id.a_picking_detail.All(x => x.PickedQty == x.Qty) && !id.IsPicked)
                        {
                            // Default IssuedBy & IssuedDODate
                            id.IsPicked = true;
                            // For example, details needing 2 and 3 with 2 and 3 active picked
                            // serials stamp the picking and its order as picked and issued by this
                            // user now. Picking 2 and 4 instead leaves the flags as they were.
                            id.PickedBy = userId;
                            id.PickedDate = DateTime.Now;
                            id.IsIssuedDO = true;
                            id.IssuedDOBy = userId;
                            id.IssuedDODate = DateTime.Now;

                            id.a_order.IsPicked = true;
                            id.a_order.PickedBy = userId;
                            id.a_order.PickedDate = DateTime.Now;
                            id.a_order.IsIssuedDO = true;
                            id.a_order.IssuedDOBy = userId;
                            id.a_order.IssuedDODate = DateTime.Now;
                        }
                    });

                    // Order details and delivery-order details are merged first. The picking chain
                    // then cascades, so each ThenBulkMerge sees the identities generated by its
                    // parent level, and new picking serials have ids before their delivery-order
                    // serials are merged.
                    context.BulkMerge(pckorders.SelectMany(x => x.a_picking_detail).Select(x => x.a_order_detail))
                        .BulkMerge(pckorders.SelectMany(x => x.a_order.a_delivery_order).SelectMany(x => x.a_delivery_order_detail))
                        .BulkMerge(pckorders)
                        .ThenBulkMerge(order => { return order.SelectMany(x => x.a_picking_detail); })
                        .ThenBulkMerge(detail => { return detail.SelectMany(x => x.a_picking_serial); })
                        .ThenBulkMerge(ps => { return ps.SelectMany(x => x.a_delivery_order_serial); });

                    // mainorder is dereferenced later without a null check. The request's OrderId
                    // must therefore be one of the loaded pickings whenever serials are present.
                    var mainorder = pckorders.FirstOrDefault(x => x.PickingId == requestBody.OrderId);

                    #endregion

                    // When deactivatedOnly is true, only inactive rows are matched, so an unpicked
                    // or moved serial points at its deactivated row and not at a reactivated copy.
                    // If there is no match, the call throws on null.
                    long FindPickingSerialId(long itemSerialId, bool deactivatedOnly)
                    {
                        // Without deactivatedOnly, active rows sort first, so a serial with an old
                        // inactive row and a new active row yields the new row's id. New rows only
                        // get ids from the merge above, so this lookup must run after it.
                        return pckorders.SelectMany(s => s.a_picking_detail)
                            .SelectMany(x => x.a_picking_serial)
                            .Where(x => (!deactivatedOnly || !x.IsActive) && x.ItemSerialId == itemSerialId)
                            .OrderByDescending(x => x.IsActive)
                            .FirstOrDefault()
                            .PickingSerialId;
                    }

                    // The origin is always taken from the serial's current bin, zone and warehouse
                    // as loaded, not from its state after the move. The joins loading itemSerial
                    // must therefore include a_bin and its a_zone.
                    TransactionModel CreateTransaction(a_item_serial itemSerial, long pickingSerialId, decimal qty,
                        TransactionType type, int warehouseId, a_bin destination, string remark)
                    {
                        // Each call builds one movement record with the picking serial id as
                        // TransactionId and IsPickingSerial set. The caller chooses the quantity:
                        // -1 for an auto outbound leg, and otherwise 1 or the serial's own Qty.
                        return new TransactionModel
                        {
                            ItemSerialId = itemSerial.ItemSerialId,
                            ItemMasterId = itemSerial.ItemMasterId.Value,
                            TransactionId = pickingSerialId,
                            Qty = qty,
                            IsPickingSerial = true,
                            TransactionType = type,
                            WarehouseId = warehouseId,
                            OriginBin = itemSerial.BinId,
                            DestinationBin = destination.BinId,
                            OriginZone = itemSerial.a_bin.ZoneId,
                            DestinationZone = destination.ZoneId,
                            OriginWarehouse = itemSerial.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = destination.a_zone.WarehouseId,
                            Remark = remark
                        };
                    }

                    #region Scenario 1: Carton Scan

                    // The scenario code runs only when the request carries serials. With an empty
                    // list, only the deactivation and recount above take effect.
                    if (requestBody.Serials.Count > 0)
                    {
                        #region New Serial (Scan New Serial / Carton Different)
                        // Kept (non-new) serials need no movement, so only new scans are looked
                        // up, moved and counted here.
                        if (requestBody.Serials.Where(i => i.IsNew).Count() > 0)
                        {
                            // a_item_master is joined to supply ItemBrandId, which every ECOM
                            // brand staging lookup below needs.
                            sql = @"
                                                                            SELECT * 
                                                                            FROM a_item_serial a 
                                                                            INNER JOIN a_bin b 
                                                                                ON a.BinId = b.BinId 
                                                                            INNER JOIN a_zone c 
                                                                                ON b.ZoneId = c.ZoneId
                                                                            INNER JOIN a_warehouse d 
                                                                                ON c.warehouseid = d.warehouseid
                                                                            INNER JOIN a_item_master e
                                                                                ON e.ItemMasterId = a.ItemMasterId
                                                                            WHERE ItemSerialId IN @Serials";

                            // The inner joins drop any scanned serial without a bin, zone,
                            // warehouse or item master. Such serials get no transaction and no
                            // summary here, yet they are still moved by the bin update further
                            // down.
                            result = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_master, a_item_serial>(sql,
                            (header, bin, zone, wh, itemmaster) =>
                            {
                                // These links give each serial its bin, zone, warehouse and item
                                // master, so origin fields and locality tests need no further
                                // queries.
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                zone.a_warehouse = wh;
                                header.a_item_master = itemmaster;

                                return header;
                            },
                            new
                            {
                                Serials = requestBody.Serials.Where(i => i.IsNew).Select(x => x.ItemSerialId)
                            },
                            splitOn: "BinId, ZoneId, WarehouseId, ItemMasterId").ToList();

                            // If none of the new serials resolve, no transaction or summary is
                            // built for them, yet the bin update further down still runs.
                            if (result != null && result.Count > 0)
                            {
                                // The two lists never overlap, because one tests for a different
                                // location and the other for the same location as the request.
                                List<a_item_serial> otherLocationSerials;
                                List<a_item_serial> unavailableSerials;

                                // A serial counts as unavailable when it is missing while in
                                // transit, when it is not in the plain received-and-on-hand state,
                                // or when it is active but was never received.
                                Func<a_item_serial, bool> isUnavailable = x =>
                                    (x.IsMissing && x.IsTransferTransit)
                                    || !(!x.IsTransferTransit && !x.IsIssued && x.IsReceived && !x.IsSold)
                                    || (x.IsActive && !x.IsReceived && !x.IsTransferTransit);

                                // ECOM orders compare serials by EntityId, so any warehouse of the
                                // same entity counts as local. Other document types compare
                                // warehouse ids exactly.
                                if (mainorder.DocType == "ECOM")
                                {
                                    // warehouse is the request warehouse loaded at the start, and
                                    // its EntityId is the comparison key for ECOM.
                                    otherLocationSerials = result.Where(x => x.a_bin.a_zone.a_warehouse.EntityId != warehouse.EntityId).ToList();
                                    unavailableSerials = result.Where(x => x.a_bin.a_zone.a_warehouse.EntityId == warehouse.EntityId && isUnavailable(x)).ToList();
                                }
                                else
                                {
                                    // For example, a serial in another warehouse of the same
                                    // entity counts as local under ECOM but as other-location for
                                    // any other document type.
                                    otherLocationSerials = result.Where(x => x.a_bin.a_zone.WarehouseId != requestBody.WarehouseId).ToList();
                                    // Same-location serials in the plain received state are not in
                                    // this list, so they only get the ITEM_OUTBOUND added further
                                    // down.
                                    unavailableSerials = result.Where(x => x.a_bin.a_zone.WarehouseId == requestBody.WarehouseId && isUnavailable(x)).ToList();
                                }

                                // serials scanned from another location
                                if (otherLocationSerials.Count > 0)
                                {
                                    // Usable stock at another location gets a paired transaction:
                                    // an outbound from its own warehouse's issuance staging bin,
                                    // then an inbound into this warehouse's staging area.
                                    var transferSerials = otherLocationSerials.Where(x =>
                                        (x.IsReceived && !x.IsPicked && !x.IsSold && !x.IsIssued && !x.IsMissing && !x.IsTransferTransit)
                                        || (x.IsMissing && !x.IsTransferTransit)
                                        || (x.IsPicked && !x.IsTransferTransit && !x.IsIssued));

                                    // Unavailable stock at another location only gets an inbound
                                    // into local staging, with no matching outbound from where it
                                    // was.
                                    var receiveSerials = otherLocationSerials.Where(isUnavailable);

                                    // transferSerials and receiveSerials are deferred queries, so
                                    // Count() and the Select each run the filter over
                                    // otherLocationSerials again.
                                    if (transferSerials.Count() > 0)
                                    {
                                        if (mainorder.DocType == "ECOM")
                                        {
                                            // The outbound leg uses -1 and is recorded in the
                                            // serial's own warehouse. Its destination is that
                                            // warehouse's issuance staging bin, looked up once per
                                            // serial.
                                            transactions.AddRange(transferSerials.Select(y =>
                                                CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), -1,
                                                    TransactionType.AUTO_OUTBOUND, y.a_bin.a_zone.WarehouseId,
                                                    StandardHelper.GetStagingBinLocation(y.a_bin.a_zone.WarehouseId, connection, false, false, true),
                                                    mainorder.RefNo)).ToList());

                                            // Under ECOM the inbound leg goes to the brand staging
                                            // of the request warehouse, found with the receiving
                                            // flag set. The transaction's warehouse is the staging
                                            // bin's own warehouse.
                                            transactions.AddRange(transferSerials.Select(y =>
                                            {
                                                var staging = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId,
                                                    warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false);

                                                return CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), 1,
                                                    TransactionType.AUTO_RECEIVING, staging.a_zone.WarehouseId, staging, mainorder.RefNo);
                                            }).ToList());
                                        }
                                        else
                                        {
                                            // The non-ECOM outbound leg is the same as the ECOM
                                            // one; only the inbound leg differs.
                                            transactions.AddRange(transferSerials.Select(y =>
                                                CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), -1,
                                                    TransactionType.AUTO_OUTBOUND, y.a_bin.a_zone.WarehouseId,
                                                    StandardHelper.GetStagingBinLocation(y.a_bin.a_zone.WarehouseId, connection, false, false, true),
                                                    mainorder.RefNo)).ToList());

                                            // The non-ECOM inbound leg goes to the request
                                            // warehouse's receiving staging bin, resolved at the
                                            // start.
                                            transactions.AddRange(transferSerials.Select(y =>
                                                CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), 1,
                                                    TransactionType.AUTO_RECEIVING, requestBody.WarehouseId, receivingStagingBin,
                                                    mainorder.RefNo)).ToList());
                                        }
                                    }

                                    // A serial can meet both filters, for example one that is
                                    // missing, not in transit and not received. It then gets
                                    // entries from both the transfer block and this block.
                                    if (receiveSerials.Count() > 0)
                                    {
                                        if (mainorder.DocType == "ECOM")
                                        {
                                            transactions.AddRange(receiveSerials.Select(y =>
                                            {
                                                var staging = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId,
                                                    warehouse.EntityId, y.a_item_master.ItemBrandId, true, false, false);

                                                // Receipts from another location use Qty 1, while
                                                // same-location unavailable serials further down use
                                                // the serial's own Qty.
                                                return CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), 1,
                                                    TransactionType.AUTO_RECEIVING, staging.a_zone.WarehouseId, staging, mainorder.RefNo);
                                            }).ToList());
                                        }
                                        else
                                        {
                                            transactions.AddRange(receiveSerials.Select(y =>
                                                CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), 1,
                                                    TransactionType.AUTO_RECEIVING, requestBody.WarehouseId, receivingStagingBin,
                                                    mainorder.RefNo)).ToList());
                                        }
                                    }
                                }

                                // serials in the same location that are not available
                                if (unavailableSerials.Count() > 0)
                                {
                                    // For same-location unavailable serials, the ECOM branch looks
                                    // up a staging bin in the serial's own warehouse with the
                                    // first flag set, instead of using a brand staging bin.
                                    if (mainorder.DocType == "ECOM")
                                    {
                                        transactions.AddRange(unavailableSerials.Select(y =>
                                        {
                                            var staging = StandardHelper.GetStagingBinLocation(y.a_bin.a_zone.WarehouseId, connection, true, false, false);

                                            return CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), y.Qty,
                                                TransactionType.AUTO_RECEIVING, staging.a_zone.WarehouseId, staging, mainorder.RefNo);
                                        }).ToList());
                                    }
                                    else
                                    {
                                        // Non-ECOM sends same-location unavailable serials into
                                        // the request warehouse's receiving staging bin.
                                        transactions.AddRange(unavailableSerials.Select(y =>
                                            CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), y.Qty,
                                                TransactionType.AUTO_RECEIVING, requestBody.WarehouseId, receivingStagingBin,
                                                mainorder.RefNo)).ToList());
                                    }
                                }

                                // outbound to issuance staging
                                if (mainorder.DocType == "ECOM")
                                {
                                    // Every new serial, whatever its origin, finally gets an
                                    // ITEM_OUTBOUND into issuance staging. That transaction
                                    // follows any receiving transaction added above.
                                    transactions.AddRange(result.Select(y =>
                                    {
                                        // Under ECOM the outbound destination is resolved per
                                        // serial from its brand with the last flag set. That is
                                        // the same lookup that later sets the serial's new BinId
                                        // in non-carton mode.
                                        var staging = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId,
                                            warehouse.EntityId, y.a_item_master.ItemBrandId, false, false, true);

                                        return CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), 1,
                                            TransactionType.ITEM_OUTBOUND, staging.a_zone.WarehouseId, staging, mainorder.RefNo);
                                    }).ToList());
                                }
                                else
                                {
                                    // For non-ECOM, every resolved serial gets one ITEM_OUTBOUND
                                    // of 1 into the issuance staging bin.
                                    transactions.AddRange(result.Select(y =>
                                        CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, false), 1,
                                            TransactionType.ITEM_OUTBOUND, requestBody.WarehouseId, issuanceStagingBin,
                                            mainorder.RefNo)).ToList());
                                }

                                // Summaries are keyed by item, unit of measure and bin, so the
                                // source bin and the destination staging bin are both refreshed
                                // for each affected item. ItemMasterId and ItemUomId must not be
                                // null here.
                                summaries = result.GroupBy(x => new
                                {
                                    x.ItemMasterId,
                                    x.ItemUomId,
                                    x.BinId
                                })
                                    .Select(y => new SummaryModelSimple
                                    {
                                        BinDetail = new BinDetailSimple
                                        {
                                            BinId = y.FirstOrDefault().a_bin.BinId,
                                            ZoneId = y.FirstOrDefault().a_bin.ZoneId,
                                            WarehouseId = y.FirstOrDefault().a_bin.a_zone.WarehouseId
                                        },
                                        ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                        ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                                    }).ToList();

                                if (mainorder.DocType == "ECOM")
                                {
                                    // ECOM looks up a staging bin per brand of each item group.
                                    // Other types use the single issuance staging bin for the
                                    // warehouse.
                                    summaries.AddRange(result.GroupBy(x => new
                                    {
                                        x.ItemMasterId,
                                        x.ItemUomId
                                    })
                                        .Select(y =>
                                        {
                                            // The lookup runs once per item and UOM group and
                                            // takes the entity and brand from the group's first
                                            // serial.
                                            var staging = StandardHelper.GetStagingLocationByBrand(connection,
                                                requestBody.WarehouseId,
                                                y.FirstOrDefault().a_bin.a_zone.a_warehouse.EntityId,
                                                y.FirstOrDefault().a_item_master.ItemBrandId, false, false, true);

                                            return new SummaryModelSimple
                                            {
                                                BinDetail = new BinDetailSimple
                                                {
                                                    BinId = staging.BinId,
                                                    ZoneId = staging.ZoneId,
                                                    WarehouseId = staging.a_zone.WarehouseId
                                                },
                                                ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                                ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                                            };
                                        }).ToList());
                                }
                                else
                                {
                                    // For example, 4 serials of one item and UOM spread over 2
                                    // source bins produce 2 source-bin entries above and 1 staging
                                    // entry here.
                                    summaries.AddRange(result.GroupBy(x => new
                                    {
                                        x.ItemMasterId,
                                        x.ItemUomId
                                    })
                                        .Select(y => new SummaryModelSimple
                                        {
                                            BinDetail = new BinDetailSimple
                                            {
                                                BinId = issuanceStagingBin.BinId,
                                                ZoneId = issuanceStagingBin.ZoneId,
                                                WarehouseId = issuanceStagingBin.a_zone.WarehouseId
                                            },
                                            ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                            ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                                        }).ToList());
                                }
                            }
                        }
                        #endregion
                    }

                    #endregion
                    #region Log Discrepancy

                    // Discrepancies are logged from the request flags, not from what was saved, so
                    // serials that were skipped above are still logged.
                    var acceptInvalidSkuByOrder = requestBody.Serials.Where(serial => serial.IsAcceptInvalid).ToList();
                    // ToList never yields null, so only the count decides whether anything is
                    // logged.
                    if (acceptInvalidSkuByOrder != null && acceptInvalidSkuByOrder.Count > 0)
                    {
                        // The reference is the main picking's RefNo, looked up again from
                        // pckorders, and the entries passed are the raw request serials with their
                        // flags.
                        LogHelper.LogDiscrepancy(acceptInvalidSkuByOrder,
                            TransactionType.ITEM_OUTBOUND,
                            requestBody.WarehouseId,
                            userId,
                            "Invalid Item Outbound - ",
                            pckorders.FirstOrDefault(x => x.PickingId == requestBody.OrderId).RefNo,
                            connection);
                    }

                    #endregion
                    #region Update Item Serial Bin
                    if (requestBody.Serials.Count > 0)
                    {
                        // Only new scans are moved, and kept serials stay in their current bin.
                        if (requestBody.Serials.Where(i => i.IsNew).Count() > 0)
                        {
                            #region Insert Pallet if Carton Scanning
                            // In carton mode every new serial is attached to a pallet row. Without
                            // a carton, serials are moved with no parent.
                            if (!string.IsNullOrEmpty(requestBody.ContainerId))
                            {
                                // The carton is stored as an a_item_serial row whose Serial is the
                                // container id. When it is new it is created as an unreceived
                                // pallet in receiving staging, and its Qty starts at the count of
                                // scanned serials found.
                                var existCarton = connection.QueryFirstOrDefault<a_item_serial>(
                                   @"
                                                        SELECT 
                                                            *
                                                        FROM
                                                            a_item_serial
                                                        WHERE
                                                            Serial = @Serial
                                                    ", new
                                   {
                                       Serial = requestBody.ContainerId
                                   });

                                // The lookup matches on the Serial text alone, without IsActive or
                                // IsPallet, so any item serial row whose Serial equals the
                                // container id is reused as the carton.
                                if (existCarton == null)
                                {
                                    // ItemMasterId and ItemUomId are null, so the carton never
                                    // falls into the per-item summary groups. EncodedEPC is set to
                                    // the same container id.
                                    existCarton = new a_item_serial
                                    {
                                        Serial = requestBody.ContainerId,
                                        EncodedEPC = requestBody.ContainerId,
                                        Qty = result.Count,
                                        IsReceived = false,
                                        BinId = receivingStagingBin.BinId,
                                        ItemMasterId = null,
                                        ItemUomId = null,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 1,
                                        IsActive = true,
                                        UpdatedDate = DateTime.Now,
                                        Batch = null,
                                        IsPallet = true
                                    };
                                }
                                else
                                {
                                    // An existing carton's Qty grows by the number of new serials
                                    // resolved above. A serial dropped by the inner joins is not
                                    // counted, even though the update below still attaches it.
                                    existCarton.Qty += result.Count;
                                }

                                // The carton is merged before the update below, so that a new
                                // carton has an ItemSerialId to store as ParentSerialId.
                                context.BulkMerge(existCarton);

                                // Every attached serial is marked received and picked, cleared of
                                // missing, transit, issued and sold, and given the carton's id as
                                // its parent.
                                const string sqlup = @"
                                                    UPDATE a_item_serial 
                                                    SET 
                                                        BinId = @Bin,
                                                        IsReceived = true,
                                                        IsPicked = true,
                                                        IsMissing = false,
                                                        IsTransferTransit = false,
                                                        IsIssued = false,
                                                        IsSold = false,
                                                        ParentSerialId = @CartonSerial
                                                    WHERE 
                                                        ItemSerialId IN @Serials
                                                ";

                                // This update covers every new serial in the request, including
                                // any that the joined lookup filtered out. They all move to
                                // issuance staging and are attached to the carton.
                                await connection.ExecuteAsync(sqlup, new
                                {
                                    Bin = issuanceStagingBin.BinId,
                                    Serials = requestBody.Serials.Where(i => i.IsNew)
                                        .Select(x => x.ItemSerialId),
                                    CartonSerial = existCarton.ItemSerialId
                                }).ConfigureAwait(false);
                            }
                            else
                            {
                                if (mainorder.DocType == "ECOM")
                                {
                                    // ECOM sets each serial's bin to its brand's issuance staging
                                    // and writes the loaded rows in bulk. Only serials that passed
                                    // the joins are moved.
                                    result.ForEach(x =>
                                    {
                                        // The transactions and summaries were built earlier from
                                        // these same objects, so they already hold the original
                                        // bins, and only now is BinId overwritten. The brand
                                        // lookup runs once per serial.
                                        x.BinId = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId,
                                            warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).BinId;
                                        x.IsReceived = true;
                                        x.IsPicked = true;
                                        x.IsMissing = false;
                                        x.IsTransferTransit = false;
                                        x.IsIssued = false;
                                        x.IsSold = false;
                                        x.ParentSerialId = null;
                                    });

                                    // These loaded rows are written back in bulk on the shared
                                    // connection, inside the scope.
                                    connection.BulkUpdate(result);
                                }
                                else
                                {
                                    // ParentSerialId is cleared, so a serial scanned without a
                                    // carton is detached from any earlier carton.
                                    const string sqlup = @"
                                                    UPDATE a_item_serial 
                                                    SET 
                                                        BinId = @Bin,
                                                        IsReceived = true,
                                                        IsPicked = true,
                                                        IsMissing = false,
                                                        IsTransferTransit = false,
                                                        IsIssued = false,
                                                        IsSold = false,
                                                        ParentSerialId = null
                                                    WHERE 
                                                        ItemSerialId IN @Serials
                                                ";

                                    // The id list is every new request serial, so serials dropped
                                    // by the joined lookup still move to issuance staging.
                                    await connection.ExecuteAsync(sqlup, new
                                    {
                                        Bin = issuanceStagingBin.BinId,
                                        Serials = requestBody.Serials.Where(i => i.IsNew)
                                            .Select(x => x.ItemSerialId)
                                    }).ConfigureAwait(false);
                                }
                            }
                            #endregion
                        }
                    }
                    #endregion

                    #region Reactivate Unpicked Serials (Other Carton Serial)

                    // Serials removed from the carton are only sent back if they are still marked
                    // as picked. ECOM keeps only those whose warehouse matches the brand issuance
                    // staging warehouse. Other types filter on the issuance staging warehouse in
                    // SQL.
                    if (unpickedSerials.Count > 0)
                    {
                        // Filled by one of two queries, both of which keep only serials still
                        // marked picked in a_item_serial.
                        List<a_item_serial> otherserials = null;

                        if (mainorder.DocType == "ECOM")
                        {
                            sql = @"
                                                                        SELECT * 
                                                                        FROM a_item_serial a 
                                                                        INNER JOIN a_bin b 
                                                                            ON a.BinId = b.BinId 
                                                                        INNER JOIN a_zone c 
                                                                            ON b.ZoneId = c.ZoneId
                                                                        INNER JOIN a_warehouse d 
                                                                            ON c.WarehouseId = d.WarehouseId
                                                                        INNER JOIN a_item_master e
                                                                            ON e.ItemMasterId = a.ItemMasterId
                                                                        WHERE ItemSerialId IN @Serials 
                                                                            AND IsPicked
                                                                ";

                            // The ids are the item serial ids of the deactivated candidate rows.
                            otherserials = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_master, a_item_serial>(sql,(header, bin, zone, wh, itemmaster) =>
                            {
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                zone.a_warehouse = wh;
                                header.a_item_master = itemmaster;

                                return header;
                            },
                            new
                            {
                                Serials = unpickedSerials.Select(x => x.ItemSerialId)
                            },
                            splitOn: "BinId, ZoneId, WarehouseId, ItemMasterId").ToList();

                            if (otherserials != null && otherserials.Any())
                            {
                                // This runs one brand lookup per serial. A serial whose current
                                // warehouse differs from its brand's issuance staging warehouse is
                                // dropped here and keeps its bin and picked flag.
                                otherserials = otherserials.Where(x => x.a_bin.a_zone.WarehouseId == StandardHelper.GetStagingLocationByBrand(connection,requestBody.WarehouseId,warehouse.EntityId,x.a_item_master.ItemBrandId,false,false,true).a_zone.WarehouseId).ToList();
                            }
                        }
                        else
                        {
                            sql = @"
                                                                        SELECT 
                                                                            * 
                                                                        FROM a_item_serial a 
                                                                        INNER JOIN a_bin b 
                                                                            ON a.BinId = b.BinId 
                                                                        INNER JOIN a_zone c 
                                                                            ON b.ZoneId = c.ZoneId
                                                                        INNER JOIN a_warehouse d 
                                                                            ON c.WarehouseId = d.WarehouseId
                                                                        INNER JOIN a_item_master e
                                                                            ON e.ItemMasterId = a.ItemMasterId
                                                                        WHERE ItemSerialId IN @Serials 
                                                                            AND IsPicked
                                                                            AND d.WarehouseId = @Warehouse";

                            // @Warehouse is the issuance staging bin's warehouse, so picked
                            // serials held anywhere else are left alone.
                            otherserials = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_master, a_item_serial>(sql,
                            (header, bin, zone, grp, itemMaster) =>
                            {
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                zone.a_warehouse = grp;
                                header.a_item_master = itemMaster;

                                return header;
                            }, new
                            {
                                Serials = unpickedSerials.Select(x => x.ItemSerialId),
                                Warehouse = issuanceStagingBin.a_zone.WarehouseId
                            },
                            splitOn: "BinId, ZoneId, WarehouseId, ItemMasterId").ToList();
                        }

                        // Nothing is moved, counted or recorded when every unpicked serial was
                        // filtered out.
                        if (otherserials != null && otherserials.Any())
                        {
                            // multi product summary
                            summaries.AddRange(otherserials.GroupBy(x => new
                            {
                                x.ItemMasterId,
                                x.ItemUomId,
                                x.BinId
                            })
                                .Select(y => new SummaryModelSimple
                                {
                                    BinDetail = new BinDetailSimple
                                    {
                                        BinId = y.FirstOrDefault().a_bin.BinId,
                                        ZoneId = y.FirstOrDefault().a_bin.ZoneId,
                                        WarehouseId = y.FirstOrDefault().a_bin.a_zone.WarehouseId
                                    },
                                    ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                    ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                                }).ToList());

                            // The ECOM destination keys come from a brand staging lookup with the
                            // first flag set. It is called three times per item group, once each
                            // for BinId, ZoneId and WarehouseId, with the same arguments.
                            if (mainorder.DocType == "ECOM")
                            {
                                summaries.AddRange(otherserials.GroupBy(x => new
                                {
                                    x.ItemMasterId,
                                    x.ItemUomId
                                })
                                    .Select(y => new SummaryModelSimple
                                    {
                                        BinDetail = new BinDetailSimple
                                        {
                                            BinId = StandardHelper.GetStagingLocationByBrand(connection,
                                                                requestBody.WarehouseId,
                                                                y.FirstOrDefault().a_bin.a_zone.a_warehouse
                                                                    .EntityId, y.FirstOrDefault().a_item_master.ItemBrandId, true, false, false).BinId,
                                            ZoneId = StandardHelper.GetStagingLocationByBrand(connection,
                                                                requestBody.WarehouseId,
                                                                y.FirstOrDefault().a_bin.a_zone.a_warehouse
                                                                    .EntityId, y.FirstOrDefault().a_item_master.ItemBrandId, true, false, false).ZoneId,
                                            WarehouseId = StandardHelper.GetStagingLocationByBrand(connection,
                                                                requestBody.WarehouseId,
                                                                y.FirstOrDefault().a_bin.a_zone.a_warehouse
                                                                    .EntityId, y.FirstOrDefault().a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId
                                        },
                                        ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                        ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                                    }).ToList());
                            }
                            else
                            {
                                // For non-ECOM, one receiving staging entry is added per item and
                                // UOM group.
                                summaries.AddRange(otherserials.GroupBy(x => new
                                {
                                    x.ItemMasterId,
                                    x.ItemUomId
                                })
                                    .Select(y => new SummaryModelSimple
                                    {
                                        BinDetail = new BinDetailSimple
                                        {
                                            BinId = receivingStagingBin.BinId,
                                            ZoneId = receivingStagingBin.ZoneId,
                                            WarehouseId = receivingStagingBin.a_zone.WarehouseId
                                        },
                                        ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                        ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                                    }).ToList());
                            }

                            if (mainorder.DocType == "ECOM")
                            {
                                transactions.AddRange(otherserials.Select(y =>
                                {
                                    // Unpick transactions carry a null remark, unlike the RefNo
                                    // used for the moves of new serials.
                                    var staging = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId,
                                        y.a_bin.a_zone.a_warehouse.EntityId, y.a_item_master.ItemBrandId, false, false, true);

                                    // The unpick transaction points at the deactivated picking
                                    // serial row, which is why deactivatedOnly is true.
                                    return CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, true), y.Qty,
                                        TransactionType.ITEM_OUTBOUND_UNPICK, staging.a_zone.WarehouseId, staging, null);
                                }).ToList());
                            }
                            else
                            {
                                // Non-ECOM records the unpick into receiving staging, the same bin
                                // the serial is moved to below.
                                transactions.AddRange(otherserials.Select(y =>
                                    CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, true), y.Qty,
                                        TransactionType.ITEM_OUTBOUND_UNPICK, requestBody.WarehouseId, receivingStagingBin,
                                        null)).ToList());
                            }

                            // The transactions and summaries above were built before this loop, so
                            // they keep the serial's former bin as origin.
                            foreach (var otherserial in otherserials)
                            {
                                if (mainorder.DocType == "ECOM")
                                {
                                    otherserial.BinId = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId,
                                        otherserial.a_bin.a_zone.a_warehouse.EntityId, otherserial.a_item_master.ItemBrandId, true, false, false).BinId;
                                }
                                else
                                {
                                    otherserial.BinId = receivingStagingBin.BinId;
                                }

                                // Unpicked serials return to receiving staging, or to the brand
                                // receiving staging for ECOM, and are detached from their carton.
                                otherserial.IsPicked = false;
                                otherserial.ParentSerialId = null;
                            }

                            // The changed rows are written back on the shared connection inside
                            // the scope.
                            connection.BulkUpdate(otherserials);

                            // Only the scanned carton is recounted here. Cartons of other unpicked
                            // serials keep their Qty.
                            if (!string.IsNullOrEmpty(requestBody.ContainerId))
                            {
                                // The carton quantity is recounted from the serials still attached
                                // to the active carton row after the serials are detached.
                                var cartonQty = await connection.ExecuteScalarAsync<int>(
                                    "SELECT COUNT(*) FROM a_item_serial WHERE ParentSerialId IN (SELECT ItemSerialId FROM a_item_serial WHERE Serial = @Carton AND IsActive)",
                                    new { Carton = requestBody.ContainerId }).ConfigureAwait(false);

                                // Qty is set on the active rows with this Serial to the count of
                                // serials still parented to them. For example, 10 attached serials
                                // with 2 detached gives 8.
                                const string sqlqty = @" 
                                                                                 UPDATE a_item_serial 
                                                                                 SET 
                                                                                    Qty = @Qty  
                                                                                 WHERE 
                                                                                    Serial = @Carton
                                                                                    AND IsActive";

                                await connection.ExecuteAsync(sqlqty,
                                    new { Carton = requestBody.ContainerId, Qty = cartonQty }).ConfigureAwait(false);
                            }
                        }
                    }

                    #endregion

                    #region Different Carton Serials

                    // Serials that changed carton are already deactivated on their old picking
                    // row. Here each old carton's quantity is recounted, and a carton-change
                    // transaction is recorded against the old row.
                    if (differentCartonSerials.Count > 0)
                    {
                        // Only bin, zone and warehouse are joined, because carton-change
                        // transactions use plain staging bins and need no brand.
                        sql = @"
                                                                        SELECT * 
                                                                        FROM a_item_serial a 
                                                                        INNER JOIN a_bin b 
                                                                            ON a.BinId = b.BinId 
                                                                        INNER JOIN a_zone c 
                                                                            ON b.ZoneId = c.ZoneId
                                                                        INNER JOIN a_warehouse d 
                                                                            ON c.warehouseid = d.warehouseid
                                                                        WHERE ItemSerialId in @Serials";

                        var differentcartonresult = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_serial>(sql,
                        (header, bin, zone, wh) =>
                        {
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            zone.a_warehouse = wh;

                            return header;
                        },
                        new
                        {
                            Serials = differentCartonSerials.Select(x => x.ItemSerialId)
                        },
                        splitOn: "BinId, ZoneId, WarehouseId").ToList();

                        // If none of the moved serials resolve, neither the cartons nor the
                        // transactions are updated.
                        if (differentcartonresult != null && differentcartonresult.Count > 0)
                        {
                            // cartonIds is not made distinct, so a carton that lost several
                            // serials is recounted once per serial. The result is the same each
                            // time.
                            var cartonIds = differentCartonSerials.Select(x => x.Container);

                            // cartonIds is deferred, so Count() and the loop each evaluate it. A
                            // null Container is passed as a null @Carton, and Serial = NULL
                            // matches no row in SQL.
                            if (cartonIds != null && cartonIds.Count() > 0)
                            {
                                foreach (var cartonId in cartonIds)
                                {
                                    // Unlike the scanned-carton recount, this count also requires
                                    // IsPallet on the carton row.
                                    var cartonQty = await connection.ExecuteScalarAsync<int>(
                                        "SELECT COUNT(*) FROM a_item_serial WHERE ParentSerialId IN (SELECT ItemSerialId FROM a_item_serial WHERE Serial = @Carton AND IsActive AND IsPallet)",
                                        new { Carton = cartonId }).ConfigureAwait(false);

                                    const string sqlqty = @" 
                                                                 UPDATE a_item_serial 
                                                                 SET 
                                                                    Qty = @Qty  
                                                                 WHERE 
                                                                    Serial = @Carton
                                                                    AND IsActive";

                                    // The count is written to every active row with that Serial.
                                    await connection.ExecuteAsync(sqlqty,
                                        new { Carton = cartonId, Qty = cartonQty }).ConfigureAwait(false);
                                }
                            }

                            // ECOM records the carton change into the issuance staging bin of the
                            // serial's own warehouse, while other types use the request
                            // warehouse's issuance staging bin.
                            if (mainorder.DocType == "ECOM")
                            {
                                // FindPickingSerialId with deactivatedOnly set returns the
                                // inactive old row, so the record refers to the carton the serial
                                // left.
                                transactions.AddRange(differentcartonresult.Select(y =>
                                    CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, true), y.Qty,
                                        TransactionType.ITEM_OUTBOUND_CARTON_CHANGE, y.a_bin.a_zone.WarehouseId,
                                        StandardHelper.GetStagingBinLocation(y.a_bin.a_zone.WarehouseId, connection, false, false, true),
                                        null)).ToList());
                            }
                            else
                            {
                                transactions.AddRange(differentcartonresult.Select(y =>
                                    CreateTransaction(y, FindPickingSerialId(y.ItemSerialId, true), y.Qty,
                                        TransactionType.ITEM_OUTBOUND_CARTON_CHANGE, requestBody.WarehouseId, issuanceStagingBin,
                                        null)).ToList());
                            }
                        }
                    }

                    #endregion

                    #region Reload Orders

                    // This query has no IsActive filter, unlike the first load. The rebuilt graph
                    // therefore keeps deactivated serials, and the integration step depends on
                    // that to report zero counts for removed cartons.
                    sql = @"
                                        SELECT *
                                        FROM a_picking pck
                                        INNER JOIN a_picking_detail pckdtl
                                            ON pckdtl.PickingId = pck.PickingId
                                        LEFT JOIN a_picking_serial pckserial
                                            ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                        WHERE pck.PickingId IN @Orders
                                    ";

                    var reloaded = await connection.QueryAsync<a_picking, a_picking_detail, a_picking_serial, a_picking>(sql,
                    (header, detail, serial) =>
                    {
                        var row = header;

                        detail.a_picking = header;

                        if (serial != null)
                        {
                            // This back-link is what the integration step groups on, through
                            // a_picking_detail.OrderDetailId.
                            serial.a_picking_detail = detail;
                            detail.a_picking_serial.Add(serial);
                        }

                        header.a_picking_detail.Add(detail);

                        return row;
                    },
                    new
                    {
                        Orders = requestBody.Serials.Select(s => s.OrderId)
                            .Concat(new List<long> { (long)requestBody.OrderId }).Distinct()
                    },
                    splitOn: "PickingDetailId, PickingSerialId").ConfigureAwait(false);

                    var reloadedPickings = reloaded.ToList();

                    if (reloadedPickings != null)
                    {
                        // The grouping below collapses the one-row-per-serial join back into one
                        // picking per id and one detail per PickingDetailId. For example, 3
                        // serials on one detail arrive as 3 rows with 3 separate detail copies and
                        // become 1 detail holding 3 serials.
                        pckorders = reloadedPickings.GroupBy(x => x.PickingId)
                            .Select(g =>
                            {
                                var first = g.First();

                                // The reloaded rows include deactivated serials, so one detail's
                                // list can hold both the old inactive row and the new active row
                                // of the same item serial.
                                first.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList()
                                    .GroupBy(a => a.PickingDetailId).Select(v =>
                                    {
                                        var firstDetail = v.First();

                                        // A detail with no serials arrives with a null serial from
                                        // the LEFT JOIN, so its list stays empty. Calling Single()
                                        // on such a row would throw.
                                        if (firstDetail.a_picking_serial.Count > 0)
                                        {
                                            firstDetail.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                        }

                                        return firstDetail;
                                    }).ToList();

                                return first;
                            }).ToList();

                        // Orders and delivery orders are reloaded so the integration step reads
                        // the line numbers, items and UOMs of the current order details.
                        sql = @"
                                        SELECT *
                                        FROM a_order ord
                                        INNER JOIN a_order_detail orddtl
                                            ON orddtl.OrderId = ord.OrderId
                                        WHERE ord.OrderId IN @Orders
                                    ";

                        var od = await connection.QueryAsync<a_order, a_order_detail, a_order>(sql,
                            (header, detail) =>
                            {
                                var row = header;

                                detail.a_order = header;
                                header.a_order_detail.Add(detail);

                                return row;
                            },
                            new
                            {
                                Orders = pckorders.Select(x => x.OrderId)
                            },
                            splitOn: "OrderDetailId").ConfigureAwait(false);

                        var orders = od.ToList()
                            .GroupBy(x => x.OrderId)
                            .Select(g =>
                            {
                                var first = g.First();

                                first.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList();

                                return first;
                            }).ToList();

                        sql = @"
                                        SELECT *
                                        FROM a_delivery_order dlvord
                                        INNER JOIN a_delivery_order_detail dlvdtl
                                            ON dlvord.DeliveryOrderId = dlvdtl.DeliveryOrderId
                                        WHERE dlvord.OrderId IN @Orders
                                    ";

                        var dl = await connection.QueryAsync<a_delivery_order, a_delivery_order_detail, a_delivery_order>(
                                sql,
                                (header, detail) =>
                                {
                                    var row = header;

                                    detail.a_delivery_order = header;
                                    header.a_delivery_order_detail.Add(detail);

                                    return row;
                                },
                                new
                                {
                                    Orders = pckorders.Select(x => x.OrderId)
                                },
                                splitOn: "DeliveryOrderDetailId")
                            .ConfigureAwait(false);

                        var dlv = dl.ToList().GroupBy(x => x.DeliveryOrderId)
                                .Select(g =>
                                {
                                    var first = g.First();

                                    first.a_delivery_order_detail =
                                        g.Select(p => p.a_delivery_order_detail.Single()).ToList();

                                    return first;
                                })
                                .ToList();

                        //attach delivery order and picking order to orders
                        foreach (var order in orders)
                        {
                            // The rebuilt links mirror those of the first load.
                            order.a_delivery_order = dlv.Where(x => x.OrderId == order.OrderId).ToList();
                            order.a_picking = pckorders.Where(x => x.OrderId == order.OrderId).ToList();
                        }

                        foreach (var pckorder in pckorders)
                        {
                            //attach order to picking
                            pckorder.a_order = orders.FirstOrDefault(x => x.OrderId == pckorder.OrderId);

                            //attach order detail to picking detail
                            foreach (var detail in pckorder.a_picking_detail)
                            {
                                // The integration step reads LineNo, ItemMasterId and ItemUomId
                                // through this link.
                                detail.a_order_detail = orders.FirstOrDefault(x => x.OrderId == pckorder.OrderId)
                                    .a_order_detail.FirstOrDefault(d => d.OrderDetailId == detail.OrderDetailId);

                                //attach picking to picking detail
                                detail.a_picking = pckorder;
                            }
                        }
                    }

                    #endregion

                    #region Update Inventory Summary

                    // The summary block runs after every serial move above, so the counts see the
                    // serials in their new bins.
                    try
                    {
                        // Distinct on SummaryModelSimple only removes entries that are equal under
                        // that type's own equality. With reference equality, duplicates from the
                        // overlapping summary groups remain.
                        if (summaries.Any())
                        {
                            summaries = summaries.Distinct().ToList();
                            // Holds the three summary lists, computed one after another. Each list
                            // is merged before the next level is derived.
                            var inventorySumary = new InventorySummary();
                            // The counts are queried on this connection within the scope, so they
                            // see the uncommitted updates made earlier in this call.
                            inventorySumary.BinSummaryList =
                                await InventoryHelper.GetBinSummarySerialCount(summaries, connection)
                                    .ConfigureAwait(false);

                            // Bin summaries are refreshed first, then zone, then warehouse
                            // summaries. Each level is derived from the one below it, so the order
                            // matters. Each log list receives its parent id through the
                            // AfterAction configured above.
                            if (inventorySumary.BinSummaryList.Any())
                            {
                                // AlsoBulkMerge runs after the parent merge, so the hook has
                                // already set each log row's BinSummaryId.
                                context.BulkMerge(inventorySumary.BinSummaryList)
                                    .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                            }

                            inventorySumary.ZoneSummaryList =
                                await InventoryHelper.GetZoneSumaryFromBinSummary(summaries, connection)
                                    .ConfigureAwait(false);

                            if (inventorySumary.ZoneSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.ZoneSummaryList)
                                    .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                            }

                            inventorySumary.WarehouseSummaryList =
                                await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaries, connection)
                                    .ConfigureAwait(false);

                            if (inventorySumary.WarehouseSummaryList.Any())
                            {
                                context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                    .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogUpdateSummaryException(e, summaries.Distinct().ToList());
                        // The exception is logged with the summary keys and then rethrown, so the
                        // scope is not completed and all writes roll back.
                        throw;
                    }
                    #endregion                    

                    #region Update Transaction
                    // Transactions are written after the summaries, so a rethrown summary failure
                    // means no transaction is recorded. The call receives ITEM_OUTBOUND as the
                    // batch type, while each entry keeps its own type.
                    if (transactions.Count > 0)
                    {
                        // The timestamp to the millisecond is used as the batch reference for
                        // every transaction recorded in this call.
                        await InventoryHelper.UpdateSerialTransactionWithConnAsync(DateTime.Now.ToString(@"yyyyMMddHHmmssfff"), transactions, userId, userName, ipAddress, compId, JsonDataClass.TransactionType.ITEM_OUTBOUND, connection);
                    }
                    #endregion
   
                    #region Integration

                    if (company.EnableIntegration)
                    {
                        // This task is awaited, so it finishes before the scope is completed and
                        // while the connection is still open. It reads pckorders as reloaded above
                        // and uses the same connection. An exception thrown inside it reaches the
                        // caller.
                        await Task.Run(async () =>
                        {
                            // One caller instance is used for every amendment posted in this call.
                            var wmsApi = new ExternalApiCaller();
                            var sbmitems = new List<DorvanixScanningAmendmentJson>();

                            // Each reloaded picking becomes one amendment, including pickings
                            // loaded only because a scanned serial named them.
                            foreach (var order in pckorders)
                            {
                                // ScannedDate is the time of posting, not the time of the scans.
                                var sbm = new DorvanixScanningAmendmentJson
                                {
                                    WarehouseId = requestBody.WarehouseId,
                                    DocType = order.DocType,
                                    OrderNumber = order.RefNo,
                                    ScannedDate = DateTime.Now
                                };
                                
                                // Serials are grouped by Container, so serials with a null
                                // container form their own group. That group is sent with an empty
                                // CartonID instead of null.
                                var cartons = order.a_picking_detail.SelectMany(x => x.a_picking_serial).GroupBy(x => x.Container).ToList();

                                foreach (var carton in cartons)
                                {
                                    // Within a carton, serials are grouped by order detail, giving
                                    // one amendment line per carton and order line.
                                    var skus = carton.GroupBy(p => p.a_picking_detail.OrderDetailId).ToList();

                                    foreach (var serial in skus)
                                    {
                                        // ScannedQty counts only active rows. For example, a
                                        // carton with 3 rows for one line, one of them
                                        // deactivated, reports 2. Sku and UOM codes are looked up
                                        // for each line.
                                        sbm.Details.Add(new DorvanixScanningAmendmentDetailJson()
                                        {
                                            OrderLineNumber = order.a_picking_detail.FirstOrDefault(x => x.OrderDetailId == serial.Key).a_order_detail.LineNo.ToString(),
                                            Sku = StandardHelper.GetItemMaster(order.a_picking_detail.FirstOrDefault(x => x.OrderDetailId == serial.Key).a_order_detail.ItemMasterId).Code,
                                            UOM = StandardHelper.GetItemUom(order.a_picking_detail.FirstOrDefault(x => x.OrderDetailId == serial.Key).a_order_detail.ItemUomId).Code,
                                            ScannedQty = serial.Where(x => x.IsActive).Count(),
                                            CartonID = string.IsNullOrEmpty(carton.Key) ? "" : carton.Key
                                        });
                                    }
                                }

                                sbmitems.Add(sbm);
                            }

                            // Amendments are posted one at a time in picking order. An exception
                            // stops the remaining posts and reaches the caller through the await,
                            // leaving the scope uncompleted.
                            if (sbmitems.Count > 0)
                            {
                                foreach (var sbmitem in sbmitems)
                                {
                                    // Each post receives the shared connection, compId and userId
                                    // along with the amendment.
                                    await wmsApi.PostScanningAmendment(connection, compId, userId, sbmitem);
                                }
                            }
                        }).ConfigureAwait(false);
                    }
                    #endregion
                    #endregion

                    // Completing the scope only on this path means an empty picking result leaves
                    // the ambient transaction uncompleted, so everything written above is rolled
                    // back when the scope disposes, yet the method still returns true.
                    scope.Complete();
                }
            }

            // This is reached only when no exception was thrown.
            return true;
        }
    }
}
