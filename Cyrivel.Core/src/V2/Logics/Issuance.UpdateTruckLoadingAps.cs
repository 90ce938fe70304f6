/*
 * Posts a truck-loading scan for one vehicle. The submitted parent (pallet) serial ids are
 * resolved to their child item serials that are picked onto active, unissued delivery orders
 * assigned to that vehicle, and the whole issuance is recorded in one ambient transaction. Inside
 * it, Dapper queries gather the stock-movement rows and the id chain of orders, pickings and
 * delivery orders. A fixed sequence of UPDATE statements then flags serials issued and rolls
 * quantities upward, from picking serial to picking detail, picking, order detail and order, and
 * from delivery order serial to delivery order detail and delivery order. Negative-quantity item
 * transactions are bulk inserted, and bin, zone and warehouse summaries are bulk merged through a
 * DapperPlusContext whose mappings push generated parent keys into child rows. Only after the
 * scope completes does a background task report each touched delivery order through ApsLmsCaller,
 * and the method returns without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Transactions;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using JsonDataClass.HHT;
using Cyrivel.Core.V1.Logics.Integration.APS;


namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        #region Bulk Issuance

        #region get Issuance

        /// <summary>
        /// Update HHT Loading Data
        /// </summary>
        /// <param name="requestBody">Request Body JsonTruckLoadingPosting</param>
        /// <param name="userId">User Id</param>
        /// <param name="compId">Comp Id</param>
        /// <returns>JsonResponse</returns>
        public static async Task<JsonResponse> UpdateTruckLoadingAps(JsonTruckLoadingPosting requestBody, int userId, int compId)
        {
            // Every early return and the final return hand back this same object, and Message is
            // set only on the two validation failures.
            JsonResponse resp = new JsonResponse();
            // The one-minute timeout and ReadCommitted isolation govern the whole issuance run; a
            // run that exceeds the timeout is aborted and nothing it wrote is kept.
            TransactionOptions transactionOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };

            // Declared outside the transaction scope because the background reporting task after
            // the scope reads it; the loading query fills it inside the scope.
            List<ulong> selectedDeliveryOrderIdList = new List<ulong>();

            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // awaits below when they resume on other threads; without it the awaited calls could
            // run outside the transaction. Leaving this block without Complete, by early return or
            // exception, rolls everything back.
            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Only the connection of a fresh entity context is used; the raw Dapper queries
                // and the DapperPlusContext both run on this one connection, so reads and writes
                // share the same transaction.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // Mappings registered on this context apply to the bulk operations issued
                    // through it at the end of the method, so they have to be set up before any
                    // BulkActionAsync call.
                    using (DapperPlusContext context = new DapperPlusContext(conn))
                    {
                        // Detail rows are plain inserts keyed by an identity column; their
                        // ItemTranId is filled in by the header mapping below before they are
                        // written.
                        context.Entity<a_item_tran_detail>().Table(nameof(a_item_tran_detail)).Identity(x => x.ItemTranDetailId);

                        // Ignore keeps the detail collection out of the header's column list.
                        // AfterAction runs after the header rows are written and copies each
                        // generated ItemTranId into that header's detail rows, so the chained
                        // AlsoBulkInsert of details carries the right foreign key.
                        context.Entity<a_item_tran>().Table(nameof(a_item_tran))
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                // Only insert and merge can produce a new identity value; for
                                // other action kinds the children are left untouched.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    // Each detail object receives the header's key; for example, a
                                    // header given ItemTranId 501 sets 501 on all of its details.
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                }
                            });

                        // Warehouse summary log rows are written as children of their summary;
                        // their parent key comes from the AfterAction below.
                        context.Entity<a_warehouse_summary_log>().Table(nameof(a_warehouse_summary_log))
                            .Identity(x => x.WarehouseSummaryLogId);

                        // Follows the same parent/child pattern as the item transaction mapping:
                        // after a merge inserts or updates a summary row, its WarehouseSummaryId
                        // is pushed into its log rows before AlsoBulkMerge writes them.
                        context.Entity<a_warehouse_summary>().Table(nameof(a_warehouse_summary))
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });

                        // Zone log rows, like the warehouse logs, get their ZoneSummaryId from the
                        // zone summary mapping that follows.
                        context.Entity<a_zone_summary_log>().Table(nameof(a_zone_summary_log))
                            .Identity(x => x.ZoneSummaryLogId);

                        context.Entity<a_zone_summary>().Table(nameof(a_zone_summary))
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });

                        context.Entity<a_bin_summary_log>().Table(nameof(a_bin_summary_log))
                            .Identity(x => x.BinSummaryLogId);

                        // Bin summaries follow the same pattern, so each merged a_bin_summary_log
                        // row ends up pointing at its bin summary's identity.
                        context.Entity<a_bin_summary>().Table(nameof(a_bin_summary))
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });

                        // Checked inside the scope, so returning here disposes the scope without
                        // Complete, and nothing has been written yet. SerialIdDetails must be
                        // non-null, because Any throws on a null sequence.
                        if (requestBody.SerialIdDetails.Any() == false)
                        {
                            resp.Success = false;
                            resp.Message = "No data submitted";

                            return resp;
                        }

                        // A vehicle id of zero or below is rejected before any query runs, since
                        // every query below filters on the vehicle mapping.
                        if (requestBody.VehicleId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "Vehicle data is required";

                            return resp;
                        }

                        #region Data Prepare ItemTran
                        // Treats the submitted ids as parents. The rows returned are the child
                        // item serials whose ParentSerialId is in the list, kept only when the
                        // serial is active, its picking serial is active, not yet issued and not
                        // closed, and its delivery order is active, open and mapped to this
                        // vehicle. Qty is negated so each row is an outgoing movement; for
                        // example, a serial holding 12 becomes -12. WarehouseId comes from the
                        // request rather than from the bin, and TransactionId is the delivery
                        // order serial id.
                        string querySerialTranDetail = @"
                                                        SELECT
	                                                        iserial.ItemSerialId AS ItemSerialId,
                                                            iserial.Batch AS Batch,
	                                                        dserial.DeliveryOrderSerialId AS TransactionId,
	                                                        -iserial.Qty AS Qty,
                                                            iserial.UnitCost AS Value,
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
                                                        WHERE iserial.ParentSerialId IN @SerialId AND iserial.IsActive AND pserial.IsActive
                                                            AND NOT pserial.IsIssued AND NOT pserial.IsClosed
                                                            AND EXISTS (
                                                                SELECT 1
                                                                FROM a_delivery_order_detail ddtl
                                                                INNER JOIN a_delivery_order dord
                                                                    ON ddtl.DeliveryOrderId = dord.DeliveryOrderId
                                                                INNER JOIN a_delivery_order_vehicle dvmap
                                                                    ON dord.DeliveryOrderId = dvmap.DeliveryOrderId
                                                                WHERE ddtl.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                                                    AND dvmap.VehicleId = @VehicleId AND dord.IsActive
                                                                    AND NOT dord.IsIssued AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            )
                        ";

                        // Must run before the updates below, because its NOT pserial.IsIssued
                        // filter would exclude these same serials once they are flagged. The list
                        // it returns drives the item serial update, the item transactions and all
                        // three summaries.
                        var serialTranDetailList = await conn.QueryAsync<TransactionModel>(querySerialTranDetail
                            , new
                            {
                                Warehouse = requestBody.WarehouseId,
                                Type = (int)TransactionType.Issuance,
                                SerialId = requestBody.SerialIdDetails,
                                VehicleId = requestBody.VehicleId,
                            }).ConfigureAwait(false);



                        // Looks up the zone and warehouse for every bin currently holding one of
                        // the child serials, returning one row per bin through GROUP BY BinId. The
                        // result is only used to attach a BinDetail to each summary group.
                        string queryBin = @"
                                            SELECT 
                                                bin.BinId, 
                                                zone.ZoneId AS ZoneId,
                                                zone.WarehouseId AS WarehouseId
                                            FROM a_item_serial iserial
                                            INNER JOIN a_bin bin 
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.ItemSerialId IN @ItemSerialId
                                            GROUP BY bin.BinId
                        ";

                        // Takes the child serial ids found above. When none matched, no bins come
                        // back, and there are also no summary groups later.
                        var binDetails = await conn.QueryAsync<BinDetailSimple>(queryBin
                            , new
                            {
                                ItemSerialId = serialTranDetailList.Select(x => x.ItemSerialId)
                            }).ConfigureAwait(false);
                        #endregion



                        #region Data Prepare Loading (Visibility Purpose)

                        // Walks the same vehicle and pallet filter through the whole document
                        // chain and returns one row per child serial. Each row carries the ids of
                        // its picking serial, picking detail, picking, order detail, order,
                        // delivery order serial, delivery order detail and delivery order. The
                        // order detail join matches on ItemMasterId within the order, pairing each
                        // delivery order line with the order line for the same item. These ids
                        // feed every status update that follows.
                        string queryFetchOrderDetails = @"
                                                        SELECT 
	                                                        pserial.PickingSerialId AS PickingSerialId,
                                                            pdtl.PickingDetailId AS PickingDetailId,
                                                            pdtl.PickingId AS PickingId,
	                                                        odtl.OrderDetailId AS OrderDetailId,
	                                                        ord.OrderId AS OrderId,
                                                            dserial.DeliveryOrderSerialId AS DeliveryOrderSerialId,
                                                            ddtl.DeliveryOrderDetailId AS DeliveryOrderDetailId,
	                                                        dord.DeliveryOrderId AS DeliveryOrderId
                                                        FROM a_delivery_order_vehicle dvmap
                                                        INNER JOIN a_delivery_order dord
	                                                        ON dvmap.DeliveryOrderId = dord.DeliveryOrderId
                                                        INNER JOIN a_delivery_order_detail ddtl
	                                                        ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        INNER JOIN a_delivery_order_serial dserial
	                                                        ON ddtl.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                                        INNER JOIN a_order ord
	                                                        ON dord.OrderId = ord.OrderId
                                                        INNER JOIN a_order_detail odtl
	                                                        ON ord.OrderId = odtl.OrderId AND ddtl.ItemMasterId = odtl.ItemMasterId
                                                        INNER JOIN a_picking_serial pserial
                                                            ON dserial.PickingSerialId = pserial.PickingSerialId
                                                        INNER JOIN a_picking_detail pdtl
	                                                        ON pserial.PickingDetailId = pdtl.PickingDetailId
                                                        INNER JOIN a_item_serial iserial
	                                                        ON pserial.ItemSerialId = iserial.ItemSerialId
                                                        INNER JOIN a_item_serial pltserial
	                                                        ON iserial.ParentSerialId = pltserial.ItemSerialId
                                                        WHERE dvmap.VehicleId = @VehicleId AND dord.IsActive 
	                                                        AND NOT dord.IsIssued AND NOT dord.IsClosed AND NOT dord.IsCancelled
	                                                        AND pserial.IsActive AND NOT pserial.IsIssued AND NOT pserial.IsClosed
	                                                        AND pdtl.IsActive
	                                                        AND iserial.IsActive
                                                            AND pltserial.ItemSerialId IN @PalletSerialId
                        ";

                        // Also read before any update, because its IsIssued filters would
                        // otherwise drop the very rows being processed.
                        var serialOrderDetailList = await conn.QueryAsync<JsonOutboundSerial>(queryFetchOrderDetails
                            , new
                            {
                                VehicleId = requestBody.VehicleId,
                                PalletSerialId = requestBody.SerialIdDetails
                            }).ConfigureAwait(false);

                        // Keeps each delivery order id once, in first-seen order, since GroupBy
                        // yields its groups in the order their keys first appear; for ids 7, 7, 3,
                        // 7 the list becomes 7, 3.
                        selectedDeliveryOrderIdList = serialOrderDetailList.Select(x => x.DeliveryOrderId).GroupBy(id => id, (key, grp) => grp.First()).ToList();

                        #endregion



                        #region Issued Item Serial (Update -> IsIssued == true)

                        // Flags the child serials from the movement query, so the serials written
                        // out as stock movements are exactly the ones marked issued.
                        string queryOnUpdateToisIssuedItem = "UPDATE a_item_serial SET IsIssued = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @ItemSerialId";

                        // Each statement takes its own DateTime.Now, so the timestamps written to
                        // different tables in one run can differ by the time between calls.
                        await conn.ExecuteAsync(queryOnUpdateToisIssuedItem
                            , new
                            {
                                ItemSerialId = serialTranDetailList.Select(x => x.ItemSerialId),
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                        // The submitted parent serials are also marked issued, and HasChild is
                        // cleared on them.
                        string queryHeaderSerial = "UPDATE a_item_serial SET IsIssued = true, HasChild = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @ItemSerialId";
                        await conn.ExecuteAsync(queryHeaderSerial
                            , new
                            {
                                ItemSerialId = requestBody.SerialIdDetails,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                        // Picking serials must be flagged issued before the quantity roll-ups,
                        // because the next statement sums only picking serials that are IsIssued.
                        // Reversing the two would leave IssuedQty without the serials of this
                        // load.
                        string queryOnPickingIdList = "UPDATE a_picking_serial SET IsIssued = true, IssuedBy = @UserId, IssuedDate = @UpdatedDate WHERE PickingSerialId IN @PickingSerialId AND IsActive";

                        await conn.ExecuteAsync(queryOnPickingIdList
                            , new
                            {
                                PickingSerialId = serialOrderDetailList.Select(x => x.PickingSerialId),
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);
                        #endregion

                        #region Issued Picking Detail (Update -> IssuedQty)


                        // Recomputes IssuedQty from scratch as the total Qty of the active, issued
                        // picking serials under each affected picking detail, so running it again
                        // gives the same value instead of adding twice. For example, issued
                        // serials of 4, 4 and 2 give IssuedQty 10. A detail with no issued active
                        // serials is missing from the subquery and keeps its old value.
                        string queryOnPickingDetailIssuedQty = @"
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
	                                                        WHERE pserial.PickingDetailId IN @PickingDetailId 
                                                                AND pserial.IsActive AND pserial.IsIssued
	                                                        GROUP BY pdtl.PickingDetailId
                                                        ) AS psummary
	                                                        ON pdtl.PickingDetailId = psummary.PickingDetailId
                                                        SET pdtl.IssuedQty = psummary.IssuedQty, pdtl.UpdatedBy = @UserId, pdtl.UpdatedDate = @UpdatedDate
                                                        WHERE pdtl.PickingDetailId IN @PickingDetailId
                        ";

                        // Picking detail ids repeat once per serial row; duplicates in the IN list
                        // still update each detail only once.
                        await conn.ExecuteAsync(queryOnPickingDetailIssuedQty
                            , new
                            {
                                PickingDetailId = serialOrderDetailList.Select(x => x.PickingDetailId),
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);
                        #endregion

                        #region Issued Picking (Update -> IsIssued)
                        // Marks a picking issued once the summed IssuedQty of its active details
                        // reaches their summed Qty. For example, details of 10 and 5 with 10 and 3
                        // issued give 13 against 15, so the picking stays open, and it flips once
                        // the total reaches 15. Pickings already issued, closed or cancelled are
                        // skipped, so the issuer and issue date are recorded only the first time.
                        string queryOnUpdateHeaderIssueQty = @"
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
	                                                        WHERE pck.PickingId IN @PickingId
		                                                        AND pdtl.IsActive 
	                                                        GROUP BY pck.PickingId
                                                        ) AS psummary 
	                                                        ON pck.PickingId = psummary.PickingId 
                                                        SET pck.IsIssued = true, pck.IssuedBy = @UserId, pck.IssuedDate = @UpdatedDate, 
                                                            pck.UpdatedBy = @UserId, pck.UpdatedDate = @UpdatedDate 
                                                        WHERE pck.PickingId IN @PickingId AND psummary.IssuedQty >= psummary.RegisteredQty 
                                                            AND NOT pck.IsIssued AND NOT pck.IsClosed AND NOT pck.IsCancelled
                        ";

                        // Has to follow the picking detail update, since it reads the IssuedQty
                        // values that update just wrote.
                        await conn.ExecuteAsync(queryOnUpdateHeaderIssueQty
                            , new
                            {
                                PickingId = serialOrderDetailList.Select(x => x.PickingId),
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);
                        #endregion

                        #region Issued Order Detail (Update -> IssuedQty)

                        // Sets each order line's IssuedQty to the total IssuedQty of its active
                        // picking details, so an order line picked across several pickings gets
                        // their sum; for example, 6 and 4 give 10.
                        string queryUpdateOrderDetailIssuedQty = @"
                                                        UPDATE
	                                                        a_order_detail AS odtl
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        OrderDetailId,
		                                                        SUM(IssuedQty) AS IssuedQty 
	                                                        FROM a_picking_detail 
	                                                        WHERE OrderDetailId IN @OrderDetailId
                                                                AND IsActive
	                                                        GROUP BY OrderDetailId
                                                        ) AS osummary
	                                                        ON odtl.OrderDetailId = osummary.OrderDetailId
                                                        SET odtl.IssuedQty = osummary.IssuedQty, odtl.UpdatedBy = @UserId, odtl.UpdatedDate = @UpdatedDate
                                                        WHERE odtl.OrderDetailId IN @OrderDetailId 
                        ";

                        // Must follow the picking detail update, whose IssuedQty values it sums.
                        await conn.ExecuteAsync(queryUpdateOrderDetailIssuedQty
                            , new
                            {
                                OrderDetailId = serialOrderDetailList.Select(x => x.OrderDetailId),
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);
                        #endregion

                        #region Issued Order (Update -> IsIssued == TRUE)

                        // Applies the picking header's rule on the order side: an order that is
                        // not issued, closed or cancelled becomes issued once the summed IssuedQty
                        // of its active lines reaches their summed Qty.
                        string queryOnUpdateOrderIssuedQty = @"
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
	                                                        WHERE ord.OrderId IN @OrderId 
		                                                        AND odtl.IsActive 
	                                                        GROUP BY ord.OrderId
                                                        ) AS osummary 
	                                                        ON ord.OrderId = osummary.OrderId 
                                                        SET ord.IsIssued = true, ord.IssuedBy = @UserId, ord.IssuedDate = @UpdatedDate, 
                                                            ord.UpdatedBy = @UserId, ord.UpdatedDate = @UpdatedDate 
                                                        WHERE ord.OrderId IN @OrderId AND osummary.IssuedQty >= osummary.RegisteredQty
                                                            AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                        ";

                        // Uses the order line totals written just above; an order with quantity
                        // still outstanding keeps IsIssued false.
                        await conn.ExecuteAsync(queryOnUpdateOrderIssuedQty
                            , new
                            {
                                OrderId = serialOrderDetailList.Select(x => x.OrderId),
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);
                        #endregion

                        #region On Serial is Synced (Update -> IsSynced == TRUE)

                        // Update -> Delivery Order Serial IsSynced == TRUE

                        string queryOnSerialSyncedUpdate = "UPDATE a_delivery_order_serial SET IsSynced = true, SyncedBy = @UserId, SyncedDate = @UpdatedDate WHERE DeliveryOrderSerialId IN @DeliveryOrderSerialId";

                        // Every delivery order serial found for this load is flagged synced. The
                        // next statement counts only synced serials, so this has to run first.
                        await conn.ExecuteAsync(queryOnSerialSyncedUpdate
                            , new
                            {
                                DeliveryOrderSerialId = serialOrderDetailList.Select(x => x.DeliveryOrderSerialId),
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                        // Update -> DOD.SyncedQty
                        string queryOnDeliveryOrderDetailSyncedQty = @"
                                                        UPDATE
                                                            a_delivery_order_detail AS ddtl
                                                        INNER JOIN
                                                        (
                                                            SELECT
                                                                ddtl.DeliveryOrderDetailId,
                                                                SUM(pserial.Qty) AS IssuedQty
                                                            FROM a_delivery_order_detail ddtl
                                                            INNER JOIN a_delivery_order_serial dserial
                                                                ON ddtl.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                                            INNER JOIN a_picking_serial pserial
                                                                ON dserial.PickingSerialId = pserial.PickingSerialId
                                                            WHERE dserial.DeliveryOrderDetailId IN @DeliveryOrderDetailId
                                                                AND dserial.IsSynced
                                                            GROUP BY ddtl.DeliveryOrderDetailId
                                                        ) AS dsummary
                                                            ON ddtl.DeliveryOrderDetailId = dsummary.DeliveryOrderDetailId
                                                        SET ddtl.SyncedCount = dsummary.IssuedQty, ddtl.SyncedBy = @UserId, ddtl.SyncedDate = @UpdatedDate
                                                        WHERE ddtl.DeliveryOrderDetailId IN @DeliveryOrderDetailId
                        ";

                        // SyncedCount becomes the total picking serial Qty of all synced serials
                        // under each delivery order line, recomputed from every synced serial
                        // rather than incremented. For example, two earlier loads of 5 plus this
                        // load of 5 give 15. The subquery column named IssuedQty is the value that
                        // lands in SyncedCount.
                        await conn.ExecuteAsync(queryOnDeliveryOrderDetailSyncedQty
                            , new
                            {
                                DeliveryOrderDetailId = serialOrderDetailList.Select(x => x.DeliveryOrderDetailId),
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                        // Update -> DO.IsIssued
                        string queryOnDeliveryOrderIssuedQty = @"
                                                        UPDATE
                                                            a_delivery_order AS dord
                                                        INNER JOIN
                                                        (
                                                            SELECT
                                                                dord.DeliveryOrderId,
                                                                SUM(ddtl.Qty) AS RegisteredQty,
                                                                SUM(ddtl.SyncedCount) AS IssuedQty
                                                            FROM a_delivery_order dord
                                                            INNER JOIN a_delivery_order_detail ddtl
                                                                ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                            WHERE dord.DeliveryOrderId IN @DeliveryOrderId
                                                            GROUP BY dord.DeliveryOrderId
                                                        ) AS dsummary
                                                            ON dord.DeliveryOrderId = dsummary.DeliveryOrderId
                                                        SET dord.IsIssued = true, dord.IssuedBy = @UserId, dord.IssuedDate = @UpdatedDate
                                                        WHERE dord.DeliveryOrderId IN @DeliveryOrderId AND dsummary.IssuedQty >= dsummary.RegisteredQty
                                                            AND NOT dord.IsIssued AND NOT dord.IsClosed AND NOT dord.IsCancelled
                        ";

                        // Passes the distinct list built above rather than the raw row projection.
                        // A delivery order becomes issued when the summed SyncedCount of its lines
                        // reaches their summed Qty and it is not already issued, closed or
                        // cancelled. Only the issue fields are set here.
                        await conn.ExecuteAsync(queryOnDeliveryOrderIssuedQty
                            , new
                            {
                                DeliveryOrderId = selectedDeliveryOrderIdList,
                                UserId = userId,
                                UpdatedDate = DateTime.Now
                            }).ConfigureAwait(false);

                        #endregion

                        #region Insert Item Tran
                        // Produces a 17-character timestamp down to the millisecond; it is built
                        // once and passed to GetItemTran for the whole batch.
                        string transDate = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Builds the transaction headers, each carrying its a_item_tran_detail
                        // rows, from the negative-quantity rows of the first query. The remaining
                        // arguments are false, the user id and an empty string.
                        List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(transDate, serialTranDetailList, false, userId, "");

                        // Skipped when nothing was built, for example when no child serial
                        // matched, so no empty bulk call is made.
                        if (itemTranList.Any())
                        {
                            // Runs through the configured context so that the identity and
                            // AfterAction mappings above apply.
                            await context.BulkActionAsync((action) =>
                            {
                                // The header insert runs first, and its AfterAction stamps the
                                // generated ItemTranId on each detail; AlsoBulkInsert then writes
                                // those details.
                                action.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }
                        #endregion

                        #region Update Bin summary
                        // Summary Group List
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                        // Makes one group per item, unit of measure, origin bin and batch; for
                        // example, three serials of one item in one batch in bin 40 give one
                        // entry. Value on ItemMasterId and ItemUomId throws if a row holds null
                        // there. BinDetail is the looked-up bin, or null when OriginBin is not
                        // among binDetails.
                        binSummaries = serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin, x.Batch })
                            .Select(y => new SummaryModelSimple
                            {
                                BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),

                                ItemMasterId = y.Key.ItemMasterId.Value,
                                ItemUomId = y.Key.ItemUomId.Value,
                                Batch = y.Key.Batch,
                            }).ToList();

                        // The groups and the connection are passed in, and the returned bin
                        // summary rows, each with its log rows, are what gets merged next.
                        InventorySummary inventorySumary = new InventorySummary
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, conn).ConfigureAwait(false),
                        };

                        // A merge inserts new summary rows or updates existing ones; AfterAction
                        // then copies each BinSummaryId into its log rows before they are merged.
                        if (inventorySumary.BinSummaryList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                            }).ConfigureAwait(false);
                        }
                        #endregion

                        #region Update Zone
                        // Zone summaries are derived from the same groups after the bin merge has
                        // run, and are written the same way.
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, conn).ConfigureAwait(false);

                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                            }).ConfigureAwait(false);
                        }
                        #endregion

                        #region Update Warehouse
                        // Warehouse summaries come last and are built from the same groups; each
                        // level is merged only when its helper returned rows.
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummarySerialCount(binSummaries, conn).ConfigureAwait(false);

                        if (inventorySumary.WarehouseSummaryList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                            }).ConfigureAwait(false);
                        }
                        #endregion
                    }
                }

                // Reached only when every step above finished without throwing. Disposing the
                // scope after Complete commits the work, while any exception skips this line and
                // the whole run is rolled back.
                transactionScope.Complete();
                // Set after Complete, so Success is true only for a run whose scope was completed.
                resp.Success = true;
            }

            // Do not move this part or change the location
            // Reason: Implicit Exception Is Final Exception
            ApsLmsCaller callApsLMS = new ApsLmsCaller();
            // Started only after the scope block has closed, so the external post sees committed
            // data. The task is not awaited, so the response returns at once and any failure
            // inside the task never reaches the caller. Every delivery order touched by this load
            // is posted, including ones whose IsIssued stayed false because quantity remains.
            _ = Task.Run(async () =>
            {
                // Each DeliveryOrderId of selectedDeliveryOrderIdList is reported once, in the order
                // it was first seen.
                foreach (var deliveryOrderId in selectedDeliveryOrderIdList)
                {
                    // call to the external web service
                    await callApsLMS.PostDOIssuance(compId, userId, (long)deliveryOrderId, "").ConfigureAwait(false);
                }
            });

            // Returns the response built inside the scope; on success Message is left unset.
            return resp;
        }
        #endregion

        #endregion
    }
}
