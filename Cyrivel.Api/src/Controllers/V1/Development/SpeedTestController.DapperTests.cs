/*
 * Development endpoints that read and write MySQL directly through Dapper rather than through the
 * entity model. Both endpoints get their connection from GetConnection, which reads one named
 * configuration connection string and strips any Entity Framework metadata wrapper. Dapper_Country
 * checks posted countries against the stored rows, reports one result per input, and writes the
 * valid ones in a single bulk insert. Dev_SerialQuery runs one six-table join, and its mode picks
 * the output: nested entities, flat Json_Serial rows built during mapping, or nested entities
 * flattened afterwards.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Entity.Core.EntityClient;
using System.Diagnostics;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Serilog;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using MySql.Data;
using System.Linq;
using JsonDataClass;
using Z.Dapper.Plus;
using System.Collections.Generic;
using JsonDataClass.Standard;
using MiniProfiler.Integrations.MySql;
using MySql.Data.MySqlClient;

namespace Cyrivel.Api.Controllers.V1.Development
{
    public partial class SpeedTestController : Controller
    {

        #region Private members

        /// <summary>
        /// Returns an unopened connection that the caller owns and must dispose, as both endpoints
        /// do with using blocks.
        /// </summary>
        internal static MySqlConnection GetConnection()
        {
            // If no connection string has this name, the indexer yields null and ToString throws
            // before any connection is built.
            var connectionString = ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();
            // Entity Framework strings carry the real MySQL string inside a provider section that
            // MySqlConnection cannot parse, so that section is pulled out. Lowercasing first makes
            // "METADATA=" match as well.
            if (connectionString.ToLower().StartsWith("metadata="))
            {
                var csBuilder = new EntityConnectionStringBuilder(connectionString);
                connectionString = csBuilder.ProviderConnectionString;
            }
            // The @ only marks a verbatim identifier, so the string is passed unchanged.
            return new MySqlConnection(@connectionString);

        }

        /// <summary>
        /// Uses the same unwrapping as GetConnection, but wraps the string in a MiniProfiler MySQL
        /// connection factory instead of a connection.
        /// </summary>
        internal static MySqlDbConnectionFactory GetConnection2()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();
            if (connectionString.ToLower().StartsWith("metadata="))
            {
                var csBuilder = new EntityConnectionStringBuilder(connectionString);
                connectionString = csBuilder.ProviderConnectionString;
            }
            return new MySqlDbConnectionFactory(@connectionString);
        }
        #endregion

        #region API members

        #region Dapper Test

        /// <summary>
        /// Gives one detail entry per submitted country, in input order, and inserts only the
        /// entries that pass every check.
        /// </summary>
        [SwaggerOperation(Summary = "Create")]
        [Route("Dapper_Country")]
        [HttpPost]
        public async Task<JsonResult> Dapper_Country(JsonCountry data)
        {
            // responseDetail gets one entry per input item, plus one more if an exception is
            // caught.
            JsonDetailedResponse jsonresult = new JsonDetailedResponse();
            DetailedResponseFormat fn = new DetailedResponseFormat();
            try
            {
                // The stopwatch starts after the connection is created, so it covers the initial
                // read, the validation and the bulk insert.
                Stopwatch ftotaltime = new Stopwatch();
                using (IDbConnection conn = GetConnection())
                {
                    ftotaltime.Start();
                    // All stored countries are loaded once, so the duplicate check runs in memory.
                    // It compares only against stored rows, so two entries in the same request
                    // with the same code both pass it.
                    List<a_country> list_countries = conn.Query<a_country>("select * from a_country").ToList();

                    //start insert new data
                    List<a_country> insert_countrylist = new List<a_country>();
                    // If Countries is null, the loop throws and the catch turns it into a single
                    // failure entry with status 500.
                    foreach(var val in data.Countries)
                    {
                        // A new object for each item keeps each detail entry separate inside
                        // responseDetail.
                        fn = new DetailedResponseFormat();
                        // The checks run in order and the first failure wins. A 30-character code
                        // gets the length message and never reaches the duplicate check.
                        if (string.IsNullOrWhiteSpace(val.Code))
                        {
                            fn.Success = false;
                            fn.Message = "Code cannot be empty";
                        }
                        else if (val.Code.Length > 25)
                        {
                            fn.Success = false;
                            fn.Message = "Code cannot be more than 25 characters";
                        }
                        else if (list_countries.Any(x => x.Code.ToLower() == val.Code.Trim().ToLower()))
                        {
                            fn.Success = false;
                            fn.Message = "Duplicated code found!";
                        }
                        else if (val.Description != null && val.Description.Length > 100)
                        {
                            fn.Success = false;
                            fn.Message = "Description cannot be more than 100 characters";
                        }
                        else
                        {
                            a_country insert_country = new a_country();
                            // The code is stored exactly as sent. The duplicate check trimmed it,
                            // but the length check did not, so " AB " counts as four characters
                            // and still matches a stored "ab".
                            insert_country.Code = val.Code;
                            insert_country.Description = val.Description;
                            insert_country.IsActive = true;
                            // Every inserted row gets IsActive true, creator id 1 and the server's
                            // local time.
                            insert_country.CreatedBy = 1;
                            insert_country.CreatedDate = DateTime.Now;
                            insert_countrylist.Add(insert_country);
                            fn.Success = true;
                            fn.Message = "Data " + val.Code + " inserted";
                        }
                        // The detail is added before anything is written, so "inserted" means the
                        // item passed validation, not that the insert succeeded.
                        jsonresult.responseDetail.Add(fn);
                    }

                    // All valid rows are written in one call after the loop. If this call throws,
                    // the earlier details still read "inserted", while the catch adds a failure
                    // entry and sets status 500.
                    conn.BulkInsert(insert_countrylist);
                    ftotaltime.Stop();
                    TimeSpan ts = ftotaltime.Elapsed;
                    // The last field is hundredths of a second: 1.234 s gives Milliseconds 234,
                    // 234/10 = 23, so the text is "00:00:01:23".
                    var fn_formattime_2 = string.Format("{0:00}:{1:00}:{2:00}:{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
                }
            }
            catch (Exception ex)
            {
                // The failure entry comes after any per-item entries already added, so the
                // response shows how far the loop got.
                fn = new DetailedResponseFormat();
                fn.Success = false;
                fn.Message = LogHelper.GetExceptionMessage(ex);
                jsonresult.responseDetail.Add(fn);
                Response.StatusCode = 500;
                bool flag = _userService.GetUserCompany().EnableDebugMode;
            }
            // Both paths return the same JsonResult type; only the status code shows failure.
            return new JsonResult(jsonresult);

        }

        #endregion

        #region Development

        /// <summary>
        /// Served at GET Dev_ItemMasterQuery with totalrecords and mode from the query string. A
        /// mode other than 1, 2 or 3 runs no query but still reports success.
        /// </summary>
        [Route("Dev_ItemMasterQuery")]
        [HttpGet]
        public async Task<Query_Serial> Dev_SerialQuery(int totalrecords, int mode)
        {
            Query_Serial jsonresult = new Query_Serial();
            try
            {
                using (IDbConnection conn = GetConnection())
                {
                    if (mode == 1)
                    {
                        // totalrecords is an int, so only digits or a minus sign reach the LIMIT
                        // clause. A negative value makes invalid SQL, and the resulting error ends
                        // in the silent catch.
                        string query = $"select * from a_item_serial itemserial ";
                        query += $"inner join a_item_master master on itemserial.ItemMasterid = master.ItemMasterId ";
                        query += $"inner join a_bin bin on itemserial.BinId = bin.BinId ";
                        query += $"inner join a_zone zone on bin.ZoneId = zone.ZoneId ";
                        query += $"inner join a_warehouse warehouse on zone.WarehouseId = warehouse.WarehouseId ";
                        query += $"left join a_item_uom uom on itemserial.ItemUomId = uom.ItemUomId ";
                        query += $"limit {totalrecords.ToString()}";
                        // Dapper starts a new object at each splitOn column. Each table's columns
                        // must therefore begin at its listed key column in the order of the joins,
                        // or fields land on the wrong type.
                        jsonresult.Serial_Listing = conn.Query<a_item_serial, a_item_master, a_bin, a_zone, a_warehouse, a_item_uom, a_item_serial>
                            (
                            query, 
                            (serial, master, bin, zone, warehouse, uom) =>
                            {
                                serial.a_item_master = new a_item_master();
                                serial.a_item_master = master;
                                serial.a_bin = new a_bin();
                                serial.a_bin = bin;
                                serial.a_bin.a_zone = new a_zone();
                                serial.a_bin.a_zone = zone;
                                serial.a_bin.a_zone.a_warehouse = new a_warehouse();
                                serial.a_bin.a_zone.a_warehouse = warehouse;
                                serial.a_item_uom = new a_item_uom();
                                // Because a_item_uom is left-joined, uom can be null for a serial
                                // with no unit, so a_item_uom may end up null.
                                serial.a_item_uom = uom;
                                
                                return serial;
                            },
                            splitOn: "ItemMasterId, BinId, ZoneId, WarehouseId, ItemUomId"
                            ).ToList();
                    }                   
                    if (mode == 2)
                    {
                        string query = $"select * from a_item_serial itemserial ";
                        query += $"inner join a_item_master master on itemserial.ItemMasterid = master.ItemMasterId ";
                        query += $"inner join a_bin bin on itemserial.BinId = bin.BinId ";
                        query += $"inner join a_zone zone on bin.ZoneId = zone.ZoneId ";
                        query += $"inner join a_warehouse warehouse on zone.WarehouseId = warehouse.WarehouseId ";
                        query += $"left join a_item_uom uom on itemserial.ItemUomId = uom.ItemUomId ";
                        query += $"limit {totalrecords.ToString()}";
                        // Mode 2 copies codes straight into a flat Json_Serial inside the mapper,
                        // so no nested graph is kept.
                        jsonresult.Json_Listing = conn.Query<a_item_serial, a_item_master, a_bin, a_zone, a_warehouse, a_item_uom, Json_Serial>
                            (
                            query,
                            (serial, master, bin, zone, warehouse, uom) =>
                            {
                                Json_Serial jsonSerial = new Json_Serial();
                                jsonSerial.Serial = serial.Serial;
                                jsonSerial.SKU = master.Code;
                                jsonSerial.Description = master.Description;
                                jsonSerial.Bin = bin.Code;
                                jsonSerial.Zone = zone.Code;
                                jsonSerial.Warehouse = warehouse.Code;
                                // Serials with no joined unit get a null Uom here, while mode 3
                                // gives them an empty string.
                                jsonSerial.Uom = uom != null ? uom.Code : null;
                                return jsonSerial;
                            },
                            splitOn: "ItemMasterId, BinId, ZoneId, WarehouseId, ItemUomId"
                            ).ToList();
                    }
                    if (mode == 3)
                    {
                        string query = $"select * from a_item_serial itemserial ";
                        query += $"inner join a_item_master master on itemserial.ItemMasterid = master.ItemMasterId ";
                        query += $"inner join a_bin bin on itemserial.BinId = bin.BinId ";
                        query += $"inner join a_zone zone on bin.ZoneId = zone.ZoneId ";
                        query += $"inner join a_warehouse warehouse on zone.WarehouseId = warehouse.WarehouseId ";
                        query += $"left join a_item_uom uom on itemserial.ItemUomId = uom.ItemUomId ";
                        query += $"limit {totalrecords.ToString()}";
                        // Mode 3 builds the same nested graph as mode 1, then flattens it in a
                        // second pass.
                        List<a_item_serial> trial = conn.Query<a_item_serial, a_item_master, a_bin, a_zone, a_warehouse, a_item_uom, a_item_serial>
                            (
                            query,
                            (serial, master, bin, zone, warehouse, uom) =>
                            {
                                serial.a_item_master = new a_item_master();
                                serial.a_item_master = master;
                                serial.a_bin = new a_bin();
                                serial.a_bin = bin;
                                serial.a_bin.a_zone = new a_zone();
                                serial.a_bin.a_zone = zone;
                                serial.a_bin.a_zone.a_warehouse = new a_warehouse();
                                serial.a_bin.a_zone.a_warehouse = warehouse;
                                serial.a_item_uom = new a_item_uom();
                                serial.a_item_uom = uom;

                                return serial;
                            },
                            splitOn: "ItemMasterId, BinId, ZoneId, WarehouseId, ItemUomId"
                            ).ToList();
                        foreach (var val in trial.ToList())
                        {
                            Json_Serial jsonSerial = new Json_Serial()
                            {
                                Serial = val.Serial,
                                SKU = val.a_item_master.Code,
                                Description = val.a_item_master.Description,
                                Bin = val.a_bin.Code,
                                Zone = val.a_bin.a_zone.Code,
                                Warehouse = val.a_bin.a_zone.a_warehouse.Code,
                                Uom = val.ItemUomId != null ? val.a_item_uom.Code : ""
                            };
                            // Adds to the Json_Listing that came with the new Query_Serial; mode 3
                            // never assigns a new list to it.
                            jsonresult.Json_Listing.Add(jsonSerial);
                        }
                    }
                    // Reached only when no exception was thrown, whichever mode branch ran.
                    jsonresult.Success = true;
                    jsonresult.Message = "Successfully retrieved";
                }
            }
            catch (Exception ex)
            {
            }
            // The catch is empty, so after an error the caller gets a normal response with Success
            // and Message never set.
            return jsonresult;
        }      
        #endregion
        #endregion
    }
}
