/*
 * Reads rows from the data server's tables and returns them as typed objects, one static method
 * per table, each mapping columns to a model type by name. Every method opens its own connection
 * from a new CyrivelDataEntities context and runs one of two queries. When FullSync is true it
 * reads the whole table; otherwise it usually keeps only rows whose timestamp column is later than
 * LastSyncDate. Some methods run the same unfiltered query in both modes. The methods share no
 * state, and this code requires no particular call order.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_rfid_reader_cfg
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_rfid_reader_cfg>> GetRfidReaderCfgs(DateTime LastSyncDate, bool FullSync = false)
        {
            // The connection comes from a new CyrivelDataEntities context and is disposed when
            // the block ends. Dapper opens a closed connection for the query and closes it
            // afterwards. By default it buffers all rows, so the returned sequence stays readable
            // after disposal.
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_rfid_reader_cfg> result = new List<j_rfid_reader_cfg>();

                // FullSync returns every row; otherwise only rows whose UpdatedDate is strictly
                // later than LastSyncDate come back, so passing the time of the previous run
                // yields just the rows updated since then.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_rfid_reader_cfg>("select * from a_rfid_reader_cfg where 1");
                }
                else
                {
                    // Dapper sends the anonymous object's LastSyncDate property as the
                    // @LastSyncDate parameter rather than as SQL text. With LastSyncDate at
                    // 10:00:00, a row updated at exactly 10:00:00 is skipped and one at 10:00:01
                    // is returned. Under standard SQL a NULL UpdatedDate fails the comparison, so
                    // such a row appears only in a full sync. Passing DateTime.MinValue returns
                    // every row whose UpdatedDate is not NULL.
                    result = await conn.QueryAsync<j_rfid_reader_cfg>("select * from a_rfid_reader_cfg where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                // When no row matches, Dapper yields an empty sequence rather than null. A
                // connection or SQL failure surfaces as an exception from the awaited call, and
                // the using block still disposes the connection.
                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_rfid_reader_log
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_rfid_reader_log>> GetRfidReaderLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_rfid_reader_log> result = new List<j_rfid_reader_log>();

                // Both branches keep only rows with IsResolved = 0, so a resolved log row is never
                // returned, not even by a full sync.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_rfid_reader_log>("select * from a_rfid_reader_log where IsResolved = 0" );
                }
                else
                {
                    // The incremental filter compares LogTime instead of an update column. An
                    // unresolved row with a LogTime at or before LastSyncDate is returned only
                    // when FullSync is true.
                    result = await conn.QueryAsync<j_rfid_reader_log>("select * from a_rfid_reader_log where IsResolved = 0 and LogTime > @LastSyncDate", new { LastSyncDate });
                }


                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_rfid_settings
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_rfid_settings>> GetRfidSettings(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_rfid_settings> result = new List<j_rfid_settings>();

                // Both branches run the same unfiltered query, so LastSyncDate and FullSync make
                // no difference here and every call returns the whole table.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_rfid_settings>("select * from a_rfid_settings"); // Setting이 계속 업데이트 되므로 Full Sync에만 동기화 해도 변경된사항은 동기화가 됨
                }
                else
                {
                    // Because the full table comes back on each call, the result size grows with
                    // the table, not with the number of recent changes.
                    result = await conn.QueryAsync<j_rfid_settings>("select * from a_rfid_settings"); 
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_rfid_reader_station
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_rfid_station>> GetRfidReaderStations(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_rfid_station> result = new List<j_rfid_station>();


                // This follows the reader-configuration pattern: the full table on FullSync,
                // otherwise rows with UpdatedDate strictly after LastSyncDate. The query reads
                // a_rfid_station into j_rfid_station objects.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_rfid_station>("select * from a_rfid_station where 1");
                }
                else
                {
                    result = await conn.QueryAsync<j_rfid_station>("select * from a_rfid_station where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_sku_barcode_map
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_sku_barcode_map>> GetSkuBarcodeMaps(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_sku_barcode_map> result = new List<j_sku_barcode_map>();

                // Incremental mode filters on CreatedDate rather than an update column. A row
                // inserted before LastSyncDate and edited afterwards therefore comes back only in
                // a full sync, unless its CreatedDate also moves.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_sku_barcode_map>("select * from a_sku_barcode_map");
                }
                else
                {
                    // A row created exactly at LastSyncDate is excluded because the comparison is
                    // strict.
                    result = await conn.QueryAsync<j_sku_barcode_map>("select * from a_sku_barcode_map where CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_sku_warehouse_map
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_sku_warehouse_map>> GetSkuWarehouseMaps(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_sku_warehouse_map> result = new List<j_sku_warehouse_map>();

                // This uses the same CreatedDate rule as the barcode map: incremental calls return
                // rows inserted after LastSyncDate, and later edits to older rows show up only in
                // a full sync.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_sku_warehouse_map>("select * from a_sku_warehouse_map");
                }
                else
                {
                    result = await conn.QueryAsync<j_sku_warehouse_map>("select * from a_sku_warehouse_map where CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_item_info
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_item_info>> GetItemInfos(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_item_info> result = new List<j_item_info>();

                // Incremental mode keys on the Createddate column, so it returns newly inserted
                // item rows only.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_item_info>("select * from a_item_info");
                }
                else
                {
                    result = await conn.QueryAsync<j_item_info>("select * from a_item_info where Createddate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_item_info2
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_item_info2>> GetItemInfos2(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_item_info2> result = new List<j_item_info2>();

                // This repeats GetItemInfos against a_item_info2 and j_item_info2. A change to one
                // method's filter does not carry over to the other.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_item_info2>("select * from a_item_info2");
                }
                else
                {
                    result = await conn.QueryAsync<j_item_info2>("select * from a_item_info2 where Createddate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count>> GetStockCounts(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count> result = new List<j_stock_count>();

                // This follows the UpdatedDate pattern, so incremental calls catch both new rows
                // and edits, provided each write sets UpdatedDate.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count>("select * from a_stock_count where 1");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count>("select * from a_stock_count where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count_complete
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count_complete>> GetStockCountComplete(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count_complete> result = new List<j_stock_count_complete>();


                // Both branches run the same unfiltered query, so every call returns the whole
                // completion table whatever the arguments.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count_complete>("select * from a_stock_count_complete");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count_complete>("select * from a_stock_count_complete");
                }

                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count_complete_detail
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count_complete_detail>> GetStockCountCompleteDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count_complete_detail> result = new List<j_stock_count_complete_detail>();

                // Incremental mode filters on CountedDate, so a detail row comes back once its
                // CountedDate passes LastSyncDate. Under standard SQL, a row with a NULL
                // CountedDate is returned only by a full sync.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count_complete_detail>("select * from a_stock_count_complete_detail");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count_complete_detail>("select * from a_stock_count_complete_detail where CountedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count_entry
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count_entry>> GetStockCountEntries(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count_entry> result = new List<j_stock_count_entry>();


                // Incremental mode filters on ScannedDate. For example, with LastSyncDate at
                // 09:30:00, entries scanned at 09:30:05 are returned and entries scanned at
                // 09:29:59 are not.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count_entry>("select * from a_stock_count_entry");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count_entry>("select * from a_stock_count_entry where ScannedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count_ext
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count_ext>> GetStockCountExts(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count_ext> result = new List<j_stock_count_ext>();


                // Both branches are identical, so this table is read in full on every call.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count_ext>("select * from a_stock_count_ext");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count_ext>("select * from a_stock_count_ext");
                }

                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count_parameter
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count_parameter>> GetStockCountParams(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count_parameter> result = new List<j_stock_count_parameter>();


                // Incremental mode filters on TranStart, so a parameter row is returned only when
                // its TranStart is later than LastSyncDate. Edits that leave TranStart unchanged
                // are picked up only by a full sync.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count_parameter>("select * from a_stock_count_parameter");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count_parameter>("select * from a_stock_count_parameter where TranStart > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count_parameter_ext
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count_parameter_ext>> GetStockCountParamExts(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count_parameter_ext> result = new List<j_stock_count_parameter_ext>();


                // Both branches run the same full-table query, so LastSyncDate has no effect here.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count_parameter_ext>("select * from a_stock_count_parameter_ext");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count_parameter_ext>("select * from a_stock_count_parameter_ext");
                }

                return result;
            }
        }



        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count_summary
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count_summary>> GetStockCountSummaries(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count_summary> result = new List<j_stock_count_summary>();


                // Both branches read the whole summary table, so the result does not depend on
                // LastSyncDate or FullSync.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count_summary>("select * from a_stock_count_summary");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count_summary>("select * from a_stock_count_summary");
                }

                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_stock_count_vendor_balance
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_stock_count_vendor_balance>> GetStockCountVendorBalances(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_stock_count_vendor_balance> result = new List<j_stock_count_vendor_balance>();


                // Incremental mode filters on CreatedDate, so it returns newly created balance
                // rows but not later edits to older ones.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_stock_count_vendor_balance>("select * from a_stock_count_vendor_balance where 1");
                }
                else
                {
                    result = await conn.QueryAsync<j_stock_count_vendor_balance>("select * from a_stock_count_vendor_balance where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_sub_warehouse
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_sub_warehouse>> GetSubWarehouses(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_sub_warehouse> result = new List<j_sub_warehouse>();

                // This follows the UpdatedDate pattern: the full table on FullSync, otherwise rows
                // updated strictly after LastSyncDate.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_sub_warehouse>("select * from a_sub_warehouse where 1");
                }
                else
                {
                    result = await conn.QueryAsync<j_sub_warehouse>("select * from a_sub_warehouse where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_api_retry
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_api_retry>> GetApiRetry(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_api_retry> result = new List<j_api_retry>();

                // Incremental mode returns retry rows whose CreatedDate is later than
                // LastSyncDate. Rows created earlier come back only in a full sync, whatever state
                // they are in.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_api_retry>("select * from a_api_retry");
                }
                else
                {
                    result = await conn.QueryAsync<j_api_retry>("select * from a_api_retry where CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }


        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_system_layout
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_system_layout>> GetSysLayout(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_system_layout> result = new List<j_system_layout>();

                // Both branches read the whole layout table, so each call returns every row.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_system_layout>("select * from a_system_layout");
                }
                else
                {
                    result = await conn.QueryAsync<j_system_layout>("select * from a_system_layout");
                }

                return result;
            }
        }



        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_system_log
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_system_log>> GetSystemLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_system_log> result = new List<j_system_log>();

                // Incremental mode filters on TransactedDate. LastSyncDate must be on the same
                // clock and time zone as the stored values, since this code compares them directly
                // with no conversion.
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_system_log>("select * from a_system_log");
                }
                else
                {
                    result = await conn.QueryAsync<j_system_log>("select * from a_system_log where TransactedDate > @LastSyncDate", new { LastSyncDate });
                }


                return result;
            }
        }

        /// <summary>
        /// Get Data from DB Server and push to Copy Server - a_system_parameter
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_system_parameter>> GetSysParams(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_system_parameter> result = new List<j_system_parameter>();

                // Both branches run the same unfiltered query, so every call returns all parameter
                // rows.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_system_parameter>("select * from a_system_parameter");
                }
                else
                {
                    result = await conn.QueryAsync<j_system_parameter>("select * from a_system_parameter");
                }

                return result;
            }
        }

        /// <summary>
        /// Get Date from DB Server and push to Copy Server - System Admin
        /// </summary>
        /// <returns></returns>
        public static async Task<IEnumerable<j_system_admin>> GetSystemAdmin(DateTime LastSyncDate, bool FullSync = false)
        {
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                IEnumerable<j_system_admin> result = new List<j_system_admin>();

                // Incremental mode filters on CreatedDate, so only admin rows created after
                // LastSyncDate come back. Changes to existing rows reach the result only through a
                // full sync.
                if(FullSync)
                {
                    result = await conn.QueryAsync<j_system_admin>("select * from a_system_admin");
                }
                else
                {
                    // With LastSyncDate set to DateTime.MinValue, this branch returns every row
                    // whose CreatedDate is not NULL, which nearly matches a full sync.
                    result = await conn.QueryAsync<j_system_admin>("select * from a_system_admin where CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
    }
}
