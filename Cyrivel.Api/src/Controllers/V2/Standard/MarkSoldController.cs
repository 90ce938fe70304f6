/*
 * Exposes HTTP endpoints for a warehouse inventory API: marking serialised stock as sold, taking
 * it back as a sales return, reading RFID reader settings, paging item serials by id range, and
 * storing raw RFID reads. The two serial endpoints share one flow: check the ACL, find the
 * warehouse, confirm every requested serial is in the right state, then flip its flags, move it to
 * a staging bin and adjust inventory summaries. UpdatePallet then carries the same flag and bin
 * change down to nested child serials. The range endpoints work as a pair: GetItemSerialRangeId
 * supplies the bounds, and GetItemSerialsByRange returns the rows between them. PostRfidRaw writes
 * to MongoDB rather than the relational store.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Mongo;
using JsonDataClass.Sync;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    [Route("api/v2/[controller]")]
    [ApiController, ApiExplorerSettings(IgnoreApi = false)]
    public class MarkSoldController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, company, user id and warehouse for ACL checks, logging
        /// and transaction records.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// MongoDB database used only by PostRfidRaw, both for the a_rfid_raw collection and for
        /// request and exception logs.
        /// </summary>
        private readonly IMongoDatabase database;
        public MarkSoldController(IUserService userService, IMongoDatabase _database)
        {
            _userService = userService;
            database = _database;
        }
        #region MarkSold
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize, Route("UpdateMarkSoldBySerials"), HttpPut]
        public async Task<JsonResult> UpdateMarkSoldBySerials(JsonItemSerialList soldList)
        {
            // Success and Message are set on every exit path; an early return sends whatever was
            // set just before it.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = nameof(MarkSoldController).Replace("Controller", ""),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateMarkSoldBySerials"
            };
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Mark sold and sales return both check the same Sales action on the MarkSold
                    // controller, and the check also receives the client IP.
                    if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Sales.ToString(), ControllerType.MarkSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                    {
                        List<JsonItemSerial> serialList = soldList.ItemSerialList;
                        // Every item serial row is loaded into memory, and both the pre-check and
                        // the per-serial lookup below run as LINQ-to-objects over this list.
                        var serials = await db.a_item_serial.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(soldList.Warehouse);
                        // When no warehouse matches, the reply names the requested code, and this
                        // failure is not written to the debug log.
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + soldList.Warehouse.Code + " not found";
                            return new JsonResult(resp);
                        }
                        // Company id taken from the warehouse's entity group and used for the
                        // success log entries; error logs use the user's company instead.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        if (serialList != null)
                        {
                            // Validates the whole batch before anything is written. A serial
                            // qualifies when its Serial or EncodedEPC matches (EPC only when EpcNo
                            // is non-null), it is received and active, its bin's zone is in this
                            // warehouse, and it is neither issued nor picked. The first request
                            // entry with no such match aborts the batch.
                            var missingSerial = serialList.FirstOrDefault(s => !serials.Any(x => (x.Serial == s.SerialNo || (s.EpcNo != null && x.EncodedEPC == s.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && !x.IsIssued && !x.IsPicked));
                            if (missingSerial != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                                if (this._userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]"); }
                                return new JsonResult(resp);
                            }
                            // A 17-digit timestamp down to milliseconds, shared by every serial in
                            // this request so their transaction records carry one id.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                // Same predicate as the pre-check, re-run per entry. If one serial
                                // appears twice in the list, the first pass sets IsIssued on the
                                // in-memory entity, so the second pass finds nothing and hits the
                                // not-found branch while the first change stays saved.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && !x.IsIssued && !x.IsPicked);
                                if (sn != null)
                                {
                                    // Picked and issued become true and received becomes false,
                                    // the reverse of what the sales return filter looks for, so a
                                    // sold serial can later be returned.
                                    sn.IsPicked = true;
                                    sn.IsIssued = true;
                                    sn.IsReceived = false;
                                    // The original bin is captured before BinId changes, so the
                                    // bin and zone decrements below go to the location the item
                                    // left.
                                    var originalBin = sn.a_bin;
                                    // The staging bin is chosen by this flag combination, which
                                    // differs from the one used for returns; .Value throws if no
                                    // bin id comes back, and the catch block reports that.
                                    sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, false, false, true).Value;
                                    db.Entry(sn).State = EntityState.Modified;
                                    // Saves each serial on its own, before its summaries are
                                    // adjusted, so serials processed before a later failure stay
                                    // committed.
                                    await db.SaveChangesAsync();
                                    // Negative Qty lowers the warehouse, bin, zone and company
                                    // item totals by the serial's quantity; for example, a serial
                                    // with Qty 12 subtracts 12 from each.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateBinSummary(originalBin.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(originalBin.a_zone.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    // Pallets record their Packages count and other serials record
                                    // 0, under the shared transaction id with type Pick.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Mark Sold", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Pick, sn.ItemSerialId);
                                    // Success entries are logged whatever the debug mode; error
                                    // entries below are logged only when the company's
                                    // EnableDebugMode is on.
                                    Logger.Log(compId, "Mark Sold", "Serial Mark Sold [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                    //UpdatePallet
                                    if (sn.IsPallet)
                                    {
                                        // Children of a pallet get the same flags and the new
                                        // staging bin. Summary adjustments and transaction records
                                        // are made only for the top serial handled here.
                                        UpdatePallet(sn.ItemSerialId, false, sn.BinId);
                                    }                                    
                                }
                                else
                                {
                                    // Reached only if the serial list changes between the
                                    // pre-check and this lookup, for example through the duplicate
                                    // case above.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (this._userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);                                    
                                }
                            }
                            resp.Success = true;
                            resp.Message = "Serials successfully mark sold";
                        }
                        else
                        {
                            // A null ItemSerialList is reported as no items; an empty list passes
                            // the pre-check and ends in the success message.
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (this._userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Not authenticated!";
                        if (this._userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including null navigation properties or a missing staging bin, is
                // returned as its message text.
                resp.Success = false;
                resp.Message = e.Message;
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }
        #endregion

        #region Sales Return
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize, Route("UpdateSalesReturnBySerials"), HttpPut]
        public async Task<JsonResult> UpdateSalesReturnBySerials(JsonItemSerialList returnList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "MarkSold",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateSalesReturnBySerials"
            };
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Sales.ToString(), ControllerType.MarkSold.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                    {
                        List<JsonItemSerial> serialList = returnList.ItemSerialList;
                        var serials = await db.a_item_serial.ToListAsync();
                        // Delivery orders and packings are loaded, but nothing below reads them.
                        var deliveryOrders = await db.a_delivery_order.ToListAsync();
                        var packings = await db.a_packing.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(returnList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + returnList.Warehouse.Code + " not found";
                            return new JsonResult(resp);
                        }
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        if (serialList != null)
                        {
                            // The inverse of the mark-sold filter: the serial must be issued,
                            // picked, not received, active and in this warehouse, so only
                            // previously sold serials can be returned.
                            var missingSerial = serialList.FirstOrDefault(s => !serials.Any(x => (x.Serial == s.SerialNo || (s.EpcNo != null && x.EncodedEPC == s.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsIssued && x.IsPicked));
                            if (missingSerial != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                                if (this._userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]"); }
                                return new JsonResult(resp);
                            }
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsIssued && x.IsPicked);
                                if (sn != null)
                                {
                                    sn.IsPicked = false;
                                    sn.IsIssued = false;
                                    sn.IsReceived = true;
                                    // This flag combination picks a different staging bin from
                                    // mark sold; the serial is placed there and marked received
                                    // again.
                                    sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false).Value;
                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    // Summaries grow by Qty here. Bin and zone totals use the new
                                    // staging bin, because the bin the serial was sold from is not
                                    // kept.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.a_zone.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    // Recorded with type Receive, under a transaction id shared by
                                    // the whole return batch.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Sales Return", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), String.Empty, TransactionType.Receive, sn.ItemSerialId);
                                    Logger.Log(compId, "Sales Return", "Serial Return [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                    //UpdatePallet
                                    if (sn.IsPallet)
                                    {
                                        // Passing true makes UpdatePallet set the received state
                                        // on all nested children.
                                        UpdatePallet(sn.ItemSerialId, true, sn.BinId);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (this._userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            resp.Success = true;
                            resp.Message = "Serials successfully returned";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (this._userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Not authenticated!";
                        if (this._userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Walks the pallet tree depth first. Each call opens its own context, loads every serial,
        /// and treats those whose ParentSerialId equals serialId as children. IsReturn true sets
        /// received and clears picked and issued; false does the reverse. Every child goes to
        /// binId, and a child that is itself a pallet recurses with the same arguments, so a pallet
        /// of cartons of units is updated at every level.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsReturn, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var serials = db.a_item_serial.ToList();
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    childSerial.IsPicked = IsReturn ? false : true;
                    childSerial.IsIssued = IsReturn ? false : true;
                    childSerial.IsReceived = IsReturn ? true : false;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = EntityState.Modified;
                    // Each child is saved on its own, before its own children are visited.
                    db.SaveChanges();
                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsReturn, binId);
                    }
                }
            }
        }
        #endregion

        #region RFID Reader Settings
        [Authorize, Route("GetRfidReaderSettings"), HttpGet]
        public async Task<JsonResult> GetRfidReaderSettings()
        {
            JsonReaderCfgResponse resp = new JsonReaderCfgResponse();
            try
            {
                using (var db = new CyrivelDataEntities())
                using (var cn = db.Database.Connection)
                {
                    // The warehouse comes from the signed-in user, not from a request parameter.
                    var warehouseId = this._userService.GetUserWarehouseId();
                    // Stations are filtered by the user's warehouse, while WarehouseCode comes
                    // from the reader's own WarehouseId. A reader whose station or warehouse row
                    // is missing is left out by the inner joins.
                    var readers = cn.Query<JsonReaderCfg>(@"
                        SELECT 
                            reader.Model,
                            reader.BufferTime,
                            warehouse.Code as WarehouseCode
                        FROM a_rfid_reader reader
                        INNER JOIN a_rfid_station station
                            ON station.RfidStationId = reader.RfidStationId
                        INNER JOIN a_warehouse warehouse
                            ON warehouse.WarehouseId = reader.WarehouseId
                        WHERE 
                            station.WarehouseId = @Warehouse
                    ", new { Warehouse = warehouseId }).ToList();
                    // An empty result is reported as a failure with a message, not as an empty
                    // success.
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
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
            }
            return new JsonResult(resp);
        }
        #endregion

        #region Fetch Item Serial
        /// <summary>
        /// Returns the lowest and highest active ItemSerialId created at or after lastSyncDate, or
        /// across all active serials when it is null. The client passes these bounds to
        /// GetItemSerialsByRange. Exceptions are not caught here, so they leave the method
        /// unhandled.
        /// </summary>
        [Authorize, Route("GetItemSerialRangeId"), HttpGet]
        public async Task<JsonResult> GetItemSerialRangeId(DateTime? lastSyncDate)
        {
            JsonBatchRangeResponse resp = new JsonBatchRangeResponse();
            using (var db = new CyrivelDataEntities())
            using (var cn = db.Database.Connection)
            {
             
                    // Both ids are nullable: with no matching rows, StartId and LastId are null,
                    // but Success is still set to true.
                    resp.StartId = cn.QueryFirstOrDefault<int?>(@"
                        SELECT 
                            ItemSerialId
                        FROM
                            a_item_serial
                        WHERE
                            (@SyncDate IS NULL OR CreatedDate >= @SyncDate)
                            AND IsActive
                        ORDER BY ItemSerialId ASC
                        LIMIT 1
                    ", new {
                        SyncDate = lastSyncDate
                    });

                    // Same filter in descending order, so LastId is the maximum id.
                    resp.LastId = cn.QueryFirstOrDefault<int?>(@"
                        SELECT 
                            ItemSerialId
                        FROM
                            a_item_serial
                        WHERE
                            (@SyncDate IS NULL OR CreatedDate >= @SyncDate)
                            AND IsActive
                        ORDER BY ItemSerialId DESC
                        LIMIT 1;
                    ", new {
                        SyncDate = lastSyncDate
                    });

                    resp.Success = true;

                
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns active serials whose id lies between startId and lastId inclusive. Only id and
        /// IsActive are filtered, so an older serial whose id falls inside the range is also
        /// returned; for example, bounds 100 and 250 return id 180 even if it was created before
        /// the sync date.
        /// </summary>
        [Authorize, Route("GetItemSerialsByRange"), HttpGet]
        public async Task<JsonResult> GetItemSerialsByRange(int startId, int lastId)
        {
            JsonSerialInfoResponse resp = new JsonSerialInfoResponse();
                using (var db = new CyrivelDataEntities())
                using (var connection = db.Database.Connection)
                {
                    // Serials without an item master or UOM are dropped by the inner joins. The
                    // left joins keep serials with no bin, zone or warehouse, and their
                    // WarehouseCode comes back null.
                    var result = await connection.QueryAsync<JsonSerialInfo>(@"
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
                ", new { Start = startId, End = lastId });
                var records = result.ToList();
                    // As with the reader settings, no rows gives Success false with "No data
                    // found".
                    if (records.Count() > 0)
                    {
                        resp.Success = true;
                        resp.Serials = records.ToList();
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No data found";
                    }
                }
            return new JsonResult(resp);
        }
        #endregion

        #region RFID_RAW

        /// <summary>
        /// Authenticated by API key instead of the user token that the other endpoints require.
        /// </summary>
        [Route("PostRfidRaw"), HttpPost]
        [ApiKeyAuthorize]
        public async Task<JsonResult> PostRfidRaw(JsonPosting postBody)
        {
            JsonPostingResponse resp = new JsonPostingResponse();
            try
            {
                // The whole incoming body is serialised to JSON and logged to MongoDB under the
                // posting's PosId before any write.
                Cyrivel.Core.V2.Helpers.LogHelper.LogMongo(database, "PostRfidRaw", $"pos", postBody.PosId, $"Incoming Request: {JsonConvert.SerializeObject(postBody)}");
                var collection = database.GetCollection<RawSerialModel>("a_rfid_raw");
                var bulkOps = new List<WriteModel<RawSerialModel>>();
                // Builds one replace-with-upsert per posted serial, keyed on Epc. An existing EPC
                // document is fully replaced, so CreatedDate resets to now on every post; if an
                // EPC appears twice in one body, the later entry decides the stored document.
                foreach (JsonSerialInfo serial in postBody.Serials)
                {
                    var upsertOne = new ReplaceOneModel<RawSerialModel>(
                        Builders<RawSerialModel>.Filter.Where(x => x.Epc == serial.Epc),
                        new RawSerialModel
                        {
                            Epc = serial.Epc,
                            PosId = serial.PosId,
                            CreatedDate = DateTime.Now,
                            WarehouseCode = postBody.StoreCode
                        }
                        )
                    { IsUpsert = true };
                    bulkOps.Add(upsertOne);
                }
                // All upserts are sent in one bulk call.
                collection.BulkWrite(bulkOps);
                resp.Success = true;
                resp.Message = "Successfully updated!";

            }
            catch (Exception e)
            {
                resp.Success = false;
                // The caller gets only a generic message; the exception details go to the MongoDB
                // log.
                resp.Message = "Please contact administrator";
                Cyrivel.Core.V2.Helpers.LogHelper.LogMongoException(database, "PostRfidRaw", $"RFID", e);
            }

            return new JsonResult(resp);
        }
        #endregion
    }
}
