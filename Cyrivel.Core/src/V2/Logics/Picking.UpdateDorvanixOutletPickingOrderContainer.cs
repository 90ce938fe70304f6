/*
 * Applies a carton amendment to one or more picking orders inside one new transaction and returns
 * true once it finishes. It loads the requested picking and every picking named by a request
 * serial, along with their sales orders and delivery orders. It then deactivates picking serials
 * that the request drops or moves from another carton, adds picking serials for new scans to
 * existing lines or to new order lines, recounts line quantities and bulk-merges the whole graph.
 * Next it builds inventory transactions and summary keys from the scanned item serials, moves
 * those serials and any carton row between staging bins, recounts carton quantities and reloads
 * the pickings. Summaries and the transaction log are written on the same connection before the
 * scope completes, and when the company has integration enabled the reloaded pickings are posted
 * to an external API on a background task.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JsonDataClass;
using Z.Dapper.Plus;
using Newtonsoft.Json;
using System.Data.Common;
using JsonDataClass.Dorvanix.V2;
using System.Transactions;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.SAP;
using System.Runtime.CompilerServices;
using System.Data;
using System.Diagnostics;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// requestBody.OrderId is matched against PickingId throughout, not against a sales order
        /// id, and so is each serial's OrderId. userName and ipAddress are used only by the
        /// transaction log call near the end. compId selects the company and is passed to that log
        /// call and to the external posting. Every failure surfaces as an exception thrown before
        /// scope.Complete, so all database work done here rolls back together. No path returns
        /// false.
        /// </summary>
        public static async Task<bool> UpdateDorvanixOutletPickingOrderContainer(JsonOutboundCartonAmendPosting requestBody, int userId, string userName, string ipAddress, int compId)
        {
            // The logger is used only in the catch around the summary updates, where it records
            // the failing summary keys before the exception is rethrown.
            var logger = new LogHelper
            {
                Controller = "Picking",
                Action = "UpdateDorvanixOutletPickingOrderContainer",
                Username = AclHelper.GetUserName(userId)
            };

            // A one-minute timeout covers every query, bulk merge and helper call made below on
            // the shared connection. If that much time passes, the scope aborts and nothing
            // written here is kept. ReadCommitted lets the reads see only committed rows from
            // other sessions.
            TransactionOptions _options = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
            };

            // RequiresNew starts a separate transaction even when the caller already has an
            // ambient one, so this method commits or rolls back on its own. The async flow option
            // is required because the method awaits many calls inside the scope, and without it
            // the ambient transaction would not follow the continuations across threads.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, _options, TransactionScopeAsyncFlowOption.Enabled))
            {
                // This single connection is shared by every Dapper query, every Dapper Plus bulk
                // operation and every helper call below, so all of them enlist in the scope's
                // transaction. It is disposed when the method leaves this block, which is why the
                // background posting opens a connection of its own.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The mappings set up in this region belong to this context. They apply to
                    // bulk calls made through context, not to bulk calls made straight on
                    // connection.
                    using (var context = new DapperPlusContext(connection))
                    {
                        #region context

                        // Identity makes Dapper Plus write the generated PickingSerialId back onto
                        // each inserted object. The handler then copies that id onto the object's
                        // delivery-order serials, so they carry the right foreign key when the
                        // merge chain writes them afterwards.
                        context.Entity<a_picking_serial>()
                            .Identity(x => x.PickingSerialId)
                            .AfterAction((ActionType, x) =>
                            {
                                // The key is copied only for insert and update action kinds.
                                // ToList copies the child collection before ForEach runs over it.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                {
                                    x.a_delivery_order_serial.ToList().ForEach(s =>
                                    {
                                        s.PickingSerialId = x.PickingSerialId;
                                    });
                                }
                            });

                        // After a delivery order detail is written, its id is copied to its
                        // delivery-order serials. For new lines those serials are the same objects
                        // held by the new picking serials, so this handler supplies one of their
                        // two foreign keys.
                        context.Entity<a_delivery_order_detail>()
                            .Identity(x => x.DeliveryOrderDetailId)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                {
                                    x.a_delivery_order_serial.ToList().ForEach(s =>
                                    {
                                        s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
                                    });
                                }
                            });

                        // Copies each written PickingDetailId down to the detail's picking
                        // serials. New picking serials added to new lines have no PickingDetailId
                        // of their own until this runs.
                        context.Entity<a_picking_detail>()
                            .Identity(x => x.PickingDetailId)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                {
                                    x.a_picking_serial.ToList().ForEach(s =>
                                    {
                                        s.PickingDetailId = x.PickingDetailId;
                                    });
                                }
                            });

                        // Copies each written OrderDetailId to the picking details linked through
                        // a_picking_detail. A new line only has such a link because the new
                        // picking detail is added to its order detail's collection when the line
                        // is built.
                        context.Entity<a_order_detail>()
                            .Identity(x => x.OrderDetailId)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                {
                                    x.a_picking_detail.ToList().ForEach(s =>
                                    {
                                        s.OrderDetailId = x.OrderDetailId;
                                    });
                                }
                            });

                        // Identity is what fills ItemSerialId on a newly inserted carton row. The
                        // carton update further down needs that value as ParentSerialId straight
                        // after the merge.
                        context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);

                        // The summary log tables are mapped to explicit table names. Their parent
                        // summary mappings copy the parent id into them before they are merged.
                        context.Entity<a_warehouse_summary_log>()
                            .Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);

                        // Ignore stops the log collection from being treated as a column of the
                        // summary table. The handler stamps WarehouseSummaryId onto each log row,
                        // and AlsoBulkMerge in the summary region then writes those log rows.
                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s =>
                                    {
                                        s.WarehouseSummaryId = x.WarehouseSummaryId;
                                    });
                                }
                            });

                        context.Entity<a_zone_summary_log>()
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);

                        // Works the same way as the warehouse summary mapping, one level down:
                        // ZoneSummaryId is copied onto the zone log rows.
                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s =>
                                    {
                                        s.ZoneSummaryId = x.ZoneSummaryId;
                                    });
                                }
                            });

                        context.Entity<a_bin_summary_log>()
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);

                        // Works the same way for bins: BinSummaryId is copied onto each bin log
                        // row before that row is merged.
                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s =>
                                    {
                                        s.BinSummaryId = x.BinSummaryId;
                                    });
                                }
                            });
                        #endregion
                        // This list holds active picking serials in the compared set that the
                        // request no longer lists as existing scans. They are deactivated, and the
                        // matching item serials are later sent back to receiving staging with a
                        // cancel transaction.
                        var unpickedSerials = new List<a_picking_serial>();
                        // This list holds active picking serials whose item serial the request
                        // scans again as new with a nonzero OrderSerialId. The old picking serial
                        // is deactivated, and the old carton's quantity is recounted later.
                        var differentCartonSerials = new List<a_picking_serial>();
                        // Two bins are looked up here. receivingStagingBin takes new carton rows
                        // and cancelled picks, and issuanceStagingBin is where each newly scanned
                        // serial is moved. Both are used by reference, with their zone loaded, in
                        // transactions and summaries.
                        a_bin receivingStagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, true, false, false);
                        a_bin issuanceStagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, false, false, true);

                        // This stays null until the first load. Reloading after the writes
                        // replaces it, and the background posting reads that reloaded graph.
                        List<a_picking> pckorders = null;
                        // Transactions collect from several branches and are written in one call
                        // to the transaction log near the end. Nothing is logged when the list
                        // stays empty.
                        var transactions = new List<TransactionModel>();
                        // Each entry names an item master, a UOM and a bin whose stock summary is
                        // recomputed at the end. Duplicates can occur, because several branches
                        // add entries for the same staging bin.
                        var summaries = new List<SummaryModelSimple>();
                        // This list holds the item serial rows found for the request's new
                        // serials. Its Count, not the request count, sets or increases the carton
                        // quantity.
                        var result = new List<a_item_serial>();

                        // Both unpicked and different-carton picking serials are gathered here. A
                        // serial found in both lists is simply deactivated twice with the same
                        // values.
                        List<a_picking_serial> deactivateSerials = new List<a_picking_serial>();
                        List<a_picking_serial> diffOrder = new List<a_picking_serial>();

                        // The company record is used only to decide whether the external posting
                        // runs.
                        var company = StandardHelper.GetCompany(compId);
                        string query;

                        #region query
                        {
                            // The IsActive filter sits in the LEFT JOIN rather than in WHERE. That
                            // way a detail with no active serial still returns one row, with null
                            // serial columns, instead of being dropped. Pickings with no detail
                            // rows at all are dropped by the INNER JOIN.
                            query = @"
                                        SELECT *
                                        FROM a_picking pck
                                        INNER JOIN a_picking_detail pckdtl
                                            ON pckdtl.PickingId = pck.PickingId
                                        LEFT JOIN a_picking_serial pckserial
                                            ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                            AND pckserial.IsActive
                                        WHERE pck.PickingId IN @Orders
                                    ";

                            // Dapper builds new objects for each row, so every returned a_picking
                            // has one detail and at most one serial and is merged below. Orders is
                            // the distinct union of each serial's OrderId and requestBody.OrderId,
                            // and Dapper expands it into the IN list. For example, serials with
                            // OrderId 5, 5 and 9 plus OrderId 5 give {5, 9}.
                            var res = await connection.QueryAsync(query, new[]
                                {
                                    typeof(a_picking),
                                    typeof(a_picking_detail),
                                    typeof(a_picking_serial)
                                },
                                (objects) =>
                                {
                                    var header = (a_picking)objects[0];
                                    var detail = (a_picking_detail)objects[1];
                                    var serial = (a_picking_serial)objects[2];

                                    a_picking model = header;

                                    detail.a_picking = header;

                                    // The serial part is null on rows where the LEFT JOIN found no
                                    // active serial. Such a detail keeps an empty collection.
                                    if (serial != null)
                                    {
                                        serial.a_picking_detail = detail;
                                        detail.a_picking_serial.Add(serial);
                                    }

                                    header.a_picking_detail.Add(detail);
                                    return model;
                                },
                                new
                                {
                                    Orders = new[] { requestBody.Serials.Select(s => s.OrderId), new List<long>() { requestBody.OrderId } }.SelectMany(s => s).Distinct()
                                },
                                splitOn: "PickingDetailId, PickingSerialId").ConfigureAwait(false);

                            pckorders = res.ToList();

                            if (pckorders != null)
                            {
                                // Rows are grouped by PickingId and then by PickingDetailId, and
                                // the first instance of each is kept. For example, picking 7 with
                                // detail 70 holding serials 700 and 701 and detail 71 holding none
                                // arrives as three rows. It merges into one picking with detail 70
                                // [700, 701] and detail 71 [].
                                pckorders = pckorders.GroupBy(x => x.PickingId)
                                                     .Select(g =>
                                                     {
                                                         var mod = g.First();

                                                         // Single always holds here, because each row object
                                                         // was built with exactly one detail.
                                                         mod.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).GroupBy(a => a.PickingDetailId)
                                                                                 .Select(v =>
                                                                                 {
                                                                                     var detail = v.First();

                                                                                     // A detail's first row holds a serial only if every
                                                                                     // row of that detail does, since the LEFT JOIN gives
                                                                                     // a single null row only when nothing matched. The
                                                                                     // inner Single is therefore safe, and details with
                                                                                     // no serial keep their empty list.
                                                                                     if (detail.a_picking_serial.Count > 0)
                                                                                     {
                                                                                         detail.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                                                                     }

                                                                                     return detail;
                                                                                 }).ToList();

                                                         return mod;
                                                     }).ToList();

                                // Loads the sales orders behind the loaded pickings, each with its
                                // lines. The INNER JOIN leaves out orders that have no lines.
                                query = @"
                                        SELECT *
                                        FROM a_order ord
                                        INNER JOIN a_order_detail orddtl
                                            ON orddtl.OrderId = ord.OrderId
                                        WHERE ord.OrderId IN @Orders
                                    ";

                                // Each row again yields its own header with one line, and the rows
                                // are merged by OrderId below.
                                var orders = await connection.QueryAsync(query, new[]
                                {
                                    typeof(a_order),
                                    typeof(a_order_detail)
                                },
                                (objects) =>
                                {
                                    var header = (a_order)objects[0];
                                    var detail = (a_order_detail)objects[1];

                                    a_order model = header;

                                    detail.a_order = header;
                                    header.a_order_detail.Add(detail);

                                    return model;
                                },
                                new
                                {
                                    Orders = pckorders.Select(x => x.OrderId)
                                },
                                splitOn: "OrderDetailId").ConfigureAwait(false);

                                var ords = orders.ToList();

                                // For each OrderId, the first header is kept and every row's
                                // single line is gathered into it.
                                ords = ords.GroupBy(x => x.OrderId).Select(g =>
                                {
                                    var model = g.First();

                                    model.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList();

                                    return model;
                                }).ToList();

                                // Loads the delivery orders raised for the same sales orders, each
                                // with its detail lines, as a flat row set that is merged by
                                // DeliveryOrderId below.
                                query = @"
                                        SELECT *
                                        FROM a_delivery_order dlvord
                                        INNER JOIN a_delivery_order_detail dlvdtl
                                            ON dlvord.DeliveryOrderId = dlvdtl.DeliveryOrderId
                                        WHERE dlvord.OrderId IN @Orders
                                    ";

                                var deliveryOrders = await connection.QueryAsync(query, new[]
                                {
                                    typeof(a_delivery_order),
                                    typeof(a_delivery_order_detail)
                                },
                                (objects) =>
                                {
                                    var header = (a_delivery_order)objects[0];
                                    var detail = (a_delivery_order_detail)objects[1];

                                    a_delivery_order model = header;

                                    detail.a_delivery_order = header;
                                    header.a_delivery_order_detail.Add(detail);

                                    return model;
                                },
                                new
                                {
                                    Orders = pckorders.Select(x => x.OrderId)
                                },
                                splitOn: "DeliveryOrderDetailId").ConfigureAwait(false);

                                var dodetails = deliveryOrders.ToList();

                                dodetails = dodetails.GroupBy(x => x.DeliveryOrderId).Select(g =>
                                {
                                    var model = g.First();

                                    model.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList();

                                    return model;
                                }).ToList();


                                // Each order is linked to its delivery orders and pickings. Later
                                // steps walk from a picking to its order and on to the delivery
                                // order details through these links.
                                foreach (var order in ords)
                                {
                                    order.a_delivery_order = dodetails.Where(x => x.OrderId == order.OrderId).ToList();

                                    order.a_picking = pckorders.Where(x => x.OrderId == order.OrderId).ToList();
                                }


                                // Each picking is linked to its order, and each picking detail to
                                // its order line by OrderDetailId. The code assumes every
                                // picking's order came back from the order query, because the
                                // order is dereferenced without a null check.
                                foreach (var pckorder in pckorders)
                                {
                                    pckorder.a_order = ords.FirstOrDefault(x => x.OrderId == pckorder.OrderId);

                                    foreach (var detail in pckorder.a_picking_detail)
                                    {
                                        detail.a_order_detail = ords.FirstOrDefault(x => x.OrderId == pckorder.OrderId)
                                                                    .a_order_detail.FirstOrDefault(d => d.OrderDetailId == detail.OrderDetailId);

                                        detail.a_picking = pckorder;
                                    }
                                }
                            }
                        }
                        #endregion

                        // When no picking is found, nothing is written, both lists stay empty and
                        // the scope still completes, so the method returns true. The integration
                        // posting then sends nothing, because it loops over an empty list.
                        if (pckorders != null && pckorders.Count > 0)
                        {
                            // With a ContainerId, the compared set is every active serial in that
                            // container across all loaded pickings. Without one, it is every
                            // active serial of the requested picking. Inactive serials never
                            // appear, because the load filters them out.
                            if (!string.IsNullOrEmpty(requestBody.ContainerId))
                            {
                                diffOrder = pckorders.SelectMany(x => x.a_picking_detail)
                                                      .SelectMany(x => x.a_picking_serial)
                                                      .Where(x => x.Container == requestBody.ContainerId)
                                                      .ToList();
                            }
                            else
                            {
                                // This assumes the requested picking was loaded. It is in the
                                // Orders set, but it drops out if it has no detail rows.
                                diffOrder = pckorders.FirstOrDefault(x => x.PickingId == requestBody.OrderId)
                                                      .a_picking_detail
                                                      .SelectMany(x => x.a_picking_serial).ToList();
                            }

                            // When the compared set is empty, neither the unpicked check nor the
                            // different-carton check runs, so no picking serial is deactivated.
                            if (diffOrder.Count > 0)
                            {
                                // A serial counts as unpicked when no existing (non-new) request
                                // serial has its ItemSerialId. For example, container C holds item
                                // serials 11, 12 and 13, and the request lists 11 and 13 as
                                // existing, so 12 is unpicked.
                                unpickedSerials = diffOrder.Where(x => x.IsActive
                                                            && !requestBody.Serials.Where(a => !a.IsNew)
                                                                             .Any(y => y.ItemSerialId == (ulong)x.ItemSerialId)).ToList();

                                if (unpickedSerials.Count() > 0)
                                {
                                    deactivateSerials.AddRange(unpickedSerials);
                                }

                                if (requestBody.Serials.Count > 0)
                                {
                                    #region diffCarton
                                    // This search spans all loaded pickings, not just the compared
                                    // set. For example, item serial 20 is active in container D
                                    // and the request sends 20 as new with OrderSerialId 55. Its
                                    // old picking serial is then collected here and deactivated
                                    // below.
                                    differentCartonSerials = pckorders.SelectMany(o => o.a_picking_detail)
                                                            .SelectMany(x => x.a_picking_serial)
                                                            .Where(x => x.IsActive
                                                                        && requestBody.Serials.Where(a => a.IsNew && a.OrderSerialId != 0)
                                                                                              .Any(y => y.ItemSerialId == (ulong)x.ItemSerialId))
                                                                                              .ToList();
                                #endregion

                                    if (differentCartonSerials.Count() > 0)
                                    {
                                        deactivateSerials.AddRange(differentCartonSerials);
                                    }
                                }

                                #region deactivate
                                if (deactivateSerials.Count > 0)
                                {
                                    foreach (var serial in deactivateSerials)
                                    {
                                        // The lookup by PickingSerialId finds the loaded object
                                        // that both lists already point to. Its flags change in
                                        // memory, and the bulk merge below writes them.
                                        var db = pckorders.SelectMany(x => x.a_picking_detail)
                                                          .SelectMany(x => x.a_picking_serial)
                                                          .FirstOrDefault(x => x.PickingSerialId == serial.PickingSerialId);

                                        if (db != null)
                                        {
                                            db.IsActive = false;
                                            db.DeactivatedBy = userId;
                                            db.DeactivatedDate = DateTime.Now;
                                        }
                                    }
                                }
                                #endregion
                            }

                            #region new order
                            // A new serial with a positive DetailId joins an existing picking
                            // line, and one with a negative DetailId starts a new line. A new
                            // serial with DetailId 0 is in neither list, so it gets no picking
                            // serial, though its item serial is still moved and logged below.
                            var outOfOrderList = requestBody.Serials.Where(x => x.IsNew && x.DetailId > 0);
                            var newOrderList = requestBody.Serials.Where(x => x.IsNew && x.DetailId < 0);
                            if (outOfOrderList.Count() > 0)
                            {
                                foreach (var serial in outOfOrderList)
                                {
                                    // The line is looked up across every loaded picking. A
                                    // DetailId that matches none of them is skipped without error.
                                    var item = pckorders.SelectMany(x => x.a_picking_detail)
                                                        .FirstOrDefault(x => x.PickingDetailId == serial.DetailId);

                                    if (item != null)
                                    {
                                        // The delivery order detail of the line's item is used.
                                        // This throws when the order has no matching delivery
                                        // order detail.
                                        var delOrderDtl = item.a_picking.a_order.a_delivery_order.SelectMany(d => d.a_delivery_order_detail).FirstOrDefault(d => d.ItemMasterId == item.a_order_detail.ItemMasterId);

                                        // PickingDetailId is set directly because the line already
                                        // exists. Container stays null when the request has no
                                        // ContainerId, so such serials fall into a null-key carton
                                        // group in the posting payload.
                                        a_picking_serial pckSerial = new a_picking_serial()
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

                                        // The delivery-order serial gets its detail id now.
                                        // PickingSerialId is filled by the picking serial's
                                        // handler when the merge chain inserts the parent.
                                        pckSerial.a_delivery_order_serial.Add(new a_delivery_order_serial()
                                        {
                                            a_picking_serial = pckSerial,
                                            DeliveryOrderDetailId = delOrderDtl.DeliveryOrderDetailId,
                                            LastSyncedDate = DateTime.Now
                                        });

                                        // Adding the serial to the loaded line makes the merge
                                        // chain insert it and lets the recount below include it in
                                        // the line quantity.
                                        item.a_picking_serial.Add(pckSerial);
                                    }
                                }
                            }

                            // New lines are added only to the requested picking. If that picking
                            // was not loaded, the negative-DetailId serials get no picking rows.
                            if (newOrderList.Count() > 0)
                            {
                                var order = pckorders.FirstOrDefault(x => x.PickingId == requestBody.OrderId);

                                if (order != null)
                                {
                                    // New line numbers continue from the LineNo of the last detail
                                    // in the loaded list. For example, if that LineNo is 4 and two
                                    // item/UOM groups are scanned, the new lines get 5 and 6.
                                    int lastSku = order.a_picking_detail.LastOrDefault().a_order_detail.LineNo;

                                    // Serials are grouped by item master and UOM, so one new line
                                    // is built per pair. Each scanned serial becomes one
                                    // JsonOrderSerial with BaseQty 1.
                                    var skuList = newOrderList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                                              .Select(d =>
                                                              {
                                                                  return new JsonSKU
                                                                  {
                                                                      ItemMasterId = d.FirstOrDefault().ItemMasterId,
                                                                      ItemUomId = d.FirstOrDefault().ItemUomId,
                                                                      OrderSerialList = d.Select(x => new JsonOrderSerial()
                                                                      {
                                                                          ItemSerialId = x.ItemSerialId,
                                                                          ItemMasterId = x.ItemMasterId,
                                                                          ItemUomId = x.ItemUomId,
                                                                          BaseQty = 1
                                                                      }).ToList()
                                                                  };
                                                              }).ToList();

                                    if (skuList.Count > 0)
                                    {
                                        foreach (var sku in skuList)
                                        {
                                            lastSku++;

                                            // Qty, PickedQty and IssuedDOQty all equal the number
                                            // of serials in the group. Three scans of one item/UOM
                                            // give a line of 3. OrderDetailId stays 0 until the
                                            // merge inserts the row.
                                            var details = new a_order_detail
                                            {
                                                ItemMasterId = (int)sku.ItemMasterId,
                                                ItemUomId = (int)sku.ItemUomId,
                                                LineNo = lastSku,
                                                Qty = sku.OrderSerialList.Count,
                                                PickedQty = sku.OrderSerialList.Count,
                                                IssuedDOQty = sku.OrderSerialList.Count,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                UpdatedBy = userId,
                                                UpdatedDate = DateTime.Now,
                                                OrderId = order.OrderId
                                            };

                                            // The new picking line carries the same count and one
                                            // picked, issued picking serial per scan. Its
                                            // PickingDetailId stays 0 until merged, and the
                                            // recount below skips it for that reason.
                                            var pckdetail = new a_picking_detail
                                            {
                                                Qty = sku.OrderSerialList.Count,
                                                PickedQty = sku.OrderSerialList.Count,
                                                IssuedDOQty = sku.OrderSerialList.Count,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                PickingId = order.PickingId,
                                                a_picking_serial = sku.OrderSerialList.Select(x => new a_picking_serial()
                                                {
                                                    ItemSerialId = (long)x.ItemSerialId,
                                                    IsIssuedDO = true,
                                                    Qty = 1,
                                                    IsActive = true,
                                                    IsPicked = true,
                                                    PickedBy = userId,
                                                    PickedDate = DateTime.Now,
                                                    CreatedBy = userId,
                                                    CreatedDate = DateTime.Now,
                                                    IsPickedInvalid = x.IsAcceptInvalid,
                                                    LastSyncedDate = DateTime.Now,
                                                    Container = requestBody.ContainerId
                                                }).ToList(),
                                                UpdatedDate = DateTime.Now,
                                                UpdatedBy = userId,
                                                a_picking = order,
                                                a_order_detail = details,
                                            };

                                            // This link is what lets the order detail's handler
                                            // pass the new OrderDetailId to this picking line
                                            // after the order lines are merged.
                                            details.a_picking_detail.Add(pckdetail);

                                            // Each new picking serial gets a delivery-order serial
                                            // with neither foreign key set. Both keys are filled
                                            // by the handlers as their parents are written.
                                            foreach (var x in pckdetail.a_picking_serial)
                                            {
                                                x.a_delivery_order_serial.Add(new a_delivery_order_serial()
                                                {
                                                    a_picking_serial = x,
                                                    LastSyncedDate = DateTime.Now
                                                });
                                            }

                                            // The new delivery order detail goes on the order's
                                            // first delivery order, so the order needs at least
                                            // one. Its serial list holds the same objects as the
                                            // picking serials' delivery-order serials, so both
                                            // parents' handlers stamp keys onto shared rows.
                                            order.a_order.a_delivery_order.FirstOrDefault().a_delivery_order_detail.Add(new a_delivery_order_detail()
                                            {
                                                ItemMasterId = (int)sku.ItemMasterId,
                                                Qty = sku.OrderSerialList.Count,
                                                a_delivery_order_serial = pckdetail.a_picking_serial.SelectMany(x => x.a_delivery_order_serial).ToList(),
                                                DeliveryOrderId = order.a_order.a_delivery_order.FirstOrDefault().DeliveryOrderId
                                            });

                                            // The new line is added to the picking so the chain
                                            // merges it. Its quantities are kept exactly as set
                                            // above.
                                            order.a_picking_detail.Add(pckdetail);
                                        }
                                    }
                                }
                            }

                            #endregion

                            // Only lines that already exist (PickingDetailId > 0) are recounted.
                            // Qty is the sum over picked, active serials. For example, a line with
                            // three active serials, one deactivated and one out-of-order scan
                            // added, ends at 3.
                            foreach (var o in pckorders.ToList())
                            {
                                foreach (a_picking_detail detail in o.a_picking_detail.Where(x => x.PickingDetailId > 0).ToList())
                                {
                                    decimal qty = detail.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);

                                    detail.Qty = qty;
                                    detail.PickedQty = qty;
                                    detail.IssuedDOQty = qty;

                                    // The order line's PickedQty and IssuedDOQty follow the
                                    // recount, while its own Qty is left as it was.
                                    detail.a_order_detail.PickedQty = qty;
                                    detail.a_order_detail.IssuedDOQty = qty;

                                    // The delivery order detail is found by item master. When two
                                    // lines share an item master, the last line processed sets its
                                    // Qty. A missing delivery order or detail makes this throw.
                                    o.a_order.a_delivery_order.FirstOrDefault(dlv => dlv.OrderId == detail.a_order_detail.OrderId)
                                                              .a_delivery_order_detail.FirstOrDefault(d => d.ItemMasterId == detail.a_order_detail.ItemMasterId).Qty = qty;

                                    // A line left with no picked serial is deactivated, together
                                    // with its order line, but the rows stay in the graph so the
                                    // merge writes the new flags.
                                    if (qty == 0)
                                    {
                                        detail.IsActive = false;
                                        detail.DeactivatedBy = userId;
                                        detail.DeactivatedDate = DateTime.Now;

                                        detail.a_order_detail.IsActive = false;
                                        detail.a_order_detail.DeactivatedBy = userId;
                                        detail.a_order_detail.DeactivatedDate = DateTime.Now;
                                    }
                                }
                            }

                            // Order lines are merged first, then delivery order details, then
                            // pickings, their lines, their serials and the delivery-order serials.
                            // This puts each parent ahead of its children, which the key-copying
                            // handlers depend on. Rows with id 0 are inserted and the rest are
                            // updated.
                            context.BulkMerge(pckorders.SelectMany(x => x.a_picking_detail).Select(x => x.a_order_detail))
                                .BulkMerge(pckorders.Select(x => x.a_order).SelectMany(o => o.a_delivery_order).SelectMany(dd => dd.a_delivery_order_detail))
                                .BulkMerge(pckorders)
                                .ThenBulkMerge(order => order.SelectMany(x => x.a_picking_detail))
                                .ThenBulkMerge(detail => detail.SelectMany(x => x.a_picking_serial))
                                .ThenBulkMerge(ps => ps.SelectMany(x => x.a_delivery_order_serial));


                            // The requested picking supplies RefNo for transaction remarks and the
                            // warehouse used to find unpicked serials.
                            var mainorder = pckorders.FirstOrDefault(x => x.PickingId == requestBody.OrderId);

                            if (requestBody.Serials.Count > 0)
                            {
                                // Item-serial moves, transactions and carton handling below apply
                                // only to new scans.
                                if (requestBody.Serials.Where(i => i.IsNew).Count() > 0)
                                {
                                    // The INNER JOINs drop any serial whose bin, zone or warehouse
                                    // row is missing, so result can be shorter than the request's
                                    // new list.
                                    query =
                                            @"
                                            SELECT * 
                                            FROM a_item_serial a 
                                            INNER JOIN a_bin b 
                                                ON a.BinId = b.BinId 
                                            INNER JOIN a_zone c 
                                                ON b.ZoneId = c.ZoneId
                                            INNER JOIN a_warehouse d 
                                                ON c.warehouseid = d.warehouseid
                                            WHERE ItemSerialId in @Serials";

                                    // These rows are read before the serial rows are updated
                                    // below, so BinId and the status flags still describe where
                                    // each serial came from.
                                    result = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_serial>(query, (header, bin, zone, warehouse) =>
                                                {
                                                    header.a_bin = bin;
                                                    bin.a_zone = zone;
                                                    zone.a_warehouse = warehouse;
                                                    return header;
                                                },
                                                new
                                                {
                                                    Serials = requestBody.Serials.Where(i => i.IsNew).Select(x => x.ItemSerialId)
                                                },
                                                splitOn: "BinId, ZoneId, WarehouseId").ToList();

                                    if (result != null && result.Count > 0)
                                    {
                                        #region activate from staging
                                        // This list holds serials located in a different
                                        // warehouse from the request.
                                        var fromOtherWarehouse = result.Where(x => x.a_bin.a_zone.WarehouseId != requestBody.WarehouseId).ToList();
                                        // The first and third clauses are covered by the second,
                                        // so a serial in the request's warehouse is taken exactly
                                        // when it is not received, outside transit, unissued and
                                        // unsold. For example, a serial with IsSold true is taken,
                                        // while one that is plain received stock is not.
                                        var transitItem = result.Where(x => (x.a_bin.a_zone.WarehouseId == requestBody.WarehouseId &&
                                                                            ((x.IsMissing && x.IsTransferTransit) ||
                                                                            !(!x.IsTransferTransit && !x.IsIssued && x.IsReceived && !x.IsSold) ||
                                                                            (x.IsActive && !x.IsReceived && !x.IsTransferTransit))
                                                                            )).ToList();

                                        // Serials from another warehouse can get an out-of-source
                                        // and an into-this-warehouse pair, an inbound entry only,
                                        // or both, depending on their flags.
                                        if (fromOtherWarehouse.Count > 0)
                                        {
                                            // The && operators bind tighter than ||. A serial is
                                            // taken when it is plain received stock that is not
                                            // picked or missing, when it is missing and not in
                                            // transit, or when it is picked, not in transit and
                                            // not issued.
                                            var issueOutSerials = fromOtherWarehouse.Where(x => x.IsReceived && !x.IsPicked && !x.IsSold && !x.IsIssued && !x.IsMissing && !x.IsTransferTransit ||
                                                                           x.IsMissing && !x.IsTransferTransit || x.IsPicked && !x.IsTransferTransit && !x.IsIssued);

                                            // This is the same flag test as the one used for
                                            // transit items, applied to serials from other
                                            // warehouses.
                                            var inOutboundOnlySerials = fromOtherWarehouse.Where(x => x.IsMissing && x.IsTransferTransit ||
                                                                                  !(!x.IsTransferTransit && !x.IsIssued && x.IsReceived && !x.IsSold) ||
                                                                                  (x.IsActive && !x.IsReceived && !x.IsTransferTransit));

                                            if (issueOutSerials.Count() > 0)
                                            {
                                                // The issuance-out entry removes one unit from the
                                                // source warehouse toward issuance staging. Its
                                                // TransactionId is the first loaded picking serial
                                                // with the same item serial, which after the merge
                                                // may be a newly inserted row.
                                                transactions.AddRange(issueOutSerials.Select(y => new TransactionModel()
                                                {
                                                    ItemSerialId = y.ItemSerialId,
                                                    ItemMasterId = y.ItemMasterId.Value,
                                                    TransactionId = pckorders.SelectMany(s => s.a_picking_detail).SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                                                    Qty = -1,
                                                    IsPickingSerial = true,
                                                    TransactionType = TransactionType.INVENTORY_OUT_OUTBOUND_ISSUANCE,
                                                    WarehouseId = y.a_bin.a_zone.WarehouseId,
                                                    OriginBin = y.BinId,
                                                    DestinationBin = issuanceStagingBin.BinId,
                                                    OriginZone = y.a_bin.ZoneId,
                                                    DestinationZone = issuanceStagingBin.ZoneId,
                                                    OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                                    DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId,
                                                    Remark = mainorder.RefNo
                                                }));

                                                // The matching +1 entry books the same serial into
                                                // the request's warehouse, so a cross-warehouse pick
                                                // appears as an out and an in.
                                                transactions.AddRange(issueOutSerials.Select(y => new TransactionModel()
                                                {
                                                    ItemSerialId = y.ItemSerialId,
                                                    ItemMasterId = y.ItemMasterId.Value,
                                                    TransactionId = pckorders.SelectMany(s => s.a_picking_detail).SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                                                    Qty = 1,
                                                    IsPickingSerial = true,
                                                    TransactionType = TransactionType.INVENTORY_IN_OUTBOUND,
                                                    WarehouseId = requestBody.WarehouseId,
                                                    OriginBin = y.BinId,
                                                    DestinationBin = issuanceStagingBin.BinId,
                                                    OriginZone = y.a_bin.ZoneId,
                                                    DestinationZone = issuanceStagingBin.ZoneId,
                                                    OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                                    DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId,
                                                    Remark = mainorder.RefNo
                                                }));
                                            }

                                            if (inOutboundOnlySerials.Count() > 0)
                                            {
                                                // These serials get only the inbound entry, with no
                                                // issuance-out from the source warehouse.
                                                transactions.AddRange(inOutboundOnlySerials.Select(y => new TransactionModel()
                                                {
                                                    ItemSerialId = y.ItemSerialId,
                                                    ItemMasterId = y.ItemMasterId.Value,
                                                    TransactionId = pckorders.SelectMany(s => s.a_picking_detail).SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                                                    Qty = 1,
                                                    IsPickingSerial = true,
                                                    TransactionType = TransactionType.INVENTORY_IN_OUTBOUND,
                                                    WarehouseId = requestBody.WarehouseId,
                                                    OriginBin = y.BinId,
                                                    DestinationBin = issuanceStagingBin.BinId,
                                                    OriginZone = y.a_bin.ZoneId,
                                                    DestinationZone = issuanceStagingBin.ZoneId,
                                                    OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                                    DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId,
                                                    Remark = mainorder.RefNo
                                                }));
                                            }
                                        }

                                        if (transitItem.Count() > 0)
                                        {
                                            // Unlike the cross-warehouse entries, Qty here is the
                                            // serial row's own Qty rather than 1.
                                            transactions.AddRange(transitItem.Select(y => new TransactionModel()
                                            {
                                                ItemSerialId = y.ItemSerialId,
                                                ItemMasterId = y.ItemMasterId.Value,
                                                TransactionId = pckorders.SelectMany(s => s.a_picking_detail).SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                                                Qty = y.Qty,
                                                IsPickingSerial = true,
                                                TransactionType = TransactionType.INVENTORY_IN_OUTBOUND,
                                                WarehouseId = requestBody.WarehouseId,
                                                OriginBin = y.BinId,
                                                DestinationBin = issuanceStagingBin.BinId,
                                                OriginZone = y.a_bin.ZoneId,
                                                DestinationZone = issuanceStagingBin.ZoneId,
                                                OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                                DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId,
                                                Remark = mainorder.RefNo
                                            }));
                                        }

                                        // Every found serial gets an outbound entry of 1, whatever
                                        // it got above. Plain stock in the request's warehouse
                                        // gets only this entry, while a transit serial gets an
                                        // inbound entry followed by this one.
                                        transactions.AddRange(result.Select(y => new TransactionModel()
                                        {
                                            ItemSerialId = y.ItemSerialId,
                                            ItemMasterId = y.ItemMasterId.Value,
                                            TransactionId = pckorders.SelectMany(s => s.a_picking_detail).SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                                            Qty = 1,
                                            IsPickingSerial = true,
                                            TransactionType = TransactionType.INVENTORY_OUT_OUTBOUND,
                                            WarehouseId = requestBody.WarehouseId,
                                            OriginBin = y.BinId,
                                            DestinationBin = issuanceStagingBin.BinId,
                                            OriginZone = y.a_bin.ZoneId,
                                            DestinationZone = issuanceStagingBin.ZoneId,
                                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                            DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId,
                                            Remark = mainorder.RefNo
                                        }));

                                        // One summary key is built per item, UOM and source bin,
                                        // so the bins the serials leave are recounted.
                                        summaries = result.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.BinId })
                                                          .Select(y => new SummaryModelSimple()
                                                          {
                                                              BinDetail = new BinDetailSimple()
                                                              {
                                                                  BinId = y.FirstOrDefault().a_bin.BinId,
                                                                  ZoneId = y.FirstOrDefault().a_bin.ZoneId,
                                                                  WarehouseId = y.FirstOrDefault().a_bin.a_zone.WarehouseId
                                                              },
                                                              ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                                              ItemUomId = y.FirstOrDefault().ItemUomId.Value
                                                          }).ToList();

                                        // One more key per item and UOM points at the issuance
                                        // staging bin that the serials enter.
                                        summaries.AddRange(result.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                                                 .Select(y => new SummaryModelSimple()
                                                                 {
                                                                     BinDetail = new BinDetailSimple()
                                                                     {
                                                                         BinId = issuanceStagingBin.BinId,
                                                                         ZoneId = issuanceStagingBin.ZoneId,
                                                                         WarehouseId = issuanceStagingBin.a_zone.WarehouseId
                                                                     },
                                                                     ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                                                     ItemUomId = y.FirstOrDefault().ItemUomId.Value
                                                                 }).ToList());



                                        #endregion
                                    }
                                }
                            }

                            #region invalid
                            // Every request serial accepted as invalid is logged, whether new or
                            // existing, against the requested picking's RefNo on the shared
                            // connection.
                            var invalidItem = requestBody.Serials.Where(serial => serial.IsAcceptInvalid).ToList();

                            if (invalidItem != null && invalidItem.Count > 0)
                            {
                                LogHelper.LogDiscrepancy(invalidItem, TransactionType.INVENTORY_OUT_OUTBOUND, requestBody.WarehouseId, userId, "Invalid Item Outbound - ", pckorders.FirstOrDefault(x => x.PickingId == requestBody.OrderId).RefNo, connection);
                            }
                            #endregion

                            if (requestBody.Serials.Count > 0)
                            {
                                if (requestBody.Serials.Where(i => i.IsNew).Count() > 0)
                                {
                                    if (!string.IsNullOrEmpty(requestBody.ContainerId))
                                    {
                                        // The carton is found by Serial alone, without an IsActive
                                        // filter, and the first matching row is taken.
                                        a_item_serial combinedCarton = connection.QueryFirstOrDefault<a_item_serial>(
                                                                        @"
                                                                            SELECT 
                                                                                *
                                                                            FROM
                                                                                a_item_serial
                                                                            WHERE
                                                                                Serial = @Serial
                                                                        ",
                                                                        new
                                                                        {
                                                                            Serial = requestBody.ContainerId
                                                                        });


                                        if (combinedCarton == null)
                                        {
                                            // A new carton row uses the container id as both
                                            // Serial and EncodedEPC. It starts in receiving
                                            // staging with no item master, and its Qty is the
                                            // number of new serials found.
                                            combinedCarton = new a_item_serial()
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
                                            // For example, an existing carton with Qty 5 and three
                                            // new serials found becomes 8. The unpick branch may
                                            // later overwrite this with a recount of its children.
                                            combinedCarton.Qty += result.Count;
                                        }

                                        // The merge inserts or updates the carton row, and the
                                        // identity mapping fills ItemSerialId for a new row before
                                        // it is used as the parent below.
                                        context.BulkMerge(combinedCarton);

                                        // Each new serial is moved to issuance staging, marked
                                        // received and picked, has its missing, transit, issued
                                        // and sold flags cleared, and is placed under the carton.
                                        string query1 =
                                            @"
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
                                            "
                                            ;

                                        await connection.ExecuteAsync(query1,
                                                new
                                                {
                                                    Bin = issuanceStagingBin.BinId,
                                                    Serials = requestBody.Serials.Where(i => i.IsNew).Select(x => x.ItemSerialId),
                                                    CartonSerial = combinedCarton.ItemSerialId
                                                }).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        // Without a container, the new serials get the same move
                                        // and flags but lose any parent carton.
                                        query =
                                            @"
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
                                            "
                                            ;

                                        await connection.ExecuteAsync(query,
                                                new
                                                {
                                                    Bin = issuanceStagingBin.BinId,
                                                    Serials = requestBody.Serials.Where(i => i.IsNew).Select(x => x.ItemSerialId)
                                                }).ConfigureAwait(false);
                                    }
                                }
                            }

                            // Unpicked picking serials were deactivated above. Here their item
                            // serials are released back to staging.
                            if (unpickedSerials.Count > 0)
                            {
                                // Only serials still marked picked and in the requested picking's
                                // warehouse are loaded, so serials already released or held
                                // elsewhere get no cancel entry.
                                query =
                                        @"
                                            SELECT * 
                                            FROM a_item_serial a 
                                            INNER JOIN a_bin b 
                                                ON a.BinId = b.BinId 
                                            INNER JOIN a_zone c 
                                                ON b.ZoneId = c.ZoneId
                                            INNER JOIN a_warehouse d 
                                                ON c.warehouseid = d.warehouseid
                                            WHERE ItemSerialId IN @Serials 
                                                AND IsPicked
                                                AND d.WarehouseId = @Warehouse";

                                var unpickedresult = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_serial>(query, (header, bin, zone, warehouse) =>
                                            {
                                                header.a_bin = bin;
                                                bin.a_zone = zone;
                                                zone.a_warehouse = warehouse;
                                                return header;
                                            },
                                            new
                                            {
                                                Serials = unpickedSerials.Select(x => x.ItemSerialId),
                                                Warehouse = mainorder.WarehouseId
                                            },
                                            splitOn: "BinId, ZoneId, WarehouseId").ToList();

                                if (unpickedresult != null && unpickedresult.Count > 0)
                                {
                                    // The cancel entry keeps origin and destination on the
                                    // serial's current bin. Its TransactionId is the deactivated
                                    // picking serial for that item.
                                    transactions.AddRange(unpickedresult.Select(y => new TransactionModel()
                                    {
                                        ItemSerialId = y.ItemSerialId,
                                        ItemMasterId = y.ItemMasterId.Value,
                                        TransactionId = pckorders.SelectMany(s => s.a_picking_detail).SelectMany(x => x.a_picking_serial).FirstOrDefault(x => !x.IsActive && x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                                        Qty = y.Qty,
                                        IsPickingSerial = true,
                                        TransactionType = TransactionType.INVENTORY_OUT_OUTBOUND_CANCEL,
                                        WarehouseId = requestBody.WarehouseId,
                                        OriginBin = y.BinId,
                                        DestinationBin = y.BinId,
                                        OriginZone = y.a_bin.ZoneId,
                                        DestinationZone = y.a_bin.ZoneId,
                                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                        DestinationWarehouse = y.a_bin.a_zone.WarehouseId
                                    }));

                                    // In memory, each serial moves to receiving staging, is
                                    // unpicked and leaves its carton. BulkUpdate on the connection
                                    // then writes these rows.
                                    foreach (var x in unpickedresult)
                                    {
                                        x.BinId = receivingStagingBin.BinId;
                                        x.IsPicked = false;
                                        x.ParentSerialId = null;
                                    }

                                    connection.BulkUpdate(unpickedresult);


                                    // The recount runs after the detach is written, so the
                                    // released serials are no longer counted. For example, a
                                    // carton with 8 children that loses 2 ends with Qty 6.
                                    if (!string.IsNullOrEmpty(requestBody.ContainerId))
                                    {
                                        // This counts the active item serials whose parent is
                                        // the carton, and that count becomes the carton Qty.
                                        var combinedCarton = await connection.ExecuteScalarAsync<int>(
                                                                        @"SELECT COUNT(*) FROM a_item_serial WHERE IsActive AND ParentSerialId IN (SELECT ItemSerialId FROM a_item_serial WHERE Serial = @Carton AND IsActive)", 
                                                                        new { Carton = requestBody.ContainerId })
                                                                        .ConfigureAwait(false);

                                        // The count is written to every active row whose Serial is
                                        // the container id.
                                        string query2 = @" 
                                                                                 UPDATE a_item_serial 
                                                                                 SET 
                                                                                    Qty = @Qty  
                                                                                 WHERE 
                                                                                    Serial = @Carton
                                                                                    AND IsActive";

                                        await connection.ExecuteAsync(query2, new
                                        {
                                            Carton = requestBody.ContainerId,
                                            Qty = combinedCarton
                                        }).ConfigureAwait(false);
                                    }

                                    #region moved to staging
                                    // The released serials leave issuance staging and enter
                                    // receiving staging, so both bins get a summary key per item
                                    // and UOM.
                                    summaries.AddRange(unpickedresult.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                                                         .Select(y => new SummaryModelSimple()
                                                                         {
                                                                             BinDetail = new BinDetailSimple()
                                                                             {
                                                                                 BinId = issuanceStagingBin.BinId,
                                                                                 ZoneId = issuanceStagingBin.ZoneId,
                                                                                 WarehouseId = issuanceStagingBin.a_zone.WarehouseId
                                                                             },
                                                                             ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                                                             ItemUomId = y.FirstOrDefault().ItemUomId.Value
                                                                         }).ToList());

                                    summaries.AddRange(unpickedresult.GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                                                         .Select(y => new SummaryModelSimple()
                                                                         {
                                                                             BinDetail = new BinDetailSimple()
                                                                             {
                                                                                 BinId = receivingStagingBin.BinId,
                                                                                 ZoneId = receivingStagingBin.ZoneId,
                                                                                 WarehouseId = receivingStagingBin.a_zone.WarehouseId
                                                                             },
                                                                             ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                                                             ItemUomId = y.FirstOrDefault().ItemUomId.Value
                                                                         }).ToList());
                                    #endregion
                                }
                            }

                            if (differentCartonSerials.Count > 0)
                            {
                                // These rows are loaded after the new serials were moved, so BinId
                                // is already the issuance staging bin.
                                query =
                                        @"
                                            SELECT * 
                                            FROM a_item_serial a 
                                            INNER JOIN a_bin b 
                                                ON a.BinId = b.BinId 
                                            INNER JOIN a_zone c 
                                                ON b.ZoneId = c.ZoneId
                                            INNER JOIN a_warehouse d 
                                                ON c.warehouseid = d.warehouseid
                                            WHERE ItemSerialId in @Serials";

                                var unpickedresult = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_serial>(query, (header, bin, zone, warehouse) =>
                                            {
                                                header.a_bin = bin;
                                                bin.a_zone = zone;
                                                zone.a_warehouse = warehouse;
                                                return header;
                                            },
                                            new
                                            {
                                                Serials = differentCartonSerials.Select(x => x.ItemSerialId)
                                            },
                                            splitOn: "BinId, ZoneId, WarehouseId").ToList();

                                if (unpickedresult != null && unpickedresult.Count > 0)
                                {
                                    // Old container ids come from the deactivated picking serials
                                    // and may repeat or be null. A null id matches no row, because
                                    // Serial = NULL is never true in SQL.
                                    var outContainerIds = differentCartonSerials.Select(x => x.Container);

                                    if (outContainerIds != null && outContainerIds.Count() > 0)
                                    {
                                        // Each old carton is recounted after the moved serials
                                        // were re-parented. For example, carton D with 4 children
                                        // that loses item serial 20 becomes 3.
                                        foreach (var cartonId in outContainerIds)
                                        {
                                            // Here the active serials under the old pallet are
                                            // counted. That count becomes the old carton's Qty.
                                            var combinedCarton = await connection.ExecuteScalarAsync<int>(
                                                                                        @"SELECT COUNT(*) FROM a_item_serial WHERE IsActive AND ParentSerialId IN (SELECT ItemSerialId FROM a_item_serial WHERE Serial = @Carton AND IsActive AND IsPallet)", 
                                                                                        new { Carton = cartonId })
                                                                                        .ConfigureAwait(false);

                                            string query2 = @" 
                                                                                 UPDATE a_item_serial 
                                                                                 SET 
                                                                                    Qty = @Qty  
                                                                                 WHERE 
                                                                                    Serial = @Carton
                                                                                    AND IsActive";

                                            await connection.ExecuteAsync(query2, new
                                            {
                                                Carton = cartonId,
                                                Qty = combinedCarton
                                            }).ConfigureAwait(false);
                                        }
                                    }

                                    // DIFF_CARTON entries point at the deactivated picking serial.
                                    // Their origin bin already equals issuance staging, because
                                    // the rows were read after the move.
                                    transactions.AddRange(unpickedresult.Select(y => new TransactionModel()
                                    {
                                        ItemSerialId = y.ItemSerialId,
                                        ItemMasterId = y.ItemMasterId.Value,
                                        TransactionId = pckorders.SelectMany(s => s.a_picking_detail).SelectMany(x => x.a_picking_serial).FirstOrDefault(x => !x.IsActive && x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                                        IsPickingSerial = true,
                                        Qty = y.Qty,
                                        TransactionType = TransactionType.DIFF_CARTON,
                                        WarehouseId = requestBody.WarehouseId,
                                        OriginBin = y.BinId,
                                        DestinationBin = issuanceStagingBin.BinId,
                                        OriginZone = y.a_bin.ZoneId,
                                        DestinationZone = issuanceStagingBin.a_zone.ZoneId,
                                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                        DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId
                                    }));
                                }
                            }

                            // The pickings are reloaded after the writes, so the graph now holds
                            // database ids and only active serials. The integration payload is
                            // built from this graph.
                            query =
                                        @"
                                        SELECT *
                                        FROM a_picking pck
                                        INNER JOIN a_picking_detail pckdtl
                                            ON pckdtl.PickingId = pck.PickingId
                                        LEFT JOIN a_picking_serial pckserial
                                            ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                            AND pckserial.IsActive
                                        WHERE pck.PickingId IN @Orders
                                    ";

                            // The multi-mapping and the Orders set are the same as in the first
                            // load, so the same pickings are read back.
                            var res2 = await connection.QueryAsync(query, new[]
                                {
                                    typeof(a_picking),
                                    typeof(a_picking_detail),
                                    typeof(a_picking_serial)
                                },
                                (objects) =>
                                {
                                    var header = (a_picking)objects[0];
                                    var detail = (a_picking_detail)objects[1];
                                    var serial = (a_picking_serial)objects[2];

                                    a_picking model = header;

                                    detail.a_picking = header;

                                    if (serial != null)
                                    {
                                        serial.a_picking_detail = detail;
                                        detail.a_picking_serial.Add(serial);
                                    }

                                    header.a_picking_detail.Add(detail);
                                    return model;
                                },
                                new
                                {
                                    Orders = new[] { requestBody.Serials.Select(s => s.OrderId), new List<long>() { requestBody.OrderId } }.SelectMany(s => s).Distinct()
                                },
                                splitOn: "PickingDetailId, PickingSerialId").ConfigureAwait(false);

                            pckorders = res2.ToList();

                            if (pckorders != null)
                            {
                                // Rows are merged by picking and by line in the same way,
                                // including the single-row case for lines without an active
                                // serial.
                                pckorders = pckorders.GroupBy(x => x.PickingId)
                                                     .Select(g =>
                                                     {
                                                         var mod = g.First();

                                                         mod.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).GroupBy(a => a.PickingDetailId)
                                                                                 .Select(v =>
                                                                                 {
                                                                                     var detail = v.First();

                                                                                     if (detail.a_picking_serial.Count > 0)
                                                                                     {
                                                                                         detail.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                                                                     }

                                                                                     return detail;
                                                                                 }).ToList();
                                                         return mod;
                                                     }).ToList();

                                query = @"
                                        SELECT *
                                        FROM a_order ord
                                        INNER JOIN a_order_detail orddtl
                                            ON orddtl.OrderId = ord.OrderId
                                        WHERE ord.OrderId IN @Orders
                                    ";

                                // Sales orders and their lines are read again so the reloaded
                                // picking lines can reach LineNo, item master and UOM.
                                var orders = await connection.QueryAsync(query, new[]
                                {
                                    typeof(a_order),
                                    typeof(a_order_detail)
                                },
                                (objects) =>
                                {
                                    var header = (a_order)objects[0];
                                    var detail = (a_order_detail)objects[1];

                                    a_order model = header;

                                    detail.a_order = header;
                                    header.a_order_detail.Add(detail);

                                    return model;
                                },
                                new
                                {
                                    Orders = pckorders.Select(x => x.OrderId)
                                },
                                splitOn: "OrderDetailId").ConfigureAwait(false);

                                var ords = orders.ToList();

                                ords = ords.GroupBy(x => x.OrderId).Select(g =>
                                {
                                    var model = g.First();

                                    model.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList();

                                    return model;
                                }).ToList();

                                query = @"
                                        SELECT *
                                        FROM a_delivery_order dlvord
                                        INNER JOIN a_delivery_order_detail dlvdtl
                                            ON dlvord.DeliveryOrderId = dlvdtl.DeliveryOrderId
                                        WHERE dlvord.OrderId IN @Orders
                                    ";

                                // Delivery orders are reloaded to complete the graph in the same
                                // way as the first load.
                                var deliveryOrders = await connection.QueryAsync(query, new[]
                                {
                                    typeof(a_delivery_order),
                                    typeof(a_delivery_order_detail)
                                },
                                (objects) =>
                                {
                                    var header = (a_delivery_order)objects[0];
                                    var detail = (a_delivery_order_detail)objects[1];

                                    a_delivery_order model = header;

                                    detail.a_delivery_order = header;
                                    header.a_delivery_order_detail.Add(detail);

                                    return model;
                                },
                                new
                                {
                                    Orders = pckorders.Select(x => x.OrderId)
                                },
                                splitOn: "DeliveryOrderDetailId").ConfigureAwait(false);

                                var dodetails = deliveryOrders.ToList();

                                dodetails = dodetails.GroupBy(x => x.DeliveryOrderId).Select(g =>
                                {
                                    var model = g.First();

                                    model.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList();

                                    return model;
                                }).ToList();


                                foreach (var order in ords)
                                {
                                    order.a_delivery_order = dodetails.Where(x => x.OrderId == order.OrderId).ToList();

                                    order.a_picking = pckorders.Where(x => x.OrderId == order.OrderId).ToList();
                                }


                                // Each reloaded picking line is relinked to its order line. The
                                // payload looks up line numbers and codes through this link.
                                foreach (var pckorder in pckorders)
                                {
                                    pckorder.a_order = ords.FirstOrDefault(x => x.OrderId == pckorder.OrderId);

                                    foreach (var detail in pckorder.a_picking_detail)
                                    {
                                        detail.a_order_detail = ords.FirstOrDefault(x => x.OrderId == pckorder.OrderId)
                                                                    .a_order_detail.FirstOrDefault(d => d.OrderDetailId == detail.OrderDetailId);

                                        detail.a_picking = pckorder;
                                    }
                                }
                            }
                        }

                        #region summaries
                        /* inventory summary */
                        try
                        {
                            // When summaries is empty, no summary row is touched. The levels run
                            // in order on the shared connection, bin, then zone, then warehouse,
                            // and each list is merged with its logs before the next helper is
                            // called.
                            if (summaries.Any())
                            {
                                InventorySummary inventorySumary = new InventorySummary();
                                inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaries, connection).ConfigureAwait(false);
                                if (inventorySumary.BinSummaryList.Any())
                                {
                                    // The merge writes the summaries first, and the handler stamps
                                    // their ids onto the log rows that AlsoBulkMerge writes next.
                                    context.BulkMerge(inventorySumary.BinSummaryList)
                                            .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }

                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaries, connection).ConfigureAwait(false);
                                if (inventorySumary.ZoneSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.ZoneSummaryList)
                                            .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }


                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaries, connection).ConfigureAwait(false);
                                if (inventorySumary.WarehouseSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                            .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                }
                            }
                        }
                        catch (Exception sql)
                        {
                            // The summary keys are logged and the exception is rethrown, so the
                            // scope is never completed and every earlier write rolls back.
                            logger.LogUpdateSummaryException(sql, summaries);
                            throw;
                        }
                        #endregion

                        #region transactionlog
                        if (transactions.Count > 0)
                        {
                            // All collected entries are written in one call. The batch key is the
                            // current local time down to milliseconds, and INVENTORY_OUT_OUTBOUND
                            // is passed as the batch type.
                            await InventoryHelper.UpdateSerialTransactionWithConnAsync(DateTime.Now.ToString("yyyyMMddHHmmssfff"), transactions, userId, userName, ipAddress, compId, TransactionType.INVENTORY_OUT_OUTBOUND, connection);
                        }
                        #endregion

                        // This runs unawaited on its own connection. Failures are traced and
                        // are not seen by the caller.
                        if (company.EnableIntegration)
                        {                           
                            // update sap
                            Task.Run(async () =>
                            {
                                // Inside the task, only the in-memory reloaded graph and a new
                                // connection are used, because the outer connection is disposed
                                // when the method returns.
                                ExternalApiCaller wmsApi = new ExternalApiCaller();
                                List<DorvanixScanningAmendmentJson> payload = new List<DorvanixScanningAmendmentJson>();

                                foreach (var order in pckorders)
                                {
                                    // One amendment is built per reloaded picking, even one with
                                    // no active serials left, in which case its Details stay
                                    // empty.
                                    var amendment = new DorvanixScanningAmendmentJson()
                                    {
                                        WarehouseId = requestBody.WarehouseId,
                                        DocType = order.DocType,
                                        OrderNumber = order.RefNo,
                                        ScannedDate = DateTime.Now
                                    };

                                    // Serials are grouped by Container. A null key and an empty
                                    // key form separate groups, but both are sent as an empty
                                    // CartonID.
                                    var groupCartons = order.a_picking_detail.SelectMany(x => x.a_picking_serial)
                                                              .GroupBy(x => x.Container)
                                                              .ToList();

                                    foreach (var carton in groupCartons)
                                    {
                                        // Inside each carton group, serials are split by order
                                        // line, so one detail is sent per carton and line pair.
                                        var groups = carton.GroupBy(p => p.a_picking_detail.OrderDetailId);

                                        foreach (var serial in groups)
                                        {
                                            // The line number, SKU code and UOM code come from the
                                            // picking line's order line. ScannedQty is the count
                                            // of active serials in the group.
                                            amendment.Details.Add(new DorvanixScanningAmendmentDetailJson()
                                            {
                                                OrderLineNumber = order.a_picking_detail.FirstOrDefault(x => x.OrderDetailId == serial.Key).a_order_detail.LineNo.ToString(),
                                                Sku = StandardHelper.GetItemMaster(order.a_picking_detail.FirstOrDefault(x => x.OrderDetailId == serial.Key).a_order_detail.ItemMasterId).Code,
                                                UOM = StandardHelper.GetItemUom(order.a_picking_detail.FirstOrDefault(x => x.OrderDetailId == serial.Key).a_order_detail.ItemUomId).Code,
                                                ScannedQty = serial.Where(x => x.IsActive).Count(),
                                                CartonID = string.IsNullOrEmpty(carton.Key) ? "" : carton.Key
                                            });
                                        }

                                    }

                                    payload.Add(amendment);
                                }

                                if (payload.Count > 0)
                                {
                                    // Suppress keeps the posting calls out of any ambient
                                    // transaction, and the separate connection stays open for the
                                    // length of the posting loop.
                                    using (new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                                    using (var apiConnection = new CyrivelDataEntities().Database.Connection)
                                    {
                                        foreach (var load in payload)
                                        {
                                            // Amendments are posted one at a time. A failed post
                                            // faults the task, the rest are not sent, and the
                                            // continuation traces the exception.
                                            await wmsApi.PostScanningAmendment(apiConnection, compId, userId, load);
                                        }
                                    }
                                }
                            }).ContinueWith(t => Trace.TraceError(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
                        }
                        // Complete commits all the work above when the scope is disposed. The
                        // posting task was started just before and does not wait for that commit.
                        scope.Complete();
                    }
                }
            }
            // Reaching this point means no exception was thrown, so true is the only value
            // returned.
            return true;
        }
    }
}
