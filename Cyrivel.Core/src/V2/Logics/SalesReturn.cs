using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

using Dapper;
using Z.Dapper.Plus;

using JsonDataClass.HHT;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using JsonDataClass;
using JsonDataClass.APS;
using Cyrivel.Core.V1.Logics.Integration.APS;
using Serilog;
using Cyrivel.Core.Helpers;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using IntegrationHelper = Cyrivel.Core.V2.Helpers.IntegrationHelper;

namespace Cyrivel.Core.V2.Logics
{
    /// <summary>
    /// Entry points for sales returns (type SR) and van sales returns (type VSR). Each write method
    /// runs inside one TransactionScope, so any return taken before scope.Complete() rolls back
    /// every write made earlier in that call.
    /// </summary>
    public static class SalesReturn
    {
        /// <summary>
        /// Lists the SR and VSR orders of one warehouse that are still waiting to be sorted:
        /// active, not closed, not cancelled and not yet synced.
        /// </summary>
        public static async Task<JsonOrdersResponse> GetSortingOrdersAps(ulong warehouseId)
        {
            // Success is set only after the query has returned. There is no try/catch, so a
            // failing query comes back to the caller as an exception, not as a response with
            // Success false.
            JsonOrdersResponse resp = new JsonOrdersResponse();

            // A new data entities instance is created on each call only to obtain its database
            // connection. Dapper opens that connection itself for the query when it is closed and
            // closes it again afterwards, which is why no explicit Open call appears anywhere in
            // this class.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The IFNULL defaults keep Remark, Remark2 and the customer name from coming back
                // null. Van returns have no customer, so the LEFT JOIN yields 'N/A' for them.
                const string sql = @"
                                SELECT 
	                                misc.MiscId AS OrderId,
	                                misc.RefNo AS OrderNo,
                                    IFNULL(misc.Remark, '-') AS Remark,
                                    IFNULL(misc.Remark2, '-') AS Remark2,
                                    IFNULL(customer.Description, 'N/A') AS Remark3
                                FROM a_misc misc
                                LEFT JOIN a_customer customer
                                    ON misc.CustomerId = customer.CustomerId
                                WHERE misc.WarehouseId = @WarehouseId
	                                AND misc.Type IN ('SR', 'VSR') AND misc.IsActive AND NOT misc.IsClosed AND NOT misc.IsCancelled AND NOT misc.IsSynced
                ";

                // Dapper maps the columns by their aliases, so the AS names must match the
                // JsonOrder property names.
                resp.Orders = (await connection.QueryAsync<JsonOrder>(sql, new { WarehouseId = warehouseId }).ConfigureAwait(false)).ToList();
                // A warehouse with nothing left to sort is not an error. The response still
                // reports success, with an empty Orders list.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Returns the unsorted lines of one order, with the pending serials of each item and UOM
        /// pair nested under that line.
        /// </summary>
        public static async Task<JsonSkuResponse> GetSortingDetailsAps(ulong orderId)
        {
            // Built the same way as the order listing: Success becomes true only after the query
            // and grouping finish, and any database error is thrown to the caller.
            JsonSkuResponse resp = new JsonSkuResponse();

            // The select list contains DetailId and Batch twice. With the split at ItemSerialId,
            // the first DetailId and the detail's Remark (read as Batch) fill the line, and the
            // second DetailId and the carton's own Batch fill the serial. That second copy is how
            // each JsonOrderSerial knows its detail id, which UpdateLooseSortingAps later reads as
            // selectedSerial.DetailId. Rows are sorted by item code before the grouping below.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // PendingQty is the registered quantity less what has been sorted. For example,
                // Qty 10 with SyncedCount 4 gives 6. Lines with nothing pending and serials
                // already synced are filtered out here, so a fully sorted order returns an empty
                // list.
                const string sql = @"
                                SELECT
                                    mdtl.MiscDetailId AS DetailId,
	                                sku.ItemMasterId AS ItemMasterId,
	                                sku.Code AS ItemMasterCode,
                                    sku.Description AS ItemMasterDesc,
                                    uom.ItemUomId AS ItemUomId,
	                                uom.Code AS ItemUomCode,
                                    mdtl.Remark AS Batch,
                                    smap.Barcode AS Barcode,
                                    mdtl.Qty - IFNULL(mdtl.SyncedCount, 0) AS PendingQty,
                                    iserial.ItemSerialId AS ItemSerialId,
                                    mserial.MiscSerialId AS OrderSerialId,
                                    mdtl.MiscDetailId AS DetailId,
                                    iserial.Serial AS Serial,
	                                iserial.EncodedEPC AS EPC,
                                    iserial.Batch AS Batch,
	                                iserial.Qty AS BaseQty
                                FROM a_misc misc
                                INNER JOIN a_misc_detail mdtl
	                                ON misc.MiscId = mdtl.MiscId
                                INNER JOIN a_misc_serial mserial
	                                ON mdtl.MiscDetailId = mserial.MiscDetailId
                                INNER JOIN a_item_master sku
	                                ON mdtl.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom
	                                ON mdtl.ItemUomId = uom.ItemUomId
                                LEFT JOIN a_sku_barcode_map smap
                                    ON sku.ItemMasterId = smap.ItemMasterId AND uom.ItemUomId = smap.ItemUomId
                                INNER JOIN a_item_serial iserial
	                                ON mserial.ItemSerialId = iserial.ItemSerialId
                                WHERE misc.MiscId = @OrderId
	                                AND mdtl.IsActive AND mdtl.Qty > IFNULL(mdtl.SyncedCount, 0)
                                    AND mserial.IsActive AND NOT mserial.IsSynced
                                ORDER BY ItemMasterCode
                ";

                // Multi-mapping splits each row at ItemSerialId. Columns before it fill the
                // JsonSKU and columns from it onward fill the JsonOrderSerial, so moving a column
                // across ItemSerialId changes which object it lands in.
                resp.Details = (await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql,
                    (orderDetail, orderSerial) =>
                    {
                        // Each row carries exactly one serial. The grouping below relies on that,
                        // because it calls Single() on this list.
                        orderDetail.OrderSerialList = [];
                        // The mapping lambda runs once per result row, so each JsonSKU made here
                        // is a holder for a single serial until the grouping below merges the rows
                        // of the same item and UOM.
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    }, new { OrderId = orderId }, splitOn: "ItemSerialId").ConfigureAwait(false))
                    .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                    .Select(detailGroup =>
                    {
                        // Header fields such as DetailId, Batch and PendingQty come from the first
                        // row of the group. Only the serial list gathers all the rows.
                        var orderDetail = detailGroup.First();
                        // In LINQ to Objects, GroupBy keeps keys in the order they first appear,
                        // so the item-code order from the SQL carries through to the response. The
                        // key is item and UOM, not DetailId. If two active lines of one order
                        // share an item and UOM, they come back as one line, with the DetailId and
                        // PendingQty of whichever row came first and the serials of both lines in
                        // its list.
                        orderDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                        return orderDetail;
                    })
                    .ToList();

                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Posts a customer return of whole cartons. It records an SR order, moves the scanned
        /// serials into the warehouse's SALES_RETURN bin, writes inbound stock movements and
        /// refreshes the bin, zone and warehouse totals.
        /// </summary>
        public static async Task<JsonResponse> UpdateFullNormalSalesReturnAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            // Each failure branch below sets Success false with a message and returns before
            // Complete. An exception from Dapper, Dapper Plus or the helpers leaves by throwing.
            // In both cases the scope is disposed without completing, so no write from this call
            // is kept.
            JsonResponse resp = new JsonResponse();

            // The one-minute timeout covers every statement below. ReadCommitted keeps reads from
            // waiting on rows that other sessions have not yet committed.
            TransactionOptions transactionOption = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };

            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // awaits. Without it, the awaited statements would run outside the scope.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The connection is created inside the scope. When Dapper or Dapper Plus opens it,
                // a provider that auto-enlists joins the ambient transaction, and that is what
                // puts the raw UPDATE statements and the bulk actions under the same commit or
                // rollback.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The Entity mappings registered below apply to this context instance, and
                    // they are built again on every call. Each method therefore configures only
                    // the tables it bulk writes through its own context.
                    using(var context = new DapperPlusContext(connection))
                    {
                        // Bulk-insert mappings for this context. Each parent's AfterAction copies
                        // its new identity onto its children, so the chained
                        // ThenBulkInsert/AlsoBulkInsert calls write real foreign keys. Dropping a
                        // hook leaves the child keys at their defaults.
                        context.Entity<a_misc_serial>().Identity(serial => serial.MiscSerialId);
                        // The child collection is ignored as a column. The collection is walked
                        // only to stamp MiscDetailId after the parent row gets its id.
                        context.Entity<a_misc_detail>().Table("a_misc_detail").Identity(order => order.MiscDetailId).Ignore(order => order.a_misc_serial).AfterAction((actionType, order) =>
                        {
                            // Both Insert and Merge trigger the key copy. Any other action kind,
                            // such as an update or a delete, leaves the child rows as they are.
                            if(actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                // ForEach is a List<T> method, so the navigation collection is
                                // first copied into a list. The copy holds the same serial
                                // objects, so setting MiscDetailId on them changes the very
                                // objects that ThenBulkInsert writes next.
                                order.a_misc_serial.ToList().ForEach(serial => serial.MiscDetailId = order.MiscDetailId);
                            }
                        });
                        // The header mapping does the same thing one level higher. Once the a_misc
                        // row is inserted and MiscId is read back through Identity, every detail
                        // receives that MiscId before the details are written.
                        context.Entity<a_misc>().Table("a_misc").Identity(x => x.MiscId).Ignore(x => x.a_misc_detail).AfterAction((actionType, x) =>
                        {
                            if(actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_misc_detail.ToList().ForEach(s => s.MiscId = x.MiscId);
                            }
                        });
                        // Movement detail rows have no child collection, so only their identity
                        // column is declared.
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // AlsoBulkInsert below writes the movement headers and then their detail
                        // rows, and this hook runs between the two steps, setting ItemTranId on
                        // each detail from its freshly inserted header.
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((actionType, x) =>
                        {
                            if(actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });
                        // Log rows sit at the bottom of the summary chain, so they only need their
                        // identity column.
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        // Bin summaries are written with BulkMerge, not BulkInsert, so the Merge
                        // branch of this hook is the one that runs here. Each merged summary,
                        // whether newly inserted or updated, passes its BinSummaryId to its log
                        // rows before AlsoBulkMerge writes them.
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((actionType, x) =>
                        {
                            if(actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });
                        // Zone log rows get their ZoneSummaryId from the zone summary hook next to
                        // this line.
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        // The zone summary hook works like the bin one and runs during the zone
                        // BulkMerge further down.
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((actionType, x) =>
                        {
                            if(actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });
                        // Warehouse log rows are the last level of the chain.
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // This completes the three summary levels. Warehouse logs get
                        // WarehouseSummaryId during the warehouse merge.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((actionType, x) =>
                        {
                            if(actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                        // This query is deferred. It is enumerated again by each statement that
                        // uses it, and it always yields the same ids because the request body is
                        // not changed here.
                        IEnumerable<ulong> selectedSerialIdList = requestBody.SkuDetailList.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId);

                        // RefNo is the prefix plus the Unix time in whole seconds, so it only
                        // changes once per second. The sorting step later checks RefNo for the
                        // letter V. An SR prefix has no V, so the order goes to the accounting
                        // integration when it completes.
                        a_misc salesReturnOrder = new()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"SR{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}",
                            Type = "SR",
                            CustomerId = requestBody.CustomerId,
                            Remark = requestBody.Remark,
                            Remark2 = requestBody.Remark2,
                            IsActive = true,
                            IsCancelled = false,
                            IsDisposed = false,
                            IsCompleted = false,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IsPicked = false,
                            IsIssued = false,
                            IsSynced = false,
                            IsPosted = false
                        };

                        // One detail line per scanned SKU. Qty is taken from ScannedQty, not from
                        // the number of serials in the list.
                        foreach (JsonSKU detail in requestBody.SkuDetailList)
                        {
                            // The sorting methods later treat a line as sorted when its synced
                            // order serials add up to this Qty. For example, a ScannedQty of 3
                            // needs three synced serials of Qty 1 before SyncedCount reaches 3.
                            a_misc_detail orderDetail = new()
                            {
                                ItemMasterId = (int)detail.ItemMasterId,
                                ItemUomId = (int)detail.ItemUomId,
                                Qty = detail.ScannedQty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            // A SKU entry with an empty OrderSerialList still produces a detail
                            // line, just one without any order serials.
                            foreach (JsonOrderSerial orderSerial in detail.OrderSerialList)
                            {
                                // Each carton serial counts as one unit on the order. The carton's
                                // own stock quantity is read later from a_item_serial.
                                a_misc_serial miscSerial = new()
                                {
                                    ItemSerialId = (long)orderSerial.ItemSerialId,
                                    Qty = 1,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now
                                };

                                // The serial is linked only through the navigation collection. Its
                                // MiscDetailId stays unset until the detail's AfterAction hook
                                // copies the new id in during the bulk insert.
                                orderDetail.a_misc_serial.Add(miscSerial);
                            }

                            // In the same way, the detail gets its MiscId only from the header's
                            // hook.
                            salesReturnOrder.a_misc_detail.Add(orderDetail);
                        }

                        // Finds the warehouse's active SALES_RETURN bin. When several match, this
                        // method takes the first one returned.
                        const string sqlGetSalesReturnBin = @"
                                                        SELECT
	                                                        bin.BinId AS BinId,
                                                            zone.ZoneId AS ZoneId,
                                                            zone.WarehouseId AS WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'SALES_RETURN'
	                                                        AND zone.WarehouseId = @WarehouseId
                        ";
                        // ZoneId and WarehouseId from this row go into BinDetail on every summary
                        // key below, so the zone and warehouse totals are tied to the return bin's
                        // own zone and warehouse, not to a value from the request.
                        BinDetailSimple salesReturnBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(sqlGetSalesReturnBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        // Returns before anything is written, so there is nothing to roll back on
                        // this path.
                        if(salesReturnBin == null)
                        {
                            resp.Success = false;
                            resp.Message = "No sales return bin setup for this location";
                            return resp;
                        }

                        // Puts each returned carton in the return bin as received, unpicked and
                        // unissued, and detaches it from any pallet. ReservedFlag2 = true marks it
                        // as awaiting sorting. The sorting step clears this flag again.
                        string sqlUpdateCartonBin = "UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = NULL, IsActive = true, IsReceived = true, IsPicked = false, IsIssued = false, ReservedFlag2 = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                        // An empty serial list expands to an empty IN list in Dapper, so no rows
                        // are touched.
                        await connection.ExecuteAsync(sqlUpdateCartonBin, new { BinId = salesReturnBin.BinId, UpdatedDate = DateTime.Now, SerialIds = selectedSerialIdList }).ConfigureAwait(false);

                        // The pallet step runs after the detach above, so the cartons end up under
                        // the given pallet. Swapping the two statements would leave ParentSerialId
                        // null.
                        if(requestBody.PalletSerialId > 0)
                        {
                            // This second update writes the same BinId again and adds the pallet
                            // link. Every flag set by the previous statement stays as it was.
                            string sqlUpdatePalletCartonBin = "UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = @PalletSerial, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                            await connection.ExecuteAsync(sqlUpdatePalletCartonBin, new { BinId = salesReturnBin.BinId, PalletSerial = requestBody.PalletSerialId, UpdatedDate = DateTime.Now, SerialId = selectedSerialIdList}).ConfigureAwait(false);

                            // Only location, HasChild and IsIssued change on the pallet row. It is
                            // not marked received, and it is not flagged with ReservedFlag2.
                            // Unless its id is also among the scanned serials, it gets no movement
                            // row and no summary key below.
                            const string sqlUpdatePalletBin = "UPDATE a_item_serial SET BinId = @BinId, HasChild = true, IsIssued = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @PalletSerialId";
                            // Moves the pallet record to the return bin and marks it as holding
                            // children.
                            await connection.ExecuteAsync(sqlUpdatePalletBin, new { BinId = salesReturnBin.BinId, UpdatedDate = DateTime.Now, PalletSerialId = requestBody.PalletSerialId});
                        }

                        // The header is inserted first, then the details, then the serials. The
                        // AfterAction hooks pass MiscId and MiscDetailId down between the steps,
                        // so this order must be kept.
                        await context.BulkActionAsync(action =>
                        {
                            // One header is inserted, then all of its details, then every serial
                            // of every detail, each step using the ids that the previous step's
                            // hook stamped.
                            action.BulkInsert(salesReturnOrder)
                            .ThenBulkInsert(x => x.a_misc_detail)
                            .ThenBulkInsert(x => x.a_misc_serial);
                        }).ConfigureAwait(false);

                        #region InsertItemTran
                        // Reads the current quantity, cost, item, UOM and batch of each returned
                        // carton to build the inbound movement. TransactionId is a fixed 0
                        // placeholder in the rows, and the actual id string is passed to
                        // GetItemTran separately.
                        const string sqlGetCartonOrigTran = @"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            UnitCost AS Value,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            Batch,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @ItemSerialId
                        ";
                        // The movement is logged as INBOUND_RECEIPT in the return warehouse.
                        IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sqlGetCartonOrigTran, new { Warehouse = requestBody.WarehouseId, Type = TransactionType.INBOUND_RECEIPT, ItemSerialId = selectedSerialIdList }).ConfigureAwait(false);

                        // The transaction id is the local time down to milliseconds, for example
                        // 17 digits in the yyyyMMddHHmmssfff pattern.
                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // GetItemTran receives this TransactionId string together with the rows
                        // read above, and returns the headers whose a_item_tran_detail collections
                        // are inserted next. Dapper sends an enum parameter as its underlying
                        // number, so passing TransactionType.INBOUND_RECEIPT without a cast gives
                        // the same kind of value as the (int) cast used in the sorting methods.
                        List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(TransactionId, serialTranDetailList, true, userId);
                        // No movement rows means there were no matching serials, so the insert is
                        // skipped.
                        if(itemTranList.Any())
                        {
                            // The headers go in first so that the ItemTranId hook has real ids to
                            // copy onto the detail rows written by AlsoBulkInsert.
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(itemTranList)
                                .AlsoBulkInsert(x => x.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }
                        #endregion

                        #region Update inventory summaries
                        // BIN
                        List<SummaryModelSimple> binSummaries = [];
                        // One summary key per item, UOM and batch found among the returned
                        // cartons, all pointing at the return bin. For example, 5 cartons of the
                        // same item and UOM split across two batches give 2 keys.
                        binSummaries.AddRange(serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.Batch }).Select(y => new SummaryModelSimple
                        {
                            BinDetail = salesReturnBin,
                            ItemMasterId = (int)y.Key.ItemMasterId,
                            ItemUomId = (int)y.Key.ItemUomId,
                            Batch = y.Key.Batch
                        }).ToList());
                        // The helper receives the keys and this connection, and returns bin
                        // summary entities with log collections, which the merge below writes
                        // through AlsoBulkMerge. It is called after the carton updates and the
                        // movement insert above.
                        var inventorySumary = new InventorySummary
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false)
                        };
                        // The bin totals are merged together with their log rows. The AfterAction
                        // hook gives each log its BinSummaryId.
                        if(inventorySumary.BinSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(x => x.a_bin_summary_log)
                            ).ConfigureAwait(false);

                        // ZONE
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                        // Each level is merged only when its helper returned rows. The zone list
                        // is requested after the bin merge has run, and it is built from the same
                        // binSummaries keys, not from BinSummaryList.
                        if (inventorySumary.ZoneSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.ZoneSummaryList)
                                .AlsoBulkMerge(x => x.a_zone_summary_log)
                            ).ConfigureAwait(false);

                        // WAREHOUSE
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                        // Warehouse totals come last. They also start from binSummaries and are
                        // requested only after the zone merge.
                        if (inventorySumary.WarehouseSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.WarehouseSummaryList)
                                .AlsoBulkMerge(x => x.a_warehouse_summary_log)
                            ).ConfigureAwait(false);
                        #endregion
                    }
                }

                // Everything commits together here. The early return above leaves without
                // Complete, so the whole scope is rolled back.
                scope.Complete();
                // Success is set after Complete, but the commit itself happens when the scope is
                // disposed at the end of this using block. A failure during that commit throws out
                // of the method instead of returning this response.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Van version of the whole-carton return. It is the same as the customer flow except that
        /// the order has type VSR, a VSR prefix and no customer.
        /// </summary>
        public static async Task<JsonResponse> UpdateFullVanSalesReturnAps(JsonSerialAdjustPosting requestBody, int userId)
        {
            // Same response rules as the customer flow: Success false with a message on the
            // missing-bin branch, true after Complete, and exceptions thrown to the caller.
            JsonResponse resp = new JsonResponse();

            // The same one-minute ReadCommitted options. Every raw statement and bulk action below
            // must finish within that minute, or the transaction is aborted.
            TransactionOptions transactionOption = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };

            // TransactionScopeOption.Required joins a transaction the caller already has. In that
            // case, Complete here does not commit by itself, and the outer scope decides the
            // outcome.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // The van flow registers the full set of mappings as well, because it
                        // writes the same order, movement and summary tables as the customer flow.
                        context.Entity<a_misc_serial>().Identity(serial => serial.MiscSerialId);
                        context.Entity<a_misc_detail>().Table("a_misc_detail").Identity(order => order.MiscDetailId).Ignore(order => order.a_misc_serial).AfterAction((actionType, order) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                order.a_misc_serial.ToList().ForEach(serial => serial.MiscDetailId = order.MiscDetailId);
                            }
                        });
                        // The header hook passes MiscId down to the details, and the detail hook
                        // above passes MiscDetailId down to the serials.
                        context.Entity<a_misc>().Table("a_misc").Identity(x => x.MiscId).Ignore(x => x.a_misc_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_misc_detail.ToList().ForEach(s => s.MiscId = x.MiscId);
                            }
                        });
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                        // Enumerated again by every statement that takes this IN list. An SKU
                        // entry whose OrderSerialList is null makes the first enumeration throw.
                        IEnumerable<ulong> selectedSerialIdList = requestBody.SkuDetailList.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId);

                        // CustomerId is not set here, so the order listing's LEFT JOIN finds no
                        // customer unless one matches the entity's default value, and it shows
                        // N/A. The VSR prefix contains V, so neither sorting method posts this
                        // order to accounting.
                        a_misc salesReturnOrder = new()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"VSR{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}",
                            Type = "VSR",
                            Remark = requestBody.Remark,
                            Remark2 = requestBody.Remark2,
                            IsActive = true,
                            IsCancelled = false,
                            IsDisposed = false,
                            IsCompleted = false,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IsPicked = false,
                            IsIssued = false,
                            IsSynced = false,
                            IsPosted = false
                        };

                        foreach (JsonSKU detail in requestBody.SkuDetailList)
                        {
                            // As in the customer flow, the line's Qty is the scanned quantity, and
                            // it is the figure the sorting methods compare with SyncedCount.
                            a_misc_detail orderDetail = new()
                            {
                                ItemMasterId = (int)detail.ItemMasterId,
                                ItemUomId = (int)detail.ItemUomId,
                                Qty = detail.ScannedQty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            foreach (JsonOrderSerial orderSerial in detail.OrderSerialList)
                            {
                                // Each van carton is an order serial of Qty 1, so sorting it later
                                // adds 1 to its line's SyncedCount through the full sort's
                                // recount.
                                a_misc_serial miscSerial = new()
                                {
                                    ItemSerialId = (long)orderSerial.ItemSerialId,
                                    Qty = 1,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now
                                };

                                orderDetail.a_misc_serial.Add(miscSerial);
                            }

                            salesReturnOrder.a_misc_detail.Add(orderDetail);
                        }

                        const string sqlGetSalesReturnBin = @"
                                                        SELECT
	                                                        bin.BinId AS BinId,
                                                            zone.ZoneId AS ZoneId,
                                                            zone.WarehouseId AS WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'SALES_RETURN'
	                                                        AND zone.WarehouseId = @WarehouseId
                        ";
                        // Takes the first matching SALES_RETURN bin. The loose methods use
                        // QuerySingleOrDefault instead, which throws when more than one bin
                        // matches.
                        BinDetailSimple salesReturnBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(sqlGetSalesReturnBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        // Only a null row is rejected here. The loose methods also reject a row
                        // whose BinId is zero or less, but this check does not.
                        if (salesReturnBin == null)
                        {
                            resp.Success = false;
                            resp.Message = "No sales return bin setup for this location";
                            return resp;
                        }

                        // Marks the cartons received in the return bin and pending sorting
                        // (ReservedFlag2), the same as the customer flow.
                        string sqlUpdateCartonBin = "UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = NULL, IsActive = true, IsReceived = true, IsPicked = false, IsIssued = false, ReservedFlag2 = true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                        await connection.ExecuteAsync(sqlUpdateCartonBin, new { BinId = salesReturnBin.BinId, UpdatedDate = DateTime.Now, SerialIds = selectedSerialIdList }).ConfigureAwait(false);

                        // The pallet link is set after the detach above. Reversing the two
                        // statements would drop the link.
                        if (requestBody.PalletSerialId > 0)
                        {
                            string sqlUpdatePalletCartonBin = "UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = @PalletSerial, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                            await connection.ExecuteAsync(sqlUpdatePalletCartonBin, new { BinId = salesReturnBin.BinId, PalletSerial = requestBody.PalletSerialId, UpdatedDate = DateTime.Now, SerialId = selectedSerialIdList }).ConfigureAwait(false);

                            const string sqlUpdatePalletBin = "UPDATE a_item_serial SET BinId = @BinId, HasChild = true, IsIssued = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @PalletSerialId";
                            // The pallet moves to the return bin and gets HasChild. IsIssued is
                            // cleared, but IsReceived and ReservedFlag2 on the pallet row are left
                            // as they were.
                            await connection.ExecuteAsync(sqlUpdatePalletBin, new { BinId = salesReturnBin.BinId, UpdatedDate = DateTime.Now, PalletSerialId = requestBody.PalletSerialId });
                        }

                        // Parent-first insert chain, which relies on the identity hooks registered
                        // above.
                        await context.BulkActionAsync(action =>
                        {
                            action.BulkInsert(salesReturnOrder)
                            .ThenBulkInsert(x => x.a_misc_detail)
                            .ThenBulkInsert(x => x.a_misc_serial);
                        }).ConfigureAwait(false);

                        #region InsertItemTran
                        // The rows are read after the carton updates. Those updates change only
                        // location and flags, so Qty and UnitCost are still the carton's existing
                        // values.
                        const string sqlGetCartonOrigTran = @"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            UnitCost AS Value,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            Batch,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @ItemSerialId
                        ";
                        // Logged as an inbound receipt using each carton's stored quantity and
                        // unit cost.
                        IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sqlGetCartonOrigTran, new { Warehouse = requestBody.WarehouseId, Type = TransactionType.INBOUND_RECEIPT, ItemSerialId = selectedSerialIdList }).ConfigureAwait(false);

                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(TransactionId, serialTranDetailList, true, userId);
                        if (itemTranList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(itemTranList)
                                .AlsoBulkInsert(x => x.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }
                        #endregion

                        #region Update inventory summaries
                        // BIN
                        List<SummaryModelSimple> binSummaries = [];
                        // Summary keys per item, UOM and batch, all at the return bin.
                        binSummaries.AddRange(serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.Batch }).Select(y => new SummaryModelSimple
                        {
                            BinDetail = salesReturnBin,
                            ItemMasterId = (int)y.Key.ItemMasterId,
                            ItemUomId = (int)y.Key.ItemUomId,
                            Batch = y.Key.Batch
                        }).ToList());
                        // Van and customer returns call the same helpers with keys for the same
                        // return bin, so both add to one set of bin, zone and warehouse totals.
                        var inventorySumary = new InventorySummary
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false)
                        };
                        if (inventorySumary.BinSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(x => x.a_bin_summary_log)
                            ).ConfigureAwait(false);

                        // ZONE
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.ZoneSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.ZoneSummaryList)
                                .AlsoBulkMerge(x => x.a_zone_summary_log)
                            ).ConfigureAwait(false);

                        // WAREHOUSE
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.WarehouseSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.WarehouseSummaryList)
                                .AlsoBulkMerge(x => x.a_warehouse_summary_log)
                            ).ConfigureAwait(false);
                        #endregion
                    }
                }

                // Commits the order, the serial moves, the movements and the totals as one unit.
                scope.Complete();
                // As in the customer flow, the real commit happens at the end of this using block,
                // after Success has been set.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Posts a loose-quantity customer return for one item and UOM. The stock is pooled into a
        /// single reserved virtual carton in the SALES_RETURN bin instead of individual serials.
        /// </summary>
        public static async Task<JsonResponse> UpdateLooseNormalSalesReturnAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            // Failure branches below can return after the virtual carton has been created. Because
            // they return before Complete, that insert is rolled back with everything else.
            JsonResponse resp = new JsonResponse();

            TransactionOptions transactionOption = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // Only one detail and one serial are inserted here, but the header, detail
                        // and serial key chain still depends on these hooks, so the same mappings
                        // are registered.
                        context.Entity<a_misc_serial>().Identity(serial => serial.MiscSerialId);
                        context.Entity<a_misc_detail>().Table("a_misc_detail").Identity(order => order.MiscDetailId).Ignore(order => order.a_misc_serial).AfterAction((actionType, order) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                order.a_misc_serial.ToList().ForEach(serial => serial.MiscDetailId = order.MiscDetailId);
                            }
                        });
                        context.Entity<a_misc>().Table("a_misc").Identity(x => x.MiscId).Ignore(x => x.a_misc_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_misc_detail.ToList().ForEach(s => s.MiscId = x.MiscId);
                            }
                        });
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                        const string sqlGetSalesReturnBin = @"
                                                        SELECT
	                                                        bin.BinId AS BinId,
                                                            zone.ZoneId AS ZoneId,
                                                            zone.WarehouseId AS WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'SALES_RETURN'
	                                                        AND zone.WarehouseId = @WarehouseId
                        ";
                        // QuerySingleOrDefault throws when the warehouse has more than one active
                        // SALES_RETURN bin. A single match, or none, is required.
                        BinDetailSimple salesReturnBin = await connection.QuerySingleOrDefaultAsync<BinDetailSimple>(sqlGetSalesReturnBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        // A zero or negative BinId is treated the same as no bin.
                        if (salesReturnBin == null || salesReturnBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No sales return bin setup for this location";
                            return resp;
                        }

                        // The virtual carton is the ReservedFlag serial for this item and UOM in
                        // the return bin. Repeated loose returns add to that one row instead of
                        // creating new ones.
                        string sqlCheckVirtualCartonExists = @"
                                                                SELECT 
                                                                    ais.ItemSerialId AS ItemSerialId, 
                                                                    ais.Qty AS BaseQty, 
                                                                    ais.ItemMasterId AS ItemMasterId
                                                                FROM a_item_serial ais
                                                                INNER JOIN a_bin b 
                                                                    ON ais.BinId = b.BinId
                                                                WHERE ais.ItemMasterId = @ItemMasterId
                                                                    AND ais.ReservedFlag AND b.BinId = @BinId AND ais.ItemUomId = @ItemUomId
                        ";
                        // Anonymous member names become the parameter names, so this object
                        // supplies @ItemMasterId, @ItemUomId and @BinId as the SQL expects. The
                        // match does not include batch, so every batch of one item and UOM pools
                        // into the same carton.
                        JsonOrderSerial virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sqlCheckVirtualCartonExists, new { requestBody.ItemMasterId, requestBody.ItemUomId, salesReturnBin.BinId }).ConfigureAwait(false);
                        // A missing row and an id of zero or less are treated alike: both lead to
                        // creating a new carton.
                        if (virtualCarton == null || virtualCarton.ItemSerialId <= 0)
                        {
                            // A new virtual carton starts at Qty 0 with ReservedFlag set. This
                            // makes the lookup query find it afterwards, and the quantity is added
                            // further down.
                            string sqlCreateSalesReturnVirtualCarton = @"
                                                                INSERT INTO 
                                                                    a_item_serial 
                                                                    (
                                                                        ItemMasterId, BinId, Serial, 
                                                                        EncodedEPC, ItemUomId, Qty, 
                                                                        ReservedFlag, CreatedBy, CreatedDate, 
                                                                        PrintedCount, UpdatedDate, IsReceived, 
                                                                        ReceivedDate, ReservedInt, ReceivedBy
                                                                    )
                                                                VALUES 
                                                                    (
                                                                        @ItemMasterId, @BinId, @SerialDetails, 
                                                                        @EncodedEpcDetails, @ItemUomId, 0, 
                                                                        1, @UserId, @UpdatedDate, 
                                                                        1, @UpdatedDate, 1, 
                                                                        @UpdatedDate, @ReservedInt, @UserId
                                                                    )
                            ";

                            // Serial and EncodedEPC are both built as "SR", then the item id, then
                            // "W", then the warehouse id. For example, item 42 in warehouse 7
                            // gives SR42W7. ReservedInt holds the UOM id.
                            if (await connection.ExecuteAsync(sqlCreateSalesReturnVirtualCarton, new { requestBody.ItemMasterId, BinId = salesReturnBin.BinId, SerialDetails = $"SR{requestBody.ItemMasterId}W{requestBody.WarehouseId}", EncodedEpcDetails = $"SR{requestBody.ItemMasterId}W{requestBody.WarehouseId}", requestBody.ItemUomId, UserId = userId, UpdatedDate = DateTime.Now, ReservedInt = requestBody.ItemUomId}).ConfigureAwait(false) == 0)
                            {
                                // ExecuteAsync returns the number of affected rows. Zero means no
                                // row was added, and the method leaves without Complete.
                                resp.Success = false;
                                resp.Message = "Failed to create sales return virtual carton";
                                return resp;
                            }

                            // The insert gives back no id, so the row is read again through the
                            // same lookup to get its ItemSerialId and its BaseQty of 0.
                            virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sqlCheckVirtualCartonExists, new { requestBody.ItemMasterId, requestBody.ItemUomId, salesReturnBin.BinId }).ConfigureAwait(false);
                            // The read-back repeats the lookup with the same parameters. It finds
                            // the new row because the insert set ReservedFlag, the return bin and
                            // the requested UOM.
                            if (virtualCarton == null || virtualCarton.ItemSerialId <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Failed to retrieve newly created sales return virtual carton";
                                return resp;
                            }
                        }

                        // The LSR prefix has no V, so once this loose customer return is fully
                        // sorted, it is posted to accounting like a whole-carton return. Type
                        // stays SR, so the order listing includes it.
                        a_misc salesReturnOrder = new()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"LSR{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}",
                            Type = "SR",
                            CustomerId = requestBody.CustomerId,
                            Remark = requestBody.Remark,
                            Remark2 = requestBody.Remark2,
                            IsActive = true,
                            IsCancelled = false,
                            IsDisposed = false,
                            IsCompleted = false,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IsPicked = false,
                            IsIssued = false,
                            IsSynced = false,
                            IsPosted = false
                        };

                        // The batch is stored in Remark on the detail. GetSortingDetailsAps reads
                        // that column back as Batch.
                        a_misc_detail orderDetail = new()
                        {
                            ItemMasterId = (int)requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId,
                            Qty = (decimal)requestBody.NewQty,
                            Remark = requestBody.BatchNo,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        // A single order serial carries the whole loose quantity, unlike the full
                        // flow, where each serial counts as 1.
                        a_misc_serial miscSerial = new()
                        {
                            ItemSerialId = (long)virtualCarton.ItemSerialId,
                            Qty = (decimal)requestBody.NewQty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        orderDetail.a_misc_serial.Add(miscSerial);

                        salesReturnOrder.a_misc_detail.Add(orderDetail);

                        // Parent-first chain, so that the hooks can fill MiscId and MiscDetailId.
                        await context.BulkActionAsync(action =>
                        {
                            // The order rows are inserted before the carton quantity is raised.
                            // Both writes are in one transaction, so their order does not change
                            // what is committed.
                            action.BulkInsert(salesReturnOrder)
                            .ThenBulkInsert(x => x.a_misc_detail)
                            .ThenBulkInsert(x => x.a_misc_serial);
                        }).ConfigureAwait(false);

                        const string sqlUpdateVirtualCartonQty = @"
                                                            UPDATE 
                                                                a_item_serial
                                                            SET Qty = IFNULL(Qty, 0) + @Qty, UpdatedDate = @UpdatedDate
                                                            WHERE ItemSerialId = @ItemSerialId
                        ";
                        // Adds the returned quantity to the carton's earlier balance. For example,
                        // a stored Qty of 12 plus NewQty 3 writes 15. The addition is made on the
                        // row's current value, so returns at once each add their own quantity.
                        await connection.ExecuteAsync(sqlUpdateVirtualCartonQty, new { Qty = requestBody.NewQty, UpdatedDate = DateTime.Now, virtualCarton.ItemSerialId }).ConfigureAwait(false);

                        #region InsertItemTran
                        // The movement quantity is the returned amount (@Quantity), not the
                        // carton's running balance.
                        const string sqlGetCartonOrigTran = @"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            @Quantity AS Qty,
                                                            UnitCost AS Value,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            Batch,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId = @ItemSerialId
                        ";
                        // Exactly one movement source row, the virtual carton, logged as
                        // INBOUND_RECEIPT.
                        IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sqlGetCartonOrigTran, new { Quantity = requestBody.NewQty, Warehouse = requestBody.WarehouseId, Type = TransactionType.INBOUND_RECEIPT, ItemSerialId = virtualCarton.ItemSerialId }).ConfigureAwait(false);

                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // At most one movement source row exists here. Its Value is the carton's
                        // UnitCost and its Batch is the carton's Batch, and the create insert
                        // above sets neither on a new carton. The batch from the request lives
                        // only in the detail's Remark.
                        List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(TransactionId, serialTranDetailList, true, userId);
                        if(itemTranList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(itemTranList)
                                .AlsoBulkInsert(x => x.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }
                        #endregion

                        const string sqlGetPutawayStagingBin = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        bin.Description AS BinCode,
	                                                    zone.ZoneId,
	                                                    warehouse.WarehouseId,
                                                        warehouse.Code AS WarehouseCode
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    INNER JOIN a_warehouse warehouse
	                                                    ON zone.WarehouseId = warehouse.WarehouseId
                                                    WHERE zone.WarehouseId = @WarehouseId AND bin.IsPutawayStaging AND bin.IsActive
                        ";
                        // The staging bin is looked up after all the writes. When it is missing,
                        // the return below leaves without Complete and everything above is rolled
                        // back. The bin itself is not used further in this method.
                        BinDetailSimple putawayStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(sqlGetPutawayStagingBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        if (putawayStagingBin == null || putawayStagingBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No putaway staging bin setup for this location";
                            return resp;
                        }

                        #region Update inventory summaries
                        // BIN
                        List<SummaryModelSimple> binSummaries = [new SummaryModelSimple()
                        {
                            // This key has no Batch, unlike the keys in the full flows, which are
                            // split by batch.
                            BinDetail = salesReturnBin,
                            ItemMasterId = (int)requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId
                        }];
                        // From here the totals follow the same bin, zone and warehouse sequence as
                        // the full flows, starting from the single key above.
                        var inventorySumary = new InventorySummary
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false)
                        };
                        if (inventorySumary.BinSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(x => x.a_bin_summary_log)
                            ).ConfigureAwait(false);

                        // ZONE
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.ZoneSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.ZoneSummaryList)
                                .AlsoBulkMerge(x => x.a_zone_summary_log)
                            ).ConfigureAwait(false);

                        // WAREHOUSE
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.WarehouseSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.WarehouseSummaryList)
                                .AlsoBulkMerge(x => x.a_warehouse_summary_log)
                            ).ConfigureAwait(false);
                        #endregion
                    }
                }

                // Commits the order, the carton balance, the movement and the totals together.
                scope.Complete();
                // Reached only after the staging bin check has passed, so a customer loose return
                // always commits with such a bin present.
                resp.Success = true;
            }
            

            return resp;
        }

        /// <summary>
        /// Van version of the loose return. It uses the same virtual carton and the VSR type, and
        /// has no customer.
        /// </summary>
        public static async Task<JsonResponse> UpdateLooseVanSalesReturnAps(JsonSerialAdjustPosting requestBody, int userId)
        {
            JsonResponse resp = new JsonResponse();

            TransactionOptions transactionOption = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // Same mappings as the customer loose flow. The header, detail and serial
                        // chain and the summary merges use them.
                        context.Entity<a_misc_serial>().Identity(serial => serial.MiscSerialId);
                        context.Entity<a_misc_detail>().Table("a_misc_detail").Identity(order => order.MiscDetailId).Ignore(order => order.a_misc_serial).AfterAction((actionType, order) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                order.a_misc_serial.ToList().ForEach(serial => serial.MiscDetailId = order.MiscDetailId);
                            }
                        });
                        context.Entity<a_misc>().Table("a_misc").Identity(x => x.MiscId).Ignore(x => x.a_misc_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_misc_detail.ToList().ForEach(s => s.MiscId = x.MiscId);
                            }
                        });
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                        const string sqlGetSalesReturnBin = @"
                                                        SELECT
	                                                        bin.BinId AS BinId,
                                                            zone.ZoneId AS ZoneId,
                                                            zone.WarehouseId AS WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'SALES_RETURN'
	                                                        AND zone.WarehouseId = @WarehouseId
                        ";
                        // Throws when the warehouse has more than one active SALES_RETURN bin.
                        BinDetailSimple salesReturnBin = await connection.QuerySingleOrDefaultAsync<BinDetailSimple>(sqlGetSalesReturnBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        // Besides a missing row, a BinId of zero or less is rejected, the same as
                        // in the customer loose flow.
                        if (salesReturnBin == null || salesReturnBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No sales return bin setup for this location";
                            return resp;
                        }

                        // The same virtual carton is shared with customer loose returns. The
                        // lookup does not distinguish SR from VSR, so both add to one balance per
                        // item, UOM and bin.
                        string sqlCheckVirtualCartonExists = @"
                                                                SELECT 
                                                                    ais.ItemSerialId AS ItemSerialId, 
                                                                    ais.Qty AS BaseQty, 
                                                                    ais.ItemMasterId AS ItemMasterId
                                                                FROM a_item_serial ais
                                                                INNER JOIN a_bin b 
                                                                    ON ais.BinId = b.BinId
                                                                WHERE ais.ItemMasterId = @ItemMasterId
                                                                    AND ais.ReservedFlag AND b.BinId = @BinId AND ais.ItemUomId = @ItemUomId
                        ";
                        JsonOrderSerial virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sqlCheckVirtualCartonExists, new { requestBody.ItemMasterId, requestBody.ItemUomId, salesReturnBin.BinId }).ConfigureAwait(false);
                        if (virtualCarton == null || virtualCarton.ItemSerialId <= 0)
                        {
                            // Created at Qty 0 and read back through the lookup to get its id.
                            string sqlCreateSalesReturnVirtualCarton = @"
                                                                INSERT INTO 
                                                                    a_item_serial 
                                                                    (
                                                                        ItemMasterId, BinId, Serial, 
                                                                        EncodedEPC, ItemUomId, Qty, 
                                                                        ReservedFlag, CreatedBy, CreatedDate, 
                                                                        PrintedCount, UpdatedDate, IsReceived, 
                                                                        ReceivedDate, ReservedInt, ReceivedBy
                                                                    )
                                                                VALUES 
                                                                    (
                                                                        @ItemMasterId, @BinId, @SerialDetails, 
                                                                        @EncodedEpcDetails, @ItemUomId, 0, 
                                                                        1, @UserId, @UpdatedDate, 
                                                                        1, @UpdatedDate, 1, 
                                                                        @UpdatedDate, @ReservedInt, @UserId
                                                                    )
                            ";

                            // Serial and EPC use the same "SR{item}W{warehouse}" pattern as the
                            // customer path, so both paths produce the same text for the same item
                            // and warehouse.
                            if (await connection.ExecuteAsync(sqlCreateSalesReturnVirtualCarton, new { requestBody.ItemMasterId, BinId = salesReturnBin.BinId, SerialDetails = $"SR{requestBody.ItemMasterId}W{requestBody.WarehouseId}", EncodedEpcDetails = $"SR{requestBody.ItemMasterId}W{requestBody.WarehouseId}", requestBody.ItemUomId, UserId = userId, UpdatedDate = DateTime.Now, ReservedInt = requestBody.ItemUomId }).ConfigureAwait(false) == 0)
                            {
                                resp.Success = false;
                                resp.Message = "Failed to create sales return virtual carton";
                                return resp;
                            }

                            // The new row is found through the same item, UOM and bin lookup, so
                            // its id and its starting BaseQty of 0 come from this read.
                            virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sqlCheckVirtualCartonExists, new { requestBody.ItemMasterId, requestBody.ItemUomId, salesReturnBin.BinId }).ConfigureAwait(false);
                            if (virtualCarton == null || virtualCarton.ItemSerialId <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "Failed to retrieve newly created sales return virtual carton";
                                return resp;
                            }
                        }

                        // LVSR contains V, so neither sorting method posts this order to
                        // accounting. Type VSR keeps it in the order listing.
                        a_misc salesReturnOrder = new()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"LVSR{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}",
                            Type = "VSR",
                            Remark = requestBody.Remark,
                            Remark2 = requestBody.Remark2,
                            IsActive = true,
                            IsCancelled = false,
                            IsDisposed = false,
                            IsCompleted = false,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IsPicked = false,
                            IsIssued = false,
                            IsSynced = false,
                            IsPosted = false
                        };

                        // The batch is kept in Remark, where the sorting query reads it as Batch.
                        a_misc_detail orderDetail = new()
                        {
                            ItemMasterId = (int)requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId,
                            Qty = (decimal)requestBody.NewQty,
                            Remark = requestBody.BatchNo,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        // One order serial holds the full loose quantity.
                        a_misc_serial miscSerial = new()
                        {
                            ItemSerialId = (long)virtualCarton.ItemSerialId,
                            Qty = (decimal)requestBody.NewQty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        orderDetail.a_misc_serial.Add(miscSerial);

                        salesReturnOrder.a_misc_detail.Add(orderDetail);

                        // Inserted parent first so that the identity hooks can chain the keys.
                        await context.BulkActionAsync(action =>
                        {
                            action.BulkInsert(salesReturnOrder)
                            .ThenBulkInsert(x => x.a_misc_detail)
                            .ThenBulkInsert(x => x.a_misc_serial);
                        }).ConfigureAwait(false);

                        const string sqlUpdateVirtualCartonQty = @"
                                                            UPDATE 
                                                                a_item_serial
                                                            SET Qty = IFNULL(Qty, 0) + @Qty, UpdatedDate = @UpdatedDate
                                                            WHERE ItemSerialId = @ItemSerialId
                        ";
                        // Running balance: the row's current Qty plus NewQty. For example, 0 plus 5
                        // gives 5 on a new carton.
                        await connection.ExecuteAsync(sqlUpdateVirtualCartonQty, new { Qty = requestBody.NewQty, UpdatedDate = DateTime.Now, virtualCarton.ItemSerialId }).ConfigureAwait(false);

                        #region InsertItemTran
                        // Same single-row movement read as the customer loose flow: Qty comes from
                        // the @Quantity parameter, and Value and Batch come from the carton row.
                        const string sqlGetCartonOrigTran = @"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            @Quantity AS Qty,
                                                            UnitCost AS Value,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            Batch,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId = @ItemSerialId
                        ";
                        // The movement quantity is the returned amount, not the new balance.
                        IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sqlGetCartonOrigTran, new { Quantity = requestBody.NewQty, Warehouse = requestBody.WarehouseId, Type = TransactionType.INBOUND_RECEIPT, ItemSerialId = virtualCarton.ItemSerialId }).ConfigureAwait(false);

                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(TransactionId, serialTranDetailList, true, userId);
                        if (itemTranList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(itemTranList)
                                .AlsoBulkInsert(x => x.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }
                        #endregion

                        #region Update inventory summaries
                        // BIN
                        List<SummaryModelSimple> binSummaries = [new SummaryModelSimple()
                        {
                            // This key is the same as the customer loose key, so both flows update
                            // one bin summary for this item and UOM.
                            BinDetail = salesReturnBin,
                            ItemMasterId = (int)requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId
                        }];
                        var inventorySumary = new InventorySummary
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false)
                        };
                        if (inventorySumary.BinSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(x => x.a_bin_summary_log)
                            ).ConfigureAwait(false);

                        // ZONE
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.ZoneSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.ZoneSummaryList)
                                .AlsoBulkMerge(x => x.a_zone_summary_log)
                            ).ConfigureAwait(false);

                        // WAREHOUSE
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.WarehouseSummaryList.Any())
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.WarehouseSummaryList)
                                .AlsoBulkMerge(x => x.a_warehouse_summary_log)
                            ).ConfigureAwait(false);
                        #endregion

                    }
                }

                // Commits all writes for this van return together.
                scope.Complete();
                // This flow checks for no putaway staging bin. Only the customer loose return
                // looks one up before committing.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Records the sorting of the scanned carton serials of one order with a reason. Once the
        /// order is fully sorted, and it is not a van order, it posts the return to the accounting
        /// system.
        /// </summary>
        public static async Task<JsonResponse> UpdateFullSortingAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            JsonResponse resp = new JsonResponse();

            TransactionOptions transactionOption = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };

            // Declared outside the scope so that it survives the using block. It stays null on
            // every early return and whenever the integration branch is not taken, so the Invoke
            // at the end then does nothing.
            Action postToErp = null;
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // Only the movement tables are bulk-inserted here, so only their identity
                        // hook is registered.
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });

                        // Inactive orders are treated as missing. Closed and cancelled orders are
                        // rejected next, in that order.
                        const string sqlCheckOrderExist = "SELECT * FROM a_misc WHERE MiscId = @OrderId AND IsActive";
                        // SELECT * maps every a_misc column. RefNo, CustomerId, Remark and Remark2
                        // from this row are used later for the van check and the integration
                        // header.
                        a_misc checkOrderResult = await connection.QueryFirstOrDefaultAsync<a_misc>(sqlCheckOrderExist, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);

                        if (checkOrderResult is null)
                        {
                            resp.Success = false;
                            resp.Message = "Order does not exists or is no longer active";
                            return resp;
                        }
                        else if (checkOrderResult.IsClosed)
                        {
                            resp.Success = false;
                            resp.Message = "Order has been closed";
                            return resp;
                        }
                        else if (checkOrderResult.IsCancelled)
                        {
                            resp.Success = false;
                            resp.Message = "Order has been cancelled";
                            return resp;
                        }

                        // Clears the awaiting-sorting flag that the return set, but only on
                        // serials the handheld marked as scanned. Unscanned serials stay pending.
                        const string sqlUpdateSerial = "UPDATE a_item_serial SET ReservedFlag2 = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                        // ReservedFlag2 lives on a_item_serial, so this statement filters the
                        // scanned entries by ItemSerialId. The next statement filters the same
                        // entries by OrderSerialId, because the reason and sync stamp belong on
                        // a_misc_serial.
                        await connection.ExecuteAsync(sqlUpdateSerial, new { SerialId = requestBody.SkuDetailList.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan).Select(x => x.ItemSerialId), UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                        // Stores the reason text in Remark. The integration query later joins that
                        // text to a_misc_reason.Description, so the stored text must match a
                        // reason description exactly, or the row is left out of the posted detail.
                        const string sqlUpdateMiscSerial = @"UPDATE a_misc_serial SET Remark = @Reason , IsSynced = true, SyncedBy = @UserId, SyncedDate = @UpdatedDate WHERE MiscSerialId IN @SerialId";
                        // Sending a serial again after it has been synced overwrites its reason,
                        // SyncedBy and SyncedDate with the values from this call.
                        await connection.ExecuteAsync(sqlUpdateMiscSerial, new { SerialId = requestBody.SkuDetailList.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan).Select(x => x.OrderSerialId), UpdatedDate = DateTime.Now, UserId = userId, Reason = requestBody.Reason }).ConfigureAwait(false);

                        // Recomputes SyncedCount from all synced serials of each line rather than
                        // adding to it, so posting the same serials again does not double count.
                        // For example, 3 synced serials of Qty 1 set SyncedCount to 3.
                        const string sqlUpdateOrderDetail = @"
                                                        UPDATE
                                                            a_misc_detail AS mdtl
                                                        INNER JOIN
                                                        (
                                                            SELECT
                                                                mdtl.MiscDetailId,
                                                                SUM(mserial.Qty) AS SortedQty
                                                            FROM a_misc_detail mdtl
                                                            INNER JOIN a_misc_serial mserial
                                                                ON mdtl.MiscDetailId = mserial.MiscDetailId
                                                            WHERE mserial.MiscDetailId IN @DetailId
                                                                AND mserial.IsActive AND mserial.IsSynced
                                                            GROUP BY mdtl.MiscDetailId
                                                        ) AS msummary
                                                            ON mdtl.MiscDetailId = msummary.MiscDetailId
                                                        SET mdtl.SyncedCount = msummary.SortedQty
                                                        WHERE mdtl.MiscDetailId IN @DetailId
                        ";
                        // Only lines with a non-zero ScannedQty are recomputed.
                        await connection.ExecuteAsync(sqlUpdateOrderDetail, new { DetailId = requestBody.SkuDetailList.Where(x => x.ScannedQty != 0).Select(x => x.DetailId) }).ConfigureAwait(false);

                        // Marks the order synced once the sorted total reaches the registered
                        // total across active lines. For example, lines of 5 and 3 with 5 and 3
                        // sorted give 8 >= 8. The NOT IsSynced condition lets only the first
                        // completing call flip it.
                        const string sqlUpdateOrderSynced = @"
                                                    UPDATE
                                                        a_misc AS misc
                                                    INNER JOIN
                                                    (
                                                        SELECT
                                                            misc.MiscId,
                                                            SUM(mdtl.Qty) AS RegisteredQty,
                                                            SUM(mdtl.SyncedCount) AS SortedQty
                                                        FROM a_misc misc
                                                        INNER JOIN a_misc_detail mdtl
                                                            ON misc.MiscId = mdtl.MiscId
                                                        WHERE misc.MiscId = @OrderId
                                                            AND mdtl.IsActive
                                                        GROUP BY misc.MiscId
                                                    ) AS msummary
                                                        ON misc.MiscId = msummary.MiscId
                                                    SET misc.IsSynced = true, misc.SyncedBy = @UserId, misc.SyncedDate = @UpdatedDate,
                                                        misc.UpdatedBy = @UserId, misc.UpdatedDate = @UpdatedDate
                                                    WHERE misc.MiscId = @OrderId AND msummary.SortedQty >= msummary.RegisteredQty
                                                        AND NOT misc.IsClosed AND NOT misc.IsCancelled AND NOT misc.IsSynced
                        ";
                        // The affected row count is 1 only on the call that completed the order.
                        // The integration below depends on that, so the order is posted once.
                        int orderCompleted = await connection.ExecuteAsync(sqlUpdateOrderSynced, new { OrderId = requestBody.OrderId, UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);

                        #region InsertItemTran
                        // All movement headers from this sort get this one string, while the
                        // per-row TransactionId column comes from the query below.
                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // This time TransactionId carries each MiscSerialId. The quantity is the
                        // carton's whole stored Qty.
                        const string sqlGetCartonOrigTran = @"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            iserial.Batch AS Batch,
                                                            mserial.MiscSerialId AS TransactionId,
                                                            iserial.Qty AS Qty,
                                                            iserial.UnitCost AS Value,
                                                            iserial.ItemMasterId AS ItemMasterId,
                                                            iserial.ItemUomId AS ItemUomId,
	                                                        @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_misc_serial mserial
                                                        INNER JOIN a_item_serial iserial
                                                            ON mserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE mserial.MiscSerialId IN @SerialId
                                                            AND mserial.IsActive
                        ";
                        // The movement is logged as SALES_UNDO_ISSUE, with false passed to
                        // GetItemTran where the return flows pass true.
                        IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sqlGetCartonOrigTran, new { Warehouse = requestBody.WarehouseId, Type = (int)TransactionType.SALES_UNDO_ISSUE, SerialId = requestBody.SkuDetailList.SelectMany(x => x.OrderSerialList).Where(x => x.IsScan).Select(x => x.OrderSerialId)}).ConfigureAwait(false);
                        // Only active order serials are read, so a scanned serial whose order
                        // serial row is inactive produces no movement.
                        List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(TransactionId, serialTranDetailList, false, userId);

                        if (itemTranList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(itemTranList)
                                .AlsoBulkInsert(x => x.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }
                        #endregion InsertItemTran

                        // Van orders (any RefNo containing V, such as VSR or LVSR) and orders that
                        // are not yet complete skip the integration.
                        if (!checkOrderResult.RefNo.Contains("V") && orderCompleted > 0)
                        {
                            // The customer is read only when the post or the log row will be
                            // built. Van orders and calls that do not complete the order never
                            // reach this query.
                            const string sqlGetCustomer = "SELECT CustomerId, CompanyId, Code, Description, AddressLine1, AddressLine2 FROM a_customer WHERE CustomerId = @CustomerId";
                            // QuerySingleOrDefault returns a dynamic row. When the customer row is
                            // missing, reading AddressLine2 on null throws at run time.
                            dynamic checkQueryCustCode = await connection.QuerySingleOrDefaultAsync(sqlGetCustomer, new { checkOrderResult.CustomerId }).ConfigureAwait(false);
                            // AddressLine2 is used as the salesman code. When it is empty, this
                            // returns without Complete, which rolls back all the sorting updates
                            // above as well.
                            if (string.IsNullOrEmpty(checkQueryCustCode.AddressLine2))
                            {
                                resp.Success = false;
                                resp.Message = "Salesman code does not exist for selected customer";
                                return resp;
                            }

                            const string sqlGetPutawayStagingBin = @"
                                                        SELECT 
	                                                        bin.BinId,
                                                            bin.Description AS BinCode,
	                                                        zone.ZoneId,
	                                                        warehouse.WarehouseId,
                                                            warehouse.Code AS WarehouseCode
                                                        FROM a_bin bin
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        INNER JOIN a_warehouse warehouse
	                                                        ON zone.WarehouseId = warehouse.WarehouseId
                                                        WHERE zone.WarehouseId = @WarehouseId AND bin.IsPutawayStaging AND bin.IsActive
                            ";
                            // The staging bin supplies the warehouse code used as the branch code.
                            // When it is missing, the whole sorting is rolled back too.
                            Models.BinDetailSimple putawayStagingBin = await connection.QueryFirstOrDefaultAsync<Models.BinDetailSimple>(sqlGetPutawayStagingBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                            if (putawayStagingBin == null || putawayStagingBin.BinId <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "No putaway staging bin setup for this location";
                                return resp;
                            }

                            // One integration line per item, UOM, unit cost and reason code. Gross
                            // is the summed quantity times the cost. For example, 4 units at 2.50
                            // give 10.00. Serials whose reason has no SALES_RETURN match are
                            // dropped by the inner join.
                            const string sqlGetSalesReturnDetail = @"
                                                                SELECT
	                                                                sku.Code AS Product__Code,
                                                                    sku.Description AS Description,
                                                                    sku.LongDesription AS TaxCode__Code,
                                                                    uom.Code AS Unit__Code,
                                                                    SUM(mserial.Qty) AS Quantity,
                                                                    iserial.UnitCost AS Rate,
                                                                    SUM(mserial.Qty)*iserial.UnitCost AS Gross,
                                                                    mreason.Code AS Reason__Code
                                                                FROM a_misc misc
                                                                INNER JOIN a_misc_detail mdtl
	                                                                ON misc.MiscId = mdtl.MiscId
                                                                INNER JOIN a_misc_serial mserial
	                                                                ON mdtl.MiscDetailId = mserial.MiscDetailId
                                                                INNER JOIN a_misc_reason mreason
                                                                    ON mserial.Remark = mreason.Description
                                                                INNER JOIN a_item_serial iserial
	                                                                ON mserial.ItemSerialId = iserial.ItemSerialId
                                                                INNER JOIN a_item_master sku
	                                                                ON iserial.ItemMasterId = sku.ItemMasterId
                                                                INNER JOIN a_item_uom uom
	                                                                ON iserial.ItemUomId = uom.ItemUomId
                                                                WHERE misc.MiscId = @OrderId AND mdtl.IsActive AND mserial.IsActive AND mreason.Type = 'SALES_RETURN'
                                                                GROUP BY iserial.ItemMasterId, iserial.ItemUomId, iserial.UnitCost, mreason.Code
                            ";
                            // The detail is read for the whole order, not just this call's
                            // serials, so the body covers every active order serial whose reason
                            // maps to a SALES_RETURN reason. The double-underscore aliases match
                            // the property names of APSSalesReturnDetailJson.
                            List<JsonDataClass.APS.APSSalesReturnDetailJson> integrationDetails = (await connection.QueryAsync<JsonDataClass.APS.APSSalesReturnDetailJson>(sqlGetSalesReturnDetail, new { OrderId = requestBody.OrderId }).ConfigureAwait(false)).ToList();

                            // The integration switch is checked per company and endpoint key. When
                            // it is off, a system log row is written instead.
                            if (await IntegrationHelper.EnableIntegrationAps(compId, "ErpSalesReturnEndpoint").ConfigureAwait(false))
                            {
                                // The caller object is created now, inside the transaction, but it
                                // is used only when postToErp runs after the commit.
                                var erpCaller = new ApsErpCaller(compId, userId);
                                // The payload holds a single data entry with the header and the
                                // grouped body. Warehouse__Code is the fixed text QUARANTINE
                                // whatever the return warehouse, and Branch__Code is the staging
                                // bin's warehouse code.
                                var salesReturnIntegration = new
                                {
                                    data = new[] {
                                        new
                                        {
                                            // Date is built with
                                            // UtilitiesHelper.EncodeToIntegerDate. The header
                                            // takes the invoice number from Remark2 and the
                                            // narration from the order's Remark.
                                            Header = new APSSalesReturnJson
                                            {
                                                DocNo = checkOrderResult.RefNo,
                                                Date = UtilitiesHelper.EncodeToIntegerDate(DateTime.Now).ToString(),
                                                CustomerAC__Code = checkQueryCustCode.Code,
                                                Branch__Code = putawayStagingBin.WarehouseCode,
                                                Warehouse__Code = "QUARANTINE",
                                                Salesman__Code = checkQueryCustCode.AddressLine2,
                                                Invoice_No = checkOrderResult.Remark2,
                                                sNarration = checkOrderResult.Remark
                                            },
                                            Body = integrationDetails
                                        }
                                    }
                                };
                                // The post runs on its own task without being awaited, started
                                // after the commit. The response does not wait for it, and its
                                // outcome does not affect this transaction.
                                postToErp = () => Task.Run(async () =>
                                    await erpCaller.PostSalesReturn(compId, userId, salesReturnIntegration)
                                );
                            }
                            else
                            {
                                // A single log row records that the integration was off for this
                                // RefNo. The Any() check always holds, because the row was just
                                // added.
                                List<a_system_log> systemLogList = new();
                                // The description names the RefNo of the order that completed
                                // while the integration was off.
                                string description = $"Sales Return Integration Disabled : {checkOrderResult.RefNo}";
                                // Only Operation, Description and TransactedDate are set on the
                                // log row.
                                a_system_log systemLog = new()
                                {
                                    Operation = "Sales Return",
                                    Description = description,
                                    TransactedDate = DateTime.Now
                                };
                                systemLogList.Add(systemLog);

                                if (systemLogList.Any())
                                {
                                    // The log row is inserted inside the scope, so it is committed
                                    // with the sorting or rolled back with it.
                                    await context.BulkActionAsync(action =>
                                    {
                                        action.BulkInsert(systemLogList);
                                    }).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }

                // Commits the serial, line, order and movement updates. The background post is
                // started only after this commit.
                scope.Complete();
                resp.Success = true;
            }
            // Runs only when the using block ends normally. An early return or an exception inside
            // the block skips this line, so a sort that was rolled back is not posted.
            postToErp?.Invoke();

            return resp;
        }

        /// <summary>
        /// Records sorting of part or all of the loose quantity held by one order serial, with a
        /// reason, and posts to accounting on completion in the same way as the full sort.
        /// </summary>
        public static async Task<JsonResponse> UpdateLooseSortingAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            JsonResponse resp = new JsonResponse();

            TransactionOptions transactionOption = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };

            // Same deferred post as in the full sort. It stays null unless this call completes the
            // order and the integration is on.
            Action postToErp = null;
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((actionType, x) =>
                        {
                            if (actionType is DapperPlusActionKind.Insert or DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });
                        // The mapping is needed for the direct BulkInsert of the split-off serial
                        // below.
                        context.Entity<a_misc_serial>().Table("a_misc_serial").Identity(x => x.MiscSerialId);

                        // The same existence, closed and cancelled checks as the full sort, made
                        // before any write.
                        const string sqlCheckOrderExist = "SELECT * FROM a_misc WHERE MiscId = @OrderId AND IsActive";
                        a_misc checkOrderResult = await connection.QueryFirstOrDefaultAsync<a_misc>(sqlCheckOrderExist, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);

                        if (checkOrderResult is null)
                        {
                            resp.Success = false;
                            resp.Message = "Order does not exists or is no longer active";
                            return resp;
                        }
                        else if (checkOrderResult.IsClosed)
                        {
                            resp.Success = false;
                            resp.Message = "Order has been closed";
                            return resp;
                        }
                        else if (checkOrderResult.IsCancelled)
                        {
                            resp.Success = false;
                            resp.Message = "Order has been cancelled";
                            return resp;
                        }

                        // Only the first serial of the first SKU is used. An empty SkuDetailList
                        // makes FirstOrDefault return null, and the member access throws.
                        JsonOrderSerial selectedSerial = requestBody.SkuDetailList.FirstOrDefault().OrderSerialList.FirstOrDefault();
                        // Starts as an empty entity so that it is not null on the full-sort path.
                        // It is filled and read back only on a partial sort.
                        a_misc_serial newMiscSerial = new();
                        // Partial sort. The pending row keeps the remainder and a new synced row
                        // holds the sorted part. For example, an original of 10 with a new value
                        // of 4 leaves 6 pending and creates one synced row of 4.
                        if (requestBody.OriginalQty > requestBody.NewQty)
                        {
                            // The NOT IsSynced condition stops an already-sorted row from being
                            // reduced.
                            const string sqlUpdateDetailQty = "UPDATE a_misc_serial SET Qty = Qty - @NewQty WHERE MiscSerialId = @SerialId AND NOT IsSynced";
                            // OriginalQty comes from the request and is not checked against the
                            // stored Qty. The subtraction uses whatever Qty the row holds now.
                            await connection.ExecuteAsync(sqlUpdateDetailQty, new { NewQty = requestBody.NewQty, SerialId = selectedSerial.OrderSerialId}).ConfigureAwait(false);
                            // The split row is created already synced and carries the reason in
                            // Remark, so the integration query joins it to a_misc_reason like any
                            // fully sorted serial.
                            newMiscSerial = new()
                            {
                                MiscDetailId = selectedSerial.DetailId,
                                ItemSerialId = (long)selectedSerial.ItemSerialId,
                                Qty = (decimal)requestBody.NewQty,
                                Remark = requestBody.Reason,
                                IsActive = true,
                                IsSynced = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                SyncedBy = userId,
                                SyncedDate = DateTime.Now
                            };
                            // The insert is synchronous and gives back no id. The row is read back
                            // below.
                            connection.BulkInsert(newMiscSerial);
                            const string sqlGetMiscSerial = "SELECT * FROM a_misc_serial WHERE MiscDetailId = @MiscDetailId AND ItemSerialId = @ItemSerialId ORDER BY MiscSerialId DESC";
                            // The newest row for this detail and serial, by highest MiscSerialId,
                            // is taken as the one just inserted.
                            newMiscSerial = await connection.QueryFirstOrDefaultAsync<a_misc_serial>(sqlGetMiscSerial, new { MiscDetailId = selectedSerial.DetailId, ItemSerialId = selectedSerial.ItemSerialId }).ConfigureAwait(false);
                        }
                        else
                        {
                            // Full sort. The existing pending row is marked synced with the
                            // reason, and no split is needed.
                            const string sqlUpdateMiscSerial = @"UPDATE a_misc_serial SET Remark = @Reason , IsSynced = true, SyncedBy = @UserId, SyncedDate = @UpdatedDate WHERE MiscSerialId = @SerialId";
                            // On this path the pending row itself becomes the sorted row and keeps
                            // its current Qty, which after earlier partial sorts is only the
                            // remainder. For example, 10 sorted as 4 and then as 6 ends with two
                            // synced rows, of 4 and 6.
                            await connection.ExecuteAsync(sqlUpdateMiscSerial, new { SerialId = selectedSerial.OrderSerialId, UserId = userId, UpdatedDate = DateTime.Now, Reason = requestBody.Reason}).ConfigureAwait(false);
                        }

                        // Adds the sorted quantity to the line. For example, SyncedCount 6 plus 4
                        // gives 10. Unlike the full sort, this is an increment, so repeating a
                        // post counts twice.
                        const string sqlUpdateOrderDetail = "UPDATE a_misc_detail SET SyncedCount = IFNULL(SyncedCount, 0) + @NewQty WHERE MiscDetailId = @DetailId";
                        // DetailId comes from the selected serial, not from the SKU entry, because
                        // JsonOrderSerial carries its own DetailId.
                        await connection.ExecuteAsync(sqlUpdateOrderDetail, new { NewQty = requestBody.NewQty, DetailId = selectedSerial.DetailId }).ConfigureAwait(false);

                        // The order is marked synced once the total sorted reaches the total
                        // registered. Only the completing call changes a row.
                        const string sqlUpdateOrderSynced = @"
                                                    UPDATE
                                                        a_misc AS misc
                                                    INNER JOIN
                                                    (
                                                        SELECT
                                                            misc.MiscId,
                                                            SUM(mdtl.Qty) AS RegisteredQty,
                                                            SUM(mdtl.SyncedCount) AS SortedQty
                                                        FROM a_misc misc
                                                        INNER JOIN a_misc_detail mdtl
                                                            ON misc.MiscId = mdtl.MiscId
                                                        WHERE misc.MiscId = @OrderId
                                                            AND mdtl.IsActive
                                                        GROUP BY misc.MiscId
                                                    ) AS msummary
                                                        ON misc.MiscId = msummary.MiscId
                                                    SET misc.IsSynced = true, misc.SyncedBy = @UserId, misc.SyncedDate = @UpdatedDate,
                                                        misc.UpdatedBy = @UserId, misc.UpdatedDate = @UpdatedDate
                                                    WHERE misc.MiscId = @OrderId AND msummary.SortedQty >= msummary.RegisteredQty
                                                        AND NOT misc.IsClosed AND NOT misc.IsCancelled AND NOT misc.IsSynced
                        ";
                        // 1 only on the call that completed the order, which controls the
                        // integration below.
                        int orderCompleted = await connection.ExecuteAsync(sqlUpdateOrderSynced, new { OrderId = requestBody.OrderId, UserId = userId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                        
                        #region InsertItemTran
                        string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // The quantity here is the order serial's own Qty, that is, the sorted
                        // part, not the carton balance.
                        const string sqlGetCartonOrigTran = @"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            iserial.Batch AS Batch,
                                                            mserial.MiscSerialId AS TransactionId,
                                                            mserial.Qty AS Qty,
                                                            iserial.UnitCost AS Value,
                                                            iserial.ItemMasterId AS ItemMasterId,
                                                            iserial.ItemUomId AS ItemUomId,
	                                                        @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_misc_serial mserial
                                                        INNER JOIN a_item_serial iserial
                                                            ON mserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE mserial.MiscSerialId = @SerialId
                                                            AND mserial.IsActive
                        ";
                        // Filled by exactly one of the two branches below.
                        List<a_item_tran> itemTranList = new List<a_item_tran>();
                        // The movement is read from the new split row on a partial sort, or from
                        // the original row on a full one, so it always reflects just the quantity
                        // sorted in this call.
                        if (requestBody.OriginalQty > requestBody.NewQty)
                        {
                            // On a partial sort the movement reads the split row, whose Qty is
                            // NewQty. For example, sorting 4 of 10 logs 4.
                            IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sqlGetCartonOrigTran, new { Warehouse = requestBody.WarehouseId, Type = (int)TransactionType.SALES_UNDO_ISSUE, SerialId = newMiscSerial.MiscSerialId }).ConfigureAwait(false);
                            itemTranList = InventoryHelper.GetItemTran(TransactionId, serialTranDetailList, false, userId);
                        }
                        else
                        {
                            // On a full sort the movement reads the original row, whose Qty is
                            // what remained. For example, the second call in a 4-then-6 sequence
                            // logs 6.
                            IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sqlGetCartonOrigTran, new { Warehouse = requestBody.WarehouseId, Type = (int)TransactionType.SALES_UNDO_ISSUE, SerialId = selectedSerial.OrderSerialId }).ConfigureAwait(false);
                            itemTranList = InventoryHelper.GetItemTran(TransactionId, serialTranDetailList, false, userId);
                        }

                        if (itemTranList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(itemTranList)
                                .AlsoBulkInsert(x => x.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }
                        #endregion InsertItemTran

                        // Van orders skip the integration. Others are posted only on the call that
                        // completed the order.
                        if (!checkOrderResult.RefNo.Contains("V") && orderCompleted > 0)
                        {
                            const string sqlGetCustomer = "SELECT CustomerId, CompanyId, Code, Description, AddressLine1, AddressLine2 FROM a_customer WHERE CustomerId = @CustomerId";
                            // The customer is read by the CustomerId stored on the order, which
                            // the customer loose return took from its request.
                            dynamic checkQueryCustCode = await connection.QuerySingleOrDefaultAsync(sqlGetCustomer, new { checkOrderResult.CustomerId }).ConfigureAwait(false);
                            // An empty salesman code returns without Complete and rolls back all
                            // of this call's sorting updates.
                            if (string.IsNullOrEmpty(checkQueryCustCode.AddressLine2))
                            {
                                resp.Success = false;
                                resp.Message = "Salesman code does not exist for selected customer";
                                return resp;
                            }

                            const string sqlGetPutawayStagingBin = @"
                                                        SELECT 
	                                                        bin.BinId,
                                                            bin.Description AS BinCode,
	                                                        zone.ZoneId,
	                                                        warehouse.WarehouseId,
                                                            warehouse.Code AS WarehouseCode
                                                        FROM a_bin bin
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        INNER JOIN a_warehouse warehouse
	                                                        ON zone.WarehouseId = warehouse.WarehouseId
                                                        WHERE zone.WarehouseId = @WarehouseId AND bin.IsPutawayStaging AND bin.IsActive
                            ";
                            // A missing staging bin also rolls back the whole sorting.
                            Models.BinDetailSimple putawayStagingBin = await connection.QueryFirstOrDefaultAsync<Models.BinDetailSimple>(sqlGetPutawayStagingBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                            if (putawayStagingBin == null || putawayStagingBin.BinId <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "No putaway staging bin setup for this location";
                                return resp;
                            }

                            // Groups the order's sorted serials by item, UOM, cost and reason
                            // code. Serials whose reason text matches no SALES_RETURN description
                            // are left out.
                            const string sqlGetSalesReturnDetail = @"
                                                                SELECT
	                                                                sku.Code AS Product__Code,
                                                                    sku.Description AS Description,
                                                                    sku.LongDesription AS TaxCode__Code,
                                                                    uom.Code AS Unit__Code,
                                                                    SUM(mserial.Qty) AS Quantity,
                                                                    iserial.UnitCost AS Rate,
                                                                    SUM(mserial.Qty)*iserial.UnitCost AS Gross,
                                                                    mreason.Code AS Reason__Code
                                                                FROM a_misc misc
                                                                INNER JOIN a_misc_detail mdtl
	                                                                ON misc.MiscId = mdtl.MiscId
                                                                INNER JOIN a_misc_serial mserial
	                                                                ON mdtl.MiscDetailId = mserial.MiscDetailId
                                                                INNER JOIN a_misc_reason mreason
                                                                    ON mserial.Remark = mreason.Description
                                                                INNER JOIN a_item_serial iserial
	                                                                ON mserial.ItemSerialId = iserial.ItemSerialId
                                                                INNER JOIN a_item_master sku
	                                                                ON iserial.ItemMasterId = sku.ItemMasterId
                                                                INNER JOIN a_item_uom uom
	                                                                ON iserial.ItemUomId = uom.ItemUomId
                                                                WHERE misc.MiscId = @OrderId AND mdtl.IsActive AND mserial.IsActive AND mreason.Type = 'SALES_RETURN'
                                                                GROUP BY iserial.ItemMasterId, iserial.ItemUomId, iserial.UnitCost, mreason.Code
                            ";
                            // Split rows and fully sorted rows both carry their reason in Remark,
                            // so all of them join to a_misc_reason and are summed per item, UOM,
                            // cost and reason code.
                            List<JsonDataClass.APS.APSSalesReturnDetailJson> integrationDetails = (await connection.QueryAsync<JsonDataClass.APS.APSSalesReturnDetailJson>(sqlGetSalesReturnDetail, new { OrderId = requestBody.OrderId }).ConfigureAwait(false)).ToList();

                            // The same per-company switch as in the full sort decides between the
                            // background post and a log row.
                            if (await IntegrationHelper.EnableIntegrationAps(compId, "ErpSalesReturnEndpoint").ConfigureAwait(false))
                            {
                                var erpCaller = new ApsErpCaller(compId, userId);
                                var salesReturnIntegration = new
                                {
                                    data = new[] {
                                        new
                                        {
                                            // Unlike the full sort, sNarration here is the Remark
                                            // sent with this request, not the order's stored
                                            // Remark.
                                            Header = new APSSalesReturnJson
                                            {
                                                DocNo = checkOrderResult.RefNo,
                                                Date = UtilitiesHelper.EncodeToIntegerDate(DateTime.Now).ToString(),
                                                CustomerAC__Code = checkQueryCustCode.Code,
                                                Branch__Code = putawayStagingBin.WarehouseCode,
                                                Warehouse__Code = "QUARANTINE",
                                                Salesman__Code = checkQueryCustCode.AddressLine2,
                                                Invoice_No = checkOrderResult.Remark2,
                                                sNarration = requestBody.Remark
                                            },
                                            Body = integrationDetails
                                        }
                                    }
                                };
                                // Fire-and-forget post, started after the commit. Its failure is
                                // not seen by this call and does not roll back the sorting.
                                postToErp = () => Task.Run(async () =>
                                    await erpCaller.PostSalesReturn(compId, userId, salesReturnIntegration)
                                );
                            }
                            else
                            {
                                // Same log row as in the full sort, written inside the transaction
                                // and committed with this call's sorting.
                                List<a_system_log> systemLogList = new();
                                string description = $"Sales Return Integration Disabled : {checkOrderResult.RefNo}";
                                a_system_log systemLog = new()
                                {
                                    Operation = "Sales Return",
                                    Description = description,
                                    TransactedDate = DateTime.Now
                                };
                                systemLogList.Add(systemLog);

                                if (systemLogList.Any())
                                {
                                    await context.BulkActionAsync(action =>
                                    {
                                        action.BulkInsert(systemLogList);
                                    }).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }

                // Commits the split, the line, the order and the movements together.
                scope.Complete();
                resp.Success = true;
            }
            // Starts the captured post, if any. It is reached only after the using block has ended
            // normally.
            postToErp?.Invoke();

            return resp;
        }
    }
}
