/*
 * Reads rows from warehouse, write-off and zone tables for synchronisation, with one static method
 * per a_ table, each returning a list of the matching j_ model filled by Dapper. Every method
 * takes a connection from a new CyrivelDataEntities, runs one select and returns the materialised
 * list. With FullSync true a method returns the whole table. Otherwise most methods return only
 * rows whose date column is later than LastSyncDate, while the three _ext methods run the same
 * unfiltered query in both branches. The methods share no state and can be called in any order.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Cyrivel.Sync.Model;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        /// <summary>
        /// Incremental calls filter on CreatedDate, not UpdatedDate, so they return only rows
        /// created after LastSyncDate. A row whose CreatedDate is null fails the SQL comparison and
        /// comes back only on a full sync.
        /// </summary>
        public static List<j_warehouse_entity_map> GetWarehouseEntityMap(DateTime LastSyncDate, bool FullSync = false)
        {
            // Either branch replaces this empty list. If the query throws, the exception
            // propagates instead of an empty list being returned.
            List<j_warehouse_entity_map> SyncModels = new List<j_warehouse_entity_map>();
            // Dapper opens the connection if it is closed. ToList copies the rows inside the using
            // block, so the returned list stays usable after the connection is disposed.
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // The bare "where 1" is always true, so this returns every row. The
                    // incremental branch adds its own test after it with "and".
                    SyncModels = con.Query<j_warehouse_entity_map>(@"select * from a_warehouse_entity_map where 1")
                        .ToList();
                }
                else
                {
                    // Dapper binds @LastSyncDate from the anonymous object. The comparison is
                    // strict: with LastSyncDate at 10:00:00, a row created at exactly 10:00:00 is
                    // skipped and one created at 10:00:01 is returned.
                    SyncModels = con.Query<j_warehouse_entity_map>(@"select * from a_warehouse_entity_map where 1 and CreatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Both branches run the same unfiltered select, so neither LastSyncDate nor FullSync
        /// changes the result. Every call returns the whole a_warehouse_ext table.
        /// </summary>
        public static List<j_warehouse_ext> GetWarehouseExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_warehouse_ext> SyncModels = new List<j_warehouse_ext>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_warehouse_ext>(@"select * from a_warehouse_ext")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_warehouse_ext>(@"select * from a_warehouse_ext")
                        .ToList();
                }
            }

            return SyncModels;

        }

        /// <summary>
        /// The full-sync query has no "where 1" but still returns all rows. The incremental query
        /// filters on CreatedDate with a strict greater-than, like GetWarehouseEntityMap.
        /// </summary>
        public static List<j_warehouse_price_type_map> GetWarehousePriceTypeMap(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_warehouse_price_type_map> SyncModels = new List<j_warehouse_price_type_map>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_warehouse_price_type_map>(@"select * from a_warehouse_price_type_map")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_warehouse_price_type_map>(@"select * from a_warehouse_price_type_map where CreatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Incremental calls filter on UpdatedDate, so any row whose UpdatedDate moved past
        /// LastSyncDate is returned, not only newly created ones. Rows with a null UpdatedDate are
        /// left out until a full sync.
        /// </summary>
        public static List<j_warehouse_summary> GetWarehouseSummaries(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_warehouse_summary> SyncModels = new List<j_warehouse_summary>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_warehouse_summary>(@"select * from a_warehouse_summary where 1")
                        .ToList();
                }
                else
                {
                    // A row updated at exactly LastSyncDate is excluded because the test is
                    // strictly greater.
                    SyncModels = con.Query<j_warehouse_summary>(@"select * from a_warehouse_summary where 1 and UpdatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Same pattern as GetWarehouseSummaries: a full sync returns all log rows, and an
        /// incremental sync returns rows with UpdatedDate after LastSyncDate.
        /// </summary>
        public static List<j_warehouse_summary_log> GetWarehouseSummaryLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_warehouse_summary_log> SyncModels = new List<j_warehouse_summary_log>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_warehouse_summary_log>(@"select * from a_warehouse_summary_log where 1")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_warehouse_summary_log>(@"select * from a_warehouse_summary_log where 1 and UpdatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Write-offs are selected incrementally by UpdatedDate, so a write-off edited after
        /// LastSyncDate is returned again in its current state.
        /// </summary>
        public static List<j_write_off> GetWriteOffs(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_write_off> SyncModels = new List<j_write_off>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_write_off>(@"select * from a_write_off where 1")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_write_off>(@"select * from a_write_off where 1 and UpdatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Like GetWarehouseExts, both branches read the whole a_write_off_ext table, and the
        /// arguments do not affect the rows returned.
        /// </summary>
        public static List<j_write_off_ext> GetWriteOffExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_write_off_ext> SyncModels = new List<j_write_off_ext>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_write_off_ext>(@"select * from a_write_off_ext")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_write_off_ext>(@"select * from a_write_off_ext")
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Full sync returns every reason. An incremental call returns reasons whose UpdatedDate is
        /// strictly later than LastSyncDate.
        /// </summary>
        public static List<j_write_off_reason> GetWriteOffReasons(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_write_off_reason> SyncModels = new List<j_write_off_reason>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_write_off_reason>(@"select * from a_write_off_reason where 1")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_write_off_reason>(@"select * from a_write_off_reason where 1 and UpdatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Incremental calls filter on CompletedDate, so a serial is returned only once its
        /// CompletedDate is later than LastSyncDate. Serials with a null CompletedDate fail the
        /// comparison and are missing from incremental results.
        /// </summary>
        public static List<j_write_off_serial> GetWriteOffSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_write_off_serial> SyncModels = new List<j_write_off_serial>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_write_off_serial>(@"select * from a_write_off_serial where 1")
                        .ToList();
                }
                else
                {
                    // With LastSyncDate at 10:00:00, a serial completed at 09:59:59 or 10:00:00 is
                    // skipped, and one completed at 10:00:01 is returned.
                    SyncModels = con.Query<j_write_off_serial>(@"select * from a_write_off_serial where 1 and CompletedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Zones follow the UpdatedDate pattern: all rows on a full sync, and only rows updated
        /// strictly after LastSyncDate otherwise.
        /// </summary>
        public static List<j_zone> GetZones(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_zone> SyncModels = new List<j_zone>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_zone>(@"select * from a_zone where 1")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_zone>(@"select * from a_zone where 1 and UpdatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// The same unfiltered select runs whatever FullSync is, so every call returns the whole
        /// a_zone_ext table.
        /// </summary>
        public static List<j_zone_ext> GetZoneExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_zone_ext> SyncModels = new List<j_zone_ext>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_zone_ext>(@"select * from a_zone_ext")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_zone_ext>(@"select * from a_zone_ext")
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Zone summaries are selected incrementally by UpdatedDate with a strict greater-than.
        /// Null UpdatedDate rows appear only on a full sync.
        /// </summary>
        public static List<j_zone_summary> GetZoneSummaries(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_zone_summary> SyncModels = new List<j_zone_summary>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_zone_summary>(@"select * from a_zone_summary where 1")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_zone_summary>(@"select * from a_zone_summary where 1 and UpdatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }

        /// <summary>
        /// Same pattern as GetZoneSummaries, applied to the a_zone_summary_log table.
        /// </summary>
        public static List<j_zone_summary_log> GetZoneSummaryLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_zone_summary_log> SyncModels = new List<j_zone_summary_log>();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    SyncModels = con.Query<j_zone_summary_log>(@"select * from a_zone_summary_log where 1")
                        .ToList();
                }
                else
                {
                    SyncModels = con.Query<j_zone_summary_log>(@"select * from a_zone_summary_log where 1 and UpdatedDate > @LastSyncDate"
                    , new { LastSyncDate = LastSyncDate })
                        .ToList();
                }
            }

            return SyncModels;
        }
    }
}
