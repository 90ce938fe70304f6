/*
 * Posts a handheld picking submission against a picking order inside one transaction. It validates
 * the picking and the selected serials, records picking serials, moves the serials (or a container
 * holding them) into the warehouse's picking-staging bin, and rolls picked quantities up from
 * picking detail to picking, order detail and order. When a rollup marks the picking (in
 * multi-delivery mode) or the whole order fully picked, it builds a delivery order from the picked
 * serials and flags the related picking and order rows as issued. It then writes item transactions
 * and recalculates bin and zone summaries for the origin and staging bins. The DapperPlus mappings
 * set up first copy generated parent ids into child rows, so the chained bulk inserts and merges
 * link correctly. Only after the transaction is committed does it start a non-awaited
 * delivery-order notification.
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
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Success is set true only after the scope is completed; each rejection returns early with
        /// Success false and a message, skipping scope.Complete so nothing is committed. Details
        /// carries picking detail ids with their selected serials, WarehouseId selects the staging
        /// bin, and a positive PickingContainerId sends the serials into that container. userId
        /// stamps the rows written, and compId is used only for the post-commit delivery-order
        /// call.
        /// </summary>
        public static async Task<JsonResponse> UpdatePickingOrderAps(JsonPickingPosting requestBody, int userId, int compId)
        {
            JsonResponse resp = new JsonResponse();
            // One-minute limit and read-committed isolation for the whole posting; the transaction
            // is aborted if it outlives the timeout.
            TransactionOptions transactionOption = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Declared outside the scope because they are read after it is disposed to decide the
            // post-commit call: the number of picking rows just marked fully picked (0 or 1) and
            // the delivery order reference created, left empty when none is created.
            int updateFullyPickCount = 0;
            string newDeliveryOrderRefNo = string.Empty;

            // Async flow is enabled so the ambient transaction follows the awaits below, whose
            // continuations may resume on other threads because of ConfigureAwait(false).
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Only the connection of the entity context is kept and used directly through
                // Dapper and DapperPlus.
                using (DbConnection db = new Cyrivel.Data.Model.CyrivelDataEntities().Database.Connection)
                {
                    // Mappings registered on this context govern its bulk actions below: each
                    // names the table and identity column so generated keys are read back into the
                    // entities.
                    using (DapperPlusContext dapperDb = new DapperPlusContext(db)) 
                    {
                        // Identity mapping gives each bulk-inserted picking serial its generated
                        // PickingSerialId.
                        dapperDb.Entity<a_picking_serial>()
                            .Identity(serial => serial.PickingSerialId);

                        dapperDb.Entity<a_delivery_order_serial>()
                            .Identity(serial => serial.DeliveryOrderSerialId);

                        // The navigation collection is excluded from the column mapping, and after
                        // an insert or merge the generated DeliveryOrderDetailId is copied into
                        // each child serial, so the chained ThenBulkInsert of serials writes the
                        // right foreign key. The same parent-to-child id copy is repeated for
                        // delivery orders, item transactions, zone summaries and bin summaries.
                        dapperDb.Entity<a_delivery_order_detail>()
                            .Table("a_delivery_order_detail")
                            .Identity(x => x.DeliveryOrderDetailId)
                            .Ignore(x => x.a_delivery_order_serial)
                            .AfterAction((DapperPlusActionKind ActionType, a_delivery_order_detail x) => 
                            {
                                // Only insert and merge actions copy the id; other action kinds
                                // leave the children untouched.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_delivery_order_serial.ToList().ForEach(s => 
                                    {
                                        s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
                                    });
                                }
                            });

                        // After the header is inserted, its new DeliveryOrderId is pushed into
                        // every detail before ThenBulkInsert writes the details.
                        dapperDb.Entity<a_delivery_order>()
                            .Table("a_delivery_order")
                            .Identity(x => x.DeliveryOrderId)
                            .Ignore(x => x.a_delivery_order_detail)
                            .AfterAction((DapperPlusActionKind ActionType, a_delivery_order x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_delivery_order_detail.ToList().ForEach(s =>
                                    {
                                        s.DeliveryOrderId = x.DeliveryOrderId;
                                    });
                                }
                            });

                        dapperDb.Entity<a_item_tran_detail>()
                            .Table("a_item_tran_detail")
                            .Identity(x => x.ItemTranDetailId);

                        // Item transaction ids are copied to their details, so AlsoBulkInsert of
                        // a_item_tran_detail links each detail to the header just inserted.
                        dapperDb.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((DapperPlusActionKind ActionType, a_item_tran x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s =>
                                    {
                                        s.ItemTranId = x.ItemTranId;
                                    });
                                }
                            });

                        dapperDb.Entity<a_zone_summary_log>()
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);

                        // Merge is handled as well as insert because summaries are written with
                        // BulkMerge; both matched and newly created summaries pass their id to
                        // their log rows.
                        dapperDb.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((DapperPlusActionKind ActionType, a_zone_summary x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s =>
                                    {
                                        s.ZoneSummaryId = x.ZoneSummaryId;
                                    });
                                }
                            });

                        dapperDb.Entity<a_bin_summary_log>()
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);

                        // Same pattern as the zone summary: bin summary logs receive the merged
                        // BinSummaryId.
                        dapperDb.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((DapperPlusActionKind ActionType, a_bin_summary x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s =>
                                    {
                                        s.BinSummaryId = x.BinSummaryId;
                                    });
                                }
                            });

                        // Check Submitted Item
                        if (!requestBody.Details.Any())
                        {
                            // Rejected before any query or write.
                            resp.Success = false;
                            resp.Message = "No data submitted";
                            return resp;
                        }

                        // Check For Duplicated Order Picking
                        string sqlCheckPicking = "SELECT PickingId, OrderId, IsActive, IsPicked, IsIssued, IsClosed, IsCancelled FROM a_picking WHERE PickingId = @PickingId AND IsActive";
                        // Only an active picking row is read, and a missing row yields null and is
                        // reported as not existing. The flag checks below run in order, so a
                        // picking that is both picked and closed reports the fully picked message.
                        a_picking checkPickingResult = await db.QueryFirstOrDefaultAsync<a_picking>(sqlCheckPicking, new { PickingId = requestBody.PickingId }).ConfigureAwait(false);
                        if (checkPickingResult == null || !checkPickingResult.IsActive)
                        {
                            resp.Success = false;
                            resp.Message = "Order does not exists or is no longer active";
                            return resp;
                        }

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

                        // Get Multiple Delivery Order
                        string sqlIsMultiDO = "SELECT IFNULL(IsSynced, false) AS IsMultipleDO FROM a_order WHERE OrderId = @OrderId";
                        // The order's IsSynced value, read as false when NULL, selects the
                        // delivery-order mode. When true, a delivery order is issued per fully
                        // picked picking; otherwise one is issued only once the whole order is
                        // fully picked. A missing order row also reads as false.
                        bool isMultipleDO = await db.QueryFirstOrDefaultAsync<bool>(sqlIsMultiDO, new { OrderId = checkPickingResult.OrderId }).ConfigureAwait(false);

                        //Insert Picking Serial
                        List<ulong> selectedSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId).ToList();
                        // Dapper expands the serial list into the IN clause, and one already
                        // picked or issued serial is enough to reject the whole submission.
                        string sqlRsvExists = "SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND (IsPicked OR IsIssued) LIMIT 1";
                        // With no matching row the default 0 comes back, so a nonzero id signals a
                        // conflict.
                        ulong rsvExists = await db.QueryFirstOrDefaultAsync<ulong>(sqlRsvExists, new { SerialId = selectedSerialList }).ConfigureAwait(false);
                        if (rsvExists > 0)
                        {
                            resp.Success = false;
                            resp.Message = "Some serials has been picked or issued, please clear and try again";
                            return resp;
                        }

                        // Resolves the order detail rows behind the submitted picking detail ids;
                        // their OrderDetailId values later scope the order detail quantity rollup.
                        string sqlSelectedRsvDetail = @"
                                                    SELECT 
                                                        OrderDetailId, 
                                                        ItemMasterId, 
                                                        ItemUomId 
                                                    FROM a_order_detail 
                                                    WHERE OrderDetailId IN (SELECT OrderDetailId FROM a_picking_detail WHERE PickingDetailId IN @PickingDetailId)
                        ";
                        IEnumerable<a_order_detail> selectedRsvDetail = await db.QueryAsync<a_order_detail>(sqlSelectedRsvDetail, new { PickingDetailId = requestBody.Details.Select(x => x.DetailId) }).ConfigureAwait(false);

                        // One picking serial row per submitted serial, already marked picked, with
                        // the serial's BaseQty as quantity; ids are cast from the unsigned request
                        // values to the entity's long columns.
                        List<a_picking_serial> pickingSerialList = new List<a_picking_serial>();
                        foreach (var item in requestBody.Details)
                        {
                            foreach (var serial in item.OrderSerialList)
                            {
                                var newItem = new a_picking_serial
                                {
                                    PickingDetailId = (long)item.DetailId,
                                    ItemSerialId = (long)serial.ItemSerialId,
                                    Qty = serial.BaseQty,
                                    IsActive = true,
                                    IsPicked = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PickedBy = userId,
                                    PickedDate = DateTime.Now

                                };
                                pickingSerialList.Add(newItem);
                            }
                        }
                        // These rows must exist before the transaction, quantity and delivery
                        // queries below, which join on a_picking_serial. A later early return,
                        // such as a missing staging bin, still leaves the scope uncommitted.
                        await dapperDb.BulkActionAsync(action =>
                        {
                            action.BulkInsert(pickingSerialList);
                        }).ConfigureAwait(false);

                        // Get next bin serial to update =============================================
                        string sqlGetNextPickingBin = @"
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
                        // Runs before the serials are moved, so it captures the bins they are
                        // picked from: one row per origin bin with that bin's zone and warehouse,
                        // where MIN only collapses the grouped zone columns. These rows become the
                        // origin side of the bin summaries.
                        IEnumerable<BinDetailSimple> binDetails = await db.QueryAsync<BinDetailSimple>(sqlGetNextPickingBin, new { SerialId = selectedSerialList }).ConfigureAwait(false);

                        // Get Staging Pick Bin
                        string sqlGetStagingPickingBin = $@"
                                                    SELECT 
	                                                    bin.BinId,
                                                        zone.ZoneId,
                                                        zone.WarehouseId
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE zone.WarehouseId = @WarehouseId AND bin.IsPickingStaging
                        ";
                        // The first bin flagged as picking staging in the requested warehouse
                        // receives every picked serial, and the container if there is one; with
                        // none configured the posting stops here.
                        BinDetailSimple stagingBin = await db.QueryFirstOrDefaultAsync<BinDetailSimple>(sqlGetStagingPickingBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        if (stagingBin == null || stagingBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No picking staging bin setup for this location";
                            return resp;
                        }

                        // Get Serial Transaction List
                        string sqlGetSerialTran = @"
                                                        SELECT
	                                                        iserial.ItemSerialId AS ItemSerialId,
                                                            iserial.Batch AS Batch,
	                                                        pserial.PickingSerialId AS TransactionId,
	                                                        iserial.Qty AS Qty,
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
                        ";
                        // Also read before the move, so OriginBin holds each serial's current bin.
                        // It joins the picking serials just inserted and stamps each row with the
                        // request warehouse and the picking transaction type. Qty and Value come
                        // from the serial record, not from the submitted BaseQty, and the rows
                        // feed both the item transactions and the summary grouping.
                        IEnumerable<TransactionModel> serialTranDetailList = await db.QueryAsync<TransactionModel>(sqlGetSerialTran, new { Warehouse = requestBody.WarehouseId, Type = (int)JsonDataClass.TransactionType.Picking, SerialId = selectedSerialList }).ConfigureAwait(false);

                        // Update Picking Detail
                        string sqlUpdatePickingDetail = @"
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
                                                        WHERE pdtl.PickingDetailId IN @DetailId
                        ";
                        // PickedQty is recomputed as the total of all active picking serials of
                        // each submitted detail, not incremented; for example, earlier serials of
                        // 4 plus new serials of 6 give PickedQty 10.
                        await db.ExecuteAsync(sqlUpdatePickingDetail, new { DetailId = requestBody.Details.Select(x => x.DetailId), UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                        string sqlUpdateOrder = @"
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
                        // Marks the picking fully picked only when the summed PickedQty of its
                        // active details reaches the summed Qty and it is in no finished state.
                        // For example, Qty 10 and 5 with PickedQty 10 and 5 gives 15 >= 15 and one
                        // row updated, while PickedQty 14 updates none. The row count drives the
                        // multi-DO delivery step and the post-commit call.
                        updateFullyPickCount = await db.ExecuteAsync(sqlUpdateOrder, new { OrderId = checkPickingResult.PickingId, UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                        // Update Order Detail
                        string sqlUpdateOrderDetail = @"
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
                        // Each affected order detail gets the sum of PickedQty across all its
                        // active picking details, so quantities picked under other pickings of the
                        // same order are included; the OrderId condition limits the update to this
                        // picking's order.
                        await db.ExecuteAsync(sqlUpdateOrderDetail, new { DetailId = selectedRsvDetail.Select(x => x.OrderDetailId), UserId = userId, UpdatedDate = DateTime.Now, OrderId = checkPickingResult.OrderId }).ConfigureAwait(false);

                        string sqlUpdateRsvFullyPick = @"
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
                        // Same rollup one level up: the order is marked picked when its active
                        // details' PickedQty total reaches their Qty total and it is in no
                        // finished state. Its row count gates the single-DO delivery path and the
                        // final order flag update.
                        int updateFullyPickRsvCount = await db.ExecuteAsync(sqlUpdateRsvFullyPick, new { OrderId = checkPickingResult.OrderId, UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                        // A positive container id loads the serials into that container serial,
                        // which then sits in the staging bin; otherwise the serials themselves
                        // move to staging.
                        if (requestBody.PickingContainerId > 0)
                        {
                            string sqlGetSelectedPalletBefore = "SELECT ParentSerialId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND ParentSerialId IS NOT NULL GROUP BY ParentSerialId";
                            // Previous parent pallets are captured first, because after the update
                            // the serials' ParentSerialId points at the container.
                            IEnumerable<ulong> selectedPalletSerialBefore = await db.QueryAsync<ulong>(sqlGetSelectedPalletBefore, new { SerialId = selectedSerialList }).ConfigureAwait(false);

                            // Update Serials To Be In New Pallet
                            string sqlUpdateSerialPallet = "UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = @ParentSerialId, IsPicked = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                            await db.ExecuteAsync(sqlUpdateSerialPallet, new { BinId = stagingBin.BinId, ParentSerialId = requestBody.PickingContainerId, UpdatedDate = DateTime.Now, SerialId = selectedSerialList }).ConfigureAwait(false);

                            // Get Selected Pallet After
                            string sqlGetSelectedPalletAfter = "SELECT ParentSerialId FROM a_item_serial WHERE ParentSerialId IN @ParentSerialId AND IsActive GROUP BY ParentSerialId";
                            // Lists which previous parents still have active children after the
                            // move.
                            IEnumerable<ulong> selectedPalletSerialAfter = await db.QueryAsync<ulong>(sqlGetSelectedPalletAfter, new { ParentSerialId = selectedPalletSerialBefore }).ConfigureAwait(false);

                            string sqlUpdateOldPallet = "UPDATE a_item_serial SET HasChild = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @PalletSerialBefore AND ItemSerialId NOT IN @PalletSerialAfter";
                            // Only previous parents left with no active child lose HasChild.
                            // Example: serials A and B on pallet P1, and C on P2, which also holds
                            // D. After A, B and C move, P1 has no child left and is cleared, while
                            // P2 still holds D and keeps HasChild.
                            await db.ExecuteAsync(sqlUpdateOldPallet, new { UpdatedDate = DateTime.Now, PalletSerialBefore = selectedPalletSerialBefore, PalletSerialAfter = selectedPalletSerialAfter }).ConfigureAwait(false);

                            string sqlUpdateNewPallet = "UPDATE a_item_serial SET BinId = @BinId, IsPicked = true, HasChild = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @DestPalletSerial";
                            // The container itself moves to the staging bin and is marked picked
                            // and as having children.
                            await db.ExecuteAsync(sqlUpdateNewPallet, new { BinId = stagingBin.BinId, UpdatedDate = DateTime.Now, DestPalletSerial = requestBody.PickingContainerId }).ConfigureAwait(false);
                        }
                        else
                        {
                            // Update Serials To Be In Selected Bin
                            string sqlUpdateSerialBin = "UPDATE a_item_serial SET BinId = @BinId, IsPicked = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                            // Without a container each serial keeps its parent and just moves to
                            // staging, marked picked.
                            await db.ExecuteAsync(sqlUpdateSerialBin, new { BinId = stagingBin.BinId, UpdatedDate = DateTime.Now, SerialId = selectedSerialList }).ConfigureAwait(false);
                        }

                        // insert picking outward here  ==============================================================
                        List<JsonSKU> orderDetailResult = new List<JsonSKU>();
                        // Delivery rows are gathered only when the matching fully-picked update
                        // changed a row in this call. A partial pick therefore creates no delivery
                        // order, and a picking or order already marked picked does not produce
                        // another.
                        if (isMultipleDO)
                        {
                            if (updateFullyPickCount > 0)
                            {
                                // Multi-DO mode covers only this picking's active picked serials
                                // on details with positive quantity, using the picking detail
                                // quantity as OrderQty.
                                string sqlOrderDetail = @"
                                                                SELECT
	                                                                pck.OrderId AS OrderId,
                                                                    odtl.ItemMasterId AS ItemMasterId,
                                                                    odtl.ItemUomId AS ItemUomId,
                                                                    pdtl.Qty AS OrderQty,
                                                                    pserial.PickingSerialid AS PickingSerialId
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

                                // Dapper splits each row at PickingSerialId: earlier columns fill
                                // the JsonSKU, the rest a JsonOrderSerial, so each row becomes one
                                // SKU with a one-serial list.
                                var orderDetailResultQuery = await db.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sqlOrderDetail, (orderDetail, orderSerial) =>
                                {
                                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                                    orderDetail.OrderSerialList.Add(orderSerial);

                                    return orderDetail;

                                }, new { OrderId = requestBody.PickingId }, splitOn: "PickingSerialId").ConfigureAwait(false);

                                orderDetailResult = orderDetailResultQuery.ToList();

                                // Rows are merged per ItemMasterId and ItemUomId: the first row's
                                // object is kept, with its OrderId and OrderQty, and receives all
                                // serials of the group. For example, rows (item 5, uom 1, serial
                                // 10), (5, 1, 11) and (7, 2, 12) give two SKUs, one holding
                                // serials 10 and 11 and one holding 12.
                                orderDetailResult = orderDetailResult
                                    .GroupBy(detail => new
                                    {
                                        detail.ItemMasterId,
                                        detail.ItemUomId
                                    })
                                    .Select(detailGroup =>
                                    {
                                        JsonSKU item = detailGroup.First();
                                        item.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                                        return item;
                                    }).ToList();
                            }
                        }
                        else
                        {
                            if (updateFullyPickRsvCount > 0)
                            {
                                // Single-DO mode reads every active picking of the order and takes
                                // only picked serials not yet on a delivery order, using the order
                                // detail quantity as OrderQty.
                                string sqlOrderDetail = @"
                                                                SELECT
	                                                                ord.OrderId,
                                                                    odtl.ItemMasterId AS ItemMasterId,
	                                                                odtl.ItemUomId AS ItemUomId,
                                                                    odtl.Qty AS OrderQty,
                                                                    pserial.PickingSerialid AS PickingSerialId
                                                                FROM a_order ord
                                                                INNER JOIN a_order_detail odtl
	                                                                ON ord.OrderId = odtl.OrderId
                                                                INNER JOIN a_picking pck
	                                                                ON ord.OrderId = pck.OrderId
                                                                INNER JOIN a_picking_detail pdtl
	                                                                ON pck.PickingId = pdtl.PickingId AND pdtl.OrderDetailId = odtl.OrderDetailId
                                                                INNER JOIN a_picking_serial pserial
	                                                                ON pdtl.PickingDetailId = pserial.PickingDetailId
                                                                WHERE ord.OrderId = @OrderId AND odtl.IsActive
	                                                                AND pck.IsActive AND pdtl.IsActive 
                                                                    AND pserial.IsActive AND pserial.IsPicked AND NOT pserial.IsIssuedDO
                                ";

                                // Same split and grouping as the multi-DO branch, keyed by the
                                // order id instead of the picking id.
                                var orderDetailResultQuery = await db.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sqlOrderDetail, (orderDetail, orderSerial) =>
                                {
                                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                                    orderDetail.OrderSerialList.Add(orderSerial);

                                    return orderDetail;

                                }, new { OrderId = checkPickingResult.OrderId }, splitOn: "PickingSerialId").ConfigureAwait(false);
                                orderDetailResult = orderDetailResultQuery.ToList();

                                orderDetailResult = orderDetailResult
                                    .GroupBy(detail => new 
                                    {
                                        detail.ItemMasterId,
                                        detail.ItemUomId
                                    })
                                    .Select(detailGroup =>
                                    {
                                        JsonSKU item = detailGroup.First();
                                        item.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                                        return item;
                                    }).ToList();
                            }
                        }

                        // Empty when neither fully-picked update applied or no picked serial
                        // matched; then no delivery order is written and the reference stays
                        // empty, which also suppresses the post-commit call.
                        if (orderDetailResult.Any())
                        {
                            DateTimeOffset timestampOffset = new DateTimeOffset(DateTime.Now);
                            // The reference is DO followed by the current Unix time in seconds; a
                            // time 1,000 seconds after the epoch gives DO1000.
                            newDeliveryOrderRefNo = $"DO{timestampOffset.ToUnixTimeSeconds()}";
                            // OrderId is taken from the first grouped SKU; both queries filter to
                            // a single order, so all rows share it.
                            a_delivery_order deliveryOrder = new a_delivery_order
                            {
                                OrderId = (long)orderDetailResult.First().OrderId,
                                DeliveryRefNo = newDeliveryOrderRefNo,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };
                            // One delivery detail per grouped SKU and one delivery serial per
                            // picking serial, held in the navigation collections that the bulk
                            // insert chain walks.
                            foreach (var item in orderDetailResult)
                            {
                                var newDeliveryOrderDetail = new a_delivery_order_detail
                                {
                                    ItemMasterId = (int)item.ItemMasterId,
                                    ItemUomId = (int)item.ItemUomId,
                                    Qty = item.OrderQty
                                };

                                foreach (var serial in item.OrderSerialList)
                                {
                                    var newDeliveryOrderSerial = new a_delivery_order_serial
                                    {
                                        PickingSerialId = (long)serial.PickingSerialId
                                    };
                                    newDeliveryOrderDetail.a_delivery_order_serial.Add(newDeliveryOrderSerial);
                                }

                                deliveryOrder.a_delivery_order_detail.Add(newDeliveryOrderDetail);
                            }
                            // Header, details and serials are inserted in that order, with the
                            // AfterAction mappings copying each generated id down before the next
                            // level is written.
                            await dapperDb.BulkActionAsync(action =>
                            {
                                action
                                    .BulkInsert(deliveryOrder)
                                    .ThenBulkInsert(order => order.a_delivery_order_detail)
                                    .ThenBulkInsert(detail => detail.a_delivery_order_serial);
                            }).ConfigureAwait(false);

                            string sqlUpdateDoSerial = "UPDATE a_picking_serial SET IsIssuedDO = true, IssuedDOBy = @UserId, IssuedDODate = @UpdatedDate WHERE PickingSerialId IN @PickingSerialId";
                            // Every picking serial placed on the delivery order is flagged, so the
                            // single-DO query's NOT IsIssuedDO filter excludes it later.
                            await db.ExecuteAsync(sqlUpdateDoSerial, new { PickingSerialId = orderDetailResult.SelectMany(x => x.OrderSerialList).Select(x => x.PickingSerialId), UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                            // Sets issued quantity equal to picked quantity on every active
                            // picking detail of the order, or only of this picking when the
                            // order takes multiple delivery notes.
                            string sqlUpdateDoPickingDetail =
                                @"
                                                                    UPDATE 
                                                                        a_picking_detail pdtl
                                                                    INNER JOIN a_picking pck
                                                                        ON pdtl.PickingId = pck.PickingId
                                                                    SET pdtl.IssuedDOQty = pdtl.PickedQty, pdtl.UpdatedBy = @UserId, pdtl.UpdatedDate = @UpdatedDate 
                                                                    WHERE pck.OrderId = @OrderId AND pck.IsActive AND pdtl.IsActive
                                                                        AND (NOT @IsMultipleDO OR pck.PickingId = @PickingId)
                            ";
                            await db.ExecuteAsync(sqlUpdateDoPickingDetail, new { OrderId = checkPickingResult.OrderId, UserId = userId, UpdatedDate = DateTime.Now, IsMultipleDO = isMultipleDO, PickingId = checkPickingResult.PickingId }).ConfigureAwait(false);

                            string sqlUpdateDoPickingOrder = "UPDATE a_picking SET IsIssuedDO = true, IssuedDOBy = @UserId, IssuedDODate = @UpdatedDate, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId = @OrderId AND (NOT @IsMultipleDO OR PickingId = @PickingId)";
                            // Same mode filter for the picking flags: all pickings of the order in
                            // single-DO mode, only this one in multi-DO mode.
                            await db.ExecuteAsync(sqlUpdateDoPickingOrder, new { OrderId = checkPickingResult.OrderId, UserId = userId, UpdatedDate = DateTime.Now, IsMultipleDO = isMultipleDO, PickingId = checkPickingResult.PickingId }).ConfigureAwait(false);

                            string sqlUpdateDoOrderDetail = "UPDATE a_order_detail SET IssuedDOQty = PickedQty, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId = @OrderId AND IsActive AND (NOT @IsMultipleDO OR OrderDetailId IN (SELECT OrderDetailId FROM a_picking_detail WHERE PickingId = @PickingId AND IsActive))";
                            // Order details copy PickedQty into IssuedDOQty; in multi-DO mode this
                            // is limited to those referenced by this picking's active details.
                            await db.ExecuteAsync(sqlUpdateDoOrderDetail, new { OrderId = checkPickingResult.OrderId, UserId = userId, UpdatedDate = DateTime.Now, IsMultipleDO = isMultipleDO, PickingId = checkPickingResult.PickingId }).ConfigureAwait(false);

                            // The order itself is flagged as issued only when this call also
                            // marked it fully picked, so in multi-DO mode a delivery order can be
                            // issued while the order stays unflagged.
                            if (updateFullyPickRsvCount > 0)
                            {                             
                                string sqlUpdateDoOrder = "UPDATE a_order SET IsIssuedDO = true, IssuedDOBy = @UserId, IssuedDODate = @UpdatedDate, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId = @OrderId";
                                await db.ExecuteAsync(sqlUpdateDoOrder, new { OrderId = checkPickingResult.OrderId, UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                            }
                        }

                        // Timestamp string to the millisecond, 17 characters, passed to the item
                        // transaction builder with the serial rows.
                        string datePrefix = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Get Item Tran List
                        List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(datePrefix, serialTranDetailList, false, userId, "");

                        // The returned headers carry their detail collections. Headers are bulk
                        // inserted first, and the AfterAction mapping copies their ids into the
                        // details before AlsoBulkInsert writes them.
                        if (itemTranList.Any())
                        {
                            await dapperDb.BulkActionAsync(action =>
                            {
                                action
                                    .BulkInsert(itemTranList)
                                    .AlsoBulkInsert(tran => tran.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }

                        // Filled only when at least one origin bin was found.
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                        if (binDetails.Any())
                        {
                            // One entry per item, UOM, origin bin and batch, carrying that bin's
                            // zone and warehouse from binDetails; for example, serials of one item
                            // and batch in bins 3 and 4 give two origin entries.
                            binSummaries = serialTranDetailList.GroupBy(x => new 
                                {
                                    x.ItemMasterId, 
                                    x.ItemUomId, 
                                    x.OriginBin, 
                                    x.Batch
                                }).Select(y => new SummaryModelSimple
                                {
                                    BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                    ItemMasterId = (int)y.Key.ItemMasterId,
                                    ItemUomId = (int)y.Key.ItemUomId,
                                    Batch = y.Key.Batch
                                }).ToList();

                            // Adds one entry per item, UOM and batch for the staging bin that
                            // received all the serials; continuing the example, the serials from
                            // both bins add a single staging entry.
                            binSummaries.AddRange(serialTranDetailList.GroupBy(x => new
                            {
                                x.ItemMasterId,
                                x.ItemUomId,
                                x.Batch
                            }).Select(y => new SummaryModelSimple
                            {
                                BinDetail = stagingBin,
                                ItemMasterId = (int)y.Key.ItemMasterId,
                                ItemUomId = (int)y.Key.ItemUomId,
                                Batch = y.Key.Batch
                            }).ToList());

                            // Deduct On Root Bin Summary
                            InventorySummary inventorySumary = new InventorySummary();
                            // The helper returns bin summary rows computed with the open
                            // connection. Each is merged, and its log rows are merged after it,
                            // carrying the summary id copied in by the mapping.
                            inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, db).ConfigureAwait(false);
                            if (inventorySumary.BinSummaryList.Any())
                            {
                                await dapperDb.BulkActionAsync(action =>
                                {
                                    action.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }).ConfigureAwait(false);
                            }

                            // Re-Update Zone Summary
                            inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, db).ConfigureAwait(false);
                            // Zone summaries are derived by the helper from the same origin and
                            // staging entries and merged the same way, after the bin summaries.
                            if (inventorySumary.ZoneSummaryList.Any())
                            {
                                await dapperDb.BulkActionAsync(action =>
                                {
                                    action.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }).ConfigureAwait(false);
                            }
                        }
                    }
                }
                // Reached only when no check returned early; the commit itself happens when the
                // scope is disposed right after.
                scope.Complete();
                resp.Success = true;
            }

            // Runs after the scope is disposed, so the delivery order is already committed. It
            // requires that this call both marked the picking fully picked and created a delivery
            // order.
            if (updateFullyPickCount > 0 && !string.IsNullOrEmpty(newDeliveryOrderRefNo))
            {
                ApsLmsCaller apsLmsCaller = new ApsLmsCaller();
                // Task.Run starts the call without awaiting it, so the response returns at once
                // and the call's outcome does not affect Success.
                Task.Run(async () => await apsLmsCaller.PostDOCreation(compId, userId, newDeliveryOrderRefNo).ConfigureAwait(false));
            }

            // Any path reaching here has passed scope.Complete, so Success is true; failures have
            // already returned from inside the scope.
            return resp;
        } 
    }
}
