/*
 * Records a handheld picking submission inside one ambient transaction. It first checks the
 * picking header, the submitted details and the scanned serials. It then marks reserved serials as
 * picked, inserts rows for unreserved ones, and recomputes picked quantities upward from picking
 * detail to picking header, then order detail and order. The origin bins and stock movement rows
 * are read before the scanned serials move to the warehouse's picking staging bin, so those reads
 * must stay ahead of the move. When this call completes the whole order, a delivery order is built
 * from every picked serial not yet issued, and the issued flags and quantities are set. Item
 * transactions and bin and zone summaries are written last, and nothing commits unless tx.Complete
 * is reached.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Returns a JsonResponse whose Success is false with a Message for any rejected check, and
        /// true only after every write below has run. userId is stamped on all Created, Updated,
        /// Picked and IssuedDO columns written here.
        /// </summary>
        public static async Task<JsonResponse> UpdatePicking(JsonPickingPosting requestBody, int userId, int compId)
        {
            // Success is set explicitly on every path: false with a message at each early return,
            // true only at the end.
            JsonResponse resp = new JsonResponse();
            // The one-minute timeout bounds the whole scope, including the bulk writes. A
            // submission that runs longer is aborted and rolled back.
            TransactionOptions txOption = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Assigned only when a delivery order is created; the response built below does not
            // carry it.
            string deliveryOrderNo = string.Empty;
            // AsyncFlowOption.Enabled keeps the ambient transaction attached across the awaits,
            // whose continuations may resume on another thread because of ConfigureAwait(false).
            // Any return before tx.Complete disposes the scope uncompleted, which rolls back
            // writes already made.
            using (TransactionScope tx = new TransactionScope(TransactionScopeOption.Required, txOption, TransactionScopeAsyncFlowOption.Enabled))
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            using (DapperPlusContext context = new DapperPlusContext(conn))
            {
                // The identity mappings make the bulk inserts write database-generated keys back
                // into the objects, so later steps can read them.
                context.Entity<a_picking_serial>().Identity(serial => serial.PickingSerialId);
                context.Entity<a_delivery_order_serial>().Identity(serial => serial.DeliveryOrderSerialId);

                // The child collection is ignored so it is not mapped as a column. The AfterAction
                // hook then copies each new DeliveryOrderDetailId into its child serials, which
                // the later ThenBulkInsert needs to write the right foreign key.
                context.Entity<a_delivery_order_detail>()
                    .Table("a_delivery_order_detail")
                    .Identity(x => x.DeliveryOrderDetailId)
                    .Ignore(x => x.a_delivery_order_serial)
                    .AfterAction((ActionType, x) => {
                        // Only Insert and Merge are handled; those are the only bulk actions this
                        // method runs on these entities.
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_delivery_order_serial.ToList().ForEach(s => s.DeliveryOrderDetailId = x.DeliveryOrderDetailId);
                        }
                    });

                // Same pattern one level up: once the delivery order header is inserted, its
                // generated DeliveryOrderId is pushed into every line before the lines are
                // inserted.
                context.Entity<a_delivery_order>()
                    .Table("a_delivery_order")
                    .Identity(x => x.DeliveryOrderId)
                    .Ignore(x => x.a_delivery_order_detail)
                    .AfterAction((ActionType, x) => {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_delivery_order_detail.ToList().ForEach(s => s.DeliveryOrderId = x.DeliveryOrderId);
                        }
                    });

                // Item transaction details need only their identity; their parent key comes from
                // the header hook below.
                context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                // GetItemTran's result is inserted with AlsoBulkInsert, and this hook is what sets
                // ItemTranId on each detail after its header gets a key.
                context.Entity<a_item_tran>()
                    .Table("a_item_tran")
                    .Identity(x => x.ItemTranId)
                    .Ignore(x => x.a_item_tran_detail)
                    .AfterAction((ActionType, x) => {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                        }
                    });

                // Zone summary log rows receive their parent ZoneSummaryId from the hook on
                // a_zone_summary.
                context.Entity<a_zone_summary_log>()
                    .Table("a_zone_summary_log")
                    .Identity(x => x.ZoneSummaryLogId);
                // Zone summaries are merged, not inserted. For a merge, the hook passes the
                // inserted or matched ZoneSummaryId to each log row.
                context.Entity<a_zone_summary>()
                    .Table("a_zone_summary")
                    .Identity(x => x.ZoneSummaryId)
                    .Ignore(x => x.a_zone_summary_log)
                    .AfterAction((ActionType, x) => {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                        }
                    });

                // Bin summary log rows get BinSummaryId from the a_bin_summary hook below.
                context.Entity<a_bin_summary_log>()
                    .Table("a_bin_summary_log")
                    .Identity(x => x.BinSummaryLogId);
                // Same merge-then-log pattern as the zone summaries, for per-bin stock summaries.
                context.Entity<a_bin_summary>()
                    .Table("a_bin_summary")
                    .Identity(x => x.BinSummaryId)
                    .Ignore(x => x.a_bin_summary_log)
                    .AfterAction((ActionType, x) => {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                        }
                    });

                // An empty Details list is rejected before any query runs.
                if (!requestBody.Details.Any())
                {
                    resp.Success = false;
                    resp.Message = "No data submitted";
                    return resp;
                }

                // Because IsActive is part of the WHERE clause, an inactive picking comes back as
                // null, so both inactive and missing pickings give the same message.
                const string checkPickingSQL = @"SELECT PickingId, OrderId, IsActive, IsPicked, IsIssued, IsClosed, IsCancelled FROM a_picking WHERE PickingId = @PickingId AND IsActive";
                a_picking checkPickingResult = await conn.QueryFirstOrDefaultAsync<a_picking>(checkPickingSQL, new
                {
                    requestBody.PickingId
                }).ConfigureAwait(false);

                if (checkPickingResult == null || !checkPickingResult.IsActive)
                {
                    resp.Success = false;
                    resp.Message = "Order does not exists or is no longer active";
                    return resp;
                }

                // A picking that is already picked or issued refuses any further submission, even
                // a partial one.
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

                // Lists every scanned serial, reserved or not. This one list drives the
                // already-picked check, the origin bin lookup, the stock movement rows and the
                // final move to staging.
                List<ulong> selectedSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan).Select(x => x.ItemSerialId).ToList();
                // LIMIT 1 stops at the first conflict. QueryFirstOrDefault returns 0 when no row
                // matches, so any positive id means a submitted serial is already picked or
                // issued.
                const string checkSerialPickIssueSQL = @"SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND (IsPicked OR IsIssued) LIMIT 1";
                if (await conn.QueryFirstOrDefaultAsync<ulong>(checkSerialPickIssueSQL, new
                {
                    SerialId = selectedSerialList
                }).ConfigureAwait(false) > 0)
                {
                    resp.Success = false;
                    resp.Message = "Some serials has been picked or issued, please clear and try again";
                    return resp;
                }

                // Counts the distinct submitted detail ids that belong to this picking. For
                // details 10, 11 and 11, the distinct count is 2; if 11 belongs to another
                // picking, the query returns 1 and the request is rejected.
                const string checkPickingDetailSQL = @"SELECT COUNT(DISTINCT PickingDetailId) FROM a_picking_detail WHERE PickingDetailId IN @PickingDetailId AND PickingId = @PickingId";
                long matchedDetailCount = await conn.QueryFirstOrDefaultAsync<long>(checkPickingDetailSQL, new
                {
                    PickingDetailId = requestBody.Details.Select(x => x.DetailId),
                    PickingId = checkPickingResult.PickingId
                }).ConfigureAwait(false);

                // The submitted side is deduplicated as well, so a detail id repeated in the
                // request does not cause a mismatch on its own.
                if (matchedDetailCount != requestBody.Details.Select(x => x.DetailId).Distinct().Count())
                {
                    resp.Success = false;
                    resp.Message = "Some items do not belong to this order";
                    return resp;
                }

                // Reads the order detail lines behind the submitted picking details. Later, their
                // ids limit which order details get their PickedQty recomputed.
                const string getSelectedOrderDetailSQL = @"
                                                    SELECT 
                                                        OrderDetailId, 
                                                        ItemMasterId, 
                                                        ItemUomId 
                                                    FROM a_order_detail 
                                                    WHERE OrderDetailId IN (SELECT OrderDetailId FROM a_picking_detail WHERE PickingDetailId IN @PickingDetailId)
                        ";
                IEnumerable<a_order_detail> selectedRsvDetail = await conn.QueryAsync<a_order_detail>(getSelectedOrderDetailSQL, new
                {
                    PickingDetailId = requestBody.Details.Select(x => x.DetailId)
                }).ConfigureAwait(false);
                List<ulong> selectedRsvSerialList = requestBody.Details.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan && x.IsReserved).Select(x => x.OrderSerialId).ToList(); // the reserved line is matched by its PickingSerialId (OrderSerialId)

                // Reserved serials already have a picking serial row, so they are updated in place
                // rather than inserted. The join on pdtl.PickingId leaves rows of other pickings
                // untouched even if their ids are submitted.
                if (selectedRsvSerialList.Any())
                {
                    const string rsvPickingUpdateSQL = @"UPDATE a_picking_serial pserial INNER JOIN a_picking_detail pdtl ON pserial.PickingDetailId = pdtl.PickingDetailId SET pserial.IsPicked = true, pserial.PickedBy = @UserId, pserial.PickedDate = @UpdatedDate WHERE pserial.PickingSerialId IN @PickingSerialId AND pdtl.PickingId = @PickingId";
                    await conn.ExecuteAsync(rsvPickingUpdateSQL, new
                    {
                        PickingSerialId = selectedRsvSerialList,
                        PickingId = checkPickingResult.PickingId,
                        UserId = userId,
                        UpdatedDate = DateTime.Now
                    }).ConfigureAwait(false);
                }
                // Unreserved scanned serials get new picking serial rows under the detail they
                // were scanned for. The rows are created already active and picked, with Qty taken
                // from the submitted BaseQty.
                List<a_picking_serial> pickingSerialList = new List<a_picking_serial>();
                foreach (JsonSKU pickingDetail in requestBody.Details)
                {
                    foreach (JsonOrderSerial pickingSerial in pickingDetail.OrderSerialList.Where(x => x.IsScan && !x.IsReserved))
                    {
                        a_picking_serial pickingSerialObj = new a_picking_serial
                        {
                            PickingDetailId = (long)pickingDetail.DetailId,
                            ItemSerialId = (long)pickingSerial.ItemSerialId,
                            Qty = pickingSerial.BaseQty,
                            IsActive = true,
                            IsPicked = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            PickedBy = userId,
                            PickedDate = DateTime.Now
                        };

                        pickingSerialList.Add(pickingSerialObj);
                    }
                }

                if (pickingSerialList.Any())
                {
                    // The insert must come before the stock movement query and the PickedQty sums,
                    // because both read a_picking_serial and must see these rows.
                    await context.BulkActionAsync(action => action.BulkInsert(pickingSerialList)).ConfigureAwait(false);
                }

                // Captures each scanned serial's current bin with its zone and warehouse, one row
                // per bin. This has to run before updateBinSQL moves the serials; afterwards every
                // origin would read as the staging bin.
                const string getBinSQL = @"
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
                IEnumerable<BinDetailSimple> binDetails = await conn.QueryAsync<BinDetailSimple>(getBinSQL, new
                {
                    SerialId = selectedSerialList
                }).ConfigureAwait(false);

                // Looks up a bin flagged IsPickingStaging in the submitted warehouse. If several
                // bins qualify, QueryFirstOrDefault takes whichever row the database returns
                // first.
                const string getPickingStagingBinSQL = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        zone.ZoneId,
                                                        zone.WarehouseId
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE zone.WarehouseId = @WarehouseId AND bin.IsPickingStaging
                        ";
                BinDetailSimple stagingBin = await conn.QueryFirstOrDefaultAsync<BinDetailSimple>(getPickingStagingBinSQL, new
                {
                    requestBody.WarehouseId
                }).ConfigureAwait(false);

                // A missing staging bin aborts after the picking serial updates and inserts have
                // already run. Because tx.Complete is never reached, those writes roll back.
                if (stagingBin == null || stagingBin.BinId <= 0)
                {
                    resp.Success = false;
                    resp.Message = "No picking staging bin setup for this location";
                    return resp;
                }

                // Builds one stock movement row per active picking serial of each scanned serial.
                // TransactionId is the picking serial id, Value is the unit cost, and OriginBin is
                // the bin before the move; the warehouse and picking type are echoed back as
                // constant columns.
                const string getTransactionSQL = @"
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
                IEnumerable<TransactionModel> serialTranDetailList = await conn.QueryAsync<TransactionModel>(getTransactionSQL, new
                {
                    Warehouse = requestBody.WarehouseId,
                    SerialId = selectedSerialList,
                    Type = (int)JsonDataClass.TransactionType.Picking
                }).ConfigureAwait(false);

                // Recomputes each submitted detail's PickedQty from its serials. The boolean
                // columns multiply as 0 or 1, so serials of qty 5 (active, picked), 3 (active, not
                // picked) and 2 (inactive, picked) sum to 5. Because of the inner join, a detail
                // with no serial rows keeps its old PickedQty.
                const string pickingDetailUpdateSQL = @"
                                                        UPDATE
	                                                        a_picking_detail AS pdtl
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        pdtl.PickingDetailId,
		                                                        SUM(pserial.Qty * pserial.IsActive * pserial.IsPicked) AS PickedQty 
	                                                        FROM a_picking_detail pdtl
	                                                        INNER JOIN a_picking_serial pserial
		                                                        ON pdtl.PickingDetailId = pserial.PickingDetailId
	                                                        WHERE pserial.PickingDetailId IN @DetailId
	                                                        GROUP BY pdtl.PickingDetailId
                                                        ) AS psummary
	                                                        ON pdtl.PickingDetailId = psummary.PickingDetailId
                                                        SET pdtl.PickedQty = psummary.PickedQty, pdtl.UpdatedBy = @UserId, pdtl.UpdatedDate = @UpdatedDate
                                                        WHERE pdtl.PickingDetailId IN @DetailId
                        ";
                // Runs after both the reserved-serial update and the new inserts, so the sums
                // include everything scanned in this call.
                await conn.ExecuteAsync(pickingDetailUpdateSQL, new
                {
                    DetailId = requestBody.Details.Select(x => x.DetailId),
                    UserId = userId,
                    UpdatedDate = DateTime.Now
                }).ConfigureAwait(false);

                // Flags the picking header as picked only when the summed PickedQty of its active
                // details reaches their summed Qty and no status flag is set. Details of 10 and 5
                // with 10 and 4 picked give 14 against 15, so the header stays open.
                const string pickingHeaderUpdateSQL = @"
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
                await conn.ExecuteAsync(pickingHeaderUpdateSQL, new
                {
                    OrderId = checkPickingResult.PickingId,
                    UserId = userId,
                    UpdatedDate = DateTime.Now
                }).ConfigureAwait(false);

                // Sums PickedQty over every active picking detail of each affected order detail,
                // so quantities picked under other pickings of the same order are included. The
                // OrderId condition keeps the update inside this order.
                const string orderDetailUpdateSQL = @"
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
                // Uses the order detail ids captured earlier; order details outside this
                // submission keep their PickedQty.
                await conn.ExecuteAsync(orderDetailUpdateSQL, new
                {
                    DetailId = selectedRsvDetail.Select(x => x.OrderDetailId),
                    UserId = userId,
                    UpdatedDate = DateTime.Now,
                    OrderId = checkPickingResult.OrderId
                }).ConfigureAwait(false);

                // Applies the same full-pick rule at order level. Because of NOT ord.IsPicked, the
                // row changes only on the call that first completes the order.
                const string OrderUpdateSQL = @"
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
                // The affected row count is positive only when this call completed the order, and
                // that decides whether a delivery order is created below.
                int updateFullyPickRsvCount = await conn.ExecuteAsync(OrderUpdateSQL, new
                {
                    OrderId = checkPickingResult.OrderId,
                    UserId = userId,
                    UpdatedDate = DateTime.Now
                }).ConfigureAwait(false);

                // Moves every scanned serial into the staging bin and marks it picked. This must
                // run after all reads of the origin bin above.
                const string updateBinSQL = @"UPDATE a_item_serial SET BinId = @BinId, IsPicked = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                await conn.ExecuteAsync(updateBinSQL, new
                {
                    BinId = stagingBin.BinId,
                    UpdatedDate = DateTime.Now,
                    SerialId = selectedSerialList
                }).ConfigureAwait(false);

                // Stays empty unless this call completed the order, in which case the delivery
                // order block below is skipped.
                List<JsonSKU> orderDetailResult = new List<JsonSKU>();
                if (updateFullyPickRsvCount > 0)
                {
                    // Lists every active, picked serial of the order that is not yet on a delivery
                    // order, across all the order's pickings. Each row carries its order detail's
                    // item, uom and ordered quantity; the columns from PickingSerialId onward form
                    // the JsonOrderSerial part.
                    const string getRsvAllSerialPickedSQL = @"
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
                    
                    // Dapper multi-mapping splits each row at PickingSerialId, and the mapper
                    // turns each row into its own JsonSKU holding a one-serial list.
                    var orderDetailList = await conn.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(getRsvAllSerialPickedSQL, (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>
                            {
                                orderSerial
                            };

                        return orderDetail;
                    }, new
                    {
                        OrderId = checkPickingResult.OrderId
                    }, splitOn: "PickingSerialId").ConfigureAwait(false);

                    orderDetailResult = orderDetailList.ToList();
                    // Merges rows by item and uom. The first row of each group is kept, and its
                    // serial list is replaced by all of the group's serials, so rows for serials
                    // 7, 8 and 9 of one item and uom become one JsonSKU listing 7, 8 and 9.
                    // OrderQty and OrderId come from that first row.
                    orderDetailResult = orderDetailResult.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                        .Select(detailGroup =>
                        {
                            JsonSKU orderDetail = detailGroup.First();
                            // Single() holds because the mapper put exactly one serial into each
                            // row's list.
                            orderDetail.OrderSerialList = detailGroup
                                .Select(itemDetail => itemDetail.OrderSerialList.Single())
                                .ToList();
                           
                            return orderDetail;
                        })
                        .ToList();
                }

                if (orderDetailResult.Any())
                {
                    // The reference is "DO" followed by the current Unix time in seconds.
                    deliveryOrderNo = $"DO{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}";
                    // OrderId is read from the first merged row. The query filters on one order,
                    // so every row carries the same value.
                    a_delivery_order deliveryOrder = new a_delivery_order
                    {
                        OrderId = (long)orderDetailResult.First().OrderId,
                        DeliveryRefNo = deliveryOrderNo,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // Builds the delivery order tree in memory: the header, one line per merged
                    // item and uom, and one serial row per picking serial.
                    foreach (JsonSKU orderDetail in orderDetailResult)
                    {
                        // Qty is the order detail's ordered quantity, not the number of serials
                        // attached to the line.
                        a_delivery_order_detail deliveryOrderDetail = new a_delivery_order_detail
                        {
                            ItemMasterId = (int)orderDetail.ItemMasterId,
                            ItemUomId = (int)orderDetail.ItemUomId, 
                            Qty = orderDetail.OrderQty
                        };

                        // Each delivery serial references its picking serial only; the
                        // DeliveryOrderDetailId is filled in by the hook once the line is
                        // inserted.
                        foreach (JsonOrderSerial orderSerial in orderDetail.OrderSerialList)
                        {
                            a_delivery_order_serial deliveryOrderSerial = new a_delivery_order_serial
                            {
                                PickingSerialId = (long)orderSerial.PickingSerialId
                            };

                            deliveryOrderDetail.a_delivery_order_serial.Add(deliveryOrderSerial);
                        }

                        deliveryOrder.a_delivery_order_detail.Add(deliveryOrderDetail);
                    }

                    // Inserts the header, then the lines, then the serials. Each ThenBulkInsert
                    // relies on the AfterAction hooks above having copied the parent's new id into
                    // its children.
                    await context.BulkActionAsync(action => action
                        .BulkInsert(deliveryOrder)
                        .ThenBulkInsert(order => order.a_delivery_order_detail)
                        .ThenBulkInsert(detail => detail.a_delivery_order_serial)
                    ).ConfigureAwait(false);

                    // Marks exactly the serials placed on the delivery order, so a later run of
                    // the query above will not return them again.
                    const string serialIssueUpdateSQL = @"UPDATE a_picking_serial SET IsIssuedDO = true, IssuedDOBy = @UserId, IssuedDODate = @UpdatedDate WHERE PickingSerialId IN @PickingSerialId";
                    await conn.ExecuteAsync(serialIssueUpdateSQL, new
                    {
                        PickingSerialId = orderDetailResult.SelectMany(x => x.OrderSerialList).Select(x => x.PickingSerialId),
                        UserId = userId,
                        UpdatedDate = DateTime.Now
                    }).ConfigureAwait(false);

                    // Copies PickedQty into IssuedDOQty for every active detail of every active
                    // picking on the order, not only the submitted picking.
                    const string pickingDetailIssueUpdateSQL = @"
                                                                    UPDATE 
                                                                        a_picking_detail pdtl
                                                                    INNER JOIN a_picking pck
                                                                        ON pdtl.PickingId = pck.PickingId
                                                                    SET pdtl.IssuedDOQty = pdtl.PickedQty, pdtl.UpdatedBy = @UserId, pdtl.UpdatedDate = @UpdatedDate 
                                                                    WHERE pck.OrderId = @OrderId AND pck.IsActive AND pdtl.IsActive
                            ";
                    await conn.ExecuteAsync(pickingDetailIssueUpdateSQL, new
                    {
                        OrderId = checkPickingResult.OrderId,
                        UserId = userId,
                        UpdatedDate = DateTime.Now
                    }).ConfigureAwait(false);

                    // Flags every picking row with this OrderId as issued to a delivery order; no
                    // IsActive filter is applied.
                    const string pickingHdrIssueUpdateSQL = @"UPDATE a_picking SET IsIssuedDO = true, IssuedDOBy = @UserId, IssuedDODate = @UpdatedDate, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId = @OrderId";
                    await conn.ExecuteAsync(pickingHdrIssueUpdateSQL, new
                    {
                        OrderId = checkPickingResult.OrderId,
                        UserId = userId,
                        UpdatedDate = DateTime.Now
                    }).ConfigureAwait(false);

                    // Copies PickedQty into IssuedDOQty for each active order detail, using the
                    // values recomputed earlier in this call.
                    const string orderDetailIssueUpdateSQL = @"UPDATE a_order_detail SET IssuedDOQty = PickedQty, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId = @OrderId AND IsActive";
                    await conn.ExecuteAsync(orderDetailIssueUpdateSQL, new
                    {
                        OrderId = checkPickingResult.OrderId,
                        UserId = userId,
                        UpdatedDate = DateTime.Now
                    }).ConfigureAwait(false);

                    if (updateFullyPickRsvCount > 0)
                    {
                        // Flags the order header itself as issued to a delivery order, after all
                        // its lines and pickings.
                        const string orderIssueUpdateSQL = @"UPDATE a_order SET IsIssuedDO = true, IssuedDOBy = @UserId, IssuedDODate = @UpdatedDate, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId = @OrderId";
                        await conn.ExecuteAsync(orderIssueUpdateSQL, new
                        {
                            OrderId = checkPickingResult.OrderId,
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);
                    }
                }

                // This timestamp, to the millisecond, serves as the reference shared by every item
                // transaction written in this call.
                string transactionRef = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // Converts the stock movement rows read before the move into item transaction
                // headers with details.
                List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(transactionRef, serialTranDetailList, false, userId);
                if (itemTranList.Any())
                {
                    // AlsoBulkInsert writes the details after their headers; the headers'
                    // ItemTranId reaches each detail through the hook above.
                    await context.BulkActionAsync(action => action
                        .BulkInsert(itemTranList)
                        .AlsoBulkInsert(tran => tran.a_item_tran_detail)
                    ).ConfigureAwait(false);
                }

                // Summaries are built only when origin bins were found, that is, when at least one
                // scanned serial sits in a bin with a zone.
                List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();
                if (binDetails.Any())
                {
                    // One key per item, uom, origin bin and batch, each carrying that bin's zone
                    // and warehouse from binDetails. These are the bins the stock left.
                    binSummaries = serialTranDetailList
                        .GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin, x.Batch })
                        .Select(y => new SummaryModelSimple
                        {
                            BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                            ItemMasterId = y.Key.ItemMasterId.Value,
                            ItemUomId = y.Key.ItemUomId.Value,
                            Batch = y.Key.Batch
                        })
                        .ToList();

                    // One key per item, uom and batch in the staging bin, where the stock now
                    // sits. Serials of one item and batch taken from bins 4 and 5 give keys for
                    // bin 4, bin 5 and the staging bin.
                    binSummaries.AddRange(
                        serialTranDetailList
                        .GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.Batch })
                        .Select(y => new SummaryModelSimple
                        {
                            BinDetail = stagingBin,
                            ItemMasterId = y.Key.ItemMasterId.Value,
                            ItemUomId = y.Key.ItemUomId.Value,
                            Batch = y.Key.Batch
                        })
                        .ToList()
                    );

                    // The helper receives the keys and the same connection, after the serial move
                    // and inside the transaction, so it works from the updated serial rows.
                    InventorySummary inventorySummary = new InventorySummary
                    {
                        BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, conn).ConfigureAwait(false)
                    };

                    if (inventorySummary.BinSummaryList.Any())
                    {
                        // The merge updates existing bin summaries or inserts new ones, and
                        // AlsoBulkMerge then writes their log rows with BinSummaryId filled in by
                        // the hook.
                        await context.BulkActionAsync(action => action
                            .BulkMerge(inventorySummary.BinSummaryList)
                            .AlsoBulkMerge(summary => summary.a_bin_summary_log)
                        ).ConfigureAwait(false);
                    }

                    // Zone summaries are derived from the same keys, so both the origin zones and
                    // the staging zone are refreshed.
                    inventorySummary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, conn).ConfigureAwait(false);
                    if (inventorySummary.ZoneSummaryList.Any())
                    {
                        // Same merge-then-log step for zones, relying on the a_zone_summary hook
                        // for ZoneSummaryId.
                        await context.BulkActionAsync(action => action
                            .BulkMerge(inventorySummary.ZoneSummaryList)
                            .AlsoBulkMerge(summary => summary.a_zone_summary_log)
                        ).ConfigureAwait(false);
                    }
                }

                // Marks the scope to commit when the using block disposes it. Every earlier return
                // skips this line and rolls back.
                tx.Complete();
                resp.Success = true;
            }

            // By this point the scope, connection and context have been disposed, so the commit
            // has already happened when a successful response is returned.
            return resp;
        }
    }
}
