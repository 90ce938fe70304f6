/*
 * Reads item brand, color, group, master and serial rows for sync. There is one static method per
 * table or serial group, and each opens its own connection from a new CyrivelDataEntities context
 * and maps rows with Dapper. Most methods take LastSyncDate and FullSync: FullSync returns the
 * whole table, otherwise only rows whose date column is later than LastSyncDate. Serial rows are
 * split into four groups by whether ParentSerialId and OriginSerialId are null, each with a count
 * method and a list method that share one WHERE clause. The two Mongo methods take a nullable date
 * and page through joined serial data 100000 rows at a time.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using Dapper;
using JsonDataClass.Sync;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Data.SqlClient;
using Transaction = System.Transactions.Transaction;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        #region Item
        /// <summary>
        /// With FullSync every brand row is returned. Otherwise only rows whose UpdatedDate is
        /// strictly later than LastSyncDate come back, so a row stamped exactly at LastSyncDate is
        /// not sent again. For example, with LastSyncDate 10:00, a row updated at 10:00 is skipped
        /// and one updated at 10:01 is returned.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_brand>> GetItemBrands(DateTime LastSyncDate, bool FullSync = false)
        {
            // Both branches below assign this variable, so the empty list is returned only if
            // neither query runs.
            IEnumerable<j_item_brand> collections = new List<j_item_brand>();
            // The using block disposes the connection after the query. Dapper opens a closed
            // connection for the call and closes it again afterwards.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // "where 1" is an always-true condition. The incremental branch appends its
                    // date test to it with "and".
                    collections = await connection.QueryAsync<j_item_brand>("select * from a_item_brand where 1");
                }
                else
                {
                    // Dapper binds the LastSyncDate property of the anonymous object to
                    // @LastSyncDate. A row whose UpdatedDate is NULL never satisfies the
                    // comparison and is left out.
                    collections = await connection.QueryAsync<j_item_brand>("select * from a_item_brand where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return collections;
        }
        /// <summary>
        /// Both branches run the same unfiltered query, so every row of a_item_brand_ext is
        /// returned whatever LastSyncDate and FullSync hold.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_brand_ext>> GetItemBrandExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_brand_ext> collections = new List<j_item_brand_ext>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_brand_ext>("select * from a_item_brand_ext");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_brand_ext>("select * from a_item_brand_ext");
                }
            }

            return collections;
        }
        /// <summary>
        /// Same pattern as GetItemBrands: the whole of a_item_color on FullSync, otherwise rows
        /// with UpdatedDate later than LastSyncDate.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_color>> GetItemColors(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_color> collections = new List<j_item_color>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_color>("select * from a_item_color where 1");
                }
                else
                {
                    // The comparison is strict, so LastSyncDate itself is excluded, as in the
                    // brand query.
                    collections = await connection.QueryAsync<j_item_color>("select * from a_item_color where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Same pattern as GetItemBrands applied to a_item_group, filtered on UpdatedDate when
        /// FullSync is false.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_group>> GetItemGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_group> collections = new List<j_item_group>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_group>("select * from a_item_group where 1");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_group>("select * from a_item_group where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Both branches read all of a_item_group_ext, so the result does not depend on either
        /// parameter.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_group_ext>> GetItemGroupExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_group_ext> collections = new List<j_item_group_ext>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_group_ext>("select * from a_item_group_ext");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_group_ext>("select * from a_item_group_ext");
                }
            }

            return collections;
        }
        /// <summary>
        /// Returns item master rows, either all of them or those with UpdatedDate later than
        /// LastSyncDate. It follows the same connection and query pattern as the methods above.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_master>> GetItemMasters(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_master> collections = new List<j_item_master>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_master>("select * from a_item_master where 1");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_master>("select * from a_item_master where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Same pattern for a_item_master_alt: the full table on FullSync, otherwise rows whose
        /// UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_master_alt>> GetItemMasterAlts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_master_alt> collections = new List<j_item_master_alt>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_master_alt>("select * from a_item_master_alt where 1");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_master_alt>("select * from a_item_master_alt where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Every row of a_item_master_alt_ext is returned on both branches, with no date filter.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_master_alt_ext>> GetItemMasterAltExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_master_alt_ext> collections = new List<j_item_master_alt_ext>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_master_alt_ext>("select * from a_item_master_alt_ext");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_master_alt_ext>("select * from a_item_master_alt_ext");
                }
            }

            return collections;
        }
        /// <summary>
        /// Same pattern for a_item_master_bin, filtered on UpdatedDate when FullSync is false.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_master_bin>> GetItemMasterBins(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_master_bin> collections = new List<j_item_master_bin>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_master_bin>("select * from a_item_master_bin where 1");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_master_bin>("select * from a_item_master_bin where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Both branches return all of a_item_master_ext, so LastSyncDate and FullSync have no
        /// effect.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_master_ext>> GetItemMasterExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_master_ext> collections = new List<j_item_master_ext>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_master_ext>("select * from a_item_master_ext");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_master_ext>("select * from a_item_master_ext");
                }
            }

            return collections;
        }
        /// <summary>
        /// Unlike the other incremental queries, history rows are selected by CreatedDate, so a row
        /// is picked up only by when it was created.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_master_history>> GetItemMasterHistories(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_master_history> collections = new List<j_item_master_history>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_master_history>("select * from a_item_master_history");
                }
                else
                {
                    // A history row created at or before LastSyncDate is not returned, whatever
                    // else about it has changed since.
                    collections = await connection.QueryAsync<j_item_master_history>("select * from a_item_master_history where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Same pattern as GetItemBrands for a_item_master_summary, filtered on UpdatedDate.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_master_summary>> GetItemMasterSummary(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_master_summary> collections = new List<j_item_master_summary>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_master_summary>("select * from a_item_master_summary where 1");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_master_summary>("select * from a_item_master_summary where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Same pattern for a_item_master_summary_log: the full table on FullSync, otherwise rows
        /// with UpdatedDate later than LastSyncDate.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_master_summary_log>> GetItemMasterSummaryLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_master_summary_log> collections = new List<j_item_master_summary_log>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_master_summary_log>("select * from a_item_master_summary_log where 1");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_master_summary_log>("select * from a_item_master_summary_log where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Counts serials whose ParentSerialId and OriginSerialId are both NULL. Its WHERE clause
        /// matches GetItemIndependentSerials, so a caller can size a batch before fetching it.
        /// </summary>
        public static async System.Threading.Tasks.Task<int> GetItemIndependentSerialsCount(DateTime LastSyncDate, bool FullSync = false)
        {
            int count = 0;
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // ExecuteScalarAsync<int> converts the single COUNT(*) value to int. An empty
                    // match gives 0.
                    count = await connection.ExecuteScalarAsync<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NULL");
                }
                else
                {
                    // Incremental serial queries filter on ReceivedDate rather than UpdatedDate. A
                    // serial with a NULL ReceivedDate is therefore never counted here, only in the
                    // full count.
                    count = await connection.ExecuteScalarAsync<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return count;
        }
        /// <summary>
        /// Returns the serial rows that GetItemIndependentSerialsCount counts. The two results
        /// agree only if the table does not change between the calls.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_serial>> GetItemIndependentSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_serial> collections = new List<j_item_serial>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NULL");
                }
                else
                {
                    // As with the count, the comparison on ReceivedDate is strict. A serial
                    // received exactly at LastSyncDate is left out.
                    collections = await connection.QueryAsync<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Counts serials with a NULL ParentSerialId and a non-NULL OriginSerialId. This matches
        /// the WHERE clause of GetItemParentSerials.
        /// </summary>
        public static async System.Threading.Tasks.Task<int> GetItemParentSerialsCount(DateTime LastSyncDate, bool FullSync = false)
        {
            int count = 0;
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    count = await connection.ExecuteScalarAsync<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NOT NULL");
                }
                else
                {
                    count = await connection.ExecuteScalarAsync<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NOT NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return count;
        }
        /// <summary>
        /// Lists the serials counted by GetItemParentSerialsCount: ParentSerialId NULL and
        /// OriginSerialId set, optionally limited by ReceivedDate.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_serial>> GetItemParentSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_serial> collections = new List<j_item_serial>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NOT NULL");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NOT NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return collections;
        }
        /// <summary>
        /// Counts the opposite combination: ParentSerialId set and OriginSerialId NULL. This
        /// matches GetItemOriginSerials.
        /// </summary>
        public static async System.Threading.Tasks.Task<int> GetItemOriginSerialsCount(DateTime LastSyncDate, bool FullSync = false)
        {
            int count = 0;
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    count = await connection.ExecuteScalarAsync<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NULL");
                }
                else
                {
                    count = await connection.ExecuteScalarAsync<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return count;
        }
        /// <summary>
        /// Returns serials with ParentSerialId set and OriginSerialId NULL. Together with the other
        /// three serial list methods, a full sync covers every a_item_serial row exactly once.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_serial>> GetItemOriginSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_serial> collections = new List<j_item_serial>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NULL");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return collections;
        }
        /// <summary>
        /// Counts serials where both ParentSerialId and OriginSerialId are set, the fourth group of
        /// the null/non-null split.
        /// </summary>
        public static async System.Threading.Tasks.Task<int> GetItemSerialsCount(DateTime LastSyncDate, bool FullSync = false)
        {
            int count = 0;
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    count = await connection.ExecuteScalarAsync<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NOT NULL");
                }
                else
                {
                    count = await connection.ExecuteScalarAsync<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NOT NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return count;
        }
        /// <summary>
        /// Returns the serials with both ids set. With FullSync the four list methods partition the
        /// table. In incremental mode, rows with a NULL ReceivedDate appear in none of them.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<j_item_serial>> GetItemSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_serial> collections = new List<j_item_serial>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    collections = await connection.QueryAsync<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NOT NULL");
                }
                else
                {
                    collections = await connection.QueryAsync<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NOT NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return collections;
        }
        
        public static async System.Threading.Tasks.Task<int> GetItemSerialsMongoCount(DateTime? LastSyncDate)
        {
            int count = 0;
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The test here is inclusive (>=), unlike the strict > used by the methods above.
                // With SyncDate 10:00, a row created earlier but updated at exactly 10:00 is
                // counted. One parameter feeds all three @SyncDate references, and a null
                // DateTime? is sent as a database NULL.
                count = await connection.ExecuteScalarAsync<int>(@"
                    SELECT 
                        COUNT(*) 
                    FROM
                        a_item_serial 
                    WHERE 
                        (@SyncDate IS NULL OR CreatedDate >= @SyncDate OR UpdatedDate >= @SyncDate)
                        AND ParentSerialId IS NULL 
                        AND OriginSerialId IS NULL 
                ", new {SyncDate = LastSyncDate });
            }
            return count;
        }
        
        /// <summary>
        /// Returns one page of up to 100000 serials with both ids NULL. The callers step offset by
        /// 100000. With a count of 250000, offsets 0, 100000 and 200000 give pages of 100000,
        /// 100000 and 50000 rows. A null LastSyncDate selects all matching serials.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<JsonSerialInfo>> GetItemSerialsMongo(DateTime? LastSyncDate, int offset = 0)
        {
            IEnumerable<JsonSerialInfo> categories = new List<JsonSerialInfo>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Each column is aliased to the JsonSerialInfo property name, because Dapper maps
                // columns to properties by name. The inner joins drop any serial without a
                // matching item master or unit of measure row, so the pages together can hold
                // fewer rows than GetItemSerialsMongoCount reports. The left joins through bin and
                // zone leave WarehouseCode NULL when the serial has no bin, zone or warehouse.
                categories = await connection.QueryAsync<JsonSerialInfo>(@"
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
                        ParentSerialId IS NULL 
                        AND OriginSerialId IS NULL 
                        AND (@SyncDate is null OR itemserial.CreatedDate >= @SyncDate OR itemserial.UpdatedDate >= @SyncDate)
                    ORDER BY 
                        itemserial.ItemSerialId
                        LIMIT @OffSet, 100000", new { SyncDate = LastSyncDate, OffSet = offset });
            }
            // The page is returned after the connection is disposed. QueryAsync buffers rows by
            // default, so the sequence can be enumerated after the using block.
            return categories;
        }
        #endregion
    }
}
