/*
 * Serves handheld stock-count screens for two site families, reading and writing the warehouse
 * tables with Dapper queries and Dapper Plus bulk actions. A device first fetches the open count
 * for its site with its target items, containers or bins. It then turns scanned EPC or pallet
 * codes into SKU-and-UOM groups of serials, may ask which serials of an item are still unscanned,
 * and finally posts its scans. Every posting method runs in a TransactionScope and rejects the
 * post when the count is no longer open. Most insert entries only for serials not yet counted; the
 * loose-stock path adds to or overwrites per-item quantities.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using System.Transactions;
using System.Data;
using JsonDataClass;
using JsonDataClass.Standard;

namespace Cyrivel.Core.V2.Logics
{
    /// <summary>
    /// Static, with no fields: every method builds its own response object and its own connection,
    /// so nothing is kept between calls. The two regions hold separate lookups and postings for the
    /// Dorvanix and Landarex flows. These use different count type names, response types and rules
    /// for when a count is still open.
    /// </summary>
    public static class StockCount
    {
        #region Dorvanix

        /// <summary>
        /// Looks up the open count for a site. A count qualifies when it belongs to this warehouse,
        /// or when its type is 'By Parent Site' and its warehouse has the given EntityId. Example:
        /// WarehouseId 5 and EntityId 2 find any open count at warehouse 5, and also a 'By Parent
        /// Site' count set up at warehouse 9 if warehouse 9 has EntityId 2. Unlike the Landarex
        /// lookup, there is no plan end date check here.
        /// </summary>
        public async static Task<JsonStockCountOrderResponse> GetDorvanixActiveStockCountOrder(int WarehouseId, int EntityId)
        {
            // Starts empty so the failure path only needs to set Success and Message; on success
            // this object is replaced by the row the query returns.
            JsonStockCountOrderResponse resp = new JsonStockCountOrderResponse();

            // The connection comes from a new entity context and is disposed at the end of the
            // using block; Dapper opens it for each query when it is closed.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                string sql = @"
                                                    SELECT 
	                                                    scount.StockCountId AS StockCountId,
                                                        scount.Type AS Type
                                                    FROM a_stock_count scount
                                                    INNER JOIN a_warehouse warehouse
                                                        ON scount.WarehouseId = warehouse.WarehouseId
                                                    WHERE (scount.WarehouseId = @Warehouse OR (warehouse.EntityId = @Entity AND scount.Type = 'By Parent Site'))
	                                                    AND scount.IsActive
	                                                    AND NOT scount.IsCompleted
                ";

                // Columns are mapped onto the response by their aliases StockCountId and Type; the
                // target lists are filled separately below because one count can have many
                // parameter rows.
                var result = await connection.QueryAsync<JsonStockCountOrderResponse>(
                    sql,
                    new { Warehouse = WarehouseId, Entity = EntityId })
                    .ConfigureAwait(false);

                if (result.Any())
                {
                    // If several counts are open, the first row returned is used. The query has no
                    // ORDER BY, so which one comes first is not fixed.
                    resp = result.FirstOrDefault();

                    // Only these two types load target parameters. For any other type, both target
                    // lists stay as the response's defaults.
                    if (resp.Type == "By Article Variant")
                    {
                        string skuSql = "SELECT ItemMasterId FROM a_stock_count_parameter WHERE StockCountId = @StockCountId";
                        // One ItemMasterId is read per parameter row of the chosen count, so
                        // duplicate parameter rows would show up as duplicate entries in the list.
                        resp.TargetItemMasterList = (await connection.QueryAsync<ulong>(skuSql, new { StockCountId = resp.StockCountId }).ConfigureAwait(false)).ToList();
                    }
                    else if (resp.Type == "By Carton")
                    {
                        // For carton counts, the VirtualZone column of the parameter rows holds
                        // the target containers.
                        string containerSql = "SELECT VirtualZone FROM a_stock_count_parameter WHERE StockCountId = @StockCountId";
                        // Same query shape as the SKU targets; only the column read from the
                        // parameter rows differs.
                        resp.TargetContainerList = (await connection.QueryAsync<ulong>(containerSql, new { StockCountId = resp.StockCountId }).ConfigureAwait(false)).ToList();
                    }

                    // Success is set only after any target list has loaded; an exception in those
                    // queries leaves the method without returning a response.
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // In this case TargetItemMasterList and TargetContainerList keep whatever the
                    // response constructor gives them.
                    resp.Message = "No active stock count case available";
                }
            }

            return resp;
        }

        /// <summary>
        /// Turns a batch of scanned EPCs into SKU records with their serials. For each EPC only the
        /// serial row with the highest ItemSerialId is used, so a tag registered several times
        /// resolves to its newest serial. EPCs with no serial row are left out, as are those whose
        /// newest serial has no matching bin and zone row. Inactive serials are still returned,
        /// with their IsActive value.
        /// </summary>
        public async static Task<List<JsonSKU>> CheckDorvanixStockCountEpc(List<string> epcList)
        {
            List<JsonSKU> result = new List<JsonSKU>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The latestSerial subquery reduces each EPC to one ItemSerialId before the joins,
                // so older registrations of the same tag never reach the outer query. Color and
                // size are left joins so items without them are not dropped. CONCAT_WS skips the
                // NULL parts: a description 'Tee' with color 'RED' and no size gives 'Tee - RED'.
                // The parent left join fills ParentSerialId and ParentSerial only for serials
                // packed under another serial.
                string sql = @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId, 
	                                    sku.Code AS ItemMasterCode, 
	                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId, 
	                                    uom.Code AS ItemUomCode,
	                                    sku.ItemBrandId AS ItemBrandId,
	                                    iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
	                                    iserial.Qty AS BaseQty,
                                        parent.ItemSerialId AS ParentSerialId,
                                        parent.Serial AS ParentSerial,
	                                    iserial.IsActive AS IsActive,
	                                    sku.Code AS Remark,
	                                    true AS IsScan,
	                                    iserial.BinId AS BinId,
	                                    zone.WarehouseId AS WarehouseId
                                    FROM a_item_serial iserial
                                    INNER JOIN a_item_master sku 
	                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom 
	                                    ON iserial.ItemUomId = uom.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    LEFT JOIN a_item_serial parent
	                                    ON iserial.ParentSerialId = parent.ItemSerialId
                                    INNER JOIN a_bin bin
	                                    ON iserial.BinId = bin.BinId
                                    INNER JOIN a_zone zone
	                                    ON bin.ZoneId = zone.ZoneId
                                    INNER JOIN (
	                                    SELECT 
		                                    MAX(ItemSerialId) AS MaxItemSerialId
                                        FROM a_item_serial
                                        WHERE EncodedEPC IN @Epc
                                        GROUP BY EncodedEPC
                                    ) AS latestSerial ON iserial.ItemSerialId = latestSerial.MaxItemSerialId
                ";

                // Dapper splits each row at ItemSerialId. The columns before it fill JsonSKU and
                // the rest fill JsonOrderSerial. The column order in the SELECT must keep that
                // boundary.
                result = (await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(
                    sql,
                    (orderDetail, orderSerial) =>
                    {
                        // Each row gets a new list holding just its own serial, so the grouping
                        // step below can rely on every list having exactly one element for Single.
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    },
                    new
                    {
                        Epc = epcList
                    },
                    splitOn: "ItemSerialId"
                )
                .ConfigureAwait(false))
                .GroupBy(detail => new { Sku = detail.ItemMasterId, Uom = detail.ItemUomId })
                .Select(detailGroup =>
                {
                    // Rows are grouped by SKU and UOM. The first row of each group is kept as the
                    // SKU record, and the serials of all rows in the group are gathered into it.
                    // Example: two serials of item 10 in UOM 1 and one of item 11 in UOM 1 give
                    // two records, the first with two serials and the second with one. The SKU
                    // fields of the other rows in a group are dropped.
                    var orderDetail = detailGroup.First();
                    orderDetail.OrderSerialList = detailGroup
                        .Select(itemDetail => itemDetail.OrderSerialList.Single())
                        .ToList();
                    return orderDetail;
                })
                .ToList();
            }

            // An empty list comes back when no EPC matches a serial in a bin.
            return result;
        }

        /// <summary>
        /// Reports how much of one item is still to be found in a Dorvanix count. TotalQty comes
        /// from the warehouse summary. PendingSerialList holds the item's serials at the site that
        /// are active, received and not sold, and that appear neither in the request nor among
        /// entries already posted for the count. Example: 6 such serials, 2 of them in the request
        /// and 1 other already posted, leave 3 pending.
        /// </summary>
        public async static Task<JsonStockCountProgressResponse> CheckDorvanixStockCountProgress(JsonStockCountProgressRequest requestBody)
        {
            JsonStockCountProgressResponse resp = new JsonStockCountProgressResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The newest active summary row gives the system quantity for this item at the
                // site. If there is none, the value is 0 and the pending check below is skipped.
                string qtySql = "SELECT Count FROM a_warehouse_summary WHERE WarehouseId = @Warehouse AND ItemMasterId = @ItemMaster AND IsActive ORDER BY WarehouseSummaryId DESC LIMIT 1";
                resp.TotalQty = await connection.QueryFirstOrDefaultAsync<int>(qtySql, new { Warehouse = requestBody.WarehouseId, ItemMaster = requestBody.ItemMasterId }).ConfigureAwait(false);

                // A zero or negative quantity is treated as nothing left to find.
                if (resp.TotalQty <= 0)
                {
                    // No stock in system for this sku, skip pending qty checking
                    resp.Success = true;
                }
                else
                {
                    // The site is matched through the serial's bin and zone, so serials in another
                    // warehouse's zones are excluded. TotalQty and PendingQty come from different
                    // tables and are not forced to agree. A summary count of 10 can stand beside 4
                    // pending serials, because scanned and posted serials are removed only from
                    // the pending list.
                    string serialSql = @"
                                                    SELECT 
                                                        iserial.ItemSerialId AS ItemSerialId,
                                                        iserial.Serial AS Serial,
	                                                    iserial.EncodedEPC AS EPC,
                                                        iserial.BinId AS BinId,
                                                        bin.Code AS BinCode
                                                    FROM a_item_serial iserial
                                                    INNER JOIN a_bin bin
	                                                    ON iserial.BinId = bin.BinId
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE iserial.ItemMasterId = @ItemMaster
                                                        AND iserial.ItemSerialId NOT IN @SerialId 
                                                        AND iserial.ItemSerialId NOT IN (SELECT ItemSerialId FROM a_stock_count_entry WHERE StockCountId = @StockCount)
                                                        AND iserial.IsActive
                                                        AND iserial.IsReceived
                                                        AND NOT iserial.IsSold
                                                        AND zone.WarehouseId = @Warehouse
                    ";

                    // The request's ScannedEpcDetails values are compared with ItemSerialId in the
                    // NOT IN clause, so they are matched as serial IDs rather than as encoded EPC
                    // strings. Dapper expands each list parameter into one SQL parameter per
                    // element.
                    resp.PendingSerialList = (await connection.QueryAsync<JsonOrderSerial>(
                        serialSql,
                        new
                        {
                            ItemMaster = requestBody.ItemMasterId,
                            SerialId = requestBody.ScannedEpcDetails,
                            StockCount = requestBody.StockCountId,
                            Warehouse = requestBody.WarehouseId
                        })
                        .ConfigureAwait(false))
                        .ToList();

                    // The pending quantity is the number of unscanned serials, not the summary
                    // total.
                    resp.PendingQty = resp.PendingSerialList.Count;
                    resp.Success = true;
                }
            }

            // Both branches set Success to true; a database error propagates as an exception
            // instead of a failed response.
            return resp;
        }

        public async static Task<JsonStockCountProgressResponse> CheckDorvanixStockCountProgressByCarton(JsonStockCountProgressRequest requestBody)
        {
            JsonStockCountProgressResponse resp = new JsonStockCountProgressResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
            }

            return resp;
        }

        /// <summary>
        /// Posts a batch of RFID reads for a Dorvanix count. It refuses the post when the count is
        /// inactive or completed. It also drops serials that already have an entry for this count
        /// or have no serial row. Each remaining serial gets one entry with Count 1 and IsRFID set.
        /// Posting the same serial IDs again adds no second entry for them.
        /// </summary>
        public async static Task<JsonDataClass.Dorvanix.V2.JsonResponse> UpdateDorvanixStockCount(JsonStockCountPosting requestBody, int userId)
        {
            JsonDataClass.Dorvanix.V2.JsonResponse resp = new JsonDataClass.Dorvanix.V2.JsonResponse();

            // The scope aborts if it runs past one minute, and ReadCommitted means the duplicate
            // check sees only entries that other posts have already committed.
            TransactionOptions txOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // RequiresNew starts its own transaction even if the caller already has one. The
            // duplicate check and the insert commit or roll back together only with each other.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, txOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The connection is created inside the scope so that Dapper opens it under the
                // ambient transaction. TransactionScopeAsyncFlowOption.Enabled carries that
                // transaction across the awaits.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Binding the Dapper Plus context to the same connection puts the bulk insert
                    // in the same scope as the checks before it.
                    using (var context = new DapperPlusContext(connection))
                    {
                        // The identity mapping lets Dapper Plus fill in the generated
                        // StockCountEntryId on the inserted entries.
                        context.Entity<a_stock_count_entry>()
                            .Identity(entry => entry.StockCountEntryId);

                        //1. Validate if stock count has been cancelled / closed
                        string caseValidationSql = "SELECT StockCountId FROM a_stock_count WHERE StockCountId = @StockCountCase AND (NOT IsActive OR IsCompleted)";
                        // If any row is returned, the count is inactive or completed. The early
                        // return leaves the scope without Complete, so nothing is written.
                        if ((await connection.QueryAsync<ulong>(caseValidationSql, new { StockCountCase = requestBody.StockCountId }).ConfigureAwait(false)).Any())
                        {
                            // A closed count is reported only through the response; no exception
                            // is raised.
                            resp.Success = false;
                            resp.Message = "Stock count has been cancelled or closed";
                            return resp;
                        }

                        //2. Filter out duplicate stock count entries
                        string filterSql = @"SELECT ItemSerialId AS ItemSerialId, BinId AS BinId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND ItemSerialId NOT IN (SELECT ItemSerialId FROM a_stock_count_entry WHERE StockCountId = @StockCountCase AND ItemSerialId IN @SerialId)";
                        // The bin is read from the serial record itself and not from the request.
                        // The entry therefore records where the system expects the serial to be.
                        var uniqueEpcDetails = await connection.QueryAsync<JsonOrderSerial>(
                            filterSql,
                            new { SerialId = requestBody.EpcDetails, StockCountCase = requestBody.StockCountId })
                            .ConfigureAwait(false);

                        //3. Perform stock count update
                        List<a_stock_count_entry> stockCountEntryList = new List<a_stock_count_entry>();

                        // Example: posted IDs 7, 8 and 9, where 8 already has an entry for this
                        // count and 9 has no serial row, leave only 7 here. A serial ID posted
                        // twice is still read once, because the query returns each a_item_serial
                        // row once.
                        foreach (var detail in uniqueEpcDetails)
                        {
                            // Each entry counts one unit for its serial. ScannedDate uses the
                            // application server's local clock, not the database clock. Attempt is
                            // 1 on every insert, and this method never updates an existing entry.
                            var entry = new a_stock_count_entry()
                            {
                                StockCountId = requestBody.StockCountId,
                                ItemSerialId = Convert.ToInt64(detail.ItemSerialId),
                                Count = 1,
                                BinId = detail.BinId,
                                ScannedBy = userId,
                                ScannedDate = DateTime.Now,
                                Attempt = 1,
                                IsRFID = true
                            };

                            stockCountEntryList.Add(entry);
                        }

                        await context.BulkActionAsync(action =>
                        {
                            action.BulkInsert(stockCountEntryList);

                        }).ConfigureAwait(false);
                    }
                }

                // Complete is called only after the insert succeeds. If an exception is thrown
                // earlier, the scope rolls back when it is disposed.
                scope.Complete();
                // Complete only marks the scope; the commit happens when the scope is disposed,
                // and if it fails there, an exception leaves the method instead of this response.
                resp.Success = true;
            }

            return resp;
        }

        #endregion

        #region Landarex

        /// <summary>
        /// Looks up the open count for a Landarex warehouse. Only counts set on this exact
        /// warehouse qualify; there is no parent-entity match. The count must also not have reached
        /// its PlanEndDate by the database clock. A count whose PlanEndDate is NULL never
        /// qualifies, because NOW() &lt; NULL is not true in SQL.
        /// </summary>
        public async static Task<JsonStockCountOrderResponse> GetActiveStockCountOrderAps(int WarehouseId)
        {
            JsonStockCountOrderResponse resp = new JsonStockCountOrderResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                string sql = @"
                                                    SELECT 
	                                                    StockCountId AS StockCountId,
                                                        Type AS Type
                                                    FROM a_stock_count
                                                    WHERE WarehouseId = @Warehouse
	                                                    AND IsActive
	                                                    AND NOT IsCompleted
                                                        AND NOW() < PlanEndDate
                ";

                var result = await connection.QueryAsync<JsonStockCountOrderResponse>(
                    sql,
                    new { Warehouse = WarehouseId })
                    .ConfigureAwait(false);

                if (result.Any())
                {
                    // If several counts are open, the first row returned is used.
                    resp = result.FirstOrDefault();

                    // The type names here differ from the Dorvanix lookup. A "SelectedBin" count
                    // loads each target bin together with its bin type code.
                    if (resp.Type == "SelectedSKU")
                    {
                        string skuSql = "SELECT ItemMasterId FROM a_stock_count_parameter WHERE StockCountId = @StockCountId";
                        // Target items are read the same way as in the Dorvanix lookup, from the
                        // parameter rows of the chosen count.
                        resp.TargetItemMasterList = (await connection.QueryAsync<ulong>(skuSql, new { StockCountId = resp.StockCountId }).ConfigureAwait(false)).ToList();
                    }
                    else if (resp.Type == "SelectedBin")
                    {
                        string locationSql = @"
                                                        SELECT 
	                                                        param.BinId AS BinId,
                                                            btype.Code AS BinTypeCode
                                                        FROM a_stock_count_parameter param
                                                        INNER JOIN a_bin bin
	                                                        ON param.BinId = bin.BinId
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        WHERE StockCountId = @StockCountId
                        ";
                        // The inner joins drop any parameter row whose bin or bin type has no
                        // matching row, so TargetBinList can be shorter than the count's parameter
                        // rows. Other count types, including "SelectedSKU", leave TargetBinList as
                        // the response default.
                        resp.TargetBinList = (await connection.QueryAsync<JsonBin>(locationSql, new { StockCountId = resp.StockCountId }).ConfigureAwait(false)).ToList();

                    }

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No available stock count case";
                }
            }

            return resp;
        }

        /// <summary>
        /// Landarex counterpart of the Dorvanix EPC lookup. It picks the newest serial per EPC the
        /// same way, but the join also requires that newest serial to be active. MAX is taken
        /// before the IsActive test, so a tag whose newest serial is inactive is left out entirely,
        /// even if an older serial of the same tag is active. No parent serial columns are
        /// returned.
        /// </summary>
        public async static Task<List<JsonSKU>> CheckStockCountCartonEpcAps(List<string> epcList)
        {
            List<JsonSKU> result = new List<JsonSKU>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Apart from the IsActive condition on the join and the missing parent columns,
                // the columns and their order match the Dorvanix query, so the same split at
                // ItemSerialId applies.
                string sql = @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId, 
	                                    sku.Code AS ItemMasterCode, 
	                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId, 
	                                    uom.Code AS ItemUomCode,
	                                    sku.ItemBrandId AS ItemBrandId,
	                                    iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
	                                    iserial.Qty AS BaseQty,
	                                    iserial.IsActive AS IsActive,
	                                    sku.Code AS Remark,
	                                    true AS IsScan,
	                                    iserial.BinId AS BinId,
	                                    zone.WarehouseId AS WarehouseId
                                    FROM a_item_serial iserial
                                    INNER JOIN a_item_master sku 
	                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom 
	                                    ON iserial.ItemUomId = uom.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    INNER JOIN a_bin bin
	                                    ON iserial.BinId = bin.BinId
                                    INNER JOIN a_zone zone
	                                    ON bin.ZoneId = zone.ZoneId
                                    INNER JOIN (
	                                    SELECT 
		                                    MAX(ItemSerialId) AS MaxItemSerialId
                                        FROM a_item_serial
                                        WHERE EncodedEPC IN @Epc
                                        GROUP BY EncodedEPC
                                    ) AS latestSerial ON iserial.ItemSerialId = latestSerial.MaxItemSerialId AND iserial.IsActive
                ";

                result = (await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(
                    sql,
                    (orderDetail, orderSerial) =>
                    {
                        // As above, each row starts a one-serial list that the grouping step
                        // gathers.
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    },
                    new
                    {
                        Epc = epcList
                    },
                    splitOn: "ItemSerialId"
                )
                .ConfigureAwait(false))
                .GroupBy(detail => new { Sku = detail.ItemMasterId, Uom = detail.ItemUomId })
                .Select(detailGroup =>
                {
                    // Groups by SKU and UOM and keeps the first row's SKU fields. The result order
                    // follows each group's first appearance among the query rows.
                    var orderDetail = detailGroup.First();
                    orderDetail.OrderSerialList = detailGroup
                        .Select(itemDetail => itemDetail.OrderSerialList.Single())
                        .ToList();
                    return orderDetail;
                })
                .ToList();
            }

            return result;
        }

        /// <summary>
        /// Expands scanned pallet codes into the serials packed on those pallets. A code matches
        /// when it equals the pallet serial's EncodedEPC or its Serial, so the device may send
        /// either. Only the children must be active; the pallet row is not checked for being active
        /// or newest. Children of every pallet row matching a code are therefore returned, and each
        /// child keeps its own bin.
        /// </summary>
        public async static Task<List<JsonSKU>> CheckStockCountPalletAps(List<string> epcList)
        {
            List<JsonSKU> result = new List<JsonSKU>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Unlike the carton lookup, the description is not combined with color and size,
                // and the child's bin code is returned as BinCode. Only direct children are read;
                // serials packed under a child are not included.
                string sql = @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId,
	                                    sku.Code AS ItemMasterCode,
	                                    sku.Description AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId, 
	                                    uom.Code AS ItemUomCode,
	                                    iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
                                        pallet.Serial AS ParentSerial,
	                                    iserial.Qty AS BaseQty,
	                                    sku.Code AS Remark,
	                                    true AS IsScan,
	                                    iserial.BinId AS BinId,
                                        bin.Code AS BinCode,
	                                    zone.WarehouseId AS WarehouseId
                                    FROM a_item_serial pallet
                                    INNER JOIN a_item_serial iserial
	                                    ON pallet.ItemSerialId = iserial.ParentSerialId
                                    INNER JOIN a_item_master sku 
	                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom 
	                                    ON iserial.ItemUomId = uom.ItemUomId
                                    INNER JOIN a_bin bin
	                                    ON iserial.BinId = bin.BinId
                                    INNER JOIN a_zone zone
	                                    ON bin.ZoneId = zone.ZoneId
                                    WHERE (pallet.EncodedEPC IN @Epc OR pallet.Serial IN @Epc) AND iserial.IsActive
                ";

                // The split at ItemSerialId puts the columns from ItemSerialId through
                // WarehouseId, including ParentSerial and BinCode, into each serial object.
                result = (await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(
                    sql,
                    (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    },
                    new
                    {
                        Epc = epcList
                    },
                    splitOn: "ItemSerialId"
                )
                .ConfigureAwait(false))
                .GroupBy(detail => new { Sku = detail.ItemMasterId, Uom = detail.ItemUomId })
                .Select(detailGroup =>
                {
                    // Pallets holding the same SKU and UOM are merged into one record; each
                    // serial's ParentSerial still shows which pallet it came from.
                    var orderDetail = detailGroup.First();
                    orderDetail.OrderSerialList = detailGroup
                        .Select(itemDetail => itemDetail.OrderSerialList.Single())
                        .ToList();
                    return orderDetail;
                })
                .ToList();
            }

            return result;
        }

        /// <summary>
        /// Posts RFID reads for a Landarex count, following the Dorvanix posting with three
        /// differences. The count is also refused once PlanEndDate is reached. Entries are inserted
        /// without setting IsRFID. The bulk insert is skipped when nothing is left to insert. A
        /// count that expires between the device's lookup and its post is refused here.
        /// </summary>
        public async static Task<JsonDataClass.HHT.JsonResponse> UpdateStockCountAps(JsonStockCountPosting requestBody, int userId)
        {
            JsonDataClass.HHT.JsonResponse resp = new JsonDataClass.HHT.JsonResponse();

            TransactionOptions txOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Required joins a surrounding transaction if one exists. Otherwise it starts one.
            // ReadCommitted and a one-minute timeout apply in both cases.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, txOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        context.Entity<a_stock_count_entry>()
                            .Identity(entry => entry.StockCountEntryId);

                        //1. Validate if stock count has been cancelled / closed
                        string caseValidationSql = "SELECT StockCountId FROM a_stock_count WHERE StockCountId = @StockCountId AND (NOT IsActive OR IsCompleted OR NOW() >= PlanEndDate)";
                        // Besides inactive and completed counts, this also rejects counts whose
                        // PlanEndDate has been reached. The active lookup uses the same rule,
                        // NOW() < PlanEndDate.
                        if ((await connection.QueryAsync<ulong>(caseValidationSql, new { StockCountId = requestBody.StockCountId }).ConfigureAwait(false)).Any())
                        {
                            resp.Success = false;
                            resp.Message = "Stock count has been cancelled, closed or expired";
                            return resp;
                        }

                        //2. Filter out duplicate stock count entries
                        string filterSql = @"
                                                            SELECT 
                                                                ItemSerialId AS ItemSerialId, 
                                                                BinId AS BinId 
                                                            FROM a_item_serial 
                                                            WHERE ItemSerialId IN @ItemSerialId 
                                                                AND ItemSerialId NOT IN (SELECT ItemSerialId FROM a_stock_count_entry WHERE StockCountId = @StockCountId AND ItemSerialId IN @ItemSerialId)
                        ";
                        // EpcDetails is matched against ItemSerialId, so the posting carries
                        // serial IDs. Serials already entered for this count, and IDs with no
                        // serial row, drop out. Example: posting 20, 21 and 21 again, with 20
                        // already entered, gives one row, for 21.
                        var uniqueEpcDetails = await connection.QueryAsync<JsonOrderSerial>(
                            filterSql,
                            new { ItemSerialId = requestBody.EpcDetails, StockCountId = requestBody.StockCountId })
                            .ConfigureAwait(false);

                        //3. Perform stock count update
                        List<a_stock_count_entry> stockCountEntryList = new List<a_stock_count_entry>();

                        foreach (var detail in uniqueEpcDetails)
                        {
                            // Each new entry counts one unit at the bin recorded on the serial,
                            // with Attempt 1; IsRFID is not set here, unlike in the Dorvanix
                            // posting.
                            var entry = new a_stock_count_entry()
                            {
                                StockCountId = requestBody.StockCountId,
                                ItemSerialId = Convert.ToInt64(detail.ItemSerialId),
                                Count = 1,
                                BinId = detail.BinId,
                                ScannedBy = userId,
                                ScannedDate = DateTime.Now,
                                Attempt = 1
                            };

                            stockCountEntryList.Add(entry);
                        }

                        // The insert is skipped when every posted serial was already counted or
                        // none were found.
                        if (stockCountEntryList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(stockCountEntryList);

                            }).ConfigureAwait(false);
                        }
                    }
                }

                // Success is set only after the scope has been completed.
                scope.Complete();
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Posts counted quantities for items kept loose in a bin of a given type, where units
        /// carry no tags of their own. Remark names the bin type and picks the serial prefix. Each
        /// item uses a virtual serial in the first active bin of that type at the warehouse. If
        /// that serial already has an entry for this count, the quantity is added or overwritten. A
        /// serial with no entry gets a new one, and an item with no serial gets a serial and its
        /// entry together.
        /// </summary>
        public async static Task<JsonDataClass.HHT.JsonResponse> UpdateLooseStockCountAps(JsonStockCountPosting requestBody, int userId)
        {
            JsonDataClass.HHT.JsonResponse resp = new JsonDataClass.HHT.JsonResponse();

            TransactionOptions txOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Required joins an outer transaction when a caller has one, so the virtual serials
            // and entries written below then commit or roll back with that outer work.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, txOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        context.Entity<a_stock_count_entry>()
                            .Identity(entry => entry.StockCountEntryId);

                        // The a_item_serial mapping skips the a_stock_count_entry navigation list
                        // so that it is not written as a column. After each inserted or merged
                        // serial, the AfterAction copies the newly generated ItemSerialId into
                        // that serial's child entries. AlsoBulkInsert below depends on this,
                        // because the child entries are built without an ItemSerialId.
                        context.Entity<a_item_serial>()
                            .Identity(serial => serial.ItemSerialId)
                            .Ignore(serial => serial.a_stock_count_entry)
                            .AfterAction((dapperPlusActionKind, serial) => 
                            {
                                // For Insert and Merge the serial's identity is copied into each
                                // child entry; other action kinds leave the children unchanged.
                                if (dapperPlusActionKind == DapperPlusActionKind.Insert || dapperPlusActionKind == DapperPlusActionKind.Merge)
                                {
                                    serial.a_stock_count_entry.ToList().ForEach(delegate (a_stock_count_entry entry) 
                                    {
                                        entry.ItemSerialId = serial.ItemSerialId;
                                    });
                                }
                            });

                        //1. Validate if stock count has been cancelled / closed
                        string caseValidationSql = "SELECT StockCountId FROM a_stock_count WHERE StockCountId = @StockCountId AND (NOT IsActive OR IsCompleted OR NOW() >= PlanEndDate)";
                        // Same open check as the other Landarex postings; a rejected post returns
                        // before the loose bin lookup, so no serial is created.
                        if ((await connection.QueryAsync<ulong>(caseValidationSql, new { StockCountId = requestBody.StockCountId }).ConfigureAwait(false)).Any())
                        {
                            resp.Success = false;
                            resp.Message = "Stock count has been cancelled, closed or expired";
                            return resp;
                        }

                        //2. Find available loose bin
                        string looseBinSql = @"
                                                SELECT
	                                                bin.BinId AS BinId
                                                FROM a_bin bin
                                                INNER JOIN a_bin_type btype
	                                                ON bin.BinTypeId = btype.BinTypeId
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                WHERE bin.IsActive AND btype.IsActive AND btype.Code = @LooseBinType
	                                                AND zone.WarehouseId = @WarehouseId
                        ";

                        // Only the first matching bin is used. If no bin of this type exists at
                        // the site, QueryFirstOrDefault returns 0 and the posting is rejected.
                        ulong looseBinId = await connection.QueryFirstOrDefaultAsync<ulong>(
                            looseBinSql,
                            new
                            {
                                LooseBinType = requestBody.Remark,
                                WarehouseId = requestBody.WarehouseId
                            })
                            .ConfigureAwait(false);

                        if (looseBinId == 0)
                        {
                            resp.Success = false;
                            resp.Message = "No active bin found for the given bin type";
                            return resp;
                        }

                        //3. Check if virtual serial has been registered
                        string virtualSerialValidationSql = @"
                                                        SELECT
	                                                        ItemSerialId,
                                                            ItemMasterId
                                                        FROM a_item_serial
                                                        WHERE BinId = @BinId AND ItemMasterId IN @ItemMasterId
	                                                        AND IsActive AND ReservedFlag
                                                            
                        ";

                        // Finds each item's virtual serial in the loose bin: active rows with
                        // ReservedFlag set. Serials created further down are written with
                        // ReservedFlag true. Later posts therefore find them here, and one item
                        // keeps reusing the same serial across posts.
                        var existingVirtualSerial = await connection.QueryAsync<JsonOrderSerial>(
                            virtualSerialValidationSql,
                            new
                            {
                                BinId = looseBinId,
                                ItemMasterId = requestBody.SkuDetailList.Select(x => x.ItemMasterId)
                            })
                            .ConfigureAwait(false);

                        //4. Prepare new virtual serial and insert new stock count entry
                        List<a_item_serial> newItemSerialList = new List<a_item_serial>();

                        // The prefix goes in front of the ItemMasterId in the virtual serial's
                        // Serial and EncodedEPC, so different loose bin types give different codes
                        // for the same item.
                        string looseSerialPrefix = string.Empty;
                        // Any Remark outside these four cases leaves the prefix empty. The virtual
                        // serial then starts directly with the ItemMasterId.
                        switch (requestBody.Remark)
                        {
                            case "ECOMM":
                                looseSerialPrefix = "EC";
                                break;
                            case "SALES_RETURN":
                                looseSerialPrefix = "SR";
                                break;
                            case "VIRTUAL_QUARANTINE":
                                looseSerialPrefix = "VQ";
                                break;
                            case "DISPOSAL":
                                looseSerialPrefix = "DP";
                                break;
                        }

                        // Stays empty when no item has a virtual serial yet; every item then takes
                        // the new-serial branch below, which does not read this list.
                        List<a_stock_count_entry> currentEntryList = new List<a_stock_count_entry>();

                        // Current entries are only looked up when virtual serials already exist. A
                        // serial created in this call cannot have an entry yet.
                        if (existingVirtualSerial.Any())
                        {
                            string currentEntrySql = @"
                                                            SELECT
                                                                *
                                                            FROM a_stock_count_entry
                                                            WHERE StockCountId = @StockCountId
                                                                AND ItemSerialId IN @ItemSerialId
                            ";
                            // SELECT * loads whole entry rows, so columns this method does not
                            // change, such as BinId and Attempt, keep their stored values when the
                            // objects are merged back.
                            currentEntryList = (await connection.QueryAsync<a_stock_count_entry>(
                                currentEntrySql,
                                new
                                {
                                    StockCountId = requestBody.StockCountId,
                                    ItemSerialId = existingVirtualSerial.Select(x => x.ItemSerialId),
                                })
                                .ConfigureAwait(false))
                                .ToList();
                        } 

                        List<a_stock_count_entry> stockCountEntryList = new List<a_stock_count_entry>();

                        // Each item in the posting takes one of three branches: virtual serial
                        // with an entry, virtual serial without one, or no virtual serial.
                        foreach (var detail in requestBody.SkuDetailList)
                        {
                            // At most one virtual serial is expected for each item in the loose
                            // bin. If there are several, the first one returned is used.
                            var selectedVirtualSerial = existingVirtualSerial.FirstOrDefault(x => x.ItemMasterId == detail.ItemMasterId);
                            if (selectedVirtualSerial != null)
                            {
                                // ItemSerialId is converted to long here because the entry stores
                                // it as a long while the serial DTO does not.
                                var currentCountEntry = currentEntryList.FirstOrDefault(x => x.ItemSerialId == Convert.ToInt64(selectedVirtualSerial.ItemSerialId));
                                // Example with a stored Count of 5 and ScannedQty 3:
                                // IsOverwriteCount true stores 3, false stores 8. ScannedBy and
                                // ScannedDate take this post's values, while Attempt keeps its
                                // stored value.
                                if (currentCountEntry != null)
                                {
                                    //Update count entry
                                    currentCountEntry.Count = requestBody.IsOverwriteCount ? Convert.ToDecimal(detail.ScannedQty) : currentCountEntry.Count + Convert.ToDecimal(detail.ScannedQty);
                                    currentCountEntry.ScannedBy = userId;
                                    currentCountEntry.ScannedDate = DateTime.Now;
                                    stockCountEntryList.Add(currentCountEntry);
                                }
                                else
                                {
                                    //Insert count entry
                                    var entry = new a_stock_count_entry()
                                    {
                                        StockCountId = requestBody.StockCountId,
                                        ItemSerialId = Convert.ToInt64(selectedVirtualSerial.ItemSerialId),
                                        Count = Convert.ToDecimal(detail.ScannedQty),
                                        BinId = Convert.ToInt32(looseBinId),
                                        ScannedBy = userId,
                                        ScannedDate = DateTime.Now,
                                        Attempt = 1
                                    };

                                    // A new entry for an existing virtual serial records the
                                    // posted quantity at the loose bin; it goes through the merge
                                    // below together with the updated entries.
                                    stockCountEntryList.Add(entry);
                                }
                            }
                            else
                            {
                                //Insert virual serial
                                var newVirtualSerial = new a_item_serial()
                                {
                                    ItemMasterId = Convert.ToInt32(detail.ItemMasterId),
                                    BinId = Convert.ToInt32(looseBinId),
                                    Serial = string.Format("{0}{1}W{2}", looseSerialPrefix, detail.ItemMasterId, requestBody.WarehouseId),
                                    EncodedEPC = string.Format("{0}{1}W{2}", looseSerialPrefix, detail.ItemMasterId, requestBody.WarehouseId),
                                    ItemUomId = Convert.ToInt32(detail.ItemUomId),
                                    Qty = 0,
                                    PrintedCount = 1,
                                    IsActive = true,
                                    IsReceived = true,
                                    ReservedInt = Convert.ToDecimal(Convert.ToInt32(detail.ItemUomId)),
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    UpdatedDate = DateTime.Now,
                                    ReservedFlag = true,
                                    a_stock_count_entry = new List<a_stock_count_entry>()
                                    {
                                        new a_stock_count_entry() 
                                        {
                                            // ItemSerialId is left unset here. The AfterAction
                                            // fills it in once the parent serial has been
                                            // inserted.
                                            StockCountId = requestBody.StockCountId,
                                            Count = Convert.ToDecimal(detail.ScannedQty),
                                            BinId = Convert.ToInt32(looseBinId),
                                            ScannedBy = userId,
                                            ScannedDate = DateTime.Now,
                                            Attempt = 1
                                        }
                                    }
                                };

                                // A new virtual serial holds Qty 0; the counted quantity lives
                                // only on its child entry. Serial and EncodedEPC share one code:
                                // prefix 'EC', item 123 and warehouse 4 give 'EC123W4'.
                                // ReservedInt receives the item's UOM ID as a decimal.
                                newItemSerialList.Add(newVirtualSerial);
                            }
                        }

                        // Skipped when every posted item already had a virtual serial.
                        if (newItemSerialList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                // Parent serials are inserted first, which fills in their identity
                                // and then runs the AfterAction. Only after that are the child
                                // entries inserted, so each child row gets its parent's
                                // ItemSerialId.
                                action.BulkInsert(newItemSerialList)
                                    .AlsoBulkInsert(serial => serial.a_stock_count_entry);

                            }).ConfigureAwait(false);
                        }

                        // The merge runs after the new serials and their entries are inserted. The
                        // two sets do not overlap, since entries of new serials exist only in the
                        // serials' child lists.
                        if (stockCountEntryList.Any())
                        {
                            await context.BulkActionAsync(action =>
                            {
                                // BulkMerge handles two kinds of rows together. Existing entries
                                // are updated by their StockCountEntryId, and new entries for
                                // serials that already exist are inserted.
                                action.BulkMerge(stockCountEntryList);
                            }).ConfigureAwait(false); 
                        }
                    }
                }

                // Both bulk actions and the earlier reads share this scope, so a failed merge also
                // undoes the virtual serials inserted just before it.
                scope.Complete();
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Posts the result of checking a pallet for a Landarex count, where each child serial is
        /// marked as scanned or not. Serials not yet counted get a new entry. For serials already
        /// counted, only the IsRFID flag of the existing entry changes; its Count is not touched.
        /// An unscanned serial still gets an entry with Count 1, told apart only by IsRFID.
        /// </summary>
        public async static Task<JsonDataClass.HHT.JsonResponse> UpdateStockCountPalletCheckingAps(JsonStockCountPosting requestBody, int userId)
        {
            JsonDataClass.HHT.JsonResponse resp = new JsonDataClass.HHT.JsonResponse();

            TransactionOptions txOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            using (var scope = new TransactionScope(TransactionScopeOption.Required, txOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        context.Entity<a_stock_count_entry>()
                            .Identity(entry => entry.StockCountEntryId);

                        //1. Validate if stock count has been cancelled / closed
                        string caseValidationSql = "SELECT StockCountId FROM a_stock_count WHERE StockCountId = @StockCountId AND (NOT IsActive OR IsCompleted OR NOW() >= PlanEndDate)";
                        if ((await connection.QueryAsync<ulong>(caseValidationSql, new { StockCountId = requestBody.StockCountId }).ConfigureAwait(false)).Any())
                        {
                            resp.Success = false;
                            resp.Message = "Stock count has been cancelled, closed or expired";
                            return resp;
                        }

                        //2. Filter out duplicate stock count entries and find bin id
                        List<JsonOrderSerial> uniqueEpcDetails = new List<JsonOrderSerial> ();
                        string filterSql = @"
                                                            SELECT 
                                                                ItemSerialId AS ItemSerialId, 
                                                                BinId AS BinId 
                                                            FROM a_item_serial 
                                                            WHERE ItemSerialId IN @ItemSerialId 
                                                                AND ItemSerialId NOT IN (SELECT ItemSerialId FROM a_stock_count_entry WHERE StockCountId = @StockCountId AND ItemSerialId IN @ItemSerialId)
                        ";
                        // The IDs come from every serial under every SKU in the posting. The
                        // result keeps only the serials that do not yet have an entry in this
                        // count, and also gives the bin for each one.
                        uniqueEpcDetails = (await connection.QueryAsync<JsonOrderSerial>(
                            filterSql,
                            new { 
                                ItemSerialId = requestBody.SkuDetailList.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                                StockCountId = requestBody.StockCountId 
                            })
                            .ConfigureAwait(false))
                            .ToList();

                        //3. Perform stock count update based on scanned / not scanned and rfid / picture mark
                        List<a_stock_count_entry> stockCountEntryList = new List<a_stock_count_entry>();
                        // Serial IDs whose existing entry gets IsRFID set: they were counted
                        // earlier but not scanned on this check.
                        List<ulong> updateMarkSerialList = new List<ulong>();
                        // Serial IDs whose existing entry gets IsRFID cleared: they were scanned
                        // on this check.
                        List<ulong> updateFoundSerialList = new List<ulong>();

                        foreach (var detail in requestBody.SkuDetailList)
                        {
                            foreach (var serial in detail.OrderSerialList)
                            {
                                // A serial missing from uniqueEpcDetails either already has an
                                // entry for this count or has no serial row at all. Both kinds go
                                // to the update lists, and for the second kind the UPDATE matches
                                // no row.
                                var selectedUniqueDetail = uniqueEpcDetails.FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId);
                                // There are four cases for each pallet serial. New and scanned:
                                // insert an entry with no RFID flag. New and not scanned: insert
                                // an entry with IsRFID set. Already counted and not scanned: set
                                // IsRFID on the existing entry. Already counted and scanned: clear
                                // IsRFID on the existing entry.
                                if (selectedUniqueDetail != null && serial.IsScan)
                                {
                                    var entry = new a_stock_count_entry()
                                    {
                                        StockCountId = requestBody.StockCountId,
                                        ItemSerialId = Convert.ToInt64(selectedUniqueDetail.ItemSerialId),
                                        Count = 1,
                                        BinId = selectedUniqueDetail.BinId,
                                        ScannedBy = userId,
                                        ScannedDate = DateTime.Now,
                                        Attempt = 1
                                    };

                                    stockCountEntryList.Add(entry);
                                }
                                else if (selectedUniqueDetail != null && !serial.IsScan)
                                {
                                    var entry = new a_stock_count_entry()
                                    {
                                        StockCountId = requestBody.StockCountId,
                                        ItemSerialId = Convert.ToInt64(selectedUniqueDetail.ItemSerialId),
                                        Count = 1,
                                        BinId = selectedUniqueDetail.BinId,
                                        ScannedBy = userId,
                                        ScannedDate = DateTime.Now,
                                        Attempt = 1,
                                        IsRFID = true
                                    };

                                    stockCountEntryList.Add(entry);
                                }
                                else if (selectedUniqueDetail == null && !serial.IsScan)
                                {
                                    // These serials were not scanned but already have an entry, so
                                    // the existing entry is marked with IsRFID.
                                    updateMarkSerialList.Add(serial.ItemSerialId);
                                }
                                else if (selectedUniqueDetail == null && serial.IsScan)
                                {
                                    // These serials were scanned and already have an entry, so
                                    // IsRFID is cleared on the existing entry.
                                    updateFoundSerialList.Add(serial.ItemSerialId);
                                }
                            }
                        }

                        // These updates affect only existing entries of this stock count. The
                        // serials were collected because the filter query did not return them.
                        if (updateMarkSerialList.Any())
                        {
                            // Both UPDATE statements are limited to this StockCountId, so entries
                            // for the same serials in other counts keep their flags.
                            string markUpdateSql = @"UPDATE a_stock_count_entry SET IsRFID = true WHERE StockCountId = @StockCountId AND ItemSerialId IN @ItemSerialId";
                            await connection.ExecuteAsync(markUpdateSql, new { ItemSerialId = updateMarkSerialList, StockCountId = requestBody.StockCountId }).ConfigureAwait(false);
                        }

                        if (updateFoundSerialList.Any())
                        {
                            string foundUpdateSql = @"UPDATE a_stock_count_entry SET IsRFID = false WHERE StockCountId = @StockCountId AND ItemSerialId IN @ItemSerialId";
                            await connection.ExecuteAsync(foundUpdateSql, new { ItemSerialId = updateFoundSerialList, StockCountId = requestBody.StockCountId }).ConfigureAwait(false);
                        }

                        // The insert runs only when at least one serial in the posting had no
                        // entry yet.
                        if (stockCountEntryList.Any())
                        {
                            // The inserts run after the flag updates; the two never touch the same
                            // serials, since inserts are only for serials that had no entry.
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(stockCountEntryList);

                            }).ConfigureAwait(false);
                        }
                    }
                }

                // The flag updates and the insert share this scope, so if the insert fails the
                // flag changes are undone as well.
                scope.Complete();
                resp.Success = true;
            }

            return resp;
        }

        #endregion
    }
}
