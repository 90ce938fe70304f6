/*
 * Serves SKU, serial and EPC lookups, the list of brands a warehouse carries, and two write
 * endpoints that log invalid scans and queue API postings. Each endpoint builds a JSON response
 * object, opens a connection from CyrivelDataEntities, runs Dapper SQL on it and returns the
 * object in a JsonResult. Most endpoints first pass an AclHelper access check and return
 * "Unauthorized" without touching the database when it fails. Code lookups try the item master
 * code first and fall back to the barcode map only when nothing matched. The two write endpoints
 * run inside a TransactionScope, so their inserts persist only when scope.Complete() is reached.
 */
using Dapper;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using JsonDataClass.HHT;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Data.Model;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;
using System.Data;
using System.Data.Entity;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Query SKU Details
        /// </summary>
        /// <param name="WarehouseId">Warehouse ID</param>
        /// <param name="Code">SKU / UPC Code</param>
        /// <param name="CheckBrand">Check For Warehouse Brand Exist</param>
        /// <returns>Json Data Set</returns>
        [Authorize]
        [Route("QuerySkuDetailsByCode")]
        [HttpGet]
        public async System.Threading.Tasks.Task<JsonResult> QuerySkuDetailsByCode(int WarehouseId, string Code, bool CheckBrand = true)
        {
            // Success and Message are set only on the paths below, so every branch must assign
            // them before the final return.
            JsonSkuQueryResponse resp = new JsonSkuQueryResponse();

            // Access combines the username, company id, the READ action, the DATA controller and
            // the caller's remote IP; a failed check skips all queries.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.READ.ToString(), ControllerType.DATA.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Only the connection is held by the using block; Dapper opens a closed connection
                // for each call and closes it again afterwards.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Treats Code as an item master code and needs an active SKU with an active
                    // base UOM. CONCAT_WS skips NULL parts, so a SKU "Shirt" with color "RED" and
                    // no size gives "Shirt - RED". If several base UOMs qualify, the highest
                    // ItemUomId wins.
                    string querySql = @"
                                            SELECT
                                                sku.ItemMasterId AS ItemMasterId,
                                                sku.Code AS ItemMasterCode,
                                                CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                                uom.ItemUomId AS ItemUomId,
                                                uom.Code AS ItemUomCode
                                            FROM a_item_master sku
                                            INNER JOIN a_item_uom uom
                                                ON sku.ItemMasterId = uom.ItemMasterId
                                            LEFT JOIN a_item_color color
	                                            ON sku.ItemColorId = color.ItemColorId
                                            LEFT JOIN a_item_size size
	                                            ON sku.ItemSizeId = size.ItemSizeId
                                            WHERE sku.Code = @ItemMasterCode AND sku.IsActive AND uom.IsActive AND uom.IsBase
                                            ORDER BY uom.ItemUomId DESC
                                            LIMIT 1
                    ";
                    // Detail is null when no row matched, which sends control to the barcode
                    // fallback.
                    resp.Detail = await connection.QueryFirstOrDefaultAsync<JsonSkuQuery>(querySql, new { ItemMasterCode = Code }).ConfigureAwait(false);

                    if (resp.Detail != null)
                    {
                        resp.Success = true;
                    }
                    else
                    {
                        // Fallback that treats Code as a barcode from the barcode map. There is no
                        // ORDER BY or LIMIT, so with several matching rows QueryFirstOrDefault
                        // keeps whichever row the database returns first.
                        querySql = @"
                                                    SELECT
	                                                    sku.ItemMasterId AS ItemMasterId,
	                                                    sku.Code AS ItemMasterCode,
	                                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                                    uom.ItemUomId AS ItemUomId,
	                                                    uom.Code AS ItemUomCode
                                                    FROM a_sku_barcode_map barcode
                                                    INNER JOIN a_item_master sku
	                                                    ON barcode.ItemMasterId = sku.ItemMasterId
                                                    INNER JOIN a_item_uom uom
	                                                    ON sku.ItemMasterId = uom.ItemMasterId
                                                    LEFT JOIN a_item_color color
	                                                    ON sku.ItemColorId = color.ItemColorId
                                                    LEFT JOIN a_item_size size
	                                                    ON sku.ItemSizeId = size.ItemSizeId
                                                    WHERE barcode.Barcode = @Barcode AND sku.IsActive AND uom.IsActive AND uom.IsBase
                        ";
                        resp.Detail = await connection.QueryFirstOrDefaultAsync<JsonSkuQuery>(querySql, new { Barcode = Code }).ConfigureAwait(false);

                        if (resp.Detail != null)
                        {
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            // The same message covers an unknown code and a code whose SKU or base
                            // UOM is inactive.
                            resp.Message = Code + " is inactive or does not exist in the system";
                        }
                    }

                    // The brand check runs only once a SKU has resolved. It can turn an earlier
                    // Success of true into false, and callers opt out by passing CheckBrand=false.
                    if (CheckBrand && resp.Detail != null)
                    {
                        // Succeeds when the SKU's brand has an active mapping to the given
                        // warehouse.
                        querySql = @"
                                                    SELECT
	                                                    sku.ItemMasterId
                                                    FROM a_item_master sku
                                                    INNER JOIN a_warehouse_brand_map map
	                                                    ON sku.ItemBrandId = map.ItemBrandId
                                                    WHERE sku.ItemMasterId = @ItemMaster AND map.WarehouseId = @Warehouse AND map.IsActive
                        ";
                        // Only whether any row exists matters; the returned IDs are not used.
                        var skuResultSet = await connection.QueryAsync<ulong>(querySql, new { ItemMaster = resp.Detail.ItemMasterId, Warehouse = WarehouseId }).ConfigureAwait(false);
                        if (skuResultSet.Any())
                        {
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Brand of " + Code + " is not assigned to the selected location";
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Unauthorized";
            }

            // The same response shape is returned on every path, with Detail left null on failures
            // before the brand check.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Query SKU Serial(s)
        /// </summary>
        /// <param name="WarehouseId">Warehouse ID</param>
        /// <param name="Code">SKU / UPC Code</param>
        /// <returns>Json Data Set</returns>
        [Authorize]
        [Route("QuerySkuSerialsByCode")]
        [HttpGet]
        public async System.Threading.Tasks.Task<JsonResult> QuerySkuSerialsByCode(int WarehouseId, string Code)
        {
            // The AddRange calls below rely on Details already being an empty list when the
            // response is created.
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.READ.ToString(), ControllerType.DATA.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Unlike the detail query, this has no LIMIT, so every active base UOM row of
                    // the SKU is added to Details.
                    string masterSql = @"
                                            SELECT
                                                sku.ItemMasterId AS ItemMasterId,
                                                sku.Code AS ItemMasterCode,
                                                CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                                uom.ItemUomId AS ItemUomId,
                                                uom.Code AS ItemUomCode
                                            FROM a_item_master sku
                                            INNER JOIN a_item_uom uom
	                                            ON sku.ItemMasterId = uom.ItemMasterId
                                            LEFT JOIN a_item_color color
	                                            ON sku.ItemColorId = color.ItemColorId
                                            LEFT JOIN a_item_size size
	                                            ON sku.ItemSizeId = size.ItemSizeId
                                            WHERE sku.Code = @ItemMasterCode AND sku.IsActive
                                                AND uom.IsActive AND uom.IsBase
                    ";
                    resp.Details.AddRange(await connection.QueryAsync<JsonSKU>(masterSql, new { ItemMasterCode = Code }).ConfigureAwait(false));

                    string serialSql;
                    // Serials are looked up only when the code matched an item master; otherwise
                    // the barcode map is tried.
                    if (resp.Details.Any())
                    {
                        // Serials are scoped to the warehouse by walking bin to zone, and serial
                        // activity is not filtered here.
                        serialSql = @"
                                                    SELECT
                                                        iserial.ItemSerialId AS ItemSerialId,
                                                        iserial.Serial AS Serial,
                                                        iserial.EncodedEPC AS EPC
                                                    FROM a_item_serial iserial
                                                    INNER JOIN a_bin bin
	                                                    ON iserial.BinId = bin.BinId
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE iserial.ItemMasterId = @ItemMaster
                                                        AND zone.WarehouseId = @Warehouse
                        ";
                        // Only the first detail receives serials, and it relies on OrderSerialList
                        // already being a list.
                        var orderSerialList = resp.Details.FirstOrDefault().OrderSerialList;
                        orderSerialList.AddRange(await connection.QueryAsync<JsonOrderSerial>(serialSql, new { ItemMaster = resp.Details.FirstOrDefault().ItemMasterId, Warehouse = WarehouseId }).ConfigureAwait(false));

                        // PendingQty is the number of serials found in the warehouse, so three
                        // matching serials give PendingQty 3.
                        resp.Details.FirstOrDefault().PendingQty = (uint)resp.Details.FirstOrDefault().OrderSerialList.Count;
                        resp.Success = true;
                    }
                    else
                    {
                        // Barcode fallback using the same active SKU and base UOM rules as the
                        // code lookup.
                        string skuSql = @"
                                                    SELECT
                                                        sku.ItemMasterId AS ItemMasterId,
                                                        sku.Code AS ItemMasterCode,
                                                        CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                                        uom.ItemUomId AS ItemUomId,
                                                        uom.Code AS ItemUomCode
                                                    FROM a_sku_barcode_map barcode
                                                    INNER JOIN a_item_master sku
                                                        ON barcode.ItemMasterId = sku.ItemMasterId
                                                    INNER JOIN a_item_uom uom
	                                                    ON sku.ItemMasterId = uom.ItemMasterId
                                                    LEFT JOIN a_item_color color
	                                                    ON sku.ItemColorId = color.ItemColorId
                                                    LEFT JOIN a_item_size size
	                                                    ON sku.ItemSizeId = size.ItemSizeId
                                                    WHERE barcode.Barcode = @Barcode AND sku.IsActive
                                                        AND uom.IsActive AND uom.IsBase
                        ";
                        // Details is still empty here, so it holds only the barcode matches.
                        resp.Details.AddRange(await connection.QueryAsync<JsonSKU>(skuSql, new { Barcode = Code }).ConfigureAwait(false));

                        if (resp.Details.Any())
                        {
                            serialSql = @"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            iserial.Serial AS Serial,
                                                            iserial.EncodedEPC AS EPC
                                                        FROM a_item_serial iserial
                                                        INNER JOIN a_bin bin
	                                                        ON iserial.BinId = bin.BinId
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE iserial.ItemMasterId = @ItemMaster
                                                            AND zone.WarehouseId = @Warehouse
                            ";
                            var orderSerialList = resp.Details.FirstOrDefault().OrderSerialList;
                            // Same serial load as the code branch, again only into the first
                            // detail.
                            orderSerialList.AddRange(await connection.QueryAsync<JsonOrderSerial>(serialSql, new { ItemMaster = resp.Details.FirstOrDefault().ItemMasterId, Warehouse = WarehouseId }).ConfigureAwait(false));

                            // Zero serials in the warehouse still gives Success true with
                            // PendingQty 0.
                            resp.Details.FirstOrDefault().PendingQty = (uint)resp.Details.FirstOrDefault().OrderSerialList.Count;
                            resp.Success = true;
                        }
                        else
                        {
                            // Reached only when neither the code nor the barcode resolved to an
                            // active SKU.
                            resp.Success = false;
                            resp.Message = Code + " is inactive or does not exist in the system";
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Unauthorized";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Check EPC Write Off Status
        /// </summary>
        /// <param name="EpcList">EPC Code List</param>
        /// <returns>Json Data Set</returns>
        [Authorize]
        [Route("CheckEpcWriteOffStatus")]
        [HttpGet]
        public async System.Threading.Tasks.Task<JsonResult> CheckEpcWriteOffStatus(List<string> EpcList)
        {
            // Details is replaced wholesale below rather than appended to.
            JsonSkuResponse resp = new JsonSkuResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.READ.ToString(), ControllerType.DATA.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Dapper expands IN @EPC into one parameter per list item. Each active serial
                    // with a matching EPC yields a row, and the LEFT joins to adjustments give one
                    // row per linked adjustment. The computed IsActive is true if the adjustment
                    // is active or not cancelled, the adjustment serial is active, or the serial
                    // is written off. With no adjustment row, the adjustment terms are NULL, so
                    // the value is true only when IsWriteOff is set. Remark carries the SKU code
                    // and Remark2 the adjustment reference.
                    string serialSql = @"
                                        SELECT
	                                        sku.ItemMasterId AS ItemMasterId, 
	                                        sku.Code AS ItemMasterCode, 
	                                        CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                        uom.ItemUomId AS ItemUomId, 
	                                        uom.Code AS ItemUomCode,
	                                        iserial.ItemSerialId AS ItemSerialId,
	                                        iserial.Serial AS Serial,
	                                        iserial.EncodedEPC AS EPC,
	                                        iserial.Qty AS BaseQty,
	                                        sku.Code AS Remark,
	                                        true AS IsScan,
	                                        (adj.IsActive OR NOT adj.IsCancelled OR aserial.IsActive OR iserial.IsWriteOff) AS IsActive,
                                            adj.RefNo AS Remark2,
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
                                        LEFT JOIN a_adjustment_serial aserial 
                                            ON iserial.ItemSerialId = aserial.ItemSerialId
                                        LEFT JOIN a_adjustment adj 
                                            ON aserial.AdjustmentId = adj.AdjustmentId
                                        INNER JOIN a_bin bin
	                                        ON iserial.BinId = bin.BinId
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        WHERE iserial.EncodedEPC IN @EPC AND iserial.IsActive
                    ";

                    // Dapper splits each row at the ItemSerialId column: earlier columns fill
                    // JsonSKU and the rest fill JsonOrderSerial, so each row becomes a SKU holding
                    // a one-element serial list.
                    resp.Details = (await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(serialSql,
                        (orderDetail, orderSerial) =>
                        {
                            orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                            orderDetail.OrderSerialList.Add(orderSerial);

                            return orderDetail;
                        }, new { EPC = EpcList }, splitOn: "ItemSerialId")
                        .ConfigureAwait(false))
                        .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                        .Select(detailGroup =>
                        {
                            // The first row's SKU object is kept, so its per-row fields such as
                            // WarehouseId and Remark2 describe the whole group.
                            var orderDetail = detailGroup.First();

                            // Single() holds because the mapping step gives every row's list
                            // exactly one serial.
                            orderDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                            return orderDetail;
                        }).ToList();

                    // Success is true even when no EPC matched, in which case Details is an empty
                    // list.
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Unauthorized";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Get Warehouse Brand
        /// </summary>
        /// <param name="WarehouseId">Warehouse ID</param>
        /// <returns>Json Format Message</returns>
        [Authorize]
        [Route("GetWarehouseBrand")]
        [HttpGet]
        public async System.Threading.Tasks.Task<JsonResult> GetWarehouseBrand(int WarehouseId)
        {
            // Success is set once the query completes, whatever the list holds.
            JsonWarehouseBrandResponse resp = new JsonWarehouseBrandResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Returns the IDs of the brands actively mapped to the warehouse, and an empty
                // list when none are.
                string querySql = "SELECT ItemBrandId FROM a_warehouse_brand_map WHERE WarehouseId = @Warehouse AND IsActive";
                resp.BrandIdList = (await connection.QueryAsync<int>(querySql, new { Warehouse = WarehouseId }).ConfigureAwait(false)).ToList();

                resp.Success = true;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Log invalid scanned serials
        /// </summary>
        /// <param name="requestBody">Serial Posting Body</param>
        /// <returns>Json Format Message</returns>
        [Authorize]
        [Route("PostInvalidScan")]
        [HttpPost]
        public async System.Threading.Tasks.Task<JsonResult> PostInvalidScan(JsonSerialAdjustPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();

            // Async flow lets the ambient transaction follow the awaits, so the connection opened
            // inside it enlists in the same transaction.
            using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Declares SystemLayoutId as the identity column, so the bulk insert leaves it
                    // to the database to assign.
                    using (var context = new DapperPlusContext(connection))
                    {
                        context.Entity<a_system_layout>().Identity(x => x.SystemLayoutId);

                        // A company id that is zero or negative is replaced by 1 in every inserted
                        // row.
                        var companyId = _userService.GetUserCompanyId();
                        var invalidScanList = new List<a_system_layout>();

                        foreach (var epcDetail in requestBody.EpcDetails)
                        {
                            // Each scanned string becomes one row in a_system_layout: the EPC in
                            // Name, the warehouse in IntValue and the server's local time in
                            // DateTimeValue.
                            var invalidScan = new a_system_layout
                            {
                                CompanyId = companyId > 0 ? companyId : 1,
                                Name = epcDetail,
                                IntValue = requestBody.WarehouseId,
                                DateTimeValue = DateTime.Now
                            };

                            invalidScanList.Add(invalidScan);
                        }

                        // All rows go in with a single bulk insert call; an empty EpcDetails list
                        // yields an empty insert list.
                        await context.BulkActionAsync(action => action.BulkInsert(invalidScanList)).ConfigureAwait(false);
                    }
                }
                // Complete must run before the scope is disposed. If the insert throws, this line
                // is skipped, the work rolls back and no response is built.
                scope.Complete();
                resp.Success = true;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Queue Api Posting
        /// </summary>
        /// <param name="requestBody">Queue Api Posting Body</param>
        /// <returns>Json Format Message</returns>
        [Authorize]
        [Route("EnqueueApi")]
        [HttpPost]
        public async System.Threading.Tasks.Task<JsonResult> EnqueueApi(JsonQueueApiPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();

            // The check uses the READ action like the lookups, and a failure returns at once
            // before any transaction is opened.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.READ.ToString(), ControllerType.DATA.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Unauthorized";
                return new JsonResult(resp);
            }

            // The insert enlists in this scope and only persists if Complete is reached.
            using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Adds one queue row per call, holding the posting's name, path, method and
                    // data payload.
                    string sql = "INSERT INTO a_api_queue (Name, Path, Method, Data, CreatedBy, CreatedDate) VALUES (@Name, @Path, @Method, @Data, @CreatedBy, @CreatedDate)";
                    // CreatedBy comes from the request body's UserId, not from the authenticated
                    // user, and CreatedDate is the server's local time.
                    int rowsAdded = await connection.ExecuteAsync(sql, new { Name = requestBody.PostingName, Path = requestBody.PostingPath, Method = requestBody.PostingMethod, Data = requestBody.Data, CreatedBy = requestBody.UserId, CreatedDate = DateTime.Now }).ConfigureAwait(false);
                }
                // Any exception from the insert skips Complete, so the row rolls back and the
                // exception leaves the method.
                scope.Complete();
                resp.Success = true;
            }

            return new JsonResult(resp);
        }
    }
}
