/*
 * Serves HTTP endpoints for RFID stations, readers, antenna configurations and station settings.
 * Most of the data is read through an Entity Framework context and mapped onto JSON DTOs. Each
 * action builds a response object, sets Success and Message on it and returns it as a JSON body;
 * most exceptions are caught and become a failed response rather than an error status.
 * UpdateRFIDReaderStatus loads readers with Dapper, moves readers and antennas between online and
 * offline, notifies each affected warehouse once an outage outlasts a company timer, and then
 * bulk-merges the rows back. ReaderErrorData and ReaderDataBatchPelrinia accept data sent by
 * readers: the first stores an error log row, the second passes matched tag serials to Receiving
 * for each antenna's bin.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Rfid;
using JsonDataClass.Sync;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Polly;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.RFID {
    /// <summary>
    /// The [controller] token becomes "Reader", so every action below is reached at
    /// api/v2/rfid/Reader/ followed by its own Route value.
    /// </summary>
    [Route("api/v2/rfid/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = false)]

    public class ReaderController : ControllerBase {
        /// <summary>
        /// This is the only injected dependency. GetRFIDStations uses it for the caller's warehouse
        /// id, and UpdateRFIDReaderStatus and ReaderDataBatchPelrinia use it for the user and
        /// company ids they pass on.
        /// </summary>
        private readonly IUserService _userService;

        public ReaderController(IUserService userService) {
            _userService = userService;
        }
         	
        /// <summary>
        /// Returns every settings row stored for a station id. Nullable bit and int values collapse
        /// to false and 0, so the client can't tell a null from an explicit zero. An unknown
        /// station id and a station with no rows both give the same "No settings found!" failure.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to retrieve RFID Settings")]
        [Route("GetRfidSettings")]
        [HttpGet]
        public async Task<JsonResult> GetRfidSettings(int stationId) {
            JsonRfidSettingsList resp = new JsonRfidSettingsList();
            try
            {
                using (new CyrivelDataEntities().Database.Connection)
                {
                    using (CyrivelDataEntities context = new CyrivelDataEntities())
                    {
                        // The station filter runs in the database. ToList materializes the rows
                        // before they are mapped, so the loop does no further querying.
                        var rfidSettings = context.a_rfid_settings.Where(x => x.RfidStationId == stationId).ToList();
                        foreach (var rfidSetting in rfidSettings)
                        {
                            JsonRfidSettings s = new JsonRfidSettings
                            {
                                BitValue = rfidSetting.BitValue.GetValueOrDefault(),
                                ConfigName = rfidSetting.ConfigName,
                                DateValue = rfidSetting.DateTimeValue,
                                IntValue = rfidSetting.IntValue.GetValueOrDefault(),
                                StringValue = rfidSetting.StringValue
                            };
                            resp.Settings.Add(s);
                        }

                        // An empty result is reported as a failure rather than as a successful
                        // empty list. Clients must check Success before reading Settings.
                        if (resp.Settings.Count > 0)
                        {
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No settings found!";
                        }

                        return new JsonResult(resp);

                    } //End using
                }//End using
            }
            catch (Exception ex)
            {
                // Any exception, including a database failure, still comes back as a normal JSON
                // body, with the exception text in Message.
                resp.Success = false;
                resp.Message = ex.Message;
                return new JsonResult(resp);
            }
        }
        
        /// <summary>
        /// This action returns the same settings mapping as GetRfidSettings, but the client passes
        /// a station name instead of an id. The station is resolved first, so a missing station
        /// ("No station found!") is reported apart from a station with no settings.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API to retrieve RFID Settings")]
        [Route("GetRfidSettingsNew")]
        [HttpGet]
        public async Task<JsonResult> GetRfidSettingsNew(string stationName) {
            JsonRfidSettingsList resp = new JsonRfidSettingsList();
            try
            {
                using (new CyrivelDataEntities().Database.Connection)
                {
                    using (CyrivelDataEntities context = new CyrivelDataEntities())
                    {
                        // Names are compared exactly. If several stations share a name, the first
                        // row the database returns is used, and no ordering is applied.
                        var rfidStation = context.a_rfid_station.FirstOrDefault(x => x.Name == stationName);

                        if (rfidStation != null)
                        {
                            var rfidSettings = context.a_rfid_settings.Where(x => x.RfidStationId == rfidStation.RfidStationId).ToList();
                            foreach (var rfidSetting in rfidSettings)
                            {
                                JsonRfidSettings s = new JsonRfidSettings
                                {
                                    BitValue = rfidSetting.BitValue.GetValueOrDefault(),
                                    ConfigName = rfidSetting.ConfigName,
                                    DateValue = rfidSetting.DateTimeValue,
                                    IntValue = rfidSetting.IntValue.GetValueOrDefault(),
                                    StringValue = rfidSetting.StringValue
                                };
                                resp.Settings.Add(s);
                            }

                            if (resp.Settings.Count > 0)
                            {
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No settings found!";
                            }

                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No station found!";
                        }
                        

                        return new JsonResult(resp);

                    } //End using
                }//End using
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Works in two modes. When byWarehouse is true, data is ignored and every active station
        /// in the caller's warehouse is returned. Otherwise data must be an active station's exact
        /// name and at most one station is returned. Each station carries its active readers, and
        /// each reader carries all of its antenna configs and GPIO entries.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [SwaggerOperation(Summary = "API to retrieve RFID Stations")]
        [Route("GetRFIDStations")]
        [HttpGet]
        public async Task<JsonResult> GetRFIDStations(string data, bool byWarehouse = false) {
            RfidStationResp resp = new RfidStationResp();
            try
            {
                using (new CyrivelDataEntities().Database.Connection)
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<a_rfid_reader> rfidReaderLists = new List<a_rfid_reader>();
                        
                        List<a_rfid_station> stats = new List<a_rfid_station>();
                        if (byWarehouse)
                        {
                            // The warehouse comes from the caller's identity, not from the
                            // request, so a client can only list stations of its own warehouse
                            // this way.
                            var warehouseId = _userService.GetUserWarehouseId();
                            stats = await db.a_rfid_station.Where(x => x.WarehouseId == warehouseId&&x.IsActive).ToListAsync();
                        }
                        else
                        {
                            // Inactive stations are excluded, so naming an inactive station gives
                            // the same failure as naming one that doesn't exist.
                            var station = await db.a_rfid_station.FirstOrDefaultAsync(x => x.Name == data && x.IsActive);
                            if (station != null)
                            {
                                stats.Add(station);
                            }
                        }

                        List<RfidStation> stationLists = new List<RfidStation>();
                        foreach (a_rfid_station st0 in stats)
                        {
                            // st is captured by the query at the reader lookup below, so that
                            // query filters on this station's id.
                            var st = st0;

                            RfidStation sta = new RfidStation
                            {
                                StationId = st.RfidStationId,
                                StationName = st.Name,
                                Site = st.Site,
                                Description = st.Description,
                                IsActive = st.IsActive,
                                Operation = st.Operation,
                                Remarks = st.Remarks
                            };
                            // Runs one query per station and keeps only active readers. Antenna
                            // configs and GPIO rows are reached through each reader's navigation
                            // properties, not through this query.
                            rfidReaderLists = await db.a_rfid_reader.Where(x => x.RfidStationId == st.RfidStationId&&x.IsActive).ToListAsync();
                            List<RFIDReadersConfig> configLists = new List<RFIDReadersConfig>();

                            if (rfidReaderLists != null)
                            {

                                foreach (a_rfid_reader rfidReader in rfidReaderLists)
                                {
                                    RFIDReadersConfig config = new RFIDReadersConfig
                                    {
                                        ReaderId = rfidReader.RfidReaderId,
                                        Brand = rfidReader.Model,
                                        Enable = rfidReader.IsActive,
                                        IPAddress = rfidReader.IpAddress,
                                        MacAddress = rfidReader.MacAddress,
                                        Model = rfidReader.Model,
                                        Port = rfidReader.Port,
                                        ReaderName = rfidReader.Model,
                                        SiteName = rfidReader.a_rfid_station.Name,
                                        AllowClose = rfidReader.AllowClose,
                                    };

                                    // Antenna configs are not filtered by IsActive. Inactive
                                    // antennas are still returned, with their state carried in
                                    // Enable.
                                    foreach (a_rfid_reader_cfg item in rfidReader.a_rfid_reader_cfg)
                                    {
                                        AntConfig cf = new AntConfig
                                        {
                                            AntNo = item.AntNo,
                                            AntName = item.AntName,
                                            Enable = item.IsActive,
                                            Power = item.Power,
                                            RSSI = (decimal)item.RSSI,
                                            Mode = item.Mode,
                                            SeenCount = item.SeenCount,
                                            BinCode = item.a_bin != null ? item.a_bin.Code : "",
                                            TagHoldSecond = item.TagHoldSecond,
                                        };
                                        config.Configs.Add(cf);
                                    }
                                    foreach (a_rfid_reader_gpio gpio in rfidReader.a_rfid_reader_gpio)
                                    {
                                        ReaderGpio gp = new ReaderGpio
                                        {
                                            Action = gpio.Action,
                                            ActiveHigh = gpio.ActiveHigh,
                                            Enable = gpio.Enable,
                                            IoName = gpio.IoName,
                                            Type = gpio.Type,
                                            IoNo = gpio.IoNo,
                                            AntNo = gpio.AntNo,
                                            IsMotionSensor = gpio.IsMotionSensor,
                                        };
                                        
                                        config.Gpios.Add(gp);
                                    }
                                    configLists.Add(config);
                                }

                                // ReaderList is assigned even when the station has no active
                                // readers, so such a station comes back with an empty list rather
                                // than being dropped.
                                sta.ReaderList = configLists;

                            }

                            stationLists.Add(sta);
                        }

                        // The list is empty when no active station matched the name or the
                        // caller's warehouse has none. That case is reported as a failure.
                        if (stationLists.Count > 0)
                        {
                            resp.Stations = stationLists;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No Station Not Found";
                        }

                    }

                    return new JsonResult(resp);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// The client posts reader and antenna online flags plus a SyncDate. Matching rows are
        /// loaded, their online, offline-date and notified fields are updated, and a notification
        /// goes out per warehouse once something has stayed offline past the company timer. All
        /// loaded rows are then merged back in one transaction. Reader ids the database doesn't
        /// know are ignored.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to sync RFID readers' status")]
        [Route("UpdateRFIDReaderStatus")]
        [HttpPost]
        public async Task<JsonResult> UpdateRFIDReaderStatus(RfidReaderStatusPost postBody)
        {
            JsonPostingResponse resp = new JsonPostingResponse();
            try
            {
                // The caller's user id is read before any database work and is passed on as the
                // user behind the offline notifications.
                var userId = _userService.GetUserId();
                using (DbConnection dbConnection = new CyrivelDataEntities().Database.Connection)
                {
                    try
                    {
                        var param = _userService.GetUserCompanyId();
                        // The number of seconds a reader or antenna must stay offline before it is
                        // notified, read per company. The same threshold applies to readers and to
                        // antennas.
                        var AntOfflineAfter = StandardHelper.GetSystemParameter<decimal>(param,
                            SystemParameter.RfidOfflineTimerInSecond);
                        var warehouseIds = new List<int>();
                        // Dapper maps each joined row into a reader, its station and one antenna
                        // config, and splitOn names the first column of the station part and the
                        // config part. The LEFT JOIN gives a null config for a reader with no
                        // antennas. Dapper expands the id sequence in IN @Readers into one
                        // parameter per element.
                        var getLists = dbConnection.Query<a_rfid_reader, a_rfid_station, a_rfid_reader_cfg, a_rfid_reader>(
                            @"
                        SELECT * 
                        FROM 
                            a_rfid_reader rr
                        INNER JOIN
                            a_rfid_station rs ON rr.RfidStationId = rs.RfidStationId
                        LEFT JOIN
                            a_rfid_reader_cfg rrc ON rr.RfidReaderId = rrc.RfidReaderId
                        WHERE
                            rr.RfidReaderId IN @Readers", (header, station, cfg) =>
                            {
                                // Each row yields its own reader object holding at most one
                                // config. The config's back-reference lets the antenna branch
                                // below reach the station's warehouse through it.
                                header.a_rfid_station = station;
                                header.a_rfid_reader_cfg = new List<a_rfid_reader_cfg>();
                                if (cfg != null)
                                {
                                    cfg.a_rfid_reader = header;
                                    header.a_rfid_reader_cfg.Add(cfg);
                                }


                                return header;
                            }, new {Readers = postBody.Readers.Select(x => x.ReaderId)},
                            splitOn: "RfidStationId, RfidReaderCfgId").ToList();
                        // Collapses the per-row copies into one reader per id. The first copy is
                        // kept and the configs from all of its rows are gathered onto it. For
                        // example, reader 7 with antennas 1 and 2 arrives as two objects and
                        // leaves as one with two configs. Each config's back-reference still
                        // points to its own row's copy, and every copy has its station set.
                        getLists = getLists.GroupBy(x => x.RfidReaderId).Select(g =>
                        {
                            var reader = g.First();
                            reader.a_rfid_reader_cfg = g.SelectMany(p => p.a_rfid_reader_cfg).ToList();
                            return reader;
                        }).ToList();

                        // Posted entries are matched by ReaderId against the loaded rows. If the
                        // same id is posted twice, both entries update the same object in order,
                        // so the later entry's state is the one saved.
                        foreach (RfidReaderStatus reader in postBody.Readers)
                        {
                            var searchReader = getLists.FirstOrDefault(x => x.RfidReaderId == reader.ReaderId);

                            if (searchReader != null)
                            {
                                // Coming online clears the offline date and the notified flag, so
                                // a later outage can notify again.
                                if (reader.IsOnline)
                                {
                                    searchReader.IsOnline = true;
                                    searchReader.OfflineDate = null;
                                    searchReader.IsNotified = false;
                                }
                                else
                                {
                                    // A change from online to offline starts the outage clock at
                                    // the client's SyncDate. A reader that was already offline
                                    // keeps its existing offline date, and SyncDate is used only
                                    // when none is stored.
                                    if (searchReader.IsOnline)
                                    {
                                        searchReader.IsOnline = false;
                                        searchReader.OfflineDate = postBody.SyncDate;
                                        searchReader.IsNotified = false;
                                    }
                                    else
                                    {
                                        searchReader.OfflineDate = searchReader.OfflineDate ?? postBody.SyncDate;
                                    }
                                }

                                // Notifies at most once per outage. IsNotified stays true until
                                // the reader reports online again. The offline date comes from the
                                // client's SyncDate, but it is compared with server local time.
                                // For example, with a 300-second timer and an offline date of
                                // 10:00:00, the first sync handled at or after 10:05:00 server
                                // time sets the flag.
                                if (searchReader.IsOnline == false && searchReader.IsNotified == false)
                                {
                                    if (searchReader.OfflineDate.HasValue)
                                    {
                                        if (searchReader.OfflineDate.Value.AddSeconds((double)AntOfflineAfter) <= DateTime.Now)
                                        {
                                            searchReader.IsNotified = true;
                                            // A station without a warehouse id makes .Value throw.
                                            // That sends the request to the inner catch before
                                            // anything is saved.
                                            warehouseIds.Add(searchReader.a_rfid_station.WarehouseId.Value);
                                        }
                                    }
                                }

                                // Antennas are matched by AntNo only within this reader's configs.
                                // Unknown numbers are skipped, and each match goes through the
                                // same online and offline rules as the reader.
                                foreach (RfidAntennaStatus cfg in reader.Antennas)
                                {
                                    var searchConfigs =
                                        searchReader.a_rfid_reader_cfg.FirstOrDefault(x => x.AntNo == cfg.AntNo);
                                    if (searchConfigs != null)
                                    {
                                        if (cfg.IsOnline)
                                        {
                                            searchConfigs.IsOnline = true;
                                            searchConfigs.OfflineDate = null;
                                            searchConfigs.IsNotified = false;
                                        }
                                        else
                                        {
                                            if (searchConfigs.IsOnline)
                                            {
                                                searchConfigs.IsOnline = false;
                                                searchConfigs.OfflineDate = postBody.SyncDate;
                                                searchConfigs.IsNotified = false;
                                            }
                                            else
                                            {
                                                searchConfigs.OfflineDate = searchConfigs.OfflineDate ?? postBody.SyncDate;
                                            }
                                        }

                                        if (searchConfigs.IsOnline == false && searchConfigs.IsNotified == false)
                                        {
                                            if (searchConfigs.OfflineDate.HasValue)
                                            {
                                                if (searchConfigs.OfflineDate.Value.AddSeconds((double)AntOfflineAfter) <=
                                                    DateTime.Now)
                                                {
                                                    searchConfigs.IsNotified = true;
                                                    warehouseIds.Add(searchConfigs.a_rfid_reader.a_rfid_station.WarehouseId
                                                        .Value);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Distinct leaves one notification per warehouse, even when several
                        // readers or antennas crossed the threshold in the same call.
                        if (warehouseIds.Count > 0)
                        {
                            warehouseIds = warehouseIds.Distinct().ToList();
                            var grpId = param;
                            // Notifications are sent only when the company's EmailRfidOffline
                            // parameter is true. The IsNotified flags set above are saved either
                            // way, so those outages won't notify later if the parameter is
                            // switched on.
                            if (StandardHelper.GetSystemParameter<bool>(grpId, SystemParameter.EmailRfidOffline, null, null, null, false))
                            {
                                foreach (var epc in warehouseIds)
                                {
                                    // Notifications are awaited one warehouse at a time. The loop
                                    // variable holds a warehouse id, and the call's result is not
                                    // checked.
                                    var result = await NotificationHelper.SendNotifyNotification(userId,
                                        "RFID Offline", warehouseId: epc);
                                }
                            }
                        }

                        // Readers and then their antenna configs are merged inside one
                        // transaction, so a failure leaves neither saved. Notifications have
                        // already been sent by this point, so a failed merge leaves them sent
                        // while the notified flags stay unsaved.
                        using (var trx = new System.Transactions.TransactionScope())
                        {
                            dbConnection.BulkMerge(getLists).ThenBulkMerge(x => x.a_rfid_reader_cfg);
                            trx.Complete();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures after the connection is created return here with LogHelper's
                        // message. The outer catch covers only failures before that point, such as
                        // reading the user id.
                        resp.Success = false;
                        resp.Message = LogHelper.GetExceptionMessage(ex);
                        return new JsonResult(resp);
                    }
                } //End using

                // Success is reported only once the transaction has completed without throwing.
                resp.Success = true;
                resp.Message = "Readers status updated successfully";
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks a warehouse up by its code and returns one flat list of active readers across all
        /// of its active stations. The per-station grouping is lost. This mapping omits ReaderId,
        /// antenna SeenCount, Mode and BinCode, and GPIO AntNo and IsMotionSensor, and it always
        /// sets AlarmOnFault to false.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API to retrieve RFID Readers")]
        [Route("GetRFIDReaders")]
        [HttpGet]
        public async Task<JsonResult> GetRFIDReaders(string warehouse, string location = "") {
            JsonRFIDReaders resp = new JsonRFIDReaders();
            try
            {

                using (new CyrivelDataEntities().Database.Connection)
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<a_rfid_reader> rfidReaderLists = new List<a_rfid_reader>();
                        List<a_rfid_station> stats = new List<a_rfid_station>();
                        // The warehouse is matched by its exact Code. When none matches, the
                        // request fails with a warehouse message before any station is read.
                        var wh = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == warehouse);

                        if (wh != null)
                        {
                            stats = await db.a_rfid_station.Where(x => x.WarehouseId == wh.WarehouseId && x.IsActive).ToListAsync();

                            List<RFIDReadersConfig> configs = new List<RFIDReadersConfig>();
                            
                            foreach (a_rfid_station st0 in stats)
                            {
                                var st = st0;
                                // One reader query runs per active station, keeping only active
                                // readers. Antennas and GPIOs are then read through navigation
                                // properties, without an IsActive filter.
                                rfidReaderLists = await db.a_rfid_reader.Where(x => x.RfidStationId == st.RfidStationId&&x.IsActive).ToListAsync();

                                if (rfidReaderLists != null)
                                {

                                    foreach (a_rfid_reader rfidReader in rfidReaderLists)
                                    {
                                        RFIDReadersConfig config = new RFIDReadersConfig();
                                        config.Brand = rfidReader.Model;
                                        config.Enable = rfidReader.IsActive;
                                        config.IPAddress = rfidReader.IpAddress;
                                        config.MacAddress = rfidReader.MacAddress;
                                        config.Model = rfidReader.Model;
                                        config.Port = rfidReader.Port;
                                        config.ReaderName = rfidReader.Model;
                                        config.SiteName = rfidReader.a_rfid_station.Name;
                                        config.AlarmOnFault = false;
                                        foreach (a_rfid_reader_cfg item in rfidReader.a_rfid_reader_cfg)
                                        {
                                            AntConfig cf = new AntConfig();
                                            cf.AntNo = item.AntNo;
                                            cf.AntName = item.AntName;
                                            cf.Enable = item.IsActive;
                                            cf.Power = item.Power;
                                            cf.RSSI = (decimal)item.RSSI;
                                            cf.TagHoldSecond = item.TagHoldSecond;
                                            config.Configs.Add(cf);
                                        }
                                        foreach (a_rfid_reader_gpio gpio in rfidReader.a_rfid_reader_gpio)
                                        {
                                            ReaderGpio gp = new ReaderGpio();
                                            gp.Action = gpio.Action;
                                            gp.ActiveHigh = gpio.ActiveHigh;
                                            gp.Enable = gpio.Enable;
                                            gp.IoName = gpio.IoName;
                                            gp.Type = gpio.Type;
                                            gp.IoNo = gpio.IoNo;
                                            config.Gpios.Add(gp);
                                        }

                                        configs.Add(config);
                                    }
                                }
                            }

                            // Failure is reported only when no active station in the warehouse has
                            // an active reader.
                            if (configs.Count > 0)
                            {
                                resp.Readers = configs;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No Reader Not Found";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No Warehouse Not Found";
                        }


                        return new JsonResult(resp);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                return new JsonResult(resp);
            }
        }

        /// <summary>
        /// Returns the active readers of one active station found by exact name. Antennas include
        /// SeenCount and BinCode, and GPIO entries include AntNo and IsMotionSensor. Success is set
        /// even when the station has no active readers, in which case the list is empty.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API to retrieve RFID Readers by Station")]
        [Route("GetRFIDReadersByStation")]
        [HttpGet]
        public async Task<JsonResult> GetRFIDReadersByStation(string station)
        {
            JsonRFIDReaders resp = new JsonRFIDReaders();
            try
            {

                using (new CyrivelDataEntities().Database.Connection)
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<a_rfid_reader> rfidReaderLists = new List<a_rfid_reader>();
                        var st = await db.a_rfid_station.FirstOrDefaultAsync(x => x.Name == station&&x.IsActive);
                        if (st != null)
                        {
                            List<RFIDReadersConfig> configs = new List<RFIDReadersConfig>();

                            rfidReaderLists = await db.a_rfid_reader.Where(x => x.RfidStationId == st.RfidStationId&&x.IsActive).ToListAsync();

                            if (rfidReaderLists != null)
                            {

                                foreach (a_rfid_reader rfidReader in rfidReaderLists)
                                {
                                    RFIDReadersConfig config = new RFIDReadersConfig();
                                    config.Brand = rfidReader.Model;
                                    config.Enable = rfidReader.IsActive;
                                    config.IPAddress = rfidReader.IpAddress;
                                    config.MacAddress = rfidReader.MacAddress;
                                    config.Model = rfidReader.Model;
                                    config.Port = rfidReader.Port;
                                    config.ReaderName = rfidReader.Model;
                                    config.SiteName = rfidReader.a_rfid_station.Name;
                                    foreach (a_rfid_reader_cfg item in rfidReader.a_rfid_reader_cfg)
                                    {
                                        AntConfig cf = new AntConfig();
                                        cf.AntNo = item.AntNo;
                                        cf.AntName = item.AntName;
                                        cf.Enable = item.IsActive;
                                        cf.Power = item.Power;
                                        cf.RSSI = (decimal)item.RSSI;
                                        cf.SeenCount = item.SeenCount;
                                        cf.BinCode = item.a_bin != null ? item.a_bin.Code : "";
                                        cf.TagHoldSecond = item.TagHoldSecond;
                                        config.Configs.Add(cf);
                                    }
                                    foreach (a_rfid_reader_gpio gpio in rfidReader.a_rfid_reader_gpio)
                                    {
                                        ReaderGpio gp = new ReaderGpio();
                                        gp.Action = gpio.Action;
                                        gp.ActiveHigh = gpio.ActiveHigh;
                                        gp.Enable = gpio.Enable;
                                        gp.IoName = gpio.IoName;
                                        gp.Type = gpio.Type;
                                        gp.IoNo = gpio.IoNo;
                                        gp.AntNo = gpio.AntNo;
                                        gp.IsMotionSensor = gpio.IsMotionSensor;
                                        config.Gpios.Add(gp);
                                    }

                                    configs.Add(config);
                                }

                                resp.Readers = configs;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No Reader Not Found";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No Station Not Found";
                        }

                        return new JsonResult(resp);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                return new JsonResult(resp);
            }
        }

        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API to update reader settings")]
        [Route("UpdateReaderSetting")]
        [HttpPost]
        public async Task<JsonResult> UpdateReaderSetting(string readerName, int antNo, int power, double rssi)
        {
            JsonReadBack resp = new JsonReadBack();

            try
            {
                using (new CyrivelDataEntities().Database.Connection)
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // The reader is found by comparing readerName with the Model column. If
                        // several readers share a model, the first returned row is updated.
                        var reader = db.a_rfid_reader.FirstOrDefault(x => x.Model == readerName);
                        if (reader != null)
                        {
                            // The antenna is chosen by AntNo from all of the reader's configs,
                            // whether active or not.
                            var cfg = reader.a_rfid_reader_cfg.FirstOrDefault(x => x.AntNo == antNo);
                            if (cfg != null)
                            {
                                cfg.Power = power;
                                cfg.RSSI = rssi;
                                // Marking the entry as Modified makes SaveChanges write every
                                // column of the row, not only Power and RSSI. The save is
                                // synchronous.
                                db.Entry(cfg).State = EntityState.Modified;
                                db.SaveChanges();
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Antenna Config Not Found";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No Reader Not Found";
                        }

                        return new JsonResult(resp);
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                return new JsonResult(resp);
            }
        }

        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API to post reader error data")]
        [Route("ReaderErrorData")]
        [HttpPost]
        public async Task<JsonResult> ReaderErrorData(string readerIp, int readerPort, string errorCode, string errorMessage) {
            JsonReaderResponse result = new JsonReaderResponse();

            result.Success = false;

            // These fixed labels go into every log entry this action writes.
            LogHelper Logger = new LogHelper();
            Logger.Controller = "Archive";
            Logger.ClientIP = "Gantry";
            Logger.Username = "Gantry";
            Logger.Action = "Archive";

            using (DbConnection dbConnection = new CyrivelDataEntities().Database.Connection)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities()) {
                    // The first company row supplies the company id for the log calls. It is read
                    // before the try, so a failure here is not caught in this method.
                    var comp = await db.a_company.FirstOrDefaultAsync();

                    try
                    {
                        var reader = await db.a_rfid_reader.FirstOrDefaultAsync(x => x.IpAddress == readerIp &&
                        x.Port == readerPort && x.IsActive);
                        if (reader == null) {
                            result.Message = "Reader Not Found";
                            return new JsonResult(result);
                        }
                        var station = reader.a_rfid_station;
                        if (station != null) {
                            // A failed insert is only logged. Success stays false, Message stays
                            // empty, and the request still returns normally.
                            try
                            {
                                DateTime validtime = DateTime.Now.AddSeconds(-station.BufferTime);

                                a_rfid_reader_log rLog = new a_rfid_reader_log
                                {
                                    LogTime = DateTime.Now,
                                    ErrorCode = errorCode,
                                    ErrorMessage = errorMessage,
                                    Identifier = reader.Model,
                                    Severity = "High",
                                    RfidReaderId = reader.RfidReaderId,
                                    IsResolved = false,
                                };
                                db.a_rfid_reader_log.Add(rLog);
                                db.SaveChanges();
                                result.Success = true;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(comp.CompanyId, "Error Insertion Error", ex.Message, null);
                            }
                        } else {
                            result.Success = false;
                            result.Message = "Staton Not Found";
                            return new JsonResult(result);
                        }

                        return new JsonResult(result);
                    }
                    catch (Exception ex)
                    {
                        result.Success = false;
                        result.Message = ex.Message;
                        Logger.Log(comp.CompanyId, "API Error", ex.Message, null);
                        return new JsonResult(result);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a serialized batch of tag reads grouped by antenna name. For each antenna that
        /// has a bin and at least one known serial, the matched serials are passed to
        /// Receiving.UpdateSerialBinWithFiltering with that bin.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API to post reader data")]
        [Route("ReaderDataBatchPelrinia")]
        [HttpPost]
        public async Task<JsonResult> ReaderDataBatchPelrinia(byte[] data)
        {
            JsonReaderResponse result = new JsonReaderResponse();

            // Deserialization happens before the try, so a malformed body throws out of the action
            // instead of producing a failed JSON response.
            JsonReaderDataPelrinia readerData = (JsonReaderDataPelrinia) JsonDataClass.Serializer.ByteArrayToObject(data, typeof(JsonReaderDataPelrinia));

            result.Success = false;

            LogHelper Logger = new LogHelper();
            Logger.Controller = "Archive";
            Logger.ClientIP = "Gantry";
            Logger.Username = "Gantry";
            Logger.Action = "Archive";

            try {

                using (DbConnection dbConnection = new CyrivelDataEntities().Database.Connection) {
                    using (CyrivelDataEntities db = new CyrivelDataEntities()) {
                        // The batch's readerId is matched against the ReaderName column, not
                        // against the numeric RfidReaderId.
                        var reader = await db.a_rfid_reader.FirstOrDefaultAsync(x => x.ReaderName == readerData.readerId);
                        if (reader == null) {
                            result.Message = "Reader Not Found";
                            return new JsonResult(result);
                        }
                        a_warehouse wh = null;
                        if (reader.WarehouseId.HasValue) {
                            wh = reader.a_warehouse;
                        }
                        a_region rg = null;
                        if (reader.WarehouseId.HasValue) {
                            rg = reader.a_warehouse.a_region;
                        }

                        // Each key is an antenna name and each value is the tags seen on that
                        // antenna. Antennas are processed independently.
                        foreach (KeyValuePair<string, List<JsonTagData>> readData in readerData.epcList) {
                            var antName = readData.Key.ToString();
                            var tagDatas = readData.Value;
                            // The config is looked up by this reader's id and the antenna name. An
                            // unknown antenna is logged with company id 0 and skipped, and the
                            // other antennas continue.
                            var cfg = db.a_rfid_reader_cfg.FirstOrDefault(x => x.RfidReaderId == reader.RfidReaderId &&
                            x.AntName == antName);
                            if (cfg == null) {
                                Logger.Log(0, "Reader Data", "Error: [ Antenna : " + antName + " Not Found! ]" , null);
                                continue;
                            }
                            JsonItemSerialList listData = new JsonItemSerialList();
                            // An antenna without a linked bin yields BinId 0.
                            listData.BinId = cfg.BinId.GetValueOrDefault();
                            var tagIds = new List<long>();

                            // Runs one query per tag. Only serials whose EncodedEPC matches and
                            // that are both received and active are kept, and other tags are
                            // dropped without a message.
                            foreach (var tagId in tagDatas) {
                                var ser = await db.a_item_serial.FirstOrDefaultAsync(x => x.EncodedEPC == tagId.Epc &&
                                x.IsReceived && x.IsActive);
                                if (ser != null) {
                                    tagIds.Add(ser.ItemSerialId);
                                    listData.ItemSerialList.Add(new JsonItemSerial
                                    {
                                        ItemSerialId = ser.ItemSerialId
                                    });
                                }
                            }

                            // When none of an antenna's tags matched a serial, that antenna makes
                            // no Receiving call.
                            if (listData.ItemSerialList == null || listData.ItemSerialList.Count == 0)
                                continue;

                            string binCode = cfg.a_bin!=null ? cfg.a_bin.Code : "";
                            string zoneCode = cfg.a_bin!=null ? cfg.a_bin.a_zone.a_warehouse.Code : "";

                            // Called once per antenna with the caller's company id, user id and
                            // name, the reader's IP address and the antenna's bin. A failure here
                            // ends the whole batch in the catch, after earlier antennas have
                            // already been processed.
                            Receiving.UpdateSerialBinWithFiltering(_userService.GetUserCompanyId(),
                                _userService.GetUserId(), _userService.GetUsername(),
                                reader.IpAddress, listData.BinId, listData);

                            result.Success = true;
                            result.Message = "Serials have done putaway";

                        }

                        // Success ends up true whenever the loop completes, even if no antenna
                        // produced a putaway call. Message is set only when at least one call was
                        // made.
                        result.Success = true;
                        return new JsonResult(result);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                return new JsonResult(result);
            }
        }

    }
}
