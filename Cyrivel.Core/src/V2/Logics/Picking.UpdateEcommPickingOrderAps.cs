/*
 * Records a batch of e-commerce pick scans against an active picking and, when that completes the
 * picking, issues a delivery order for it, all inside one ambient transaction. The request's
 * details are checked against the picking. Each detail is matched to one reserved serial in an
 * ECOMM bin of the warehouse, and the scans become picking-serial rows. Picked totals then roll up
 * from picking serials to picking details and header, and from picking details to order details
 * and order header. The header update's row count decides whether a delivery order, serial balance
 * reductions and issue flags follow. Item transactions and bin, zone and warehouse summaries are
 * written last, and after the transaction commits the new delivery order reference is posted
 * through the APS caller in a background task.
 */
using Cyrivel.Core.V1.Logics.Integration.APS;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Returns a response whose Success is false, with a message, on the first failed check,
        /// and true once the transaction has completed; Message is left unset on success. userId is
        /// stamped into every row created or updated here, and compId is used only for the
        /// background delivery-order posts. Any exception thrown inside the scope leaves it
        /// uncompleted, so every write made so far rolls back and the exception propagates to the
        /// caller.
        /// </summary>
        public static async Task<JsonResponse> UpdateEcommPickingOrderAps(JsonPickingPosting requestBody, int userId, int compId)
        {
            JsonResponse resp = new JsonResponse();
            // The one-minute timeout covers the whole scope, including every bulk action and
            // summary helper below. ReadCommitted means the availability reads see only committed
            // rows from other sessions, plus this transaction's own writes.
            TransactionOptions transactionOption = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Declared outside the scope because they are read after it is disposed: a positive
            // count together with a non-empty reference is what triggers the background
            // delivery-order posts.
            int updateFullyPickCount = 0;
            string newDeliveryOrderRefNo = string.Empty;

            // Async flow is enabled so that Transaction.Current is carried across the awaited
            // calls; without it, work after the first await would run outside this transaction.
            // Returning early disposes the scope without Complete, which rolls back, and every
            // early return here comes before the first write.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOption, System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                // The connection is taken from the entity context and shared by the Dapper queries
                // and the bulk context. Rows written by a bulk action are therefore visible to the
                // plain queries that follow in the same transaction.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Entity mappings must be registered on this context before any bulk action
                    // below uses them.
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // ItemSerialId is the key, and almost every other column is excluded. The
                        // balance query further down loads only ItemSerialId, ItemMasterId and
                        // Qty, so the bulk update of those objects writes only the columns left
                        // mapped, such as Qty and UpdatedDate, and does not overwrite the unloaded
                        // columns with default values.
                        context.Entity<a_item_serial>()
                            .Key(serial => serial.ItemSerialId)
                            .Identity(serial => serial.ItemSerialId)
                            .Ignore(serial => serial.ItemMasterId)
                            .Ignore(serial => serial.BinId)
                            .Ignore(serial => serial.SubWarehouseId)
                            .Ignore(serial => serial.Batch)
                            .Ignore(serial => serial.Serial)
                            .Ignore(serial => serial.SupplierSerial)
                            .Ignore(serial => serial.EncodedEPC)
                            .Ignore(serial => serial.RegradedSerialNo)
                            .Ignore(serial => serial.RegradedItemMasterId)
                            .Ignore(serial => serial.ItemUomId)
                            .Ignore(serial => serial.UnitCost)
                            .Ignore(serial => serial.UnitCost2)
                            .Ignore(serial => serial.UnitCost3)
                            .Ignore(serial => serial.Packages)
                            .Ignore(serial => serial.Weight)
                            .Ignore(serial => serial.Remark)
                            .Ignore(serial => serial.IsPallet)
                            .Ignore(serial => serial.PalletTypeId)
                            .Ignore(serial => serial.HasChild)
                            .Ignore(serial => serial.OriginSerialId)
                            .Ignore(serial => serial.ParentSerialId)
                            .Ignore(serial => serial.PrintedCount)
                            .Ignore(serial => serial.SplitCount)
                            .Ignore(serial => serial.IsActive)
                            .Ignore(serial => serial.CreatedBy)
                            .Ignore(serial => serial.CreatedDate)
                            .Ignore(serial => serial.ReceivedBy)
                            .Ignore(serial => serial.ReceivedDate)
                            .Ignore(serial => serial.RegradedDate)
                            .Ignore(serial => serial.RegradedBy)
                            .Ignore(serial => serial.IsReceived)
                            .Ignore(serial => serial.IsQC)
                            .Ignore(serial => serial.IsReserved)
                            .Ignore(serial => serial.IsPicked)
                            .Ignore(serial => serial.IsIssued)
                            .Ignore(serial => serial.IsTransferTransit)
                            .Ignore(serial => serial.IsSold)
                            .Ignore(serial => serial.IsMissing)
                            .Ignore(serial => serial.IsDisposalTransit)
                            .Ignore(serial => serial.IsDisposed)
                            .Ignore(serial => serial.IsWriteOffTransit)
                            .Ignore(serial => serial.IsWriteOff)
                            .Ignore(serial => serial.IsLoanTransit)
                            .Ignore(serial => serial.ReservedString)
                            .Ignore(serial => serial.ReservedString2)
                            .Ignore(serial => serial.ReservedDatetime2)
                            .Ignore(serial => serial.ReservedDatetime3)
                            .Ignore(serial => serial.ReservedFlag)
                            .Ignore(serial => serial.ReservedFlag2)
                            .Ignore(serial => serial.ReservedFlag3)
                            .Ignore(serial => serial.ReservedInt)
                            .Ignore(serial => serial.ReservedInt2)
                            .Ignore(serial => serial.ReservedInt3)
                            .Ignore(serial => serial.ReservedDatetime2Column)
                            .Ignore(serial => serial.IntegrationKey);

                        // Identity mapping keeps the generated key out of the insert and copies
                        // the database-assigned value back onto each inserted object.
                        context.Entity<a_picking_serial>().Identity(serial => serial.PickingSerialId);
                        context.Entity<a_delivery_order_serial>().Identity(serial => serial.DeliveryOrderSerialId);
                        // The navigation collection is ignored so that it is not treated as a
                        // column. Once a detail row exists, the after-action copies its new id
                        // onto its serials, which lets the chained ThenBulkInsert of serials carry
                        // a valid DeliveryOrderDetailId.
                        context.Entity<a_delivery_order_detail>()
                        .Table("a_delivery_order_detail")
                        .Identity(x => x.DeliveryOrderDetailId)
                        .Ignore(x => x.a_delivery_order_serial)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_delivery_order_serial.ToList().ForEach(s => s.DeliveryOrderDetailId = x.DeliveryOrderDetailId);
                            }
                        });
                        // Same pattern one level up: after the delivery order is inserted, its id
                        // is pushed into every detail before the details are inserted. Without
                        // this after-action the details would go in with a default
                        // DeliveryOrderId.
                        context.Entity<a_delivery_order>()
                        .Table("a_delivery_order")
                        .Identity(x => x.DeliveryOrderId)
                        .Ignore(x => x.a_delivery_order_detail)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_delivery_order_detail.ToList().ForEach(s => s.DeliveryOrderId = x.DeliveryOrderId);
                            }
                        });

                        // TRANSACTION TYPE INITIALIZE
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // Item transaction headers pass their new id to their detail rows the same
                        // way, for the AlsoBulkInsert calls near the end.
                        context.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                }
                            });

                        // SUMMARY TYPE INITIALIZE
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // Summary rows react to Merge as well as Insert. After a bulk merge, the
                        // id of the existing or newly created summary is copied to its log rows,
                        // so each log attaches to the right summary whether that summary was
                        // updated or inserted.
                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });

                        // Zone and bin summaries follow the same merge-and-propagate pattern as
                        // the warehouse summary above.
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });

                        // An empty request is rejected before any read. Enumerable.Any throws on a
                        // null Details list, and the uncompleted scope then has nothing to roll
                        // back.
                        if (!requestBody.Details.Any())
                        {
                            resp.Success = false;
                            resp.Message = "No data submitted";
                            return resp;
                        }

                        // Only an active picking row is loaded, so a missing picking and an
                        // inactive one both come back null and get the same message.
                        string checkPickingQry = "SELECT PickingId, OrderId, IsActive, IsPicked, IsIssued, IsClosed, IsCancelled FROM a_picking WHERE PickingId = @PickingId AND IsActive";
                        var checkPickingResult = await connection.QueryFirstOrDefaultAsync<a_picking>(checkPickingQry, new { PickingId = requestBody.PickingId }).ConfigureAwait(false);
                        if (checkPickingResult == null || !checkPickingResult.IsActive)
                        {
                            resp.Success = false;
                            resp.Message = "Order does not exists or is no longer active";
                            return resp;
                        }

                        // The status checks run in a fixed order, so the first matching flag
                        // decides the message: a picking that is both picked and cancelled reports
                        // as fully picked.
                        if (checkPickingResult.IsPicked || checkPickingResult.IsIssued)
                        {
                            resp.Success = false;
                            resp.Message = "Order has been fully picked";
                            return resp;
                        }

                        if (checkPickingResult.IsClosed)
                        {
                            resp.Success = false;
                            resp.Message = "Order has been closed";
                            return resp;
                        }

                        if (checkPickingResult.IsCancelled)
                        {
                            resp.Success = false;
                            resp.Message = "Order has been cancelled";
                            return resp;
                        }

                        // Dapper expands the IN list from the submitted detail ids. Because of the
                        // PickingId filter, ids that exist under another picking are simply not
                        // returned.
                        string checkPickingDetailQry = "SELECT PickingDetailId FROM a_picking_detail WHERE PickingDetailId IN @PickingDetailId AND PickingId = @PickingId";
                        var pickingDetailIdList = (await connection.QueryAsync<long>(checkPickingDetailQry, new
                        {
                            PickingDetailId = requestBody.Details.Select(x => x.DetailId),
                            PickingId = checkPickingResult.PickingId
                        }).ConfigureAwait(false)).ToList();

                        // Each submitted detail must have an id and appear in the returned list.
                        // The null test runs first, so the cast to long is reached only for
                        // non-null ids. Example: if details 11 and 12 are submitted and only 11
                        // belongs to this picking, the request fails here and nothing is written.
                        if (requestBody.Details.Any(x => x.DetailId == null || !pickingDetailIdList.Contains((long)x.DetailId)))
                        {
                            resp.Success = false;
                            resp.Message = "Order detail does not belong to this order";
                            return resp;
                        }

                        // Finds candidate stock per requested item: active, unbatched serials with
                        // ReservedFlag set, sitting in bins whose type code is ECOMM inside the
                        // requested warehouse. The serial's whole Qty comes back as BaseQty, the
                        // starting figure for availability.
                        string getSerialListQry = @"
                                                            SELECT 
	                                                            iserial.ItemSerialId, 
	                                                            iserial.ItemMasterId,
                                                                iserial.ItemUomId,
                                                                iserial.BinId,
                                                                iserial.Qty AS BaseQty 
                                                            FROM a_item_serial iserial 
                                                            INNER JOIN a_bin bin
	                                                            ON iserial.BinId = bin.BinId
                                                            INNER JOIN a_bin_type btype
                                                                ON bin.BinTypeId = btype.BinTypeId
                                                            INNER JOIN a_zone zone
	                                                            ON bin.ZoneId = zone.ZoneId
                                                            WHERE iserial.ItemMasterId IN @ItemMasterId AND iserial.Batch IS NULL
                                                                AND iserial.ReservedFlag AND iserial.IsActive
                                                                AND btype.Code = 'ECOMM'
	                                                            AND zone.WarehouseId = @WarehouseId
                        ";

                        // Every requested ItemMasterId goes into the IN list; an item repeated
                        // across details is harmless to the query.
                        var virtualSerialList = await connection.QueryAsync<JsonOrderSerial>(getSerialListQry, new
                        {
                            ItemMasterId = requestBody.Details.Select(x => x.ItemMasterId),
                            WarehouseId = requestBody.WarehouseId
                        }).ConfigureAwait(false);

                        // This check fails only when no requested item has any such serial. A
                        // request where just some items lack serials fails inside the loop below
                        // instead, naming the first such item.
                        if (!virtualSerialList.Any())
                        {
                            resp.Success = false;
                            resp.Message = "All SKU does not have enough qty for Ecomm";
                            return resp;
                        }

                        // For the candidate serials, sums the quantity already picked against each
                        // one but not yet issued. A serial with no such picking rows is absent
                        // from the result, and the loop treats that as nothing already taken.
                        string getSelectedSerialListQry = @"
                                                        SELECT
	                                                        pserial.ItemSerialId,
                                                            iserial.ItemMasterId,
                                                            SUM(pserial.Qty) AS BaseQty
                                                        FROM a_picking_serial pserial
                                                        INNER JOIN a_item_serial iserial
	                                                        ON pserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE iserial.ItemSerialId IN @ItemSerialId
	                                                        AND iserial.Batch IS NULL AND iserial.ReservedFlag AND iserial.IsActive
                                                            AND pserial.IsActive AND pserial.IsPicked AND NOT pserial.IsIssued
                                                        GROUP BY pserial.ItemSerialId
                        ";

                        // The picked totals are fetched for all candidate serials of all requested
                        // items at once; matching them to details happens in memory below.
                        var selectedSerialList = await connection.QueryAsync<JsonOrderSerial>(getSelectedSerialListQry, new
                        {
                            ItemSerialId = virtualSerialList.Select(x => x.ItemSerialId),
                        }).ConfigureAwait(false);

                        foreach (var detail in requestBody.Details)
                        {
                            // Only the first candidate serial for the item is considered, even
                            // when the query returned several for it. Both the availability check
                            // and the later picking row use this one serial.
                            var virtualSerial = virtualSerialList.FirstOrDefault(x => x.ItemMasterId == detail.ItemMasterId);

                            if (virtualSerial != null)
                            {
                                var selectedSerial = selectedSerialList.FirstOrDefault(x => x.ItemSerialId == virtualSerial.ItemSerialId);

                                // Available stock is the serial's Qty minus its
                                // picked-but-unissued total. Example: a serial of 10 with 4
                                // already picked leaves 6. Scans of 3 and then 4 for that item in
                                // one request pass for the first detail (6 - 0 >= 3) and fail for
                                // the second (6 - 3 < 4).
                                var availableQty = selectedSerial != null ? virtualSerial.BaseQty - selectedSerial.BaseQty : virtualSerial.BaseQty;
                                // Earlier details of the same item in this request draw on the same serial.
                                var earlierScannedQty = requestBody.Details.TakeWhile(x => x != detail).Where(x => x.ItemMasterId == detail.ItemMasterId).Sum(x => x.ScannedQty);

                                if (availableQty - earlierScannedQty < detail.ScannedQty)
                                {
                                    resp.Success = false;
                                    resp.Message = detail.ItemMasterCode + " does not have enough qty for Ecomm";
                                    return resp;
                                }
                                else
                                {
                                    // The chosen serial is recorded on the detail. The insert loop
                                    // and the transaction-quantity step below both read the first
                                    // entry of this list.
                                    detail.OrderSerialList.Add(virtualSerial);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = detail.ItemMasterCode + " does not have enough qty for Ecomm";
                                return resp;
                            }
                        }

                        // Holds every candidate serial found above, not only those chosen by a
                        // detail. The bin lookup and the picking transaction query below are both
                        // keyed on this full list.
                        var selectedSerialIdList = virtualSerialList.Select(x => x.ItemSerialId);

                        string getRsvDetailQuery = @"
                                                    SELECT 
                                                        OrderDetailId, 
                                                        ItemMasterId, 
                                                        ItemUomId 
                                                    FROM a_order_detail 
                                                    WHERE OrderDetailId IN (SELECT OrderDetailId FROM a_picking_detail WHERE PickingDetailId IN @PickingDetailId)
                        ";

                        // Captures, before any write, the order details behind the submitted
                        // picking details, so the order-level rollup below knows which order
                        // detail rows to recompute.
                        var selectedRsvDetail = await connection.QueryAsync<a_order_detail>(getRsvDetailQuery, new { PickingDetailId = requestBody.Details.Select(x => x.DetailId) }).ConfigureAwait(false);

                        List<a_picking_serial> pickingSerialList = new List<a_picking_serial>();

                        // One picking-serial row is built per detail, each stamped as picked by
                        // the current user at the current time. The validation loop has already
                        // returned for any detail without a serial, and DetailId is known to be
                        // non-null, so both casts have values.
                        foreach (var detail in requestBody.Details)
                        {
                            var pickingSerial = detail.OrderSerialList.FirstOrDefault();

                            if (pickingSerial != null)
                            {
                                a_picking_serial s = new a_picking_serial()
                                {
                                    PickingDetailId = (long)detail.DetailId,
                                    ItemSerialId = (long)pickingSerial.ItemSerialId,
                                    Qty = detail.ScannedQty,
                                    IsActive = true,
                                    IsPicked = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PickedBy = userId,
                                    PickedDate = DateTime.Now
                                };

                                pickingSerialList.Add(s);
                            }
                        }

                        // The picking serials must be in the database before the rollups below.
                        // The detail PickedQty update sums these rows, and the picking transaction
                        // query takes the highest picking serial id per serial as its
                        // TransactionId.
                        await context.BulkActionAsync(action =>
                        {
                            action.BulkInsert(pickingSerialList);
                        }).ConfigureAwait(false);

                        // Produces one row per bin that holds a candidate serial. A bin joins to
                        // exactly one zone, so MIN simply returns that zone and its warehouse
                        // under the grouping. An empty result skips all summary work at the end.
                        string getBinListQry = @"
                                            SELECT 
                                                bin.BinId, 
                                                MIN(zone.ZoneId) AS ZoneId,
                                                MIN(zone.WarehouseId) AS WarehouseId
                                            FROM a_item_serial iserial
                                            INNER JOIN a_bin bin 
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.ItemSerialId IN @SerialId
                                            GROUP BY bin.BinId
                        ";

                        var binDetails = await connection.QueryAsync<BinDetailSimple>(getBinListQry, new { SerialId = selectedSerialIdList }).ConfigureAwait(false);

                        // ITEM TRAN
                        string serialTranDetailListQry = @"
                                                        SELECT
	                                                        iserial.ItemSerialId AS ItemSerialId,
                                                            iserial.Batch AS Batch,
	                                                        MAX(pserial.PickingSerialId) AS TransactionId,
                                                            iserial.UnitCost AS Value,
	                                                        iserial.ItemMasterId AS ItemMasterId,
	                                                        iserial.ItemUomId AS ItemUomId,
	                                                        @Warehouse AS WarehouseId,
	                                                        @Type AS TransactionType,
                                                            iserial.BinId AS OriginBin
                                                        FROM a_picking_serial pserial
                                                        INNER JOIN a_item_serial iserial
	                                                        ON pserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE iserial.ItemSerialId IN @SerialId AND pserial.IsActive AND iserial.IsActive
                                                            GROUP BY pserial.ItemSerialId
                        ";

                        // Builds one picking transaction row per candidate serial. Each row
                        // carries the newest active picking serial id as TransactionId, the
                        // serial's unit cost as Value, the Picking transaction type, and the
                        // serial's current bin as OriginBin.
                        var serialTranDetailList = await connection.QueryAsync<TransactionModel>(serialTranDetailListQry, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.Picking,
                            SerialId = selectedSerialIdList,
                        }).ConfigureAwait(false);

                        // Materialised once so that the quantity assignments below persist on the
                        // same objects that GetItemTran and the bin grouping read later.
                        var serialTranDetailListResult = serialTranDetailList.ToList();

                        // The stock movement for picking is recorded on the chosen serial as a
                        // negative quantity equal to the scans against it. A serial that was not
                        // chosen keeps the Qty returned by the query.
                        foreach (var detail in requestBody.Details)
                        {
                            var chosenSerialId = detail.OrderSerialList.FirstOrDefault()?.ItemSerialId;
                            // Example: two details scanning 2 and 3 against serial 55 both find
                            // that serial's row and both assign -5. The repeated assignment gives
                            // the same value, so the order of the details does not matter.
                            var stranFound = serialTranDetailListResult.FirstOrDefault(x => x.ItemSerialId == (long?)chosenSerialId);
                            if (stranFound != null)
                                stranFound.Qty = -requestBody.Details.Where(d => d.OrderSerialList.FirstOrDefault()?.ItemSerialId == chosenSerialId).Sum(d => d.ScannedQty);
                        }

                        // Sets each submitted detail's PickedQty to the total of all its active
                        // picking serials, including rows from earlier postings and not just this
                        // request's scans. The outer filter on PickingId keeps the update within
                        // this picking.
                        string updatePickedDetailSummaryQry = @"
                                                        UPDATE
	                                                        a_picking_detail AS pdtl
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        pdtl.PickingDetailId,
		                                                        SUM(pserial.Qty) AS PickedQty 
	                                                        FROM a_picking_detail pdtl
	                                                        INNER JOIN a_picking_serial pserial
		                                                        ON pdtl.PickingDetailId = pserial.PickingDetailId
	                                                        WHERE pserial.PickingDetailId IN @DetailId
                                                                AND pserial.IsActive
	                                                        GROUP BY pdtl.PickingDetailId
                                                        ) AS psummary
	                                                        ON pdtl.PickingDetailId = psummary.PickingDetailId
                                                        SET pdtl.PickedQty = psummary.PickedQty, pdtl.UpdatedBy = @UserId, pdtl.UpdatedDate = @UpdatedDate
                                                        WHERE pdtl.PickingId = @OrderId
                        ";
                        await connection.ExecuteAsync(updatePickedDetailSummaryQry, new
                        {
                            DetailId = requestBody.Details.Select(x => x.DetailId),
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            OrderId = checkPickingResult.PickingId
                        }).ConfigureAwait(false);

                        // Marks the picking header picked once the summed PickedQty of its active
                        // details reaches their summed Qty, and only if it is not already picked,
                        // DO-issued, issued, closed or cancelled. Example: detail quantities 5 and
                        // 3 with 5 and 2 picked give 7 < 8, so no row changes.
                        string updatePickingHeaderSummaryQry = @"
                                                        UPDATE 
	                                                        a_picking AS pck
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        pck.PickingId, 
                                                                SUM(pdtl.Qty) AS RegisteredQty, 
		                                                        SUM(pdtl.PickedQty) AS PickedQty 
	                                                        FROM a_picking pck 
	                                                        INNER JOIN a_picking_detail pdtl 
		                                                        ON pck.PickingId = pdtl.PickingId 
	                                                        WHERE pck.PickingId = @OrderId 
		                                                        AND pdtl.IsActive 
	                                                        GROUP BY pck.PickingId
                                                        ) AS psummary 
	                                                        ON pck.PickingId = psummary.PickingId 
                                                        SET pck.IsPicked = true, pck.PickedBy = @UserId, pck.PickedDate = @UpdatedDate, 
                                                            pck.UpdatedBy = @UserId, pck.UpdatedDate = @UpdatedDate 
                                                        WHERE pck.PickingId = @OrderId AND psummary.PickedQty >= psummary.RegisteredQty 
                                                            AND NOT pck.IsPicked AND NOT pck.IsIssuedDO AND NOT pck.IsIssued AND NOT pck.IsClosed AND NOT pck.IsCancelled
                        ";
                        // The affected-row count is 1 only when this call turned the picking into
                        // picked. That count alone decides whether a delivery order is created
                        // below and whether the background posts run.
                        updateFullyPickCount = await connection.ExecuteAsync(updatePickingHeaderSummaryQry, new
                        {
                            OrderId = checkPickingResult.PickingId,
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Recomputes each affected order detail's PickedQty from every active
                        // picking detail that points to it, so quantities picked under other
                        // pickings of the same order count as well.
                        string updateRsvDetailSummaryQry = @"
                                                        UPDATE
	                                                        a_order_detail AS odtl
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        OrderDetailId,
		                                                        SUM(PickedQty) AS PickedQty 
	                                                        FROM a_picking_detail 
	                                                        WHERE OrderDetailId IN @DetailId
                                                                AND IsActive
	                                                        GROUP BY OrderDetailId
                                                        ) AS osummary
	                                                        ON odtl.OrderDetailId = osummary.OrderDetailId
                                                        SET odtl.PickedQty = osummary.PickedQty, odtl.UpdatedBy = @UserId, odtl.UpdatedDate = @UpdatedDate
                                                        WHERE odtl.OrderId = @OrderId 
                        ";

                        await connection.ExecuteAsync(updateRsvDetailSummaryQry, new
                        {
                            DetailId = selectedRsvDetail.Select(x => x.OrderDetailId),
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            OrderId = checkPickingResult.OrderId
                        }).ConfigureAwait(false);

                        // Applies the same completion rule at order level.
                        string updateRsvHeaderSummaryQry = @"
                                                        UPDATE 
	                                                        a_order AS ord
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        ord.OrderId, 
		                                                        SUM(odtl.Qty) AS RegisteredQty, 
		                                                        SUM(odtl.PickedQty) AS PickedQty 
	                                                        FROM a_order ord 
	                                                        INNER JOIN a_order_detail odtl 
		                                                        ON ord.OrderId = odtl.OrderId 
	                                                        WHERE ord.OrderId = @OrderId 
		                                                        AND odtl.IsActive 
	                                                        GROUP BY ord.OrderId
                                                        ) AS osummary 
	                                                        ON ord.OrderId = osummary.OrderId 
                                                        SET ord.IsPicked = true, ord.PickedBy = @UserId, ord.PickedDate = @UpdatedDate, 
                                                            ord.UpdatedBy = @UserId, ord.UpdatedDate = @UpdatedDate 
                                                        WHERE ord.OrderId = @OrderId AND osummary.PickedQty >= osummary.RegisteredQty
                                                            AND NOT ord.IsPicked AND NOT ord.IsIssuedDO AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                        ";
                        // This row count gates only the order-header issue flags, and it is read
                        // only inside the fully-picked branch. An order completed by this call
                        // while its picking stays incomplete is marked picked here but gets no
                        // issue flags.
                        int updateFullyPickRsvCount = await connection.ExecuteAsync(updateRsvHeaderSummaryQry, new
                        {
                            OrderId = checkPickingResult.OrderId,
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        //CREATE QTY OUT TRANSACTION
                        var serialIssuanceTranDetailList = new List<TransactionModel>();
                        // Runs only when this call completed the picking. It creates and issues
                        // one delivery order for all picked serials of the picking, reduces serial
                        // balances, and copies picked quantities into the issued columns.
                        if (updateFullyPickCount > 0)
                        {
                            // Returns one row per active, picked serial of each active picking
                            // detail with a positive Qty, including serials picked in earlier
                            // postings.
                            string getOrderDetailQry = @"
                                                            SELECT
	                                                            pck.OrderId AS OrderId,
                                                                odtl.ItemMasterId AS ItemMasterId,
                                                                odtl.ItemUomId AS ItemUomId,
                                                                pdtl.Qty AS OrderQty,
                                                                pserial.PickingSerialId AS PickingSerialId,
                                                                pserial.ItemSerialId AS ItemSerialId,
                                                                pserial.Qty AS BaseQty
                                                            FROM a_picking pck
                                                            INNER JOIN a_picking_detail pdtl
	                                                            ON pck.PickingId = pdtl.PickingId
                                                            INNER JOIN a_order_detail odtl
	                                                            ON pdtl.OrderDetailId = odtl.OrderDetailId
                                                            INNER JOIN a_picking_serial pserial
	                                                            ON pdtl.PickingDetailId = pserial.PickingDetailId
                                                            WHERE pck.PickingId = @OrderId
	                                                            AND pdtl.IsActive AND pdtl.Qty > 0
	                                                            AND pserial.IsActive AND pserial.IsPicked
                            ";

                            // splitOn PickingSerialId sends the columns before it to the detail
                            // object and the rest to the serial, so each row becomes a detail
                            // carrying a one-element serial list. The request's PickingId equals
                            // the validated picking's id, because the first query filtered on it.
                            var orderDetailResult = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(getOrderDetailQry,
                                (orderDetail, orderSerial) =>
                                {
                                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                                    orderDetail.OrderSerialList.Add(orderSerial);

                                    return orderDetail;
                                }, new
                                {
                                    OrderId = requestBody.PickingId
                                }, splitOn: "PickingSerialId").ConfigureAwait(false);

                            // Rows are merged per item and UOM: the first row supplies OrderId and
                            // OrderQty, and the serials of all rows are collected under it.
                            // Example: picking serials 7 and 8 for the same item and UOM become
                            // one entry listing both. The Select is deferred, so each later
                            // enumeration reruns it. It yields the same lists every time, because
                            // each group's first entry keeps its own serial at the head of its
                            // rebuilt list.
                            orderDetailResult = orderDetailResult.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                                .Select(detailGroup =>
                                {
                                    var entity = detailGroup.First();
                                    entity.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.FirstOrDefault()).ToList();

                                    return entity;
                                });

                            // The reference is DO followed by the current time in whole Unix
                            // seconds. The issuance query and the background posts both find the
                            // delivery order by this reference.
                            var newDeliverOrderDateTime = new DateTimeOffset(DateTime.Now);
                            newDeliveryOrderRefNo = String.Format("DO{0}", newDeliverOrderDateTime.ToUnixTimeSeconds());

                            // First throws on an empty result, which leaves the scope uncompleted
                            // and rolls back every write. The header is created already marked as
                            // issued.
                            a_delivery_order deliveryOrder = new a_delivery_order()
                            {
                                OrderId = (long)orderDetailResult.First().OrderId,
                                DeliveryRefNo = newDeliveryOrderRefNo,
                                IsActive = true,
                                IsIssued = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                IssuedBy = userId,
                                IssuedDate = DateTime.Now
                            };

                            foreach (var item in orderDetailResult)
                            {
                                // Qty and SyncedCount both come from the OrderQty of the group's
                                // first row, which is one picking detail's Qty; SyncedCount is
                                // that value truncated to int.
                                a_delivery_order_detail dtl = new a_delivery_order_detail()
                                {
                                    ItemMasterId = (int)item.ItemMasterId,
                                    ItemUomId = (int)item.ItemUomId,
                                    Qty = item.OrderQty,
                                    SyncedCount = (int)item.OrderQty,
                                    SyncedBy = userId,
                                    SyncedDate = DateTime.Now
                                };

                                // One delivery-order serial is created per picking serial in the
                                // group. Its DeliveryOrderDetailId is filled in by the
                                // after-action once the detail has been inserted.
                                foreach (var serial in item.OrderSerialList)
                                {
                                    a_delivery_order_serial sSerial = new a_delivery_order_serial()
                                    {
                                        PickingSerialId = (long)serial.PickingSerialId,
                                        IsSynced = true,
                                        SyncedBy = userId,
                                        SyncedDate = DateTime.Now
                                    };

                                    dtl.a_delivery_order_serial.Add(sSerial);
                                }

                                deliveryOrder.a_delivery_order_detail.Add(dtl);
                            }

                            // UPDATE SERIAL BALANCE
                            string getSerialBalanceListQuery = @"SELECT ItemSerialId, ItemMasterId, Qty FROM a_item_serial WHERE ItemSerialId IN @ItemSerialId";

                            // Loads the id, item and Qty of each serial in the delivery order; the
                            // bulk update below writes back only the columns left mapped for
                            // a_item_serial.
                            var itemSerialList = await connection.QueryAsync<a_item_serial>(getSerialBalanceListQuery, new { ItemSerialId = orderDetailResult.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId) }).ConfigureAwait(false);

                            var itemSerialListResult = itemSerialList.ToList();

                            foreach (var itemSerial in itemSerialListResult)
                            {
                                // Each serial is reduced by the quantity picked from it.
                                // Example: the serial holds 10 and 3 were picked from it, leaving
                                // 7.
                                var found = orderDetailResult.FirstOrDefault(x => (long)x.ItemMasterId == itemSerial.ItemMasterId.Value);
                                // When the same serial backs several picking serials, all of their
                                // quantities come off together. Example: 10 minus picks of 2 and 3
                                // leaves 5.
                                if (found != null)
                                {
                                    itemSerial.Qty = itemSerial.Qty - orderDetailResult.SelectMany(x => x.OrderSerialList).Where(x => (long)x.ItemSerialId == itemSerial.ItemSerialId).Sum(x => x.BaseQty);
                                    itemSerial.UpdatedDate = DateTime.Now;
                                }
                            }

                            // Balance updates and the delivery order graph go in one bulk action.
                            // ThenBulkInsert chains each level, so children are inserted only
                            // after their parent's after-action has assigned the parent id.
                            await context.BulkActionAsync(action =>
                            {
                                // UPDATE SERIAL BALANCE
                                action.BulkUpdate(itemSerialListResult);
                                // DELIVER ORDER
                                action.BulkInsert(deliveryOrder).ThenBulkInsert(order => order.a_delivery_order_detail).ThenBulkInsert(detail => detail.a_delivery_order_serial);
                            }).ConfigureAwait(false);

                            // Marks every picking serial in the delivery order as issued and
                            // DO-issued, including serials picked in earlier postings of this
                            // picking.
                            string updateSerialCountQry = "UPDATE a_picking_serial SET IsIssuedDO = true, IsIssued = true, IssuedDOBy = @UserId, IssuedBy = @UserId, IssuedDODate = @UpdatedDate, IssuedDate = @UpdatedDate WHERE PickingSerialId IN @PickingSerialId";
                            await connection.ExecuteAsync(updateSerialCountQry, new
                            {
                                PickingSerialId = orderDetailResult.SelectMany(x => x.OrderSerialList).Select(x => x.PickingSerialId),
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                            // The issued and DO-issued quantities on each active picking detail
                            // are set to the PickedQty just recomputed above.
                            string updateDetailStatusQry = "UPDATE a_picking_detail SET IssuedDOQty = PickedQty, IssuedQty = PickedQty, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE PickingId = @PickingId AND IsActive";
                            await connection.ExecuteAsync(updateDetailStatusQry, new
                            {
                                PickingId = checkPickingResult.PickingId,
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                            string updatePickingStatusQry = "UPDATE a_picking SET IsIssuedDO = true, IsIssued = true, IssuedDOBy = @UserId, IssuedBy = @UserId, IssuedDODate = @UpdatedDate, IssuedDate = @UpdatedDate, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE PickingId = @PickingId";
                            await connection.ExecuteAsync(updatePickingStatusQry, new
                            {
                                PickingId = checkPickingResult.PickingId,
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                            // Only order details that have an active detail in this picking get
                            // their issued quantities copied from PickedQty; other lines of the
                            // order are left as they are.
                            string updateOrderDetailStatusQry = "UPDATE a_order_detail SET IssuedDOQty = PickedQty, IssuedQty = PickedQty, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId = @OrderId AND IsActive AND OrderDetailId IN (SELECT OrderDetailId FROM a_picking_detail WHERE PickingId = @PickingId AND IsActive)";
                            await connection.ExecuteAsync(updateOrderDetailStatusQry, new
                            {
                                OrderId = checkPickingResult.OrderId,
                                PickingId = checkPickingResult.PickingId,
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                            // The order header is marked issued only if the order-level completion
                            // update above changed a row.
                            if (updateFullyPickRsvCount > 0)
                            {
                                string updateOrderStatusQry = "UPDATE a_order SET IsIssuedDO = true, IsIssued = true, IssuedDOBy = @UserId, IssuedBy = @UserId, IssuedDODate = @UpdatedDate, IssuedDate = @UpdatedDate, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId = @OrderId";
                                await connection.ExecuteAsync(updateOrderStatusQry, new
                                {
                                    OrderId = checkPickingResult.OrderId,
                                    UserId = userId,
                                    UpdatedDate = DateTime.Now
                                }).ConfigureAwait(false);
                            }

                            // Reads the just-inserted delivery order back by its reference to
                            // build issuance transaction rows. Each delivery-order serial gives
                            // one row, with its id as TransactionId and the picking serial's Qty
                            // as quantity. This must follow the bulk insert, which is what gives
                            // those serials their ids.
                            string issuedTODetailListQry = @"
                                                            SELECT
	                                                            iserial.ItemSerialId AS ItemSerialId,
	                                                            iserial.Batch AS Batch,
                                                                dserial.DeliveryOrderSerialId AS TransactionId,
                                                                pserial.Qty AS Qty,
                                                                iserial.UnitCost AS Value,
	                                                            iserial.ItemMasterId AS ItemMasterId,
	                                                            iserial.ItemUomId AS ItemUomId,
	                                                            @Warehouse AS WarehouseId,
	                                                            @Type AS TransactionType
                                                            FROM a_delivery_order dord
                                                            INNER JOIN a_delivery_order_detail ddetail
	                                                            ON dord.DeliveryOrderId = ddetail.DeliveryOrderId
                                                            INNER JOIN a_delivery_order_serial dserial
	                                                            ON ddetail.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                                            INNER JOIN a_picking_serial pserial
	                                                            ON dserial.PickingSerialId = pserial.PickingSerialId
                                                            INNER JOIN a_item_serial iserial
	                                                            ON pserial.ItemSerialId = iserial.ItemSerialId
                                                            WHERE dord.DeliveryRefNo = @DeliveryRefNo
                            ";

                            // The Issuance type and the warehouse from the request are passed in
                            // as constant columns for every returned row.
                            var issuedTODetailList = await connection.QueryAsync<TransactionModel>(issuedTODetailListQry, new
                            {
                                Warehouse = requestBody.WarehouseId,
                                Type = (int)JsonDataClass.TransactionType.Issuance,
                                DeliveryRefNo = deliveryOrder.DeliveryRefNo
                            }).ConfigureAwait(false);

                            serialIssuanceTranDetailList = issuedTODetailList.ToList();
                        }

                        // One timestamp string, accurate to the millisecond, is passed as the
                        // TransactionId argument for both the picking and the issuance
                        // transactions of this call.
                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // ITEM TRAN PICKING (SERIAL PICKING) ITEM
                        var itemTranList = InventoryHelper.GetItemTran(TransactionId, serialTranDetailListResult, false, userId);
                        // Picking transactions are written whenever the helper returns any,
                        // whether or not the picking is now complete. Headers and details are
                        // inserted together, and the after-action sets each detail's ItemTranId.
                        if (itemTranList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }

                        // ITEM TRAN DELIVER ORDER (SERIAL ISUUANCE) ITEM
                        if (updateFullyPickCount > 0)
                        {
                            // Issuance transactions come from the delivery-order rows read above
                            // and are written only in the fully-picked case; the helper receives
                            // true here and false for the picking call.
                            var itemIssTranList = InventoryHelper.GetItemTran(TransactionId, serialIssuanceTranDetailList, true, userId);
                            if (itemIssTranList.Any())
                            {
                                await context.BulkActionAsync(action =>
                                {
                                    action.BulkInsert(itemIssTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                                }).ConfigureAwait(false);
                            }
                        }

                        var binSummaries = new List<SummaryModelSimple>();
                        if (binDetails.Any())
                        {
                            // Summary keys are item, UOM, origin bin and batch, taken from the
                            // picking transaction rows, so the bin of every candidate serial is
                            // included. BinDetail is the matching row from the bin lookup.
                            binSummaries = serialTranDetailListResult.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin, x.Batch }).
                                Select(y => new SummaryModelSimple()
                                {
                                    BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                    ItemMasterId = y.Key.ItemMasterId.Value,
                                    ItemUomId = y.Key.ItemUomId.Value,
                                    Batch = y.Key.Batch
                                }).ToList();

                            InventorySummary inventorySumary = new InventorySummary();

                            // Bin summaries are computed and merged first, then zone summaries,
                            // then warehouse summaries. Each helper runs on the same connection
                            // after the previous merge, so any query it makes sees the summary
                            // rows written just before it.
                            inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false);

                            if (inventorySumary.BinSummaryList.Any())
                            {
                                await context.BulkActionAsync(action =>
                                {
                                    action.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }).ConfigureAwait(false);
                            }

                            inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                            // Each level is merged only if its helper returned rows. Logs are
                            // merged alongside their summaries and receive the summary id through
                            // the after-action.
                            if (inventorySumary.ZoneSummaryList.Any())
                            {
                                await context.BulkActionAsync(action =>
                                {
                                    action.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }).ConfigureAwait(false);
                            }

                            inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                            if (inventorySumary.WarehouseSummaryList.Any())
                            {
                                await context.BulkActionAsync(action =>
                                {
                                    action.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                }).ConfigureAwait(false);
                            }
                        }
                    }
                }

                // COMPLETE TRANSACTION
                scope.Complete();

                // Success is set only after Complete, so a thrown exception never reaches this
                // line. The changes commit when the scope is disposed immediately afterwards.
                resp.Success = true;
            }

            // The posts start only after the scope has been disposed, so the delivery order is
            // already committed. Creation is posted before issuance, and the task is not awaited:
            // the response returns without waiting, and any exception the posts throw does not
            // reach this method's caller.
            if (updateFullyPickCount > 0 && !String.IsNullOrEmpty(newDeliveryOrderRefNo))
            {
                var apsLmsCaller = new ApsLmsCaller();
                var postDOProcess = Task.Run(async () =>
                {
                    await apsLmsCaller.PostDOCreation(compId, userId, newDeliveryOrderRefNo).ConfigureAwait(false);
                    await apsLmsCaller.PostDOIssuance(compId, userId, 0, newDeliveryOrderRefNo).ConfigureAwait(false);
                });
            }

            // The same response object is returned on every path that does not throw; on success
            // its Message stays unset.
            return resp;
        }
    }
}
