/*
 * Records one handheld scan submission against a picking order, moves the scanned serials out of
 * stock and reports the outcome as a JsonResponse. The method loads the picking order with its
 * details and active serials, its sales order and the first delivery order, then rejects an
 * over-long remark, stale quantities, or serials that are already picked but not issued. If these
 * checks pass, it adds new picking serials, each with a delivery-order-serial link, and recomputes
 * picked quantities and flags on the picking, order and delivery-order rows, then bulk-merges that
 * whole graph. It then posts issuance transactions, moves or re-flags the scanned serials
 * (optionally under a container serial), logs accepted-invalid serials, and recounts bin, zone and
 * warehouse summaries. All of this shares one connection inside a new ReadCommitted transaction
 * scope that is completed only at the end, and every early return happens before the first write.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using Newtonsoft.Json;
using Polly.Timeout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Returns Success false with a message when the order is missing or a check fails,
        /// otherwise Success true once the scope is completed and disposed. Exceptions from
        /// queries, merges or helpers propagate to the caller with the scope uncompleted. userName
        /// and ipAddress are only forwarded to the transaction writer, and compId is used both to
        /// look up the company and for that writer call.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixPickingOrderPairing(
            JsonSerialPosting requestBody,
            int userId,
            string userName,
            string ipAddress,
            int compId)
        {
            // The logger is used only in the summary catch block, where it records the exception
            // together with the summaries that were being recounted.
            var logger = new LogHelper
            {
                Controller = nameof(Picking),
                Action = nameof(UpdateDorvanixPickingOrderPairing),
                Username = AclHelper.GetUserName(userId)
            };

            // Everything inside the scope, including the bulk merges and the summary recount, must
            // finish within one minute or the transaction is aborted. ReadCommitted means the
            // validation reads below do not lock rows against other scanners until those rows are
            // written.
            System.Transactions.TransactionOptions options = new System.Transactions.TransactionOptions { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted };

            // RequiresNew starts a transaction of its own even if the caller already has one, so
            // this work commits or rolls back by itself. The async flow option is needed because
            // the body awaits; without it, the ambient transaction would not follow the
            // continuations.
            using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew, options, System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The entity mappings registered on this context apply to merges made through it:
                // the graph merge, the container serial merge and the summary merges. The ECOM
                // serial BulkUpdate further down is called on the connection instead.
                using (DapperPlusContext context = new DapperPlusContext(connection))
                {
                    // When a picking serial is inserted or merged, its generated PickingSerialId
                    // is copied onto each attached delivery-order serial. This lets the later
                    // ThenBulkMerge of those children write the right foreign key; for example, a
                    // new serial given id 5012 stamps 5012 on its link row.
                    context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_picking_serial x) =>
                    {
                        // Only insert and merge actions produce or confirm the parent key, so
                        // other action kinds leave the children untouched.
                        if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                        {
                            x.a_delivery_order_serial.ToList().ForEach(s => s.PickingSerialId = x.PickingSerialId);
                        }
                    });
                    // The identity mapping fills ItemSerialId on a newly merged container serial,
                    // and that value is then written as ParentSerialId on the scanned serials.
                    context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);
                    context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                    // Ignore keeps the log collection out of the summary row's column mapping. The
                    // AfterAction gives each log its parent's WarehouseSummaryId before
                    // AlsoBulkMerge writes the logs.
                    context.Entity<a_warehouse_summary>()
                        .Table("a_warehouse_summary")
                        .Identity(x => x.WarehouseSummaryId)
                        .Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                        {
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });
                    context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                    // Zone summaries follow the same pattern: the log collection is excluded from
                    // the columns, and the generated ZoneSummaryId is pushed to each log after an
                    // insert or merge.
                    context.Entity<a_zone_summary>()
                        .Table("a_zone_summary")
                        .Identity(x => x.ZoneSummaryId)
                        .Ignore(x => x.a_zone_summary_log)
                        .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_zone_summary x) =>
                        {
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });
                    context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                    // Bin summaries follow the same pattern: the generated BinSummaryId is pushed
                    // to the attached logs so AlsoBulkMerge writes them with a valid key.
                    context.Entity<a_bin_summary>()
                        .Table("a_bin_summary")
                        .Identity(x => x.BinSummaryId)
                        .Ignore(x => x.a_bin_summary_log)
                        .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_bin_summary x) =>
                        {
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });

                    // This bin is used only as the home BinId of a container serial created from
                    // the remark.
                    var receivingStagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, connection, true);
                    // This bin is the destination for scanned serials in the container, zero-zone
                    // and ECOM paths. Its bin, zone, warehouse and ItemMasterId are also compared
                    // with each reloaded serial to pick out the production-in serials.
                    var issuanceStagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, connection, false, false, true);
                    // The company row is read only for its EnableIntegration flag near the end.
                    var company = StandardHelper.GetCompany(compId, connection);
                    a_picking? pckorder = null;
                    // summaries and transactions start empty and are filled only when the scanned
                    // serials are found again after the merge. If none are found, no transaction
                    // is posted and no summary is recounted.
                    List<SummaryModelSimple> summaries = new List<SummaryModelSimple>();
                    List<TransactionModel> transactions = new List<TransactionModel>();

                    // The warehouse supplies EntityId for the ECOM duplicate check and the picking
                    // bin, zone and item values that identify picking-location serials.
                    var warehouse = StandardHelper.GetWarehouse(requestBody.WarehouseId, connection);
                    // The query returns one row per picking detail and active serial pair. The
                    // LEFT JOIN keeps a detail that has no active serial as a single row whose
                    // serial columns are null.
                    var qry = @"
                                        SELECT 
                                            *
                                        FROM a_picking pck
                                        INNER JOIN a_picking_detail pckdtl
                                            ON pckdtl.PickingId = pck.PickingId
                                        LEFT JOIN a_picking_serial pckserial
                                            ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                            AND pckserial.IsActive
                                        WHERE pck.PickingId = @Order
                        ";
                    // Dapper builds a new a_picking for every row, holding exactly one detail that
                    // holds at most one serial. For example, an order with two details, the first
                    // having three active serials, yields four rows and four separate picking
                    // objects; the grouping below merges them.
                    var pickingResult = (await connection.QueryAsync<a_picking>(qry, new[] { typeof(a_picking), typeof(a_picking_detail), typeof(a_picking_serial) }, (objects) =>
                    {
                        a_picking mapper = (objects[0] as a_picking)!;
                        a_picking_detail detailMapper = (objects[1] as a_picking_detail)!;
                        // When the LEFT JOIN finds no active serial, the serial part of the row
                        // maps to null, which the check below handles.
                        a_picking_serial? serialMapper = (objects[2] as a_picking_serial)!;
                        a_picking mapping = mapper;

                        detailMapper.a_picking = mapper;

                        // Only a real serial is linked, so a detail without active serials keeps
                        // an empty serial list.
                        if (serialMapper != null)
                        {
                            serialMapper.a_picking_detail = detailMapper;
                            detailMapper.a_picking_serial.Add(serialMapper);
                        }

                        mapper.a_picking_detail.Add(detailMapper);
                        return mapping;
                    }, new { Order = requestBody.OrderId }, splitOn: "PickingDetailId, PickingSerialId").ConfigureAwait(false)).ToList();

                    // No row means the picking id does not exist or has no detail, because of the
                    // INNER JOIN. Nothing has been written yet, so returning here leaves the
                    // database unchanged.
                    if (pickingResult.Count == 0)
                    {
                        return new JsonResponse
                        {
                            Success = false,
                            Message = "Picking order not found"
                        };
                    }

                    if (pickingResult != null)
                    {
                        // The rows are collapsed into one order. The first row's object becomes
                        // the order, details are regrouped by PickingDetailId keeping the first
                        // instance, and each detail's serial list is rebuilt from every row's
                        // single serial. In the four-row example this gives one order with two
                        // details, holding three and zero serials. Single() holds because each
                        // per-row object was given exactly one detail and at most one serial.
                        pckorder = pickingResult
                            .GroupBy(x => x.PickingId)
                            .Select(g =>
                            {
                                var p = g.First();
                                p.a_picking_detail = g.ToList()
                                .Select(x => x.a_picking_detail.Single())
                                .GroupBy(a => a.PickingDetailId)
                                .Select(v =>
                                {
                                    var a = v.First();
                                    // Checking only the first instance is enough. For a detail
                                    // with active serials every joined row carries one, and for a
                                    // detail without them there is one row with none.
                                    if (a.a_picking_serial.Count > 0)
                                        a.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                                    return a;
                                })
                                .ToList();
                                return p;
                            })
                            .FirstOrDefault();

                        // This loads the sales order header with one row per order detail. The
                        // picking details are tied to these rows by OrderDetailId further down.
                        qry = @"
                                        SELECT 
                                            *
                                        FROM a_order ord
                                        INNER JOIN a_order_detail orddtl
                                            ON orddtl.OrderId = ord.OrderId
                                        WHERE ord.OrderId = @Order
                            ";
                        // The same per-row mapping is used: each row gives a fresh a_order holding
                        // one detail, and the grouping below collapses them.
                        var orderResult = (await connection.QueryAsync<a_order>(qry, new[] { typeof(a_order), typeof(a_order_detail) }, (objects) =>
                        {
                            a_order mapper = (objects[0] as a_order)!;
                            a_order_detail detailMapper = (objects[1] as a_order_detail)!;
                            a_order mapping = mapper;

                            detailMapper.a_order = mapper;

                            mapper.a_order_detail.Add(detailMapper);
                            return mapping;
                        }, new { Order = pckorder.OrderId }, splitOn: "OrderDetailId").ConfigureAwait(false)).ToList();

                        // The rows are grouped by OrderId and the first object is kept, with its
                        // detail list rebuilt from every row's single detail.
                        var order = orderResult
                            .GroupBy(x => x.OrderId)
                            .Select(g =>
                            {
                                var a = g.First();
                                a.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList();
                                return a;
                            })
                            .FirstOrDefault();

                        // This reads the delivery orders of the same sales order, with one row per
                        // delivery-order detail. The picked quantities are later copied onto these
                        // detail rows.
                        qry = @"
                                        SELECT 
                                            *
                                        FROM a_delivery_order dlvord
                                        INNER JOIN a_delivery_order_detail dlvdtl
                                            ON dlvord.DeliveryOrderId = dlvdtl.DeliveryOrderId
                                        WHERE dlvord.OrderId = @Order
                            ";
                        var deliveryResult = (await connection.QueryAsync<a_delivery_order>(qry, new[] { typeof(a_delivery_order), typeof(a_delivery_order_detail) }, (objects) =>
                        {
                            a_delivery_order mapper = (objects[0] as a_delivery_order)!;
                            a_delivery_order_detail detailMapper = (objects[1] as a_delivery_order_detail)!;
                            a_delivery_order mapping = mapper;

                            detailMapper.a_delivery_order = mapper;

                            mapper.a_delivery_order_detail.Add(detailMapper);
                            return mapping;
                        }, new { Order = pckorder.OrderId }, splitOn: "DeliveryOrderDetailId").ConfigureAwait(false)).ToList();

                        // Only the first delivery-order group is kept. The query has no ORDER BY,
                        // so when an order has several delivery orders, the one kept follows the
                        // row order the database returns.
                        var deliveryOrder = deliveryResult
                            .GroupBy(x => x.DeliveryOrderId)
                            .Select(g =>
                            {
                                var a = g.First();
                                a.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList();
                                return a;
                            })
                            .FirstOrDefault();

                        // These back-links are what the later lookups walk from a picking detail
                        // to its delivery-order detail, and what the graph merge traverses. The
                        // collection expressions replace the navigation collections with
                        // one-element lists.
                        order.a_delivery_order = [deliveryOrder];
                        order.a_picking = [pckorder];
                        pckorder.a_order = order;

                        // Each picking detail is linked to its order detail by OrderDetailId.
                        // Later code reads the item from detail.a_order_detail and writes
                        // PickedQty and IssuedDOQty through it.
                        foreach (var detail in pckorder.a_picking_detail)
                        {
                            detail.a_order_detail = order.a_order_detail.FirstOrDefault(d => d.OrderDetailId == detail.OrderDetailId);
                            detail.a_picking = pckorder;
                        }

                    }


                    // A non-empty remark is treated as a container serial. One longer than 13
                    // characters is rejected here, before any write.
                    if (!string.IsNullOrEmpty(requestBody.Remark))
                    {
                        if (requestBody.Remark.Length > 13)
                        {
                            return new JsonResponse
                            {
                                Success = false,
                                Message = "Invalid container ID format"
                            };
                        }
                    }
                    // Protect against out of sync scanning quantity with pending qty
                    foreach (var detail in pckorder.a_picking_detail)
                    {
                        // The remaining quantity uses the values just read inside this
                        // transaction. For example, Qty 10 with PickedQty 7 leaves 3, so a request
                        // scanning 4 for that detail is rejected. Request details are matched by
                        // DetailId, and a request detail with no matching picking detail is not
                        // checked.
                        var remainingQty = detail.Qty - detail.PickedQty;
                        var pckDetail = requestBody.Details.FirstOrDefault(x => (long)x.DetailId == detail.PickingDetailId);
                        if (pckDetail != null)
                        {
                            if (remainingQty < pckDetail.ScannedQty)
                            {
                                return new JsonResponse
                                {
                                    Success = false,
                                    Message = $"Pending qty of {pckDetail.ItemMasterCode} has been updated by other user, please clear all and scan again"
                                };
                            }
                        }
                    }

                    // Both branches look for scanned serials that are active, picked and not yet
                    // issued, and any match rejects the request. For ECOM the search covers every
                    // warehouse of the same EntityId; otherwise it covers only the requested
                    // warehouse.
                    if (pckorder.DocType == "ECOM")
                    {
                        qry = @"
                                                        SELECT 
                                                            serial.ItemSerialId 
                                                        FROM a_item_serial serial 
                                                        INNER JOIN a_bin bin 
                                                            ON bin.BinId = serial.BinId
                                                        INNER JOIN a_zone zone 
                                                            ON zone.ZoneId = bin.ZoneId 
                                                        INNER JOIN a_warehouse warehouse 
                                                            ON warehouse.WarehouseId = zone.WarehouseId
                                                        WHERE ItemSerialId in @Serials
                                                            AND serial.IsActive
                                                            AND serial.IsPicked  
                                                            AND !serial.IsIssued
                                                            AND warehouse.EntityId = @EntityId
                            ";

                        // Dapper expands the IN list parameter from the flattened serial ids of
                        // every request detail.
                        var issued = connection.Query<ulong>(qry, new
                        {
                            Serials = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                            EntityId = warehouse.EntityId,
                        }).ToList();

                        if (issued.Any())
                        {
                            return new JsonResponse
                            {
                                Success = false,
                                Message = $"Please clear and rescan again"
                            };
                        }
                    }
                    else
                    {
                        // This query matches the ECOM one except that it is scoped to the
                        // warehouse named in the request.
                        qry = @"
                                                        SELECT 
                                                            serial.ItemSerialId 
                                                        FROM a_item_serial serial 
                                                        INNER JOIN a_bin bin 
                                                            ON bin.BinId = serial.BinId
                                                        INNER JOIN a_zone zone 
                                                            ON zone.ZoneId = bin.ZoneId 
                                                        INNER JOIN a_warehouse warehouse 
                                                            ON warehouse.WarehouseId = zone.WarehouseId
                                                        WHERE ItemSerialId in @Serials
                                                            AND serial.IsActive
                                                            AND serial.IsPicked  
                                                            AND !serial.IsIssued
                                                            AND warehouse.WarehouseId = @Warehouse
                            ";

                        var issued = connection.Query<ulong>(qry, new
                        {
                            Serials = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                            Warehouse = requestBody.WarehouseId,
                        }).ToList();

                        if (issued.Any())
                        {
                            return new JsonResponse
                            {
                                Success = false,
                                Message = $"Please clear and rescan again"
                            };
                        }
                    }

                    // From here on, the in-memory graph is changed and then written in one bulk
                    // merge.
                    if (pckorder != null)
                    {
                        // Each request detail contributes its scanned serials as new picking
                        // serials, attached to the picking detail for the same item and linked to
                        // the delivery-order detail for that item.
                        foreach (var detail in requestBody.Details)
                        {
                            // The delivery-order detail is found by item, comparing the request's
                            // ItemMasterId cast to int. The delivery order itself is found through
                            // the back-links set while loading.
                            var @do = pckorder.a_order.a_delivery_order
                                .FirstOrDefault(x => x.OrderId == pckorder.OrderId).a_delivery_order_detail
                                .FirstOrDefault(x => x.ItemMasterId == (int)detail.ItemMasterId);

                            // Every field, including all status flags, is copied from the client's
                            // serial entry. PickingSerialId is not set, so these rows carry no
                            // existing key when merged; PickingDetailId comes from the request
                            // DetailId.
                            var selectedSerials = detail.OrderSerialList.Select(x => new a_picking_serial
                            {
                                PickingDetailId = (long)detail.DetailId,
                                ItemSerialId = (long)x.ItemSerialId,
                                BinId = x.BinId,
                                ZoneId = x.ZoneId,
                                WarehouseId = x.WarehouseId,
                                Qty = x.Qty,

                                IsOld = x.IsOld,
                                IsActive = x.IsActive,
                                IsMissing = x.IsMissing,
                                IsTransferTransit = x.IsTransferTransit,
                                IsReceived = x.IsReceived,
                                IsIssued = x.IsIssued,
                                IsSold = x.IsSold,
                                IsPicked = x.IsPicked,
                                IsClaimed = x.IsClaimed,

                                UpdatedBy = x.UpdatedBy,
                                UpdatedDate = x.UpdatedDate,
                            }).ToList();

                            // The target picking detail is chosen by matching the order detail's
                            // item, not by DetailId. The new serials are appended after the active
                            // serials loaded earlier, so the list then holds both.
                            pckorder.a_picking_detail.FirstOrDefault(x => x.a_order_detail.ItemMasterId == (int)detail.ItemMasterId).a_picking_serial
                                .AddRange(selectedSerials);

                            // Each new picking serial gets exactly one delivery-order-serial link.
                            // The link's PickingSerialId is filled by the AfterAction once the
                            // serial's own key exists.
                            foreach (var serial in selectedSerials)
                            {
                                serial.a_delivery_order_serial.Add(new a_delivery_order_serial()
                                {
                                    a_picking_serial = serial,
                                    DeliveryOrderDetailId = @do.DeliveryOrderDetailId,
                                    LastSyncedDate = DateTime.Now
                                });
                            }
                        }


                        // PickedQty is recomputed from every serial in the detail's list that is
                        // both picked and active: the loaded ones plus the new ones, using the
                        // flags sent by the client. For example, two loaded picked serials of Qty
                        // 1 plus three scanned ones of Qty 1 give 5. That value is written to the
                        // picking detail, the order detail and the delivery-order detail.
                        foreach (var detail in pckorder.a_picking_detail)
                        {
                            var pickedQty = detail.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);
                            detail.PickedQty = pickedQty;
                            detail.IssuedDOQty = pickedQty;
                            detail.UpdatedBy = userId;
                            detail.UpdatedDate = DateTime.Now;

                            detail.a_order_detail.PickedQty = pickedQty;
                            detail.a_order_detail.IssuedDOQty = pickedQty;
                            detail.a_order_detail.UpdatedBy = userId;
                            detail.a_order_detail.UpdatedDate = DateTime.Now;

                            // The delivery-order detail is reached through the picking, its order
                            // and the delivery order for that OrderId, then matched by the order
                            // detail's item.
                            var pickingDoDetail = detail.a_picking.a_order.a_delivery_order.FirstOrDefault(o => o.OrderId == detail.a_picking.OrderId).a_delivery_order_detail.FirstOrDefault(d => d.ItemMasterId == detail.a_order_detail.ItemMasterId);
                            pickingDoDetail.Qty = pickedQty;
                        }

                        // The order counts as picked only when every detail has PickedQty at least
                        // equal to Qty. For example, Qty 5 with Picked 5 and Qty 3 with Picked 4
                        // gives true, while any detail at Qty 3 with Picked 2 gives false. The
                        // earlier INNER JOIN guarantees at least one detail.
                        var isPicked = pckorder.a_picking_detail.All(x => (x.Qty - x.PickedQty) <= 0);
                        pckorder.IsPicked = isPicked;
                        pckorder.a_order.IsPicked = isPicked;
                        pckorder.IsIssuedDO = isPicked;
                        pckorder.a_order.IsIssuedDO = isPicked;
                        // INVRefNo stores the request's zone id as text when it is non-zero and is
                        // cleared when it is zero.
                        pckorder.a_order.INVRefNo = requestBody.ZoneId != 0 ? requestBody.ZoneId.ToString() : null;
                        // The picked and issued stamps are set only when the order becomes fully
                        // picked. Otherwise the values read at load time are written back
                        // unchanged by the merge.
                        if (isPicked)
                        {
                            pckorder.PickedBy = userId;
                            pckorder.PickedDate = DateTime.Now;
                            pckorder.IssuedDOBy = userId;
                            pckorder.IssuedDODate = DateTime.Now;
                            pckorder.a_order.PickedBy = userId;
                            pckorder.a_order.PickedDate = DateTime.Now;
                            pckorder.a_order.IssuedDOBy = userId;
                            pckorder.a_order.IssuedDODate = DateTime.Now;
                        }

                        // The whole graph is written in one call. First the picking order together
                        // with its details, their order details, the order header and the
                        // delivery-order details; then the picking serials under the details; then
                        // the delivery-order serials under those serials. ThenBulkMerge continues
                        // from the previous level, which is why the last lambda's x is the picking
                        // serials. The serials must be merged before their links so the
                        // AfterAction has already copied their keys.
                        context.BulkMerge(pckorder)
                            .AlsoBulkMerge(
                                x => x.a_picking_detail,
                                x => x.a_picking_detail.Select(d => d.a_order_detail),
                                x => x.a_order,
                                x => x.a_order.a_delivery_order.SelectMany(d => d.a_delivery_order_detail))
                            .ThenBulkMerge(x => x.a_picking_detail.SelectMany(d => d.a_picking_serial))
                            .ThenBulkMerge(x => x.SelectMany(a => a.a_delivery_order_serial));


                        // This reloads the scanned serials with their bin, zone, warehouse and
                        // item master. The INNER JOINs drop any serial missing one of these, so
                        // the result can be shorter than the scanned list. The rows hold the state
                        // from before the serial moves below.
                        qry = @"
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

                        // The five splits are linked into one graph per serial: serial to bin, bin
                        // to zone, zone to warehouse, and serial to item master.
                        var query = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_master, a_item_serial>(
                            qry,
                            (header, bin, zone, warehouse, itemmaster) =>
                            {
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                header.a_item_master = itemmaster;
                                return header;
                            },
                            new
                            {
                                Serials = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId)
                            },
                            splitOn: "BinId, ZoneId, WarehouseId, ItemMasterId");

                        var result = query.ToList();
                        // The block runs only when at least one scanned serial was found.
                        // Otherwise no transactions are posted and the summaries stay empty.
                        if (result != null && result.Count > 0)
                        {
                            // Production-in serials are those sitting in the issuance staging bin,
                            // with the zone, the zone's warehouse and the ItemMasterId also
                            // matching that staging bin record.
                            var productionInSerials = result.Where(x => x.a_bin.BinId == issuanceStagingBin.BinId
                                                                                                                && x.a_bin.ZoneId == issuanceStagingBin.ZoneId
                                                                                                                && x.a_bin.a_zone.WarehouseId == issuanceStagingBin.a_zone.WarehouseId
                                                                                                                && x.ItemMasterId == issuanceStagingBin.ItemMasterId).ToList();
                            // Picking-location serials are those in the warehouse's configured
                            // picking bin, with the zone, warehouse and ItemMasterId matching the
                            // warehouse's picking values.
                            var pickingSerials = result.Where(x => x.a_bin.BinId == warehouse.PickingBinLocationId
                                                                                               && x.a_bin.ZoneId == warehouse.PickingZoneId
                                                                                               && x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId
                                                                                               && x.ItemMasterId == warehouse.PickingItemMasterId).ToList();

                            if (productionInSerials.Count > 0)
                            {
                                // A serial qualifies if it is received and in no other state,
                                // missing and not in transit, or picked but neither in transit nor
                                // issued. Both of these lazy filters are evaluated anew on each
                                // Count and Select.
                                var productionInNotCount = productionInSerials.Where(x => (x.IsReceived
                                                                                                                               && !x.IsPicked
                                                                                                                               && !x.IsSold
                                                                                                                               && !x.IsIssued
                                                                                                                               && !x.IsMissing
                                                                                                                               && !x.IsTransferTransit)
                                                                                                                          || (x.IsMissing && !x.IsTransferTransit)
                                                                                                                          || (x.IsPicked && !x.IsTransferTransit && !x.IsIssued));

                                // This second filter is not the exact complement of the first. A
                                // serial that is missing, not in transit and not received
                                // satisfies both filters, so it appears in both sets.
                                var productionInInCount = productionInSerials.Where(x => (x.IsMissing && x.IsTransferTransit)
                                                                                                                          || x.IsTransferTransit
                                                                                                                          || x.IsIssued
                                                                                                                          || !x.IsReceived
                                                                                                                          || x.IsSold
                                                                                                                          || (x.IsActive && !x.IsReceived && !x.IsTransferTransit));
                                // For ECOM, each qualifying serial adds two rows whose Qty is the
                                // number of picking-location serials; other doc types add two rows
                                // with Qty 1. For example, three qualifying serials with two
                                // picking-location serials under ECOM give six rows of Qty 2.
                                if (productionInNotCount.Count() > 0)
                                {
                                    if (pckorder.DocType == "ECOM")
                                    {
                                        transactions.AddRange(productionInNotCount.Select(x => new TransactionModel
                                        {
                                            AllocatedTransactionSerial = x,
                                            ClaimedInTransactionSerial = null,
                                            ClaimedOutTransactionSerial = x,
                                            ItemMasterId = (int)x.ItemMasterId,
                                            ItemUomId = (int)x.ItemUomId,
                                            MissingTransactionSerial = null,
                                            OldTransactionSerial = null,
                                            RolledbackTransactionSerial = null,
                                            PackageSerial = null,
                                            TransactionSerial = null,
                                            Qty = pickingSerials.Count(),
                                        }).ToList());
                                        transactions.AddRange(productionInNotCount.Select(x => new TransactionModel
                                        {
                                            AllocatedTransactionSerial = x,
                                            ClaimedInTransactionSerial = null,
                                            ClaimedOutTransactionSerial = x,
                                            ItemMasterId = (int)x.ItemMasterId,
                                            ItemUomId = (int)x.ItemUomId,
                                            MissingTransactionSerial = null,
                                            OldTransactionSerial = null,
                                            RolledbackTransactionSerial = null,
                                            PackageSerial = null,
                                            TransactionSerial = null,
                                            Qty = pickingSerials.Count(),
                                        }).ToList());
                                    }
                                    else
                                    {
                                        transactions.AddRange(productionInNotCount.Select(x => new TransactionModel
                                        {
                                            AllocatedTransactionSerial = x,
                                            ClaimedInTransactionSerial = null,
                                            ClaimedOutTransactionSerial = x,
                                            ItemMasterId = (int)x.ItemMasterId,
                                            ItemUomId = (int)x.ItemUomId,
                                            MissingTransactionSerial = null,
                                            OldTransactionSerial = null,
                                            RolledbackTransactionSerial = null,
                                            PackageSerial = null,
                                            TransactionSerial = null,
                                            Qty = 1,
                                        }).ToList());
                                        transactions.AddRange(productionInNotCount.Select(x => new TransactionModel
                                        {
                                            AllocatedTransactionSerial = x,
                                            ClaimedInTransactionSerial = null,
                                            ClaimedOutTransactionSerial = x,
                                            ItemMasterId = (int)x.ItemMasterId,
                                            ItemUomId = (int)x.ItemUomId,
                                            MissingTransactionSerial = null,
                                            OldTransactionSerial = null,
                                            RolledbackTransactionSerial = null,
                                            PackageSerial = null,
                                            TransactionSerial = null,
                                            Qty = 1,
                                        }).ToList());
                                    }
                                }

                                // Claimed-in rows for the second filter are added only for doc
                                // types other than ECOM.
                                if (productionInInCount.Count() > 0)
                                {
                                    if (pckorder.DocType != "ECOM")
                                    {
                                        transactions.AddRange(productionInInCount.Select(x => new TransactionModel
                                        {
                                            AllocatedTransactionSerial = null,
                                            ClaimedInTransactionSerial = x,
                                            ClaimedOutTransactionSerial = null,
                                            EPCRecordTransactionSerial = null,
                                            ItemMasterId = (int)x.ItemMasterId,
                                            ItemUomId = (int)x.ItemUomId,
                                            MissingTransactionSerial = null,
                                            OldTransactionSerial = null,
                                            RolledbackTransactionSerial = null,
                                            PackageSerial = null,
                                            TransactionSerial = null,
                                            Qty = 1,
                                        }).ToList());
                                    }
                                }
                            }

                            // Allocated rows for serials in the picking location are added only
                            // for doc types other than ECOM.
                            if (pickingSerials.Count() > 0)
                            {
                                if (pckorder.DocType != "ECOM")
                                {
                                    transactions.AddRange(pickingSerials.Select(x => new TransactionModel
                                    {
                                        AllocatedTransactionSerial = x,
                                        ClaimedInTransactionSerial = null,
                                        ClaimedOutTransactionSerial = null,
                                        EPCRecordTransactionSerial = null,
                                        IssuedInTransactionSerial = null,
                                        ItemMasterId = (int)x.ItemMasterId,
                                        ItemUomId = (int)x.ItemUomId,
                                        MissingTransactionSerial = null,
                                        OldTransactionSerial = null,
                                        RolledbackTransactionSerial = null,
                                        PackageSerial = null,
                                        ReceivedTransactionSerial = null,
                                        TransactionSerial = null,
                                        Qty = 1,
                                    }).ToList());
                                }
                            }

                            // Every reloaded serial adds one more row. Which slot is filled
                            // depends on the case: claimed-out for ECOM, TransactionSerial when
                            // the zone is 0, otherwise IssuedInTransactionSerial.
                            if (pckorder.DocType == "ECOM")
                            {
                                transactions.AddRange(result.Select(x => new TransactionModel
                                {
                                    ClaimedOutTransactionSerial = x,
                                    ItemMasterId = (int)x.ItemMasterId,
                                    ItemUomId = (int)x.ItemUomId
                                }).ToList());
                            }
                            else if (requestBody.ZoneId == 0)
                            {
                                transactions.AddRange(result.Select(x => new TransactionModel
                                {
                                    TransactionSerial = x,
                                    ItemMasterId = (int)x.ItemMasterId,
                                    ItemUomId = (int)x.ItemUomId
                                }).ToList());
                            }
                            else
                            {
                                transactions.AddRange(result.Select(x => new TransactionModel
                                {
                                    IssuedInTransactionSerial = x,
                                    ItemMasterId = (int)x.ItemMasterId,
                                    ItemUomId = (int)x.ItemUomId
                                }).ToList());
                            }

                            // The writer is called only when at least one row was built.
                            if (transactions.Count > 0)
                            {
                                // The writer reads each row's own type and warehouse.
                                transactions.ForEach(t => { t.TransactionType = TransactionType.ISSUANCE; t.WarehouseId = requestBody.WarehouseId; });
                                // The reference passed first is the current local time formatted
                                // from year to milliseconds. The writer receives this method's
                                // connection, so its work goes through the same connection as
                                // everything else in the scope.
                                await InventoryHelper.UpdateSerialTransactionWithConnAsync(
                                    DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                                    transactions,
                                    userId,
                                    userName,
                                    ipAddress,
                                    compId,
                                    TransactionType.ISSUANCE,
                                    connection);
                            }

                            // One bin-level summary is built per distinct item, UOM and bin of the
                            // reloaded serials. For example, five serials of one item and UOM,
                            // three in one bin and two in another, give two entries. The bin is
                            // the one the serials were in before the moves below.
                            summaries = result
                                            .GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.BinId })
                                            .Select(y => new SummaryModelSimple
                                            {
                                                BinDetail = new BinDetailSimple
                                                {
                                                    BinId = y.First().a_bin.BinId,
                                                    ZoneId = y.First().a_bin.ZoneId,
                                                    WarehouseId = y.First().a_bin.a_zone.WarehouseId,
                                                },
                                                ItemMasterId = (int)y.First().ItemMasterId,
                                                ItemUomId = (int)y.First().ItemUomId,
                                            })
                                           .ToList();

                            // Item-level entries are added without a BinDetail. Their SerialQty is
                            // 0 for ECOM and 1 otherwise.
                            if (pckorder.DocType == "ECOM")
                            {
                                summaries.AddRange(result
                                        .GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                        .Select(y => new SummaryModelSimple
                                        {
                                            ItemMasterId = (int)y.First().ItemMasterId,
                                            ItemUomId = (int)y.First().ItemUomId,
                                            SerialQty = 0,
                                        })
                                       .ToList());
                            }
                            else
                            {
                                summaries.AddRange(result
                                        .GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                        .Select(y => new SummaryModelSimple
                                        {
                                            ItemMasterId = (int)y.First().ItemMasterId,
                                            ItemUomId = (int)y.First().ItemUomId,
                                            SerialQty = 1,
                                        })
                                       .ToList());
                            }
                        }

                        // Serials the client marked as accepted despite being invalid are logged
                        // as issuance discrepancies, tagged with the picking order's RefNo.
                        var invalidSerials = requestBody.Details.SelectMany(detail => detail.OrderSerialList).Where(serial => serial.IsAcceptInvalid).ToList();
                        if (invalidSerials != null && invalidSerials.Count > 0)
                        {
                            LogHelper.LogDiscrepancy(invalidSerials, TransactionType.ISSUANCE, requestBody.WarehouseId, userId, "Invalid Item Outbound - ", pckorder.RefNo, connection);
                        }


                        // With a remark, the scanned serials are grouped under a container serial
                        // whose Serial equals the remark text.
                        if (!string.IsNullOrEmpty(requestBody.Remark))
                        {
                            var containerQry = @"
                                                                                    SELECT 
                                                                                        *
                                                                                    FROM
                                                                                        a_item_serial
                                                                                    WHERE
                                                                                        Serial = @Serial
                                                                                ";

                            // The container is looked up by its Serial value alone, across all
                            // bins and warehouses.
                            var containerSerial = connection.QueryFirstOrDefault<a_item_serial>(containerQry, new
                            {
                                Serial = requestBody.Remark
                            });

                            // A new container is created as a pallet in the receiving staging bin
                            // with Qty equal to the number of reloaded serials. An existing
                            // container's Qty grows by that number, for example 4 plus 3 gives 7.
                            if (containerSerial == null)
                            {
                                containerSerial = new a_item_serial()
                                {
                                    Serial = requestBody.Remark,
                                    EncodedEPC = requestBody.Remark,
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
                                containerSerial.Qty += result.Count;
                            }

                            // Merging through the context fills ItemSerialId on a new container,
                            // and the update below needs that id as the parent.
                            context.BulkMerge(containerSerial);

                            // Every scanned id from the request, including any the reload dropped,
                            // is moved to the issuance staging bin, flagged received and picked
                            // with its other states cleared, and parented to the container.
                            var containerUpdateQry = @"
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
                            await connection.ExecuteAsync(containerUpdateQry, new
                            {
                                Bin = issuanceStagingBin.BinId,
                                Serials = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                                CartonSerial = containerSerial.ItemSerialId
                            }).ConfigureAwait(false);
                        }
                        else
                        {
                            // Without a remark, the move depends on doc type and zone.
                            var updateQry = string.Empty;

                            if (pckorder.DocType == "ECOM")
                            {
                                // For ECOM only BinId changes in memory. BulkUpdate then writes
                                // the loaded rows back, so the other columns keep the values read
                                // by the reload query.
                                result.ForEach(s => s.BinId = issuanceStagingBin.BinId);
                                connection.BulkUpdate(result);

                            }
                            else if (requestBody.ZoneId == 0)
                            {
                                // When the zone is 0, the serials move to the issuance staging bin
                                // with the same flags as the container path, but with no parent.
                                updateQry = @"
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
                                await connection.ExecuteAsync(updateQry, new
                                {
                                    Bin = issuanceStagingBin.BinId,
                                    Serials = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                                }).ConfigureAwait(false);
                            }
                            else
                            {
                                // For a non-zero zone, the flags and parent are reset but BinId is
                                // left unchanged, so the serials stay where they were scanned.
                                updateQry = @"
                                                                                UPDATE a_item_serial 
                                                                                SET 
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
                                await connection.ExecuteAsync(updateQry, new
                                {
                                    Serials = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                                }).ConfigureAwait(false);
                            }
                        }

                        try
                        {
                            // Summaries are recounted only when there is at least one summary and
                            // the request's zone is 0, for ECOM as well as other doc types. Each
                            // level is merged before the next is computed, so a helper that reads
                            // the database sees the level below already written.
                            if (summaries.Any() && requestBody.ZoneId == 0)
                            {
                                // The bin, zone and warehouse summaries are recounted for the rows that name a bin.
                                summaries = summaries.Where(s => s.BinDetail != null).ToList();
                                var inventorySumary = new InventorySummary();
                                // Bin summaries come back from the helper already holding their
                                // log rows, which AlsoBulkMerge writes after the summaries receive
                                // their keys.
                                inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaries, connection).ConfigureAwait(false);
                                if (inventorySumary.BinSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.BinSummaryList)
                                    .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }
                                // Zone summaries are computed after the bin summaries are merged
                                // and are then merged together with their logs.
                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaries, connection).ConfigureAwait(false);
                                if (inventorySumary.ZoneSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.ZoneSummaryList)
                                    .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }
                                // Warehouse summaries come last and are merged together with their
                                // logs.
                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaries, connection).ConfigureAwait(false);
                                if (inventorySumary.WarehouseSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                    .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rethrowing leaves the scope uncompleted, so every write made since
                            // the scope opened is rolled back.
                            logger.LogUpdateSummaryException(ex, summaries);
                            throw;
                        }

                        if (company.EnableIntegration == true)
                        {
                            _ = Task.Run(async () =>
                            {
                            });
                        }

                        // This is the only place the scope is completed, so the transaction
                        // commits when the scope is disposed and only if no exception was thrown
                        // before this point.
                        scope.Complete();
                    }
                }


                // The success response is returned only after the graph merge, transactions,
                // serial moves and summaries have run. The commit happens when the scope is
                // disposed on the way out, and a failure there surfaces as an exception instead of
                // this response.
                return new JsonResponse
                {
                    Success = true
                };
            }
        }
    }
}
