/*
 * Serves the sync endpoints that clients use to pull reference data (item masters, SKU barcode
 * maps, item serials, transfer and adjustment types, record counts) and one POST endpoint that
 * stores device error logs. Every action starts the same way: it builds a LogHelper holding the
 * controller name, client IP, username and action name, then calls AclHelper.hasApiAccess with a
 * Read action on the Sync controller. When access is refused, the action returns "Not
 * authenticated!" and writes a log entry only if the user's company has EnableDebugMode set. Most
 * actions then run Dapper queries over the connection of a new CyrivelDataEntities, and several of
 * them first turn the working warehouse into a list of brands that share the first letter of its
 * brand description. Full-sync actions return pages of up to 50000 rows ordered by id after
 * startId, while incremental ones return rows newer than syncTime; some responses are
 * gzip-compressed and others are returned as plain JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using Cyrivel.Core.Helpers;
using System.Data.Entity;
using Cyrivel.Api.Services;
using Dapper;
using Z.Dapper.Plus;
using Cyrivel.Sync.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    /// <summary>
    /// The [controller] token resolves to "Sync", so every action is reached under
    /// api/v2/pelvilix/sync/{Route}, and IgnoreApi keeps the whole controller out of the generated
    /// API description.
    /// </summary>
    [Route("api/v2/pelvilix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Guid("FB246AFB-3817-4C64-B940-E5EA1A947178")]
    public class SyncController : ControllerBase
    {
        #region DI

        /// <summary>
        /// Only IUserService comes from dependency injection; LocalDataService is created here with
        /// new, so each request's controller instance gets its own instance of it rather than one
        /// from the container.
        /// </summary>
        public SyncController(IUserService userService)
        {
            _userService = userService;
            _localDataService = new LocalDataService();
        }

        #endregion
        #region Local Variables

        /// <summary>
        /// Supplies the caller's username, company id and company settings, which every action
        /// reads for the access check, for the logger's Username and for the EnableDebugMode gate
        /// on error logging.
        /// </summary>
        private readonly IUserService _userService;
        private ILocalDataService _localDataService;

        #endregion
        #region APIs

        /// <summary>
        /// Tells the client whether any item master was created or updated after
        /// itemMasterSyncTime, reported through ItemMasterSuccess; for example, with a sync time of
        /// 10:00 and one item updated at 10:05, the query returns that row and the flag becomes
        /// true.
        /// </summary>
        [HttpGet]
        [Route("GetLatestUpdateTime")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> GetLatestUpdateTime(DateTime itemMasterSyncTime)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            var response = new JsonDefaultResponse();
            // Built before the access check so that the failure branch can log with the same
            // controller, IP, user and action context; ClientIP is the remote address rendered as
            // text.
            var Logger = new LogHelper 
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(GetLatestUpdateTime)
            };
            // Both the row query and the flag are reached only when this check passes; the
            // arguments are the username, the company id, the Read action name, the Sync
            // controller name and the client IP.
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Sync.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The connection comes from a fresh EF context and is disposed by the using block;
                // Dapper opens a closed connection for each Query call and closes it again
                // afterwards.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // When the client omits the query parameter, model binding leaves
                    // default(DateTime), which equals DateTime.MinValue, so no query runs and
                    // ItemMasterSuccess keeps whatever default the response type gives it.
                    if (itemMasterSyncTime != DateTime.MinValue)
                    {
                        // Both comparisons are strict, so an item whose CreatedDate or UpdatedDate
                        // equals the sync time exactly is not counted; either date being newer is
                        // enough to include the row.
                        var updatedItemMasters = connection.Query<a_item_master>("select * from a_item_master where UpdatedDate > @SyncTime or CreatedDate > @SyncTime", new { SyncTime = itemMasterSyncTime }).ToList();
                        // The flag is set only when at least one changed item master came back; an
                        // empty result leaves it untouched.
                        if(updatedItemMasters != null && updatedItemMasters.Count > 0)
                            response.ItemMasterSuccess = true;
                    }
                }
            }
            else
            {
                response.Success = false;
                response.Message = "Not authenticated!";
                // A refused call is logged only when the caller's company has debug mode enabled,
                // so with debug mode off, failures leave no trace in this log.
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + response.Message + "]");
            }
            // Unlike the paged sync endpoints, this response is returned as plain JSON without
            // GzipCompress.
            return new JsonResult(response);
        }

        /// <summary>
        /// Returns every item serial that belongs to the caller's company, with item, bin and
        /// warehouse codes flattened into each row, in one unpaged response with no time filter; it
        /// is the only action here that queries through LINQ to Entities instead of Dapper.
        /// </summary>
        [HttpGet]
        [Route("SyncAllSerials")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> SyncAllSerials()
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncAllSerials)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Sync.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Timing starts just before the query, and the markers "A" and "B" bracket it;
                    // these entries, and the elapsed-time entry below, are written on every
                    // successful call whether or not debug mode is on.
                    stopwatch.Start();
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "A");
                    // The company id is read into a local so the LINQ expression below compares
                    // against a plain captured value rather than a call on the user service inside
                    // the query.
                    int compId = this._userService.GetUserCompanyId();
                    // Company ownership is found by walking serial to bin, zone, warehouse, entity
                    // and entity group; the Select projection is translated into the SQL query, so
                    // only the listed columns are read from the database, and a serial is included
                    // only when that chain leads to the caller's CompanyId.
                    var serialLists = await db.a_item_serial.Where(serial => serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId == compId).Select(serial => new JsonItemSerialModel
                    {
                        ItemSerialId = serial.ItemSerialId,
                        ItemMasterId = serial.ItemMasterId,
                        ItemMasterCode = serial.a_item_master.Code,
                        BinId = serial.BinId,
                        BinCode = serial.a_bin.Code,
                        WarehouseCode = serial.a_bin.a_zone.a_warehouse.Code,
                        WarehouseId = serial.a_bin.a_zone.a_warehouse.WarehouseId,
                        Batch = serial.Batch,
                        Serial = serial.Serial,
                        EncodedEpc = serial.EncodedEPC,
                        RegradedSerial = serial.RegradedSerialNo,
                        RegradedItemMasterId = serial.RegradedItemMasterId,
                        ItemUomId = serial.ItemUomId,
                        Packages = serial.Packages,
                        Qty = serial.Qty,
                        Weight = serial.Weight,
                        Remark = serial.Remark,
                        IsPallet = serial.IsPallet,
                        HasChild = serial.HasChild,
                        OriginalSerialId = serial.OriginSerialId,
                        ParentSerialId = serial.ParentSerialId,
                        PrintedCount = serial.PrintedCount,
                        SplitCount = serial.SplitCount,
                        IsActive = serial.IsActive,

                        CreatedBy = serial.CreatedBy,
                        CreatedDate = serial.CreatedDate,
                        ReceivedBy = serial.ReceivedBy,
                        ReceivedDate = serial.ReceivedDate,
                        RegradedDate = serial.RegradedDate,
                        RegradedBy = serial.RegradedBy,

                        IsReceived = serial.IsReceived,
                        IsQC = serial.IsQC,
                        IsReserved = serial.IsReserved,
                        IsPicked = serial.IsPicked,
                        IsIssued = serial.IsIssued,
                        IsTransferTransit = serial.IsTransferTransit,
                        IsMissing = serial.IsMissing,
                        IsDisposalTransit = serial.IsDisposalTransit,
                        IsDisposed = serial.IsDisposed,
                        IsWriteOff = serial.IsWriteOff,
                        IsWriteOffTransit = serial.IsWriteOffTransit,
                        IsLoanTransit = serial.IsLoanTransit
                    }).ToListAsync();
                    // ToListAsync returns an empty list rather than null when nothing matches, so
                    // a company with no serials still takes this branch and reports success with a
                    // count of 0.
                    if (serialLists != null)
                    {
                        Logger.Log(this._userService.GetUserCompanyId(), "Sync", "B");
                        resp.Serials = serialLists;
                        resp.Success = true;
                        stopwatch.Stop();
                        // Writes the elapsed TimeSpan and the row count as one entry; for example,
                        // 2.5 seconds and 1200 serials produce "Elapsed: [00:00:02.5000000|1200]".
                        Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Elapsed: [" + stopwatch.Elapsed.ToString() + 
                            "|" + resp.Serials.Count.ToString() + "]");
                        // The serial list is returned uncompressed even though it can hold every
                        // serial of the company.
                        return new JsonResult(resp);
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found";
                        if (this._userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns SKU barcode mapping rows for every brand that shares the first letter of the
        /// working warehouse's brand; in full-sync mode it pages by SkuBarcodeMapId after startId,
        /// and otherwise it returns the mappings created after syncTime.
        /// </summary>
        [HttpGet]
        [Route("SyncSkuBarcode")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> SyncSkuBarcode(DateTime? syncTime, int startId, bool fullSync, int workingLocId)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            var resp = new JsonSyncResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncSkuBarcode)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Sync.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    //get brand of this warehouse
                    var warehouseId = workingLocId;
                    // The inner join means that a warehouse with no brand, or with an ItemBrandId
                    // that matches no brand row, yields no row at all, which is reported below as
                    // "Warehouse brand not found".
                    var warehouseSql = "SELECT \r\n" +
                        "                                                            wh.WarehouseId, brand.ItemBrandId, brand.Description\r\n" +
                        "                                                        FROM\r\n" +
                        "                                                            a_warehouse wh\r\n" +
                        "                                                                INNER JOIN\r\n" +
                        "                                                            a_item_brand brand ON brand.ItemBrandId = wh.ItemBrandId\r\n" +
                        "                                                        WHERE\r\n" +
                        "                                                            wh.WarehouseId = @WarehouseId";
                    // The splitOn column divides each row: WarehouseId goes to a_warehouse, and
                    // ItemBrandId and Description go to a_item_brand, which the lambda then
                    // attaches to the warehouse so the brand description can be read below.
                    var warehouse = connection.Query<a_warehouse, a_item_brand, a_warehouse>(warehouseSql, (wh ,brand) =>
                    {
                        wh.a_item_brand = new a_item_brand();
                        wh.a_item_brand = brand;
                        return wh;
                    }, 
                    new 
                    { 
                        WarehouseId = warehouseId
                    }, 
                    splitOn: "ItemBrandId").FirstOrDefault();
                    // FirstOrDefault gives null when workingLocId matches no branded warehouse;
                    // the early return is compressed like the normal path, so the client can
                    // decode both in the same way.
                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse brand not found";
                        return new JsonResult(resp.GzipCompress());
                    }

                    // Builds a LIKE prefix pattern from the first character of the brand
                    // description; a brand described as "Alpha" gives "A%", which then matches
                    // every brand whose description starts with A. An empty description makes
                    // Substring(0, 1) throw ArgumentOutOfRangeException, and a null one throws
                    // NullReferenceException.
                    var brandCode = warehouse.a_item_brand.Description.Substring(0, 1) + "%";

                    // Collects the ids of all matching brands, which includes the warehouse's own
                    // brand because its description starts with that same character; Dapper
                    // expands the list into separate parameters wherever the queries use IN
                    // @brand_list.
                    var brandList = connection.Query<a_item_brand>("SELECT \r\n                                                    ItemBrandId\r\n                                                FROM\r\n                                                    a_item_brand\r\n                                                WHERE\r\n                                                    Description LIKE @brand_char", new { brand_char = brandCode })
                        .Select(s => s.ItemBrandId).ToList();
                    // A full sync returns at most 50000 rows with an id above startId, in
                    // ascending id order; for example, startId 0 returns ids up to the 50000th
                    // match, the client then passes the largest id it received as the next
                    // startId, and a batch smaller than 50000 means it has reached the end.
                    if(fullSync)
                    {
                        // Dapper fills JsonSyncItemMaster by matching column names to property
                        // names, so every alias here must match a property exactly; a column that
                        // has no matching property is silently dropped and that property keeps its
                        // default.
                        resp.ItemLists = connection.Query<JsonSyncItemMaster>("SELECT \r\n                                                    map.SkuBarcodeMapId AS SkuBarocdeMapId,\r\n                                                    map.ItemMasterId AS ItemMasterId,\r\n                                                    map.Barcode AS Barcode\r\n                                                FROM\r\n                                                    a_sku_barcode_map map\r\n                                                        INNER JOIN\r\n                                                    a_item_master sku ON sku.ItemMasterId = map.ItemMasterId\r\n                                                WHERE\r\n                                                    sku.ItemBrandId IN @brand_list\r\n                                                        AND SkuBarcodeMapId > @StartId\r\n                                                ORDER BY SkuBarcodeMapId\r\n                                                LIMIT 50000", new { brand_list = brandList, StartId = startId}).ToList();
                    }
                    else
                    {
                        // The incremental query looks only at CreatedDate and has no LIMIT, so
                        // changes to existing mappings do not appear in it; a null syncTime makes
                        // the comparison with NULL unknown for every row, which returns an empty
                        // list.
                        resp.ItemLists = connection.Query<JsonSyncItemMaster>("SELECT \r\n                                                        map.SkuBarcodeMapId AS SkuBarocdeMapId,\r\n                                                        map.ItemMasterId,\r\n                                                        map.Barcode\r\n                                                    FROM\r\n                                                        a_sku_barcode_map map\r\n                                                            INNER JOIN\r\n                                                        a_item_master sku ON sku.ItemMasterId = map.ItemMasterId\r\n                                                    WHERE\r\n                                                        sku.ItemBrandId IN @brand_list\r\n                                                            AND map.CreatedDate > @SyncTime", new { brand_list = brandList, SyncTime = syncTime }).ToList();
                    }
                    // Success is set even when no rows came back, so an empty ItemLists means that
                    // nothing changed and does not signal an error.
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            // The response is compressed before it is wrapped, so the client has to decompress
            // both the success and the "Not authenticated!" paths.
            return new JsonResult(resp.GzipCompress());
        }

        /// <summary>
        /// Returns active item masters (id, description, code, RFID tracking flag, active flag and
        /// FA flag) for all brands that share the first letter of the working warehouse's brand,
        /// using the same brand lookup and the same startId/syncTime modes as SyncSkuBarcode.
        /// </summary>
        [HttpGet]
        [Route("SyncItemMaster")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> SyncItemMaster(DateTime? syncTime, int startId, bool fullSync, int workingLocId)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            var resp = new JsonSyncResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncItemMaster)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Sync.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    //get brand of this warehouse
                    var warehouseId = workingLocId;
                    // Uses the same warehouse-to-brand join as the barcode sync; a warehouse
                    // without a matching brand row ends the call with "Warehouse brand not found".
                    var warehouseSql = "SELECT \r\n" +
                        "                                                            wh.WarehouseId, brand.ItemBrandId, brand.Description\r\n" +
                        "                                                        FROM\r\n" +
                        "                                                            a_warehouse wh\r\n" +
                        "                                                                INNER JOIN\r\n" +
                        "                                                            a_item_brand brand ON brand.ItemBrandId = wh.ItemBrandId\r\n" +
                        "                                                        WHERE\r\n" +
                        "                                                            wh.WarehouseId = @WarehouseId";
                    // Splits each row at ItemBrandId, exactly as in SyncSkuBarcode, so the
                    // returned warehouse carries its brand and description.
                    var warehouse = connection.Query<a_warehouse, a_item_brand, a_warehouse>(warehouseSql, (wh ,brand) =>
                    {
                        wh.a_item_brand = new a_item_brand();
                        wh.a_item_brand = brand;
                        return wh;
                    }, 
                    new 
                    { 
                        WarehouseId = warehouseId
                    }, 
                    splitOn: "ItemBrandId").FirstOrDefault();
                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse brand not found";
                        return new JsonResult(resp.GzipCompress());
                    }

                    // Takes the first letter of the brand description plus "%" as the LIKE
                    // pattern; an empty or null description throws here before any item query
                    // runs.
                    var brandCode = warehouse.a_item_brand.Description.Substring(0, 1) + "%";
                    var brandList = connection.Query<a_item_brand>("SELECT \r\n                                                    ItemBrandId\r\n                                                FROM\r\n                                                    a_item_brand\r\n                                                WHERE\r\n                                                    Description LIKE @brand_char", new { brand_char = brandCode })
                        .Select(s => s.ItemBrandId).ToList();
                    // Full sync pages through active item masters by ItemMasterId after startId,
                    // at most 50000 per call, in ascending id order so that the last id of one
                    // batch can serve as the next startId.
                    if(fullSync)
                    {
                        resp.ItemLists = connection.Query<JsonSyncItemMaster>("SELECT \r\n                                                    ItemMasterId,\r\n                                                    Description,\r\n                                                    Code AS ItemMasterCode,\r\n                                                    TrackByRFID AS IsRfid,\r\n                                                    IsActive,\r\n                                                    isFA AS IsFA\r\n                                                FROM\r\n                                                    a_item_master\r\n                                                WHERE\r\n                                                    IsActive AND ItemBrandId IN @brand_list\r\n                                                        AND ItemMasterId > @StartId\r\n                                                ORDER BY ItemMasterId\r\n                                                LIMIT 50000", new { brand_list = brandList, StartId = startId}).ToList();
                    }
                    else
                    {
                        // The incremental query keeps the IsActive filter, so an item that was
                        // deactivated after the last sync is missing from the result rather than
                        // returned with IsActive false; here an update counts as well as a
                        // creation, unlike in the barcode sync.
                        resp.ItemLists = connection.Query<JsonSyncItemMaster>("SELECT \r\n                                                    ItemMasterId,\r\n                                                    Description,\r\n                                                    Code AS ItemMasterCode,\r\n                                                    TrackByRFID AS IsRfid,\r\n                                                    IsActive,\r\n                                                    isFA AS IsFA\r\n                                                FROM\r\n                                                    a_item_master\r\n                                                WHERE\r\n                                                    IsActive AND ItemBrandId IN @brand_list\r\n                                                        AND (UpdatedDate > @SyncTime\r\n                                                        OR CreatedDate > @SyncTime)", new { brand_list = brandList, SyncTime = syncTime }).ToList();
                    }
                    // Set whether or not rows came back; an empty list after a successful lookup
                    // means there was nothing new.
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            // The compressed payload is returned for both the authorised and the refused path.
            return new JsonResult(resp.GzipCompress());
        }

        /// <summary>
        /// Returns serials stored in the bins of one warehouse id, with no brand scoping; the
        /// fields are EPC, item, serial id, issued flag, warehouse, unit of measure and
        /// sub-warehouse. startId is a long, because serial ids are paged as 64-bit values here.
        /// </summary>
        [HttpGet]
        [Route("SyncItemSerialPelvilix")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> SyncItemSerialPelvilix(DateTime? syncTime, long startId, bool fullSync, int workingLocId)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            var resp = new JsonSyncSerialPelvilixResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncItemSerialPelvilix)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Sync.ToString(),
                this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    string sql = null;
                    // Full sync limits rows to ReservedFlag and IsActive serials in the warehouse
                    // and pages by ItemSerialId after startId, returning up to 50000 rows per
                    // call.
                    if(fullSync)
                    {
                        sql = "SELECT \r\n" +
                                "                                    itemserial.EncodedEPC,\r\n" +
                                "                                    itemserial.ItemMasterId,\r\n" +
                                "                                    itemserial.ItemSerialId,\r\n" +
                                "                                    itemserial.IsIssued,\r\n" +
                                "                                    zone.WarehouseId,\r\n" +
                                "                                    itemserial.ItemUomId,\r\n" +
                                "                                    itemserial.SubWarehouseId\r\n" +
                                "                                FROM\r\n" +
                                "                                    a_item_serial itemserial\r\n" +
                                "                                        INNER JOIN\r\n" +
                                "                                    a_bin bin ON itemserial.BinId = bin.BinId\r\n" +
                                "                                        INNER JOIN\r\n" +
                                "                                    a_zone zone ON bin.ZoneId = zone.ZoneId\r\n" +
                                "                                WHERE\r\n" +
                                "                                    zone.WarehouseId = @WarehouseId\r\n" +
                                "                                        AND ReservedFlag\r\n" +
                                "                                        AND itemserial.IsActive\r\n" +
                                "                                        AND ItemSerialId > @StartId\r\n" +
                                "                                ORDER BY ItemSerialId\r\n" +
                                "                                LIMIT 50000";
                        // workingLocId is not checked against any warehouse table, so an unknown
                        // id simply yields an empty list that still reports success.
                        resp.SerialLists = connection.Query<JsonSyncItemSerialPelvilix>(sql, new { WarehouseId = workingLocId, StartId = startId }).ToList();
                    }
                    else
                    {
                        // The incremental filter differs from the full one: it requires a Serial
                        // at least 24 characters long in place of ReservedFlag, and it takes rows
                        // whose received, created or updated time is after syncTime, with no
                        // LIMIT. As a result, the two modes can return different sets of serials
                        // for the same warehouse.
                        sql = "SELECT \r\n" +
                                "                                    itemserial.EncodedEPC,\r\n" +
                                "                                    itemserial.ItemMasterId,\r\n" +
                                "                                    itemserial.ItemSerialId,\r\n" +
                                "                                    itemserial.IsIssued,\r\n" +
                                "                                    zone.WarehouseId,\r\n" +
                                "                                    itemserial.ItemUomId,\r\n" +
                                "                                    itemserial.SubWarehouseId\r\n" +
                                "                                FROM\r\n" +
                                "                                    a_item_serial itemserial\r\n" +
                                "                                        INNER JOIN\r\n" +
                                "                                    a_bin bin ON itemserial.BinId = bin.BinId\r\n" +
                                "                                        INNER JOIN\r\n" +
                                "                                    a_zone zone ON bin.ZoneId = zone.ZoneId\r\n" +
                                "                                WHERE\r\n" +
                                "                                    zone.WarehouseId = @WarehouseId\r\n" +
                                "                                        AND LENGTH(itemserial.Serial) >= 24\r\n" +
                                "                                        AND itemserial.IsActive\r\n" +
                                "                                        AND (itemserial.ReceivedDate > @SyncTime\r\n" +
                                "                                        OR itemserial.CreatedDate > @SyncTime\r\n" +
                                "                                        OR itemserial.UpdatedDate > @SyncTime)";
                        // A null syncTime makes all three date comparisons unknown, so an
                        // incremental call without a time returns no serials.
                        resp.SerialLists = connection.Query<JsonSyncItemSerialPelvilix>(sql, new { WarehouseId = workingLocId, SyncTime = syncTime }).ToList();
                    }
                    // Reports success regardless of the row count.
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            return new JsonResult(resp.GzipCompress());
        }

        /// <summary>
        /// Returns every row of a_transfer_type, without filtering by company, mapped to JsonType
        /// with the TransferType column as TypeId.
        /// </summary>
        [HttpGet]
        [Route("SyncTransferTypes")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> SyncTransferTypes()
        {
            var resp = new JsonTypeResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncTransferTypes)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Sync.ToString(),
                this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    var types = connection.Query<a_transfer_type>("select * from a_transfer_type").ToList();
                    // An empty table gives Success false with a message; in that case control
                    // falls through to the final return, which is also compressed.
                    if (types != null && types.Count > 0)
                    {
                        resp.Types = types.Select(sl => new JsonType
                        {
                            TypeId = sl.TransferType,
                            Code = sl.Code,
                            Description = sl.Description,
                            IsActive = sl.IsActive
                        }).ToList();
                        resp.Success = true;
                        // The found case returns early so that the shared return at the bottom
                        // serves only the not-found and refused paths.
                        return new JsonResult(resp.GzipCompress());
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Transfer types not found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            return new JsonResult(resp.GzipCompress());
        }

        /// <summary>
        /// Returns every row of a_adjustment_type, mapped to JsonType with AdjustmentTypeId as
        /// TypeId plus the direction flag IsAdjustIn and the ApprovalLevel.
        /// </summary>
        [HttpGet]
        [Route("SyncAdjustmentTypes")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> SyncAdjustmentTypes()
        {
            var resp = new JsonTypeResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncAdjustmentTypes)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Sync.ToString(),
                this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    var types = connection.Query<a_adjustment_type>("select * from a_adjustment_type").ToList();
                    // When no adjustment types exist, Success is false and the method falls
                    // through to the compressed return at the end.
                    if (types != null && types.Count > 0)
                    {
                        resp.Types = types.Select(sl => new JsonType
                        {
                            TypeId = sl.AdjustmentTypeId,
                            Code = sl.Code,
                            Description = sl.Description,
                            IsActive = sl.IsActive,
                            IsAdjustIn = sl.IsAdjustIn,
                            ApprovalLevel = sl.ApprovalLevel
                        }).ToList();
                        resp.Success = true;
                        // The success path returns here, so the final return only carries failure
                        // responses.
                        return new JsonResult(resp.GzipCompress());
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Transfer types not found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            return new JsonResult(resp.GzipCompress());
        }

        /// <summary>
        /// Returns full serial details for the warehouse whose Code equals the warehouse argument;
        /// it joins item master, bin, zone and warehouse, and optionally the unit of measure, and
        /// flattens them into JsonSyncItemSerial.
        /// </summary>
        [HttpGet]
        [Route("SyncItemSerialByWarehouse")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> SyncItemSerialByWarehouse(string warehouse, DateTime? syncTime, bool fullSync)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            var resp = new JsonSyncSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncItemSerialByWarehouse)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Sync.ToString(),
                this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Selects all columns of every joined table, and the column order of this
                    // result is what the multi-mapping split below depends on.
                    var query = "select * from a_item_serial itemserial ";
                    query += "inner join a_item_master master on itemserial.ItemMasterid = master.ItemMasterId ";
                    query += "inner join a_bin bin on itemserial.BinId = bin.BinId ";
                    query += "inner join a_zone zone on bin.ZoneId = zone.ZoneId ";
                    query += "inner join a_warehouse warehouse on zone.WarehouseId = warehouse.WarehouseId ";
                    // A left join, so serials without a unit of measure are still returned, with a
                    // null uom object in the mapping lambda.
                    query += "left join a_item_uom uom on itemserial.ItemUomId = uom.ItemUomId ";
                    // Incremental filtering applies only when fullSync is false and syncTime is
                    // given; fullSync false with no syncTime falls back to every serial in the
                    // warehouse.
                    if (!fullSync && syncTime != null)
                    {
                        // Only received and created times count here (UpdatedDate is not checked),
                        // and the parentheses keep the OR inside the warehouse condition.
                        query += "where warehouse.Code = @Warehouse AND (itemserial.ReceivedDate > @SyncTime"
                                            + " or itemserial.CreatedDate > @SyncTime)";
                    }
                    else
                    {
                        query += "where warehouse.Code = @Warehouse";
                    }

                    // Dapper cuts the select * row into six objects at the listed split columns,
                    // which must name the key column of each joined table in join order.
                    // a_item_serial also has ItemMasterId, BinId and ItemUomId columns, so
                    // changing the joins or the select list can move columns into the wrong
                    // object.
                    resp.SerialLists = connection.Query<a_item_serial, a_item_master, a_bin, a_zone, a_warehouse, a_item_uom, JsonSyncItemSerial>(query, (serial, master, bin, zone, warehouseRow, uom) =>
                    {
                        var jsonSerial = new JsonSyncItemSerial
                        {
                            ItemMasterId = master.ItemMasterId,
                            IsActive = serial.IsActive,
                            Batch = serial.Batch,
                            CreatedDate = serial.CreatedDate,
                            EncodedEPC = serial.EncodedEPC,
                            IsDisposed = serial.IsDisposed,
                            Serial = serial.Serial,
                            IsDisposeTransit = serial.IsDisposalTransit,
                            IsIssued = serial.IsIssued,
                            IsLoanTransit = serial.IsLoanTransit,
                            IsMissing = serial.IsMissing,
                            IsPicked = serial.IsPicked,
                            IsQCed = serial.IsQC,
                            IsReceived = serial.IsReceived,
                            IsReserved = serial.IsReserved,
                            IsWriteOffTransit = serial.IsWriteOffTransit,
                            IsWrittenOff = serial.IsWriteOff,
                            ItemSerialId = serial.ItemSerialId,
                            ItemMasterCode = master == null ? "" : master.Code,
                            Qty = serial.Qty,
                            ReceivedDate = serial.ReceivedDate,
                            Remarks = serial.Remark,
                            SupplierSerial = serial.SupplierSerial,
                            Weight = serial.Weight,
                            Uom = uom == null ? null : uom.Code,
                            DisplayQty = uom == null ? serial.Qty : serial.Qty / uom.Multiplier,
                            Description = master.Description,
                            Bin = bin.Code,
                            Warehouse = warehouseRow.Code,
                            Zone = zone.Code
                            
                        };
                        return jsonSerial;
                    }, new { Warehouse = warehouse, SyncTime = syncTime }, null, true, "ItemMasterId, BinId, ZoneId, WarehouseId, ItemUomId").ToList();
                    // Success is set only when rows came back; an empty result leaves Success at
                    // its default and no message, which is different from the barcode and item
                    // syncs.
                    if (resp.SerialLists != null && resp.SerialLists.Count > 0)
                    {
                        resp.Success = true;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            // This serial list is returned uncompressed, unlike SyncItemSerialPelvilix.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the same flattened serial rows as SyncItemSerialByWarehouse, but across all
        /// warehouses with no warehouse or company filter, optionally limited to serials received
        /// or created after syncTime.
        /// </summary>
        [HttpGet]
        [Route("SyncItemSerial")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> SyncItemSerial(DateTime? syncTime, bool fullSync)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            var resp = new JsonSyncSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncItemSerial)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Sync.ToString(),
                this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    var query = "select * from a_item_serial itemserial ";
                    query += "inner join a_item_master master on itemserial.ItemMasterid = master.ItemMasterId ";
                    query += "inner join a_bin bin on itemserial.BinId = bin.BinId ";
                    query += "inner join a_zone zone on bin.ZoneId = zone.ZoneId ";
                    query += "inner join a_warehouse warehouse on zone.WarehouseId = warehouse.WarehouseId ";
                    query += "left join a_item_uom uom on itemserial.ItemUomId = uom.ItemUomId ";
                    // With fullSync true, or with no syncTime, no where clause is added at all,
                    // and every serial that joins to an item master, bin, zone and warehouse is
                    // returned.
                    if (!fullSync && syncTime != null)
                    {
                        query += "where itemserial.ReceivedDate > @SyncTime or itemserial.CreatedDate > @SyncTime ";
                    }
                    // Uses the same six-way split as the per-warehouse query, so the joins must
                    // stay in the same order for the mapping to hold.
                    resp.SerialLists = connection.Query<a_item_serial, a_item_master, a_bin, a_zone, a_warehouse, a_item_uom, JsonSyncItemSerial>(query, (serial, master, bin, zone, warehouse, uom) =>
                    {
                        var jsonSerial = new JsonSyncItemSerial
                        {
                            ItemMasterId = master.ItemMasterId,
                            IsActive = serial.IsActive,
                            Batch = serial.Batch,
                            CreatedDate = serial.CreatedDate,
                            EncodedEPC = serial.EncodedEPC,
                            IsDisposed = serial.IsDisposed,
                            Serial = serial.Serial,
                            IsDisposeTransit = serial.IsDisposalTransit,
                            IsIssued = serial.IsIssued,
                            IsLoanTransit = serial.IsLoanTransit,
                            IsMissing = serial.IsMissing,
                            IsPicked = serial.IsPicked,
                            IsQCed = serial.IsQC,
                            IsReceived = serial.IsReceived,
                            IsReserved = serial.IsReserved,
                            IsWriteOffTransit = serial.IsWriteOffTransit,
                            IsWrittenOff = serial.IsWriteOff,
                            ItemSerialId = serial.ItemSerialId,
                            ItemMasterCode = master == null ? "" : master.Code,
                            Qty = serial.Qty,
                            ReceivedDate = serial.ReceivedDate,
                            Remarks = serial.Remark,
                            SupplierSerial = serial.SupplierSerial,
                            Weight = serial.Weight,
                            Uom = uom == null ? null : uom.Code,
                            DisplayQty = uom == null ? serial.Qty : serial.Qty / uom.Multiplier,
                            Description = master.Description,
                            Bin = bin.Code,
                            Warehouse = warehouse.Code,
                            Zone = zone.Code
                            
                        };
                        return jsonSerial;
                    }, new { SyncTime = syncTime }, null, true, "ItemMasterId, BinId, ZoneId, WarehouseId, ItemUomId").ToList();
                    // Success stays unset when nothing matches, so the client sees an empty list
                    // with no message.
                    if (resp.SerialLists != null && resp.SerialLists.Count > 0)
                    {
                        resp.Success = true;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns counts that match the row sets paged by the full-sync endpoints: barcode maps
        /// and active SKUs for the warehouse's first-letter brand group, reserved active serials in
        /// the warehouse, and the total numbers of transfer and adjustment types.
        /// </summary>
        [HttpGet]
        [Route("GetSyncSummary")]
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> GetSyncSummary(int workingLocId)
        {
            var resp = new JsonSyncSummary();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(GetSyncSummary)
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(),
                ActionType.Read.ToString(), ControllerType.Sync.ToString(),
                this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    //get brand of this warehouse
                    var warehouseId = workingLocId;
                    // Uses the same warehouse-to-brand lookup as the item and barcode syncs, so
                    // the counts cover the same brands as those endpoints.
                    var warehouseSql = "SELECT \r\n" +
                        "                                                            wh.WarehouseId, brand.ItemBrandId, brand.Description\r\n" +
                        "                                                        FROM\r\n" +
                        "                                                            a_warehouse wh\r\n" +
                        "                                                                INNER JOIN\r\n" +
                        "                                                            a_item_brand brand ON brand.ItemBrandId = wh.ItemBrandId\r\n" +
                        "                                                        WHERE\r\n" +
                        "                                                            wh.WarehouseId = @WarehouseId";
                    var warehouse = connection.Query<a_warehouse, a_item_brand, a_warehouse>(warehouseSql, (wh ,brand) =>
                    {
                        wh.a_item_brand = new a_item_brand();
                        wh.a_item_brand = brand;
                        return wh;
                    }, 
                    new 
                    { 
                        WarehouseId = warehouseId
                    }, 
                    splitOn: "ItemBrandId").FirstOrDefault();
                    // Here the failure is returned uncompressed, matching this action's normal
                    // response.
                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse brand not found";
                        return new JsonResult(resp);
                    }
                    
                    // The same first-letter LIKE pattern as in the sync endpoints; an empty brand
                    // description throws here as well.
                    var brandCode = warehouse.a_item_brand.Description.Substring(0, 1) + "%";
                    var brandList = connection.Query<a_item_brand>("SELECT \r\n                                                    ItemBrandId\r\n                                                FROM\r\n                                                    a_item_brand\r\n                                                WHERE\r\n                                                    Description LIKE @brand_char", new { brand_char = brandCode })
                        .Select(s => s.ItemBrandId).ToList();

                    // count(*) is read as long and FirstOrDefault takes its single row; the filter
                    // matches SyncSkuBarcode's full-sync query without the startId and LIMIT
                    // parts.
                    resp.BarcodeMapping = connection.Query<long>("SELECT \r\n                                                    count(*)\r\n                                                FROM\r\n                                                    a_sku_barcode_map map\r\n                                                        INNER JOIN\r\n                                                    a_item_master sku ON sku.ItemMasterId = map.ItemMasterId\r\n                                                WHERE\r\n                                                    sku.ItemBrandId IN @brand_list", new { brand_list = brandList }).FirstOrDefault();
                    // Counts active item masters in the brand group, the same set that
                    // SyncItemMaster pages through in full-sync mode.
                    resp.SKU = connection.Query<long>("SELECT \r\n                                                    count(*)\r\n                                                FROM\r\n                                                    a_item_master\r\n                                                WHERE\r\n                                                    IsActive AND ItemBrandId IN @brand_list", new { brand_list = brandList }).FirstOrDefault();
                    // Counts reserved, active serials in the warehouse, using the same filter as
                    // the full-sync branch of SyncItemSerialPelvilix.
                    resp.Serial = connection.Query<long>("\r\n                                                    SELECT \r\n                                                        count(*)\r\n                                                    FROM\r\n                                                        a_item_serial itemserial\r\n                                                            INNER JOIN\r\n                                                        a_bin bin ON itemserial.BinId = bin.BinId\r\n                                                            INNER JOIN\r\n                                                        a_zone zone ON bin.ZoneId = zone.ZoneId\r\n                                                    WHERE\r\n                                                        zone.WarehouseId = @WarehouseId\r\n                                                            AND ReservedFlag\r\n                                                            AND itemserial.IsActive", new { WarehouseId = warehouseId }).FirstOrDefault();
                    // Transfer and adjustment types are counted across the whole table, matching
                    // the unfiltered type endpoints.
                    resp.TransferType = connection.Query<long>("SELECT \r\n                                                        count(*)\r\n                                                    FROM\r\n                                                        a_transfer_type").FirstOrDefault();
                    resp.AdjustmentType = connection.Query<long>("SELECT \r\n                                                        count(*)\r\n                                                    FROM\r\n                                                        a_adjustment_type").FirstOrDefault();
                    // Reaching this point means all five counts were read, and any of them can be
                    // 0.
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "Sync", "Error: [" + resp.Message + "]");
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Accepts a batch of client error logs, converts each one into an a_system_exception_log
        /// row and writes them all in one bulk insert; the access check here also asks for the Read
        /// action.
        /// </summary>
        [HttpPost]
        [Route("SyncSysLogs")]
        [Authorize]
        [SwaggerOperation(Summary = "API to log system error")]
        public async Task<JsonResult> SyncSysLogs(JsonSyncSysLogsResponse logs)
        {
            var response = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = nameof(SyncSysLogs)
            };
            // The whole body is inside try, so a null log batch, a null SysLogs list or a database
            // failure becomes Success false with the exception message instead of an unhandled
            // error.
            try
            {
                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(),
                    ActionType.Read.ToString(), ControllerType.Sync.ToString(),
                    this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        // Rows are collected first so that the database is hit once for the batch
                        // rather than once for each log.
                        var logsToSave = new List<a_system_exception_log>();
                        // Distinct relies on the equality of the log entry type, and OrderBy by
                        // LogDate puts the entries oldest first, so rows are built and inserted in
                        // the order the events happened.
                        foreach (var log in logs.SysLogs.Distinct().OrderBy(s => s.LogDate))
                        {
                            // The device details go into IncomingData, and OutgoingData records
                            // the Android version, the warehouse and the server's current local
                            // time; TransactedBy comes from the username in the log, not from the
                            // authenticated caller.
                            var logtosave = new a_system_exception_log
                            {
                                ClientIP = "",
                                Version = log.ApkVersion,

                                IsHHT = true,
                                Module = "Sync",
                                Function = "Sync",
                                Operation = log.LogId.ToString(),
                                Error = "Error Code: " + log.ErrorCode + " Message: " + log.ErrorMessage,
                                IncomingData = "Device ID: " + log.DeviceId + " Manufacturer: " + log.DeviceManufacturer + " Model: " + log.DeviceModel + " Name: " + log.DeviceName + " Ver: " + log.DeviceVer + " Type: " + log.DeviceType,
                                OutgoingData = String.Format("Android Ver: {0} Warehouse: {1} Synced Date: {2}", log.AndroidVersion, log.Warehouse, DateTime.Now),
                                TransactedBy = log.Username,
                                TransactedDate = log.LogDate.UtcDateTime.ToLocalTime()
                            };
                            logsToSave.Add(logtosave);

                        }
                        // Z.Dapper.Plus writes the whole list in one bulk operation on this
                        // connection; if it throws, the catch below reports the failure.
                        connection.BulkInsert(logsToSave);
                    }
                    // Success is set only after the bulk insert has returned without throwing.
                    response.Success = true;
                }
                else
                {
                    response.Success = false;
                    response.Message = "Not authenticated!";
                    if (this._userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(this._userService.GetUserCompanyId(), "SyncSysLogs", "Error: [" + response.Message + "]");
                }
            }
            catch (Exception ex)
            {
                // Any exception in the access check, the mapping or the insert ends up here, and
                // the response carries the text from LogHelper.GetExceptionMessage.
                response.Success = false;
                response.Message = LogHelper.GetExceptionMessage(ex);
                // The error is logged only under debug mode, under the module name "SyncSysLogs"
                // rather than "Sync".
                if (this._userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(this._userService.GetUserCompanyId(), "SyncSysLogs", "Error: [" + response.Message + "]");
            }
            return new JsonResult(response);
        }

        #endregion
    }
}
