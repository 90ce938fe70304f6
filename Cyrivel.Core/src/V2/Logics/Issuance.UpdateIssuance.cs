/*
 * Posts an issuance against a delivery order inside one ambient transaction. It checks the order
 * and the scanned serials, marks serials and picking rows as issued, and rolls issued quantities
 * up from picking serials to picking details, pickings, order details and the order. It marks the
 * delivery order issued once no picked serial on it remains unissued. It then records outbound
 * item transactions and merges bin, zone, warehouse and item master stock summaries with their log
 * rows. Dapper runs the SQL on one connection, and a DapperPlusContext set up at the start does
 * the bulk inserts and merges.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.HHT;
using System.Transactions;
using System;
using System.Collections.Generic;
using Dapper;
using Z.Dapper.Plus;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        /// <summary>
        /// Returns Success false with a message for an empty request or a rejected order or serial
        /// set, and writes nothing in those cases. An exception thrown by any step leaves the scope
        /// uncompleted, so every write already made is rolled back. userId is stamped on issued and
        /// updated rows. compId reaches only the item master summary step.
        /// </summary>
        public static async Task<JsonResponse> UpdateIssuance(JsonIssuancePosting requestBody, int userId, int compId)
        {
            // The early returns below set Success false and a Message on this object. The success
            // path sets only Success.
            var resp = new JsonResponse();
                // The whole issuance, including every bulk merge, must finish within one minute or
                // the transaction aborts.
                var transactionOptions = new TransactionOptions
                {
                    Timeout = TimeSpan.FromMinutes(1),
                    IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
                };
                // Async flow is enabled so the ambient transaction follows the awaits below. The
                // scope is created before the connection so the connection enlists in it.
                using (var scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                {
                    // Dapper queries and the DapperPlusContext share this one connection, so all
                    // of their reads and writes run in the same transaction.
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        using (var context = new DapperPlusContext(connection))
                        {
                            // Detail rows get their identity from the database and are inserted
                            // through the chained AlsoBulkInsert on the header mapping below.
                            context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                            // Ignore keeps the detail collection out of the header's column
                            // mapping. After a header is inserted or merged, the hook copies its
                            // generated ItemTranId onto each detail row, so the chained
                            // AlsoBulkInsert writes the right foreign key.
                            context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId)
                                .Ignore(x => x.a_item_tran_detail)
                                .AfterAction((ActionType, x) =>
                                {
                                    // The hook does nothing for other action kinds, so only insert
                                    // and merge paths feed ids to the child rows.
                                    if (new[] { DapperPlusActionKind.Insert, DapperPlusActionKind.Merge }.Contains(ActionType))
                                    {
                                        x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                    }
                                });
                            // Log rows are written through AlsoBulkMerge on their summary. They
                            // depend on the hook below for ItemMasterSummaryId.
                            context.Entity<a_item_master_summary_log>().Table("a_item_master_summary_log").Identity(x => x.ItemMasterSummaryLogId);
                            // This follows the item transaction pattern: the log collection is
                            // ignored as a column, and each merged summary's id is copied onto its
                            // log rows before they are merged.
                            context.Entity<a_item_master_summary>().Table("a_item_master_summary").Identity(x => x.ItemMasterSummaryId)
                                .Ignore(x => x.a_item_master_summary_log)
                                .AfterAction((ActionType, x) =>
                                {
                                    if (new[] { DapperPlusActionKind.Insert, DapperPlusActionKind.Merge }.Contains(ActionType))
                                    {
                                        x.a_item_master_summary_log.ToList().ForEach(s => s.ItemMasterSummaryId = x.ItemMasterSummaryId);
                                    }
                                });
                            context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                            // This is the same parent-to-log id copy for warehouse summaries.
                            context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId)
                                .Ignore(x => x.a_warehouse_summary_log)
                                .AfterAction((ActionType, x) =>
                                {
                                    if (new[] { DapperPlusActionKind.Insert, DapperPlusActionKind.Merge }.Contains(ActionType))
                                    {
                                        x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                    }
                                });
                            context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                            // This is the same parent-to-log id copy for zone summaries.
                            context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId)
                                .Ignore(x => x.a_zone_summary_log)
                                .AfterAction((ActionType, x) =>
                                {
                                    if (new[] { DapperPlusActionKind.Insert, DapperPlusActionKind.Merge }.Contains(ActionType))
                                    {
                                        x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                    }
                                });
                            context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                            // This is the same parent-to-log id copy for bin summaries. Bin
                            // summaries are the first level merged below.
                            context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId)
                                .Ignore(x => x.a_bin_summary_log)
                                .AfterAction((ActionType, x) =>
                                {
                                    if (new[] { DapperPlusActionKind.Insert, DapperPlusActionKind.Merge }.Contains(ActionType))
                                    {
                                        x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                    }
                                });
                            // This check comes before any query, so an empty Details list returns
                            // at once with nothing read or written.
                            if (!requestBody.Details.Any())
                            {
                                resp.Success = false;
                                resp.Message = "No data submitted";
                                return resp;
                            }

                            string sqlCheckOrder = @"
                                                    SELECT 
                                                        DeliveryOrderId, OrderId, 
                                                        IsIssued, IsClosed, IsCancelled 
                                                    FROM a_delivery_order
                                                    WHERE DeliveryOrderId = @DeliveryOrderId AND IsActive
                        ";
                            // Only an active delivery order that is not issued, closed or
                            // cancelled is accepted.
                            var checkOrderResult = await connection.QueryFirstOrDefaultAsync<a_delivery_order>(sqlCheckOrder, new { DeliveryOrderId = requestBody.IssuanceId }).ConfigureAwait(false);
                            // Null means no active delivery order has this id. The flag checks
                            // that follow reject issued, closed and cancelled orders in that
                            // order, so an order with several flags set reports the first one.
                            if (checkOrderResult == null)
                            {
                                resp.Success = false;
                                resp.Message = "Order does not exists or is no longer active";
                                return resp;
                            }
                            if (checkOrderResult.IsIssued)
                            {
                                resp.Success = false;
                                resp.Message = "Order has been issued";
                                return resp;
                            }
                            if (checkOrderResult.IsClosed)
                            {
                                resp.Success = false;
                                resp.Message = "Order has been closed";
                                return resp;
                            }
                            if (checkOrderResult.IsCancelled)
                            {
                                resp.Success = false;
                                resp.Message = "Order has been cancelled";
                                return resp;
                            }

                            // Only entries marked as scanned count. Entries from all details are
                            // flattened into one list.
                            var selectedSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan).Select(x => x.ItemSerialId).ToList();
                            string sqlSerialTranDetail2 = @"SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND IsIssued LIMIT 1";

                            // LIMIT 1 stops at the first serial already issued.
                            // QueryFirstOrDefault yields 0 when no row matches, so a positive id
                            // means at least one selected serial was issued earlier, and the whole
                            // request is refused.
                            var anyIssuedSerial = await connection.QueryFirstOrDefaultAsync<UInt64>(sqlSerialTranDetail2, new { SerialId = selectedSerialList}).ConfigureAwait(false);
                            if (anyIssuedSerial > 0)
                            {
                                resp.Success = false;
                                resp.Message = "Some serials has been issued, please clear and try again";
                                return resp;
                            }

                            // Grouping by bin lists each bin that holds a scanned serial once. MIN
                            // lets ZoneId and WarehouseId sit beside the GROUP BY. Each bin row
                            // joins one zone, so MIN returns that zone and its warehouse.
                            string binQuery = @"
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
                            // The summary step uses this to attach bin, zone and warehouse to each
                            // group. If it is empty, no summaries are built.
                            IEnumerable<BinDetailSimple> binDetails = await connection.QueryAsync<BinDetailSimple>(binQuery, new { SerialId = selectedSerialList }).ConfigureAwait(false);

                            // Builds one outbound stock movement per scanned serial. The quantity
                            // is negated so the serial's full quantity is deducted, with
                            // transaction type Issuance and the warehouse from the request.
                            string sqlTranDetail = @"
                                                        SELECT
	                                                        iserial.ItemSerialId AS ItemSerialId,
	                                                        dserial.DeliveryOrderSerialId AS TransactionId,
	                                                        -iserial.Qty AS Qty,
	                                                        iserial.ItemMasterId AS ItemMasterId,
	                                                        iserial.ItemUomId AS ItemUomId,
	                                                        @Warehouse AS WarehouseId,
	                                                        @Type AS TransactionType,
                                                            iserial.BinId AS OriginBin
                                                        FROM a_picking_serial pserial
                                                        INNER JOIN a_delivery_order_serial dserial
                                                            ON pserial.PickingSerialId = dserial.PickingSerialId
                                                        INNER JOIN a_item_serial iserial
	                                                        ON pserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE iserial.ItemSerialId IN @SerialId AND iserial.IsActive AND pserial.IsActive
                        ";
                            // This yields one movement row per scanned serial whose item serial
                            // and picking serial are active. Warehouse and transaction type come
                            // from the parameters, not from the serial.
                            IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>
                                (sqlTranDetail, new { Warehouse = requestBody.WarehouseId, Type = (int)JsonDataClass.TransactionType.Issuance, SerialId = selectedSerialList }).ConfigureAwait(false);
                            // These are delivery order serial ids from the same scanned entries.
                            // They are used to find picking rows and to mark picking serials
                            // issued.
                            var selectedOrderSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan).Select(x => x.OrderSerialId).ToList();
                            string sqlGetPickingDetail = @"
                                                        SELECT
	                                                        pdtl.PickingDetailId, pdtl.PickingId, pdtl.OrderDetailId
                                                        FROM a_delivery_order_serial dserial
                                                        INNER JOIN a_picking_serial pserial
	                                                        ON dserial.PickingSerialid = pserial.PickingSerialId
                                                        INNER JOIN a_picking_detail pdtl
	                                                        ON pserial.PickingDetailId = pdtl.PickingDetailId
                                                        WHERE dserial.DeliveryOrderSerialId IN @DeliveryOrderSerialId
                                                            AND pserial.IsActive
                                                        GROUP BY pdtl.PickingDetailId, pdtl.PickingId, pdtl.OrderDetailId
                        ";
                            // GROUP BY collapses picking details shared by several scanned
                            // serials. The resulting ids drive the picking detail, picking and
                            // order detail roll-ups below.
                            IEnumerable<a_picking_detail> pckDetailList = await connection.QueryAsync<a_picking_detail>(sqlGetPickingDetail, new { DeliveryOrderSerialId = selectedOrderSerialList }).ConfigureAwait(false);

                            string sqlMarkSerialIssued = @"UPDATE a_item_serial SET IsIssued = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                            // All selected serials are flagged, including any left out of the
                            // movement query. A later request containing them is then refused by
                            // the check above.
                            await connection.ExecuteAsync(sqlMarkSerialIssued, new { UpdatedDate = DateTime.Now, SerialId = selectedSerialList }).ConfigureAwait(false);
                            string sqlMarkPickingSerialIssued = @"
                                                        UPDATE
                                                            a_picking_serial pserial
                                                        INNER JOIN a_delivery_order_serial dserial
                                                            ON pserial.PickingSerialId = dserial.PickingSerialId
                                                        SET pserial.IsIssued = true, IssuedBy = @UserId, IssuedDate = @UpdatedDate
                                                        WHERE dserial.DeliveryOrderSerialId IN @DeliveryOrderSerialId
                                                        
                        ";
                            // This must run before the picking detail roll-up, which sums only
                            // picking serials with IsIssued set.
                            await connection.ExecuteAsync(sqlMarkPickingSerialIssued, new { DeliveryOrderSerialId = selectedOrderSerialList, UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                            // IssuedQty is recomputed as the total of every active issued serial
                            // under the detail, not only this request's serials, so the value is
                            // replaced rather than added to. Example: serials of Qty 5 and 3
                            // already issued plus a new one of Qty 2 give IssuedQty 10.
                            string sqlUpdatePickingDetail = @"
                                                        UPDATE
	                                                        a_picking_detail AS pdtl
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        pdtl.PickingDetailId,
		                                                        SUM(pserial.Qty) AS IssuedQty 
	                                                        FROM a_picking_detail pdtl
	                                                        INNER JOIN a_picking_serial pserial
		                                                        ON pdtl.PickingDetailId = pserial.PickingDetailId
	                                                        WHERE pserial.PickingDetailId IN @DetailId
                                                                AND pserial.IsActive AND pserial.IsIssued
	                                                        GROUP BY pdtl.PickingDetailId
                                                        ) AS psummary
	                                                        ON pdtl.PickingDetailId = psummary.PickingDetailId
                                                        SET pdtl.IssuedQty = psummary.IssuedQty, pdtl.UpdatedBy = @UserId, pdtl.UpdatedDate = @UpdatedDate
                                                        WHERE pdtl.PickingDetailId IN @DetailId
                        ";
                            await connection.ExecuteAsync(sqlUpdatePickingDetail, new { DetailId = pckDetailList.Select(x => x.PickingDetailId), UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                            // A picking is marked issued only when the summed IssuedQty of its
                            // active details reaches their summed Qty and it is not already
                            // issued, closed or cancelled. Details with Qty 10 and 8 and IssuedQty
                            // 10 and 8 give 18 >= 18, which sets IsIssued. IssuedQty 10 and 5 give
                            // 15, which leaves the picking open.
                            string sqlUpdatePicking = @"
                                                        UPDATE 
	                                                        a_picking AS pck
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        pck.PickingId, 
                                                                SUM(pdtl.Qty) AS RegisteredQty, 
		                                                        SUM(pdtl.IssuedQty) AS IssuedQty 
	                                                        FROM a_picking pck 
	                                                        INNER JOIN a_picking_detail pdtl 
		                                                        ON pck.PickingId = pdtl.PickingId 
	                                                        WHERE pck.PickingId IN @OrderId 
		                                                        AND pdtl.IsActive 
	                                                        GROUP BY pck.PickingId
                                                        ) AS psummary 
	                                                        ON pck.PickingId = psummary.PickingId 
                                                        SET pck.IsIssued = true, pck.IssuedBy = @UserId, pck.IssuedDate = @UpdatedDate, 
                                                            pck.UpdatedBy = @UserId, pck.UpdatedDate = @UpdatedDate 
                                                        WHERE pck.PickingId IN @OrderId AND psummary.IssuedQty >= psummary.RegisteredQty 
                                                            AND NOT pck.IsIssued AND NOT pck.IsClosed AND NOT pck.IsCancelled
                        ";
                            // PickingIds repeat when several details share a picking. Repeats
                            // inside IN do not change the result.
                            await connection.ExecuteAsync(sqlUpdatePicking, new { OrderId = pckDetailList.Select(x => x.PickingId), UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                            // IssuedQty is summed over all active picking details of each order
                            // detail, so an order detail split across several pickings gets their
                            // combined total. The inner join to the grouped subquery limits the
                            // update to the listed order details, so no outer WHERE is needed.
                            string sqlOrderDetail = @"
                                                        UPDATE
	                                                        a_order_detail AS odtl
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        OrderDetailId,
		                                                        SUM(IssuedQty) AS IssuedQty 
	                                                        FROM a_picking_detail 
	                                                        WHERE OrderDetailId IN @DetailId
                                                                AND IsActive
	                                                        GROUP BY OrderDetailId
                                                        ) AS osummary
	                                                        ON odtl.OrderDetailId = osummary.OrderDetailId
                                                        SET odtl.IssuedQty = osummary.IssuedQty, odtl.UpdatedBy = @UserId, odtl.UpdatedDate = @UpdatedDate
                        ";
                            // This must follow the picking detail update, because it reads the
                            // IssuedQty just written there.
                            await connection.ExecuteAsync(sqlOrderDetail, new { DetailId = pckDetailList.Select(x => x.OrderDetailId), UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                            // This applies the same rule as the picking header, comparing summed
                            // active order detail Qty with summed IssuedQty for the one sales
                            // order.
                            string sqlOrderSummary = @"
                                                        UPDATE 
	                                                        a_order AS ord
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        ord.OrderId, 
		                                                        SUM(odtl.Qty) AS RegisteredQty, 
		                                                        SUM(odtl.IssuedQty) AS IssuedQty 
	                                                        FROM a_order ord 
	                                                        INNER JOIN a_order_detail odtl 
		                                                        ON ord.OrderId = odtl.OrderId 
	                                                        WHERE ord.OrderId = @OrderId 
		                                                        AND odtl.IsActive 
	                                                        GROUP BY ord.OrderId
                                                        ) AS osummary 
	                                                        ON ord.OrderId = osummary.OrderId 
                                                        SET ord.IsIssued = true, ord.IssuedBy = @UserId, ord.IssuedDate = @UpdatedDate, 
                                                            ord.UpdatedBy = @UserId, ord.UpdatedDate = @UpdatedDate 
                                                        WHERE ord.OrderId = @OrderId AND osummary.IssuedQty >= osummary.RegisteredQty
                                                            AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                        ";
                            // OrderId is the sales order read with the delivery order during
                            // validation, not the delivery order id from the request.
                            await connection.ExecuteAsync(sqlOrderSummary, new { OrderId = checkOrderResult.OrderId, UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                            // This finds serials on this delivery order that are active, picked,
                            // released on the order (IsIssuedDO), not closed and not yet issued.
                            // The serials of this request were marked issued above in the same
                            // transaction, so they no longer match.
                            string sqlUnissuedPicking = @"
                                                                    SELECT
	                                                                    pserial.PickingSerialId
                                                                    FROM a_delivery_order dord
                                                                    INNER JOIN a_delivery_order_detail ddtl
	                                                                    ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                                    INNER JOIN a_delivery_order_serial dserial
	                                                                    ON ddtl.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                                                    INNER JOIN a_picking_serial pserial
	                                                                    ON dserial.PickingSerialId = pserial.PickingSerialId
                                                                    WHERE dord.DeliveryOrderid = @OrderId
	                                                                    AND pserial.IsActive AND pserial.IsPicked AND pserial.IsIssuedDO 
                                                                        AND NOT pserial.IsClosed AND NOT pserial.IsIssued
                        ";
                            var checkAnyUnissuedPicking = await connection.QueryAsync<UInt64>(sqlUnissuedPicking, new { OrderId = requestBody.IssuanceId }).ConfigureAwait(false);
                            // An empty result means every picked serial on the delivery order is
                            // issued, so the order is marked issued. Otherwise it stays open, and
                            // the validation at the start keeps accepting further requests for it.
                            if (!checkAnyUnissuedPicking.Any())
                            {
                                string sqlMarkOrderIssued = @"
                                                            UPDATE 
                                                                a_delivery_order
                                                            SET IsIssued = true, IssuedBy = @UserId, IssuedDate = @UpdatedDate
                                                            WHERE DeliveryOrderId = @OrderId
                            ";
                                await connection.ExecuteAsync(sqlMarkOrderIssued, new { OrderId = requestBody.IssuanceId, UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                            }

                            // This builds a 17-digit id from the local clock, running from year
                            // down to milliseconds. All item transactions of this request share
                            // it.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            // This turns the movement rows into item transaction headers with
                            // their detail rows, for the bulk insert below.
                            var itemTranList = InventoryHelper.GetItemTran(transactionId, serialTranDetailList, true, userId,"");
                            if (itemTranList.Any())
                            {
                                // BulkInsert writes the headers first. The AfterAction hook then
                                // fills ItemTranId on each detail before AlsoBulkInsert writes
                                // them. The step is skipped when there are no movements.
                                await context.BulkActionAsync(action => action.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail)).ConfigureAwait(false);
                            }

                            List<SummaryModelSimple> summaryModels = new List<SummaryModelSimple>();
                            if (binDetails.Any())
                            {
                                // This makes one entry per item, UOM, origin bin and batch among
                                // the movements, carrying the bin's zone and warehouse from
                                // binDetails. FirstOrDefault leaves BinDetail null when a bin is
                                // not found there. Two serials of the same item and UOM in one bin
                                // form a single entry.
                                summaryModels = serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin, x.Batch })
                                                .Select(y => new SummaryModelSimple
                                                {
                                                    BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                                    ItemMasterId = (int)y.Key.ItemMasterId,
                                                    ItemUomId = (int)y.Key.ItemUomId
                                                }).ToList();
                            }
                            var inventorySummary = new InventorySummary();
                            // Summaries are merged from the lowest level up: bin, then zone,
                            // warehouse and item master. Each level is merged before the next
                            // helper is called.
                            inventorySummary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(summaryModels, connection).ConfigureAwait(false);
                            if (inventorySummary.BinSummaryList.Any())
                            {
                                // AlsoBulkMerge writes the log rows after the AfterAction hook has
                                // copied the merged BinSummaryId into them.
                                context.BulkMerge(inventorySummary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                            }
                            // The zone level is built from the same summary entries and merged
                            // with its logs in the same way.
                            inventorySummary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(summaryModels, connection).ConfigureAwait(false);
                            if (inventorySummary.ZoneSummaryList.Any())
                            {
                                context.BulkMerge(inventorySummary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                            }
                            // The warehouse level follows the zone merge and uses the same id-copy
                            // hook for its logs.
                            inventorySummary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(summaryModels, connection).ConfigureAwait(false);
                            if (inventorySummary.WarehouseSummaryList.Any())
                            {
                                context.BulkMerge(inventorySummary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                            }
                            // Only the item master level is scoped by compId.
                            inventorySummary.ItemMasterSummaryList = await InventoryHelper.GetItemMasterSummaryFromWarehouseSummary(summaryModels, compId, connection).ConfigureAwait(false);
                            if (inventorySummary.ItemMasterSummaryList.Any())
                            {
                                context.BulkMerge(inventorySummary.ItemMasterSummaryList).AlsoBulkMerge(summary => summary.a_item_master_summary_log);
                            }
                        }
                    }

                    // This line is reached only when every step above succeeded. Leaving the using
                    // block without Complete rolls back all writes, including the issued flags.
                    scope.Complete();
                    resp.Success = true;
                }

            // Early returns leave inside the nested usings, so their responses are sent with the
            // scope still uncompleted.
            return resp;
        }
    }
}
