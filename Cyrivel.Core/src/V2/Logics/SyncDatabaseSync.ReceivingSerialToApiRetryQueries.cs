/*
 * Reads rows from a set of database tables into matching model lists for a sync pass, one static
 * method per table. Each method takes a connection from a new CyrivelDataEntities context, runs
 * one Dapper query whose columns are mapped to same-named properties, and returns the resulting
 * list. The methods share no state and do not call one another, so the caller may invoke them in
 * any order. When FullSync is true a method reads its whole table (reader logs are still limited
 * to unresolved rows); otherwise most keep only rows whose table-specific timestamp is later than
 * LastSyncDate. The caller supplies LastSyncDate and the flag, and nothing here stores the time of
 * a run.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        /// <summary>
        /// Incremental mode compares against LastSyncedDate here, not UpdatedDate as most other
        /// tables do, so a row only comes back once that column has been advanced past the caller's
        /// LastSyncDate.
        /// </summary>
        public static List<j_receiving_serial> GetReceivingSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_receiving_serial> jreceiving_serials = new List<j_receiving_serial>();

            // The using block disposes the connection once the query is done; Dapper opens a
            // closed connection for the call and closes it again, so no explicit Open is needed.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // FullSync selects between returning every row and returning only rows changed
                // since LastSyncDate; the flag defaults to false, so a caller that omits it gets
                // the incremental query.
                if (FullSync)
                {
                    // The condition "where 1" is always true, so this reads every row; it lets the
                    // incremental query below append its date test with a plain "and".
                    jreceiving_serials = connection.Query<j_receiving_serial>("select * from a_receiving_serial where 1").ToList();
                }
                else
                {
                    // The anonymous object supplies @LastSyncDate as a parameter rather than text
                    // in the SQL. The comparison is strict: a row stamped exactly at LastSyncDate
                    // is left out, while one stamped a second later is returned.
                    jreceiving_serials = connection.Query<j_receiving_serial>("select * from a_receiving_serial where 1 and LastSyncedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            // An empty table or no matching rows yields an empty list, never null, because ToList
            // always builds a list.
            return jreceiving_serials;
        }

        /// <summary>
        /// Region rows are filtered on UpdatedDate in incremental mode, with the same strict
        /// later-than rule as the other tables.
        /// </summary>
        public static List<j_region> GetRegions(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_region> jregions = new List<j_region>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jregions = connection.Query<j_region>("select * from a_region where 1").ToList();
                }
                else
                {
                    // Rows whose UpdatedDate is NULL fail the SQL comparison and are therefore not
                    // returned in incremental mode.
                    jregions = connection.Query<j_region>("select * from a_region where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jregions;
        }

        /// <summary>
        /// Both branches run the same query over a_region_ext, so the list holds every row of that
        /// table whichever value FullSync has.
        /// </summary>
        public static List<j_region_ext> GetRegionExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_region_ext> jregion_exts = new List<j_region_ext>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jregion_exts = connection.Query<j_region_ext>("select * from a_region_ext").ToList();
                }
                else
                {
                    jregion_exts = connection.Query<j_region_ext>("select * from a_region_ext").ToList();
                }
            }

            return jregion_exts;
        }

        /// <summary>
        /// Raw RFID rows are selected by UpdatedDate in incremental mode; a full sync returns the
        /// whole table.
        /// </summary>
        public static List<j_rfid_raw> GetRfidRaws(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_rfid_raw> jrfid_raws = new List<j_rfid_raw>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jrfid_raws = connection.Query<j_rfid_raw>("select * from a_rfid_raw where 1").ToList();
                }
                else
                {
                    // Only rows whose UpdatedDate is strictly later than LastSyncDate are read,
                    // matching the pattern used for regions and readers.
                    jrfid_raws = connection.Query<j_rfid_raw>("select * from a_rfid_raw where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jrfid_raws;
        }

        /// <summary>
        /// Reader rows follow the same UpdatedDate rule: everything on a full sync, only later
        /// changes otherwise.
        /// </summary>
        public static List<j_rfid_reader> GetRfidReaders(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_rfid_reader> jrfid_readers = new List<j_rfid_reader>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jrfid_readers = connection.Query<j_rfid_reader>("select * from a_rfid_reader where 1").ToList();
                }
                else
                {
                    jrfid_readers = connection.Query<j_rfid_reader>("select * from a_rfid_reader where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jrfid_readers;
        }

        /// <summary>
        /// Reader configuration rows are filtered on UpdatedDate in incremental mode.
        /// </summary>
        public static List<j_rfid_reader_cfg> GetRfidReaderCfgs(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_rfid_reader_cfg> jrfid_reader_cfgs = new List<j_rfid_reader_cfg>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jrfid_reader_cfgs = connection.Query<j_rfid_reader_cfg>("select * from a_rfid_reader_cfg where 1").ToList();
                }
                else
                {
                    jrfid_reader_cfgs = connection.Query<j_rfid_reader_cfg>("select * from a_rfid_reader_cfg where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jrfid_reader_cfgs;
        }

        /// <summary>
        /// Unlike the other methods, both modes keep only rows with IsResolved = 0, so resolved log
        /// entries are never returned, not even on a full sync.
        /// </summary>
        public static List<j_rfid_reader_log> GetRfidReaderLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_rfid_reader_log> jrfid_reader_logs = new List<j_rfid_reader_log>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // A full sync here still applies the IsResolved filter, returning every
                    // unresolved entry regardless of its LogTime.
                    jrfid_reader_logs = connection.Query<j_rfid_reader_log>("select * from a_rfid_reader_log where IsResolved = 0").ToList();
                }
                else
                {
                    // Incremental mode adds the LogTime test to the unresolved filter: an
                    // unresolved entry logged exactly at LastSyncDate is skipped, and a resolved
                    // one logged later is skipped too.
                    jrfid_reader_logs = connection.Query<j_rfid_reader_log>("select * from a_rfid_reader_log where IsResolved = 0 and LogTime > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jrfid_reader_logs;
        }

        /// <summary>
        /// Both branches read the whole a_rfid_settings table, so the flag and LastSyncDate leave
        /// the result unchanged.
        /// </summary>
        public static List<j_rfid_settings> GetRfidSettings(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_rfid_settings> jrfid_settings = new List<j_rfid_settings>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jrfid_settings = connection.Query<j_rfid_settings>("select * from a_rfid_settings").ToList();
                }
                else
                {
                    jrfid_settings = connection.Query<j_rfid_settings>("select * from a_rfid_settings").ToList();
                }
            }

            return jrfid_settings;
        }

        /// <summary>
        /// Station rows come from a_rfid_station and are filtered on UpdatedDate in incremental
        /// mode.
        /// </summary>
        public static List<j_rfid_station> GetRfidReaderStations(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_rfid_station> jrfid_stations = new List<j_rfid_station>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jrfid_stations = connection.Query<j_rfid_station>("select * from a_rfid_station where 1").ToList();
                }
                else
                {
                    jrfid_stations = connection.Query<j_rfid_station>("select * from a_rfid_station where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jrfid_stations;
        }

        /// <summary>
        /// Barcode map rows are filtered on CreatedDate, so in incremental mode only rows created
        /// after LastSyncDate come back.
        /// </summary>
        public static List<j_sku_barcode_map> GetSkuBarcodeMaps(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_sku_barcode_map> jsku_barcode_maps = new List<j_sku_barcode_map>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jsku_barcode_maps = connection.Query<j_sku_barcode_map>("select * from a_sku_barcode_map").ToList();
                }
                else
                {
                    // Because the test is on CreatedDate, a map row edited after LastSyncDate but
                    // created before it is not returned in incremental mode.
                    jsku_barcode_maps = connection.Query<j_sku_barcode_map>("select * from a_sku_barcode_map where CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jsku_barcode_maps;
        }

        /// <summary>
        /// Warehouse map rows use the same CreatedDate rule as the barcode maps.
        /// </summary>
        public static List<j_sku_warehouse_map> GetSkuWarehouseMaps(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_sku_warehouse_map> jsku_warehouse_maps = new List<j_sku_warehouse_map>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jsku_warehouse_maps = connection.Query<j_sku_warehouse_map>("select * from a_sku_warehouse_map").ToList();
                }
                else
                {
                    // Only rows created strictly after LastSyncDate are returned; later edits to
                    // older rows are not picked up.
                    jsku_warehouse_maps = connection.Query<j_sku_warehouse_map>("select * from a_sku_warehouse_map where CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jsku_warehouse_maps;
        }

        /// <summary>
        /// Stock count headers are filtered on UpdatedDate in incremental mode.
        /// </summary>
        public static List<j_stock_count> GetStockCounts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count> jstock_counts = new List<j_stock_count>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_counts = connection.Query<j_stock_count>("select * from a_stock_count where 1").ToList();
                }
                else
                {
                    jstock_counts = connection.Query<j_stock_count>("select * from a_stock_count where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jstock_counts;
        }

        /// <summary>
        /// Both branches read all of a_stock_count_complete, so every row is returned whichever
        /// mode is requested.
        /// </summary>
        public static List<j_stock_count_complete> GetStockCountComplete(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count_complete> jstock_count_completes = new List<j_stock_count_complete>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_count_completes = connection.Query<j_stock_count_complete>("select * from a_stock_count_complete").ToList();
                }
                else
                {
                    jstock_count_completes = connection.Query<j_stock_count_complete>("select * from a_stock_count_complete").ToList();
                }
            }

            return jstock_count_completes;
        }

        /// <summary>
        /// Completion detail rows are selected by CountedDate in incremental mode rather than by an
        /// update stamp.
        /// </summary>
        public static List<j_stock_count_complete_detail> GetStockCountCompleteDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count_complete_detail> jstock_count_complete_detials = new List<j_stock_count_complete_detail>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_count_complete_detials = connection.Query<j_stock_count_complete_detail>("select * from a_stock_count_complete_detail").ToList();
                }
                else
                {
                    // A detail row counted exactly at LastSyncDate is excluded; one counted later
                    // is included.
                    jstock_count_complete_detials = connection.Query<j_stock_count_complete_detail>("select * from a_stock_count_complete_detail where CountedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jstock_count_complete_detials;
        }

        /// <summary>
        /// Count entries are filtered on ScannedDate, so incremental mode returns entries scanned
        /// after LastSyncDate.
        /// </summary>
        public static List<j_stock_count_entry> GetStockCountEntries(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count_entry> jstock_count_entries = new List<j_stock_count_entry>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_count_entries = connection.Query<j_stock_count_entry>("select * from a_stock_count_entry").ToList();
                }
                else
                {
                    // The strict comparison means an entry scanned at the same instant as
                    // LastSyncDate is left out.
                    jstock_count_entries = connection.Query<j_stock_count_entry>("select * from a_stock_count_entry where ScannedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jstock_count_entries;
        }

        /// <summary>
        /// Both branches read every row of a_stock_count_ext, so the flag does not narrow the
        /// result.
        /// </summary>
        public static List<j_stock_count_ext> GetStockCountExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count_ext> jstock_count_exts = new List<j_stock_count_ext>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_count_exts = connection.Query<j_stock_count_ext>("select * from a_stock_count_ext").ToList();
                }
                else
                {
                    jstock_count_exts = connection.Query<j_stock_count_ext>("select * from a_stock_count_ext").ToList();
                }
            }

            return jstock_count_exts;
        }

        /// <summary>
        /// Count parameters are filtered on TranStart in incremental mode, so a row is returned
        /// only when its TranStart is later than LastSyncDate.
        /// </summary>
        public static List<j_stock_count_parameter> GetStockCountParams(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count_parameter> jstock_counts_parameters = new List<j_stock_count_parameter>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_counts_parameters = connection.Query<j_stock_count_parameter>("select * from a_stock_count_parameter").ToList();
                }
                else
                {
                    // A parameter row whose TranStart is at or before LastSyncDate is not
                    // returned, even if other columns changed afterwards.
                    jstock_counts_parameters = connection.Query<j_stock_count_parameter>("select * from a_stock_count_parameter where TranStart > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jstock_counts_parameters;
        }

        /// <summary>
        /// Both branches read the whole a_stock_count_parameter_ext table.
        /// </summary>
        public static List<j_stock_count_parameter_ext> GetStockCountParamExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count_parameter_ext> jstock_count_parameter_exts = new List<j_stock_count_parameter_ext>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_count_parameter_exts = connection.Query<j_stock_count_parameter_ext>("select * from a_stock_count_parameter_ext").ToList();
                }
                else
                {
                    jstock_count_parameter_exts = connection.Query<j_stock_count_parameter_ext>("select * from a_stock_count_parameter_ext").ToList();
                }
            }

            return jstock_count_parameter_exts;
        }

        /// <summary>
        /// Both branches read every row of a_stock_count_summary, so summaries come back in full on
        /// each call.
        /// </summary>
        public static List<j_stock_count_summary> GetStockCountSummaries(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count_summary> jstock_count_summaries = new List<j_stock_count_summary>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_count_summaries = connection.Query<j_stock_count_summary>("select * from a_stock_count_summary").ToList();
                }
                else
                {
                    jstock_count_summaries = connection.Query<j_stock_count_summary>("select * from a_stock_count_summary").ToList();
                }
            }

            return jstock_count_summaries;
        }

        /// <summary>
        /// Vendor balance rows are filtered on CreatedDate in incremental mode, behind the same
        /// always-true "where 1" prefix used by several other queries.
        /// </summary>
        public static List<j_stock_count_vendor_balance> GetStockCountVendorBalances(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stock_count_vendor_balance> jstock_count_vendor_Balances = new List<j_stock_count_vendor_balance>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jstock_count_vendor_Balances = connection.Query<j_stock_count_vendor_balance>("select * from a_stock_count_vendor_balance where 1").ToList();
                }
                else
                {
                    // Only balances created strictly after LastSyncDate are read; changes to older
                    // rows are not returned.
                    jstock_count_vendor_Balances = connection.Query<j_stock_count_vendor_balance>("select * from a_stock_count_vendor_balance where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jstock_count_vendor_Balances;
        }

        /// <summary>
        /// Sub-warehouse rows are filtered on UpdatedDate in incremental mode.
        /// </summary>
        public static List<j_sub_warehouse> GetSubWarehouses(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_sub_warehouse> jsub_warehouses = new List<j_sub_warehouse>();
            
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    jsub_warehouses = connection.Query<j_sub_warehouse>("select * from a_sub_warehouse where 1").ToList();
                }
                else
                {
                    // Rows updated strictly after LastSyncDate are returned; one updated exactly
                    // at that time is skipped.
                    jsub_warehouses = connection.Query<j_sub_warehouse>("select * from a_sub_warehouse where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return jsub_warehouses;
        }

        /// <summary>
        /// The rows are mapped to j_api_retry from a_api_retry, and columns are matched to
        /// properties by name. In incremental mode, CreatedDate must be later than LastSyncDate.
        /// </summary>
        public static List<j_api_retry> GetApiRetry(DateTime LastSyncDate, bool FullSync = false)
        {
            // The list returned is the one built by the query in whichever branch runs.
            List<j_api_retry> japi_retries = new List<j_api_retry>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    japi_retries = connection.Query<j_api_retry>("select * from a_api_retry").ToList();
                }
                else
                {
                    // A retry row created exactly at LastSyncDate is excluded by the strict
                    // comparison; one created a second later is included.
                    japi_retries = connection.Query<j_api_retry>("select * from a_api_retry where CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            // When no retry rows match, the caller receives an empty list rather than null.
            return japi_retries;
        }
    }
}
