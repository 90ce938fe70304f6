/*
 * Serves store and point-of-sale endpoints that sync item serial data to clients, record sales and
 * returns of RFID-tagged serials, and flag warehouses that have stopped syncing. Relational data
 * is read and written with Dapper over the connection of a new entities context using MySQL
 * syntax, while the point-of-sale endpoints use the injected MongoDB database for sold serials,
 * raw reads, reader settings and logs. A client sync first calls GetItemSerialsTotalCount for an
 * id range and brand list, which also stamps the warehouse's LastSyncDate, then pages through
 * GetItemSerialsBySyncDate by last id. WarehouseSyncStatusCheck reads that stamp and sets
 * IsDowntimeNotified, which the next GetItemSerialsTotalCount clears. For RFID, PostRfidRaw stores
 * reads per EPC and GetEpcInformationsByPos resolves the recent reads for one PosId and then
 * deletes them.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Mongo;
using JsonDataClass.Sync;
using Microsoft.AspNetCore.Mvc;
using MiniProfiler.Integrations;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    [Route("api/v2/Dorvanix/[controller]")]
    [ApiController]
    public class MarkSoldController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's warehouse id, user id and company id, all read per request rather
        /// than passed in by the client.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// MongoDB database shared by the API-key endpoints; it holds the a_sold_serial,
        /// a_item_serial, a_rfid_raw and a_rfid_reader collections and also receives LogHelper's
        /// Mongo logs.
        /// </summary>
        private IMongoDatabase database;

        public MarkSoldController(IUserService userService, IMongoDatabase _database)
        {
            _userService = userService;
            database = _database;
        }

        #region sync methods

        [Authorize]
        [Route("GetRfidReaderSettings")]
        [HttpGet]
        public async Task<JsonResult> GetRfidReaderSettings()
        {
            JsonReaderCfgResponse resp = new JsonReaderCfgResponse();
            try
            {
                // Dapper runs raw SQL on the connection taken from a new entities context, and the
                // using block disposes that connection when the request ends.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    var warehouseId = _userService.GetUserWarehouseId();
                    // Readers are chosen by their station's warehouse, but WarehouseCode comes
                    // from the reader's own WarehouseId join. The inner joins drop any reader that
                    // has no matching station or warehouse row.
                    var readers = connection.Query<JsonReaderCfg>(@"
                        SELECT 
                            reader.Model,
                            station.BufferTime,
                            warehouse.Code as WarehouseCode
                        FROM a_rfid_reader reader
                        INNER JOIN a_rfid_station station
                            ON station.RfidStationId = reader.RfidStationId
                        INNER JOIN a_warehouse warehouse
                            ON warehouse.WarehouseId = reader.WarehouseId
                        WHERE 
                            station.WarehouseId = @Warehouse
                    ", new { Warehouse = warehouseId }).ToList();

                    // An empty reader list is reported as a failure with a message rather than as
                    // a successful empty list.
                    if (readers.Count > 0)
                    {
                        resp.Readers = readers;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Message = "No data found";
                        resp.Success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed response carrying the raw exception text; the
                // HTTP status is still the normal JSON result.
                resp.Success = false;

                resp.Message = ex.Message;
            }
            return new JsonResult(resp);
        }

        [Authorize]
        [Route("GetItemSerialRangeId")]
        [HttpGet]
        public async Task<JsonResult> GetItemSerialRangeId(DateTime? lastSyncDate)
        {
            JsonBatchRangeResponse resp = new JsonBatchRangeResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {

                // The first query takes the lowest active serial id created on or after
                // lastSyncDate, and the second (below) takes the highest; a null lastSyncDate
                // matches every active serial. Example: active serials 5, 9 and 12 created after
                // the date give StartId 5 and LastId 12. With no match, QueryFirstOrDefault<int?>
                // yields null for both. Only CreatedDate is tested here, not UpdatedDate.
                resp.StartId = connection.QueryFirstOrDefault<int?>(@"
                        SELECT 
                            ItemSerialId
                        FROM
                            a_item_serial
                        WHERE
                            (@SyncDate IS NULL OR CreatedDate >= @SyncDate)
                            AND IsActive
                        ORDER BY ItemSerialId ASC
                        LIMIT 1
                    ", new { SyncDate = lastSyncDate });

                resp.LastId = connection.QueryFirstOrDefault<int?>(@"
                        SELECT 
                            ItemSerialId
                        FROM
                            a_item_serial
                        WHERE
                            (@SyncDate IS NULL OR CreatedDate >= @SyncDate)
                            AND IsActive
                        ORDER BY ItemSerialId DESC
                        LIMIT 1;
                    ", new { SyncDate = lastSyncDate });

                // Success is set even when both ids are null, and no try/catch surrounds the
                // queries, so database errors propagate to the caller.
                resp.Success = true;
            }
            return new JsonResult(resp);
        }

        [Authorize]
        [Route("GetItemSerialsByRange")]
        [HttpGet]
        public async Task<JsonResult> GetItemSerialsByRange(int startId, int lastId)
        {
            JsonSerialInfoResponse resp = new JsonSerialInfoResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // BETWEEN is inclusive at both ends and no date filter applies, so every active
                // serial whose id lies in the range is returned, whatever its CreatedDate. The
                // inner joins drop serials lacking an item master or UOM; the warehouse is reached
                // through bin and zone left joins, so a serial without a bin comes back with a
                // null WarehouseCode.
                var serials = await connection.QueryAsync<JsonSerialInfo>(@"
                    SELECT 
                        itemserial.EncodedEPC AS Epc, 
                        itemmaster.Code AS ItemMasterCode, 
                        itemuom.Code AS ItemUomCode, 
                        warehouse.Code AS WarehouseCode,
                        itemserial.CreatedDate AS CreatedDate
                    FROM 
                        a_item_serial itemserial
                    INNER JOIN 
                        a_item_master itemmaster ON itemserial.ItemMasterId = itemmaster.ItemMasterId
                    INNER JOIN 
                        a_item_uom itemuom ON itemserial.ItemUomId = itemuom.ItemUomId
                    LEFT JOIN 
                        a_bin bin ON itemserial.BinId = bin.BinId
                    LEFT JOIN 
                        a_zone zone ON bin.ZoneId = zone.ZoneId
                    LEFT join 
                        a_warehouse warehouse ON zone.WarehouseId = warehouse.WarehouseId
                    WHERE 
                        ItemSerialId BETWEEN @Start AND @End
                        AND itemserial.IsActive
                ", new { start = startId, end = lastId });

                // An empty range is reported as a failure with "No data found".
                if (serials.Count() > 0)
                {
                    resp.Success = true;
                    resp.Serials = serials.ToList();
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No data found";
                }
            }
            return new JsonResult(resp);
        }

        [Authorize]
        [Route("GetItemSerialsTotalCount")]
        [HttpGet]
        public async Task<JsonResult> GetItemSerialsTotalCount(DateTime? lastSyncDate)
        {
            JsonSerialCountResponse resp = new JsonSerialCountResponse();

            // The connection is created inside the scope so it enlists in the ambient transaction
            // when Dapper opens it; the LastSyncDate update below persists only if scope.Complete
            // is reached.
            using (var scope = new TransactionScope())
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                try
                {
                    // The caller's warehouse row supplies the LocationTypeId, EntityId and
                    // WarehouseId used to choose the brand query.
                    var warehouse = StandardHelper.GetWarehouse(_userService.GetUserWarehouseId());
                    var brandIdList = new List<int>();

                    // Location types "04", "14", "03" and "13" take the brands of every active
                    // warehouse in the same entity; every other type takes only the brands mapped
                    // to this warehouse.
                    if (warehouse.LocationTypeId == "04" || warehouse.LocationTypeId == "14" ||
                        warehouse.LocationTypeId == "03" || warehouse.LocationTypeId == "13")
                    {
                        var brand = await connection.QueryAsync<int>(@"
                            SELECT
                                wbm.ItemBrandId
                            FROM 
                                a_warehouse_brand_map wbm
                            INNER JOIN 
                                a_warehouse w ON wbm.WarehouseId = w.WarehouseId
                            WHERE
                                wbm.IsActive AND w.IsActive AND w.EntityId = @EntId
                        ", new { EntId = warehouse.EntityId });
                        // With no DISTINCT, a brand mapped to several warehouses of the entity
                        // appears once per mapping.
                        brandIdList = brand.ToList();
                    }
                    else
                    {
                        var brand = await connection.QueryAsync<int>(@"
                            SELECT
                                wbm.ItemBrandId
                            FROM 
                                a_warehouse_brand_map wbm
                            INNER JOIN
                                a_warehouse w ON wbm.WarehouseId = w.WarehouseId
                            WHERE
                                wbm.IsActive AND w.IsActive AND wbm.WarehouseId = @WarehouseId
                        ", new { WarehouseId = warehouse.WarehouseId });
                        brandIdList = brand.ToList();
                    }

                    // Unlike GetItemSerialRangeId, this range also counts serials updated since
                    // the sync date, so it covers both new and changed rows. It is not limited by
                    // brand or warehouse, and it is null at both ends when nothing matches.
                    resp.StartId = await connection.QueryFirstOrDefaultAsync<long?>(@"
                        SELECT 
                            itemserial.ItemSerialId
                        FROM 
                            a_item_serial itemserial
                        WHERE 
                            (@SyncDate IS NULL OR itemserial.CreatedDate >= @SyncDate OR itemserial.UpdatedDate >= @SyncDate)
                            AND itemserial.IsActive
                        ORDER BY itemserial.ItemSerialId ASC
                        LIMIT 1
                    ", new { SyncDate = lastSyncDate });

                    resp.EndId = await connection.QueryFirstOrDefaultAsync<long?>(@"
                        SELECT 
                            itemserial.ItemSerialId
                        FROM 
                            a_item_serial itemserial
                        WHERE 
                            (@SyncDate IS NULL OR itemserial.CreatedDate >= @SyncDate OR itemserial.UpdatedDate >= @SyncDate)
                            AND itemserial.IsActive
                        ORDER BY itemserial.ItemSerialId DESC
                        LIMIT 1
                    ", new { SyncDate = lastSyncDate });

                    // Stamps the warehouse's LastSyncDate with the database's current time
                    // converted from GMT to +08:00 and clears IsDowntimeNotified.
                    // WarehouseSyncStatusCheck then measures downtime from this moment and can
                    // flag the warehouse again.
                    connection.Execute(@"
                        UPDATE 
                            a_warehouse
                        SET
                            LastSyncDate = CONVERT_TZ(NOW(), 'GMT', '+08:00'),
                            IsDowntimeNotified = b'0'
                        WHERE
                            WarehouseId = @WarehouseId
                    ", new { WarehouseId = warehouse.WarehouseId });

                    // Completing the scope before the response is filled means a throw in any
                    // earlier step skips Complete, so the LastSyncDate update rolls back and the
                    // catch returns the exception message.
                    scope.Complete();

                    resp.Success = true;
                    // The brand ids travel back alongside the id range; no serial in this method
                    // is filtered by them.
                    resp.ItemBrandIds = brandIdList;
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = ex.Message;
                }
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [Route("GetItemSerialsBySyncDate")]
        [HttpPost]
        public async Task<JsonResult> GetItemSerialsBySyncDate(JsonSerialSoldInfoPost postBody)
        {
            JsonSerialSoldInfoResponse resp = new JsonSerialSoldInfoResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                try
                {
                    // Keyset paging: rows with ItemSerialId greater than LastId, in ascending id
                    // order, at most BatchSize of them. Example: LastId 0 and BatchSize 500 return
                    // the first 500 matching ids; the caller then passes the largest returned id
                    // as the next LastId. The date test matches created or updated rows, and
                    // IsSold and ItemBrandId are returned with each row. No brand or warehouse
                    // condition applies.
                    var serials = await connection.QueryAsync<JsonSerialSoldInfo>(@"
                        SELECT 
                            itemserial.ItemSerialId AS ItemSerialId,
                            itemserial.EncodedEPC AS Epc, 
                            itemmaster.Code AS ItemMasterCode, 
                            itemuom.Code AS ItemUomCode, 
                            warehouse.Code AS WarehouseCode,
                            itemserial.IsSold AS IsSold,
                            itemmaster.ItemBrandId AS ItemBrandId
                        FROM 
                            a_item_serial itemserial
                        INNER JOIN 
                            a_item_master itemmaster ON itemserial.ItemMasterId = itemmaster.ItemMasterId
                        INNER JOIN 
                            a_item_uom itemuom ON itemserial.ItemUomId = itemuom.ItemUomId
                        LEFT JOIN 
                            a_bin bin ON itemserial.BinId = bin.BinId
                        LEFT JOIN 
                            a_zone zone ON bin.ZoneId = zone.ZoneId
                        LEFT join 
                            a_warehouse warehouse ON zone.WarehouseId = warehouse.WarehouseId
                        WHERE 
                            (@SyncDate IS NULL OR itemserial.CreatedDate >= @SyncDate OR itemserial.UpdatedDate >= @SyncDate)
                            AND itemserial.IsActive
                            -- AND itemmaster.ItemBrandId IN @BrandList
                            AND itemserial.ItemSerialId > @LastId
                        ORDER BY
                            itemserial.ItemSerialId
                        LIMIT
                            @BatchSize
                    ", new
                    {
                        SyncDate = postBody.LastSyncDate,
                        BatchSize = postBody.BatchSize,
                        LastId = postBody.LastId
                    });

                    // An empty batch comes back with Success false and "No data found", which
                    // marks the end of the pages.
                    if (serials.Count() > 0)
                    {
                        resp.Success = true;
                        resp.Serials = serials.ToList();
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No data found";
                    }
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = ex.Message;
                }
            }

            return new JsonResult(resp);
        }

        [AllowAnonymous]
        [Route("WarehouseSyncStatusCheck")]
        [HttpPost]
        public async Task WarehouseSyncStatusCheck()
        {
            var log = new LogHelper();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                try
                {
                    // Notifications are sent as user id 1, and system parameters are read for
                    // entity 1, whatever warehouse is being checked.
                    var superAdminId = 1;
                    var entityId = 1;
                    // Downtime threshold in minutes; it is read as a decimal and later cast to
                    // double for AddMinutes.
                    var minuteThreshold = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<decimal>(entityId, SystemParameter.SyncDowntimeThresholdMinute, null, null, null, null);
                    var notifiedWarehouses = new List<a_warehouse>();
                    // Only active warehouses not yet flagged are read, so a warehouse is flagged
                    // at most once until GetItemSerialsTotalCount clears the flag.
                    var warehouses = await connection.QueryAsync<a_warehouse>(@"
                        SELECT *
                        FROM a_warehouse
                        WHERE IsActive AND !IsDowntimeNotified
                    ");
                    foreach (var item in warehouses)
                    {
                        // Downtime is measured from the last sync, or from CreatedDate for a
                        // warehouse that has never synced. Example: LastSyncDate 10:00 and a
                        // 30-minute threshold give 10:30, so a check at 10:31 flags it and a check
                        // at 10:29 does not. The comparison uses the application server's
                        // DateTime.Now.
                        var BaseDate = item.LastSyncDate != null ? item.LastSyncDate.Value : item.CreatedDate;
                        var TimeOut = BaseDate.AddMinutes((double)minuteThreshold);
                        if (TimeOut <= DateTime.Now)
                        {
                            // The flag is set only on the loaded object; the BulkUpdate below
                            // writes these loaded rows back.
                            item.IsDowntimeNotified = true;
                            notifiedWarehouses.Add(item);
                        }
                    }

                    if(notifiedWarehouses.Count > 0)
                    {
                        var notifiedWarehouseIds = notifiedWarehouses.Select(x => x.WarehouseId).ToList();
                        // Notifications go out only when the EnableDowntimeNotification parameter
                        // is true, but the flags are persisted either way, so with the setting off
                        // the flagged warehouses get no notice and are not notified later.
                        var isSendEmail = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<bool>(entityId, SystemParameter.EnableDowntimeNotification, null, null, null, false);
                        if(isSendEmail)
                        {
                            foreach(var warehouseId in notifiedWarehouseIds)
                            {
                                // One notification per flagged warehouse, awaited in turn. The
                                // web, email and HHT outcomes are each checked and logged
                                // separately, and a failed channel neither stops the loop nor
                                // prevents the flag update.
                                var notificationResp = await Cyrivel.Core.Helpers.NotificationHelper.SendNotifyNotification(superAdminId, "Warehouse Sync Downtime", null, warehouseId);
                                if(!notificationResp.WebSuccess)
                                {
                                    log.Log("WarehouseSyncStatusCheck", $"Failed to send web notification [WarehouseId: {warehouseId}, Error: {notificationResp.WebMessage}]");
                                }

                                if(!notificationResp.EmailSuccess)
                                {
                                    log.Log("WarehouseSyncStatusCheck", $"Failed to send email notification [WarehouseId: {warehouseId}, Error: {notificationResp.EmailMessage}]");
                                }

                                if(!notificationResp.HHTSuccess)
                                {
                                    log.Log("WarehouseSyncStatusCheck", $"Failed to send hht notification [WarehouseId: {warehouseId}, Error: {notificationResp.HHTMessage}]");
                                }
                            }
                        }
                    }

                    // The inner try gives a failed update its own log entry. With no flagged
                    // warehouse, BulkUpdate receives an empty list and the success line is still
                    // logged.
                    try
                    {
                        using (var scope = new TransactionScope())
                        {
                            connection.BulkUpdate(notifiedWarehouses);
                            log.Log("WarehouseSyncStatusCheck", $"Sync Status Check Success [Date: {DateTime.Now}]");
                            scope.Complete();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Log("WarehouseSyncStatusCheck", $"Sync Status Check Failed [Error: {LogHelper.GetExceptionMessage(ex)}]");
                    }
                    notifiedWarehouses = null;
                }
                catch (Exception ex)
                {
                    // Catches failures in reading parameters, loading warehouses or sending
                    // notifications; the method still returns normally.
                    log.Log("WarehouseSyncStatusCheck", $"Sync Status Check Failed [Error: {LogHelper.GetExceptionMessage(ex)}]");
                }
            }
        }

        #endregion sync methods

        /// <summary>
        /// Authorized by API key rather than a user token, so no user service lookup is made here;
        /// the data comes entirely from the posted body.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateItemSerials")]
        [HttpPost]
        public async Task<JsonResult> UpdateItemSerials(JsonPosting postBody)
        {
            JsonPostingResponse resp = new JsonPostingResponse();

            try
            {
                // At least one serial and a PosId are required. A null Serials list throws here
                // and is caught below, so the client sees the generic "Please contact
                // administrator" message.
                if (postBody.Serials.Count > 0 && !String.IsNullOrEmpty(postBody.PosId))
                {
                    // The whole incoming body is logged to Mongo before any qty or date check.
                    LogHelper.LogMongo(database, "UpdateItemSerials", "jpos", postBody.PosId, "Incoming Post: " + JsonConvert.SerializeObject(postBody));
                    List<WriteModel<MarkSoldSerialModel>> lstMarkSoldWrite = new List<WriteModel<MarkSoldSerialModel>>();
                    List<WriteModel<SerialModel>> lstSerialWrite = new List<WriteModel<SerialModel>>();
                    var markSoldCol = database.GetCollection<MarkSoldSerialModel>("a_sold_serial");
                    var serialCol = database.GetCollection<SerialModel>("a_item_serial");

                    //validation if qty value is either 1 or -1, and sales date is not empty
                    if (postBody.Serials.All(x => (x.Qty == 1 || x.Qty == -1)) && postBody.SalesDate != DateTime.MinValue)
                    {
                        // Only serials with ItemWithEpc equal to 1 are written. The others are
                        // skipped without any error, and the response still reports success.
                        foreach (var serial in postBody.Serials.Where(x => x.ItemWithEpc == 1))
                        {
                            if (!String.IsNullOrEmpty(serial.Epc))
                            {
                                // Upserts a_sold_serial keyed by Epc, so each EPC keeps a single
                                // sale or return record and a later post replaces the earlier one.
                                // Example: EPC X posted with Qty 1 and later with Qty -1 leaves
                                // one document with Qty -1 and the later sales date.
                                var replaceModel = new ReplaceOneModel<MarkSoldSerialModel>(
                                    Builders<MarkSoldSerialModel>.Filter.Eq(x => x.Epc, serial.Epc),
                                    new MarkSoldSerialModel
                                    {
                                        Epc = serial.Epc,
                                        ItemMasterCode = serial.ItemMasterCode,
                                        Remark = postBody.Remark,
                                        CreatedDate = postBody.SalesDate,
                                        Qty = serial.Qty,
                                        PosId = postBody.PosId
                                    });
                                replaceModel.IsUpsert = true;
                                lstMarkSoldWrite.Add(replaceModel);

                                // Sets IsSold to true for Qty 1 and to false for Qty -1, and
                                // stamps UpdatedDate with local time. This is not an upsert, so an
                                // EPC absent from a_item_serial changes nothing there, and
                                // UpdateOne touches only the first matching document.
                                var updateModel = new UpdateOneModel<SerialModel>(
                                    Builders<SerialModel>.Filter.Eq(x => x.Epc, serial.Epc),
                                    Builders<SerialModel>.Update
                                    .Set(x => x.IsSold, serial.Qty == 1 ? true : false)
                                    .Set(x => x.UpdatedDate, new DateTimeOffset(DateTime.Now)));
                                lstSerialWrite.Add(updateModel);
                            }
                            else
                            {
                                // A serial flagged as having an EPC but posted with an empty Epc
                                // is inserted as a new document with no key, so repeated posts add
                                // repeated records, and a_item_serial is left untouched.
                                var markSold = new MarkSoldSerialModel
                                {
                                    Epc = serial.Epc,
                                    ItemMasterCode = serial.ItemMasterCode,
                                    Remark = postBody.Remark,
                                    CreatedDate = postBody.SalesDate,
                                    Qty = serial.Qty,
                                    PosId = postBody.PosId
                                };
                                lstMarkSoldWrite.Add(new InsertOneModel<MarkSoldSerialModel>(markSold));
                            }
                        }

                        // The two collections are written by separate BulkWrite calls with no
                        // shared transaction; if the second call throws, the first call's writes
                        // remain.
                        if (lstMarkSoldWrite.Count > 0)
                        {
                            markSoldCol.BulkWrite(lstMarkSoldWrite);
                        }
                        if (lstSerialWrite.Count > 0)
                        {
                            serialCol.BulkWrite(lstSerialWrite);
                        }

                        resp.Success = true;
                        resp.Message = "Successfully updated!";
                    }
                    else
                    {
                        // When both the sales date and a qty are invalid, only the date message is
                        // returned.
                        if (postBody.SalesDate == DateTime.MinValue)
                        {
                            resp.Success = false;
                            resp.Message = "Please check serials sale date";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Please check serials qty field. (1 for sale / -1 for return)";
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Serials field is empty";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Please contact administrator";

                // The exception details go only to the Mongo log; the client receives the generic
                // message.
                LogHelper.LogMongoException(database, "UpdateItemSerials", "jpos", ex);
            };
            // The response is logged for every outcome, including validation failures and
            // exceptions.
            LogHelper.LogMongo(database, "UpdateItemSerials", "jpos", postBody.PosId, "Outgoing Response: " + JsonConvert.SerializeObject(resp));
            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateItemSerialsMySql")]
        [HttpPost]
        public async Task<JsonResult> UpdateItemSerialsMySql(JsonPosting postBody)
        {
            JsonPostingResponse resp = new JsonPostingResponse();

            // The warehouse and its staging bin are resolved before the transaction scope and
            // without any try/catch, so a failure here, or anywhere in this method, propagates as
            // a server error instead of a JSON failure.
            var warehouse = StandardHelper.GetWarehouse(_userService.GetUserWarehouseId());
            // The serial locations are compared against this bin's zone warehouse, or that
            // warehouse's entity, when sale serials are checked below.
            var issuanceBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, false, false, true);
            var userId = _userService.GetUserId();
            var entityId = _userService.GetUserCompanyId();
            // Collects return serials that fail the checks, which are later logged as SalesReturn
            // discrepancies. Like inValidList, it only drives discrepancy logging and removes
            // nothing from the update at the end.
            var validList = new List<a_item_serial>();
            // Collects sale serials (Qty 1) that fail the checks, which are later logged as
            // MarkSold discrepancies.
            var inValidList = new List<a_item_serial>();
             
            // One scope covers the discrepancy inserts and the final mark-sold update, so they
            // commit together only when scope.Complete is reached.
            using (var scope = new TransactionScope())
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    //scannedd
                    var lstSerialsWithEpc = postBody.Serials.Where(x => !String.IsNullOrEmpty(x.Epc));
                    // Serials with an empty EPC go only to the "No EPC" discrepancy log below.
                    // Both lists are deferred LINQ queries over the posted serials.
                    var lstSerialsWithoutEpc = postBody.Serials.Where(x => String.IsNullOrEmpty(x.Epc));
                     
                    if (lstSerialsWithEpc != null)
                    { 
                        // Grouping by Qty, CreatedDate and Remark gives each discrepancy record
                        // its group's date and remark, and costs one database query per group.
                        var groups = lstSerialsWithEpc.GroupBy(x => new
                        {
                            x.Qty,
                            x.CreatedDate,
                            x.Remark
                        });

                        foreach (var transaction in groups)
                        {
                            // Dapper multi-mapping splits each row at BinId, ZoneId and
                            // WarehouseId and links serial, bin, zone and warehouse. The inner
                            // joins mean posted EPCs with no row, or rows with no bin, are not
                            // returned and so never appear as discrepancies here. The IN @Serials
                            // list is expanded by Dapper.
                            var serialsFromDb = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_serial>(@"
                                    SELECT * 
                                    FROM a_item_serial a 
                                    INNER JOIN a_bin b 
                                        ON a.BinId = b.BinId 
                                    INNER JOIN a_zone c 
                                        ON b.ZoneId = c.ZoneId
                                    INNER JOIN a_warehouse d
                                        ON d.WarehouseId = c.WarehouseId
                                    WHERE EncodedEPC in @Serials
                                ", (header, bin, zone, warehouse) =>
                            {
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                zone.a_warehouse = warehouse;
                                return header;
                            }, new { Serials = transaction.Select(x => x.Epc) }, splitOn: "BinId, ZoneId, WarehouseId")
                                .ToList();

                            //remove list EpcDuplicates
                            serialsFromDb = serialsFromDb.GroupBy(x => x.EncodedEPC).Select(x =>
                            {
                                // Collapses rows sharing an EPC into one: the first active row if
                                // any, otherwise the inactive row with the highest ItemSerialId.
                                // Example: rows 7 and 12 inactive and row 9 active give 9; with 9
                                // also inactive the result is 12.
                                if (!x.Any(y => y.IsActive == true))
                                    return x.OrderByDescending(y => y.ItemSerialId).FirstOrDefault();
                                else
                                    return x.FirstOrDefault(y => y.IsActive == true);
                            }).ToList();

                            if (serialsFromDb != null)
                            {
                                // Qty 1 is treated as a sale; any other qty takes the return
                                // branch.
                                if (transaction.Key.Qty == 1)
                                {
                                    //exclude all not in db and add remark and createdDate to status
                                    if (warehouse.LocationTypeId == "04" || warehouse.LocationTypeId == "14" ||
                                        warehouse.LocationTypeId == "03" || warehouse.LocationTypeId == "13")
                                    {
                                        // For the four grouped location types, a serial counts as
                                        // a discrepancy when it is not received, is picked,
                                        // issued, already sold, missing, in transfer transit or
                                        // inactive, or when its warehouse's entity differs from
                                        // the staging bin's warehouse's entity. Only the id is
                                        // kept, with the group's date and remark.
                                        var invalidSerial = serialsFromDb.Where(x => x.IsReceived != true || x.IsPicked == true || x.IsIssued == true ||
                                        x.IsSold == true || x.IsMissing == true || x.IsTransferTransit == true || x.a_bin.a_zone.a_warehouse.EntityId != issuanceBin.a_zone.a_warehouse.EntityId ||
                                        x.IsActive != true)
                                            .Select(i => new a_item_serial
                                            {
                                                ItemSerialId = i.ItemSerialId,
                                                CreatedDate = transaction.Key.CreatedDate,
                                                Remark = transaction.Key.Remark,
                                            }).ToList();
                                        inValidList.AddRange(invalidSerial);
                                    }
                                    else
                                    {
                                        // Every other location type requires the serial's zone to
                                        // be in exactly the staging bin's warehouse instead of
                                        // merely the same entity.
                                        var invalidSerial = serialsFromDb.Where(x => x.IsReceived != true || x.IsPicked == true || x.IsIssued == true ||
                                        x.IsSold == true || x.IsMissing == true || x.IsTransferTransit == true || x.a_bin.a_zone.WarehouseId != issuanceBin.a_zone.WarehouseId ||
                                        x.IsActive != true)
                                            .Select(i => new a_item_serial
                                            {
                                                ItemSerialId = i.ItemSerialId,
                                                CreatedDate = transaction.Key.CreatedDate,
                                                Remark = transaction.Key.Remark,
                                            }).ToList();
                                        inValidList.AddRange(invalidSerial);
                                    }
                                }
                                else
                                {
                                    //exclude all not in db and add remark and createdDate to status
                                    var invalidSerial = serialsFromDb.Where(x => x.IsReceived != true || x.IsPicked == true || x.IsIssued == true ||
                                    x.IsSold != true || x.IsMissing == true || x.IsTransferTransit == true ||
                                    x.IsActive != true)
                                        .Select(i => new a_item_serial
                                        {
                                            ItemSerialId = i.ItemSerialId,
                                            CreatedDate = transaction.Key.CreatedDate,
                                            Remark = transaction.Key.Remark,
                                        }).ToList();
                                    // A return is a discrepancy when the serial is not currently
                                    // sold or fails any of the other status flags; no location is
                                    // checked for returns.
                                    validList.AddRange(invalidSerial);
                                }
                            }
                        }
                    }

                    //to log error for serials with no epc
                    if (lstSerialsWithoutEpc != null)
                    {
                        // One item-master lookup by code per EPC-less serial. Codes with no item
                        // master are skipped and leave no log row.
                        var logList = new List<a_discrepancy_log>();

                        foreach (var item in lstSerialsWithoutEpc)
                        {
                            var itemMaster = connection.QueryFirstOrDefault<a_item_master>("SELECT * FROM a_item_master WHERE Code = @Code", new { Code = item.ItemMasterCode });
                            if (itemMaster != null)
                            {
                                // Operation is MarkSold for Qty 1 and SalesReturn for any other
                                // qty; ItemSerialId and OriginWarehouseId stay null because no
                                // serial was identified.
                                logList.Add(
                                    new a_discrepancy_log()
                                    {
                                        Operation = item.Qty == 1 ? JsonDataClass.TransactionType.MarkSold.ToString() : JsonDataClass.TransactionType.SalesReturn.ToString(),
                                        Description = "No EPC",
                                        ItemSerialId = null,
                                        OriginWarehouseId = null,
                                        WarehouseId = _userService.GetUserWarehouseId(),
                                        ItemMasterId = itemMaster.ItemMasterId,
                                        Status = "No EPC",
                                        CreatedBy = userId,
                                        CreatedDate = item.CreatedDate,
                                        IsActive = true,
                                        Remark = item.Remark
                                    }
                               );
                            }
                           
                        }

                        if(logList.Count > 0)
                        {
                            // Bulk-inserted on the scoped connection, so these rows roll back with
                            // the rest if Complete is not reached.
                            connection.BulkInsert(logList);
                        }
                       
                    }

                    //insert or update discrepancy to discrepancy table
                    if (inValidList != null && inValidList.Count() > 0)
                    {
                        // Grouping by CreatedDate and Remark gives each LogDiscrepancy call a
                        // single date and remark; the ids are cast to ulong for JsonOrderSerial.
                        var showGroupingInfo = inValidList.GroupBy(x => new
                        {
                            x.CreatedDate,
                            x.Remark,
                        });
                        foreach (var item in showGroupingInfo)
                        {
                            LogHelper.LogDiscrepancy(item.Select(x => new JsonOrderSerial { ItemSerialId = (ulong)x.ItemSerialId }).ToList(), TransactionType.MarkSold, _userService.GetUserWarehouseId(), userId, "Mark Sold Discrepancy - ", item.Key.Remark, connection, item.Key.CreatedDate);
                        }
                    }

                    if (validList != null && validList.Count() > 0)
                    {
                        var showGroupingInfo = validList.GroupBy(x => new
                        {
                            x.CreatedDate,
                            x.Remark,
                        });
                        foreach (var item in showGroupingInfo)
                        {
                            LogHelper.LogDiscrepancy(item.Select(x => new JsonOrderSerial { ItemSerialId = (ulong)x.ItemSerialId }).ToList(), TransactionType.SalesReturn, _userService.GetUserWarehouseId(), userId, "Sales Return Discrepancy - ", item.Key.Remark, connection, item.Key.CreatedDate);
                        } 
                    }

                    //update posted serials to marksold
                    await InventoryHelper.UpdateSerialMarkSoldWithConnAsync(postBody.Serials, userId, warehouse, "::", entityId, postBody.Remark, connection);

                    // Reached only after InventoryHelper has received the full posted list,
                    // including serials just logged as discrepancies and those without an EPC;
                    // only then does the transaction commit.
                    scope.Complete();
                    resp.Success = true;
                    resp.Message = "Successfully updated!";
                }
            }
            return new JsonResult(resp);
        }

        [ApiKeyAuthorize]
        [Route("PostRfidRaw")]
        [HttpPost]
        public async Task<JsonResult> PostRfidRaw(JsonPosting postBody)
        {
            JsonPostingResponse resp = new JsonPostingResponse();
            try
            {
                // Raw reads are upserted by Epc, so a new read of an EPC replaces the old one,
                // moves it to the new PosId and resets CreatedDate to now. PosId comes from each
                // serial and WarehouseCode from the body's StoreCode; a null Serials list throws
                // and ends in the generic failure.
                var rawCol = database.GetCollection<RawSerialModel>("a_rfid_raw");
                List<WriteModel<RawSerialModel>> lstWrite = new List<WriteModel<RawSerialModel>>();
                foreach (var serial in postBody.Serials)
                {
                    var replaceModel = new ReplaceOneModel<RawSerialModel>(
                        Builders<RawSerialModel>.Filter.Where(x => x.Epc == serial.Epc),
                        new RawSerialModel
                        {
                            Epc = serial.Epc,
                            PosId = serial.PosId,
                            CreatedDate = DateTime.Now,
                            WarehouseCode = postBody.StoreCode
                        });
                    replaceModel.IsUpsert = true;
                    lstWrite.Add(replaceModel);
                }
                rawCol.BulkWrite(lstWrite);

                resp.Success = true;
                resp.Message = "Successfully updated!";
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Please contact administrator";

                LogHelper.LogMongoException(database, "PostRfidRaw", "RFID", ex);
            };

            return new JsonResult(resp);
        }

        [ApiKeyAuthorize]
        [Route("GetEpcInformationsByPos")]
        [HttpGet]
        public async Task<JsonResult> GetEpcInformationsByPos(String posId)
        {
            JsonSerialInfoResponse resp = new JsonSerialInfoResponse();
            try
            {
                // The request is logged before the PosId is checked, so empty ids are logged too.
                LogHelper.LogMongo(database, "GetEpcInformationsByPos", "jpos", posId, "Incoming Request: PosId { " + posId + " }");
                if (!String.IsNullOrEmpty(posId))
                {
                    var rawCol = database.GetCollection<RawSerialModel>("a_rfid_raw");
                    var readerCol = database.GetCollection<ReaderModel>("a_rfid_reader");
                    var serialCol = database.GetCollection<SerialModel>("a_item_serial");
                    // The reader whose Model equals the PosId supplies BufferTime, the number of
                    // seconds a raw read stays eligible.
                    var filterReader = Builders<ReaderModel>.Filter.Eq(x => x.Model, posId);
                    var readerinfo = readerCol.Find(filterReader).FirstOrDefault();

                    if (readerinfo != null)
                    {
                        // Example: BufferTime 30 at 10:00:30 accepts only reads with CreatedDate
                        // at or after 10:00:00.
                        var bufferSec = DateTime.Now.AddSeconds(readerinfo.BufferTime * -1);
                        var filterRaw = Builders<RawSerialModel>.Filter.And(
                            Builders<RawSerialModel>.Filter.Eq(x => x.PosId, posId),
                            Builders<RawSerialModel>.Filter.Gte(x => x.CreatedDate, bufferSec));
                        var lstRaw = rawCol.Find(filterRaw).ToList();
                        if (lstRaw != null && lstRaw.Count > 0 && readerinfo != null)
                        {
                            // Recent raw EPCs are looked up in the Mongo a_item_serial collection;
                            // reads with no matching serial are dropped from the result without
                            // notice.
                            var filter = Builders<SerialModel>.Filter.In(x => x.Epc, lstRaw.Select(x => x.Epc));
                            var serials = serialCol.Find(filter).ToList();
                            if (serials.Count > 0)
                            {
                                resp.Serials = serials.Select(x => new JsonSerialInfo
                                {
                                    Epc = x.Epc,
                                    ItemMasterCode = x.ItemMasterCode,
                                    ItemUomCode = x.ItemUomCode
                                }).ToList();
                                resp.Success = true;

                                // After a successful lookup, every raw read for this PosId is
                                // deleted, including reads outside the window, so the next call
                                // starts from fresh reads. On failure the reads are kept and may
                                // age out of the window.
                                rawCol.DeleteMany(Builders<RawSerialModel>.Filter.Where(x => x.PosId == posId));
                            }
                            else
                            {
                                resp.Serials = null;
                                resp.Success = false;
                                resp.Message = "No serial informations found for PosId: " + posId;
                            }
                        }
                        else
                        {
                            resp.Serials = null;
                            resp.Success = false;
                            resp.Message = "No valid scanned serials found for PosId: " + posId;
                        }
                    }
                    else
                    {
                        resp.Serials = null;
                        resp.Success = false;
                        resp.Message = "Reader settings is empty";
                    }
                }
                else
                {
                    resp.Serials = null;
                    resp.Success = false;
                    resp.Message = "PosId parameter is empty";
                }
            }
            catch (Exception ex)
            {
                resp.Serials = null;
                resp.Success = false;
                resp.Message = "Please contact administrator";

                LogHelper.LogMongoException(database, "GetEpcInformationsByPos", "jpos", ex);
            };
            LogHelper.LogMongo(database, "GetEpcInformationsByPos", "jpos", posId, "Outgoing Response: " + JsonConvert.SerializeObject(resp));
            return new JsonResult(resp);
        }

        [ApiKeyAuthorize]
        [Route("GetEpcInformationsByEpc")]
        [HttpGet]
        public async Task<JsonResult> GetEpcInformationsByEpc(String epc, String posId)
        {
            JsonSerialInfoResponse resp = new JsonSerialInfoResponse();
            try
            {
                // Both parameters are required; when both are empty the PosId message is the one
                // returned. PosId is used only for logging, and the first serial matching the EPC
                // is returned.
                if (!String.IsNullOrEmpty(epc) && !String.IsNullOrEmpty(posId))
                {
                    var serialCol = database.GetCollection<SerialModel>("a_item_serial");
                    var serialinfo = serialCol.Find(x => x.Epc == epc).FirstOrDefault();
                    if (serialinfo != null)
                    {
                        resp.Serials.Add(new JsonSerialInfo
                        {
                            Epc = serialinfo.Epc,
                            ItemMasterCode = serialinfo.ItemMasterCode,
                            ItemUomCode = serialinfo.ItemUomCode
                        });
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Serials = null;
                        resp.Success = false;
                        resp.Message = "Serial not found";
                    }
                }
                else if (String.IsNullOrEmpty(posId))
                {
                    resp.Serials = null;
                    resp.Success = false;
                    resp.Message = "PosId parameter is empty";
                }
                else
                {
                    resp.Serials = null;
                    resp.Success = false;
                    resp.Message = "EPC parameter is empty";
                }
            }
            catch (Exception ex)
            {
                resp.Serials = null;
                resp.Success = false;
                resp.Message = "Please contact administrator";

                LogHelper.LogMongoException(database, "GetEpcInformationsByEpc", "jpos", ex);
            };
            // Only the outgoing response is logged here; unlike the PosId lookup, the incoming
            // request is not.
            LogHelper.LogMongo(database, "GetEpcInformationsByEpc", "jpos", posId, "Outgoing Response: " + JsonConvert.SerializeObject(resp));
            return new JsonResult(resp);
        }

        [Obsolete]
        [Authorize]
        [Route("GetItemSerialsMongoCount")]
        [HttpGet]
        public async Task<JsonResult> GetItemSerialsMongoCount(DateTime? lastSyncDate, int binId)
        {
            var resp = new Cyrivel.Sync.Model.JsonObjectCount();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                int count = 0;
                // Counts active serials in one bin that were created or updated since the date;
                // the inner LIMIT caps the count at 1,000,000. Since count starts at 0, the result
                // equals count0, and a zero count is reported as a failure.
                var count0 = await connection.ExecuteScalarAsync<int>(
                    @"
                            SELECT COUNT(*)
                            FROM (SELECT 1
                                FROM a_item_serial
                                WHERE BinId = @Bin 
                                AND IsActive
                                AND (@SyncDate is null OR CreatedDate >= @SyncDate OR UpdatedDate >= @SyncDate)
                                LIMIT 1000000) AS count
                    ", new { Bin = binId, SyncDate = lastSyncDate }
                );
                count = count0 + count;

                if (count > 0)
                {
                    resp.CountInt = count;
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No data found";
                }
            }

            return new JsonResult(resp);
        }

        [Obsolete]
        [Authorize]
        [Route("GetBinList")]
        [HttpGet]
        public async Task<JsonResult> GetBinList(DateTime? lastSyncDate)
        {
            var resp = new Cyrivel.Sync.Model.JsonObjectCount();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Lists only the ids of active bins created or updated since the date, returned in
                // IntList; an empty list is reported as a failure.
                var bins = await connection.QueryAsync<int>(
                    @"
                        SELECT BinId 
                        FROM a_bin 
                        WHERE IsActive 
                            AND (@SyncDate is null OR CreatedDate >= @SyncDate OR UpdatedDate >= @SyncDate)", new { SyncDate = lastSyncDate }
                );

                var binList = bins.ToList();
                if (binList != null && binList.Count > 0)
                {
                    resp.IntList = binList;
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No data found";
                }
            }

            return new JsonResult(resp);
        }

        [Obsolete]
        [Authorize]
        [Route("GetItemSerialsMongoOld")]
        [HttpGet]
        public async Task<JsonResult> GetItemSerialsMongoOld(DateTime? lastSyncDate, int binId, int offset)
        {
            JsonSerialInfoResponse resp = new JsonSerialInfoResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Offset paging within one bin: LIMIT @OffSet, 100000 skips offset rows in id
                // order and returns up to 100,000. Example: offset 200000 returns the 200,001st to
                // 300,000th matching rows. There is no IsActive test here, unlike
                // GetItemSerialsMongoCount, so the count and these pages can differ.
                var serials = await connection.QueryAsync<JsonSerialInfo>(@"
                    SELECT 
                        itemserial.EncodedEPC AS Epc, 
                        itemmaster.Code AS ItemMasterCode, 
                        itemuom.Code AS ItemUomCode, 
                        warehouse.Code AS WarehouseCode,
                        itemserial.UpdatedDate AS UpdatedDate,
                        itemserial.CreatedDate AS CreatedDate
                    FROM 
                        a_item_serial itemserial
                    INNER JOIN 
                        a_item_master itemmaster ON itemserial.ItemMasterId = itemmaster.ItemMasterId
                    INNER JOIN 
                        a_item_uom itemuom ON itemserial.ItemUomId = itemuom.ItemUomId
                    LEFT JOIN 
                        a_bin bin ON itemserial.BinId = bin.BinId
                    LEFT JOIN 
                        a_zone zone ON bin.ZoneId = zone.ZoneId
                    left join 
                        a_warehouse warehouse ON zone.WarehouseId = warehouse.WarehouseId
                    WHERE 
                        (@SyncDate is null OR itemserial.CreatedDate >= @SyncDate OR itemserial.UpdatedDate >= @SyncDate)
                        AND itemserial.BinId = @Bin
                    ORDER BY 
                        itemserial.ItemSerialId
                        LIMIT @OffSet, 100000", new { SyncDate = lastSyncDate, offSet = offset, Bin = binId });

                if (serials.Count() > 0)
                {
                    resp.Success = true;
                    resp.Serials = serials.ToList();
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No data found";
                }
            }

            return new JsonResult(resp);
        }
    }
}
