/*
 * Reads rows from database tables for a sync process. Each static method returns either a whole
 * table or only the rows changed since a given date. Every method follows one path: it takes a
 * connection from a new CyrivelDataEntities context, runs one Dapper query chosen by FullSync,
 * maps each row onto the matching j_ type by column name, and returns the rows after the using
 * block disposes the connection. The methods share no state and need no call order, because each
 * call gets its own connection. The column that marks a row as changed differs by table:
 * UpdatedDate, CreatedDate, LastSeen or Start, and the _ext and notification tables have none.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        /// <summary>
        /// Returns every a_transfer_type row when FullSync is true, and LastSyncDate is then
        /// ignored. Otherwise it returns only rows whose UpdatedDate is strictly after
        /// LastSyncDate. With LastSyncDate 10:00:00, a row updated at exactly 10:00:00 is left out
        /// and one updated at 10:00:01 is returned.
        /// </summary>
        public static async Task<IEnumerable<j_transfer_type>> GetTransferType(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_transfer_type> list = new List<j_transfer_type>();
            // Dapper opens the connection if it is closed and closes it after the query. The
            // returned rows stay usable after the using block disposes the connection, because
            // QueryAsync buffers every row into a list by default.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // The bare 1 is an always-true condition, so this reads the whole table. The
                    // query relies on a SQL dialect that accepts a bare integer as a WHERE
                    // condition.
                    list = await conn.QueryAsync<j_transfer_type>("select * from a_transfer_type where 1");
                }
                else
                {
                    // Dapper binds @LastSyncDate by matching the anonymous object's property name,
                    // so renaming that property breaks the binding. The date travels as a
                    // parameter rather than as part of the SQL text.
                    list = await conn.QueryAsync<j_transfer_type>("select * from a_transfer_type where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            // If the query throws, the exception surfaces from the awaited task once the
            // connection has been disposed. No empty list is returned in its place.
            return list;
        }

        /// <summary>
        /// Follows the GetTransferType pattern for a_unit_cost: the whole table on a full sync,
        /// otherwise rows whose UpdatedDate is after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_unit_cost>> GetUnitCost(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_unit_cost> list = new List<j_unit_cost>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_unit_cost>("select * from a_unit_cost where 1");
                }
                else
                {
                    // A row whose UpdatedDate is NULL never satisfies the comparison, so it only
                    // arrives through a full sync.
                    list = await conn.QueryAsync<j_unit_cost>("select * from a_unit_cost where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
                
            }
            return list;
        }

        /// <summary>
        /// Follows the same pattern for a_unit_price, filtering on UpdatedDate strictly after
        /// LastSyncDate unless FullSync is set.
        /// </summary>
        public static async Task<IEnumerable<j_unit_price>> GetUnitPrice(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_unit_price> list = new List<j_unit_price>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_unit_price>("select * from a_unit_price where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_unit_price>("select * from a_unit_price where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the same pattern for a_user. Every column is selected, and Dapper maps each one
        /// onto a j_user property of the same name; any column without a matching property is
        /// dropped.
        /// </summary>
        public static async Task<IEnumerable<j_user>> GetUsers(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user> list = new List<j_user>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user>("select * from a_user where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_user>("select * from a_user where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the same pattern for a_user_action, filtering on UpdatedDate for incremental
        /// calls.
        /// </summary>
        public static async Task<IEnumerable<j_user_action>> GetUserActions(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_action> list = new List<j_user_action>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user_action>("select * from a_user_action where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_user_action>("select * from a_user_action where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }


        /// <summary>
        /// Both branches run the same unfiltered query, so every call returns the whole a_user_ext
        /// table whatever LastSyncDate and FullSync are.
        /// </summary>
        public static async Task<IEnumerable<j_user_ext>> GetUserExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_ext> list = new List<j_user_ext>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user_ext>("select * from a_user_ext");
                }
                else
                {
                    list = await conn.QueryAsync<j_user_ext>("select * from a_user_ext");
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the same pattern for a_user_group, filtering on UpdatedDate strictly after
        /// LastSyncDate unless FullSync is set.
        /// </summary>
        public static async Task<IEnumerable<j_user_group>> GetUserGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_group> list = new List<j_user_group>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user_group>("select * from a_user_group where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_user_group>("select * from a_user_group where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// The incremental branch filters on CreatedDate, not UpdatedDate. Only assignments created
        /// after LastSyncDate are returned, and a row created earlier and changed later does not
        /// appear. Neither query carries the always-true 1.
        /// </summary>
        public static async Task<IEnumerable<j_user_group_assign>> GetUserGroupAssigns(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_group_assign> list = new List<j_user_group_assign>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user_group_assign>("select * from a_user_group_assign");
                }
                else
                {
                    // With LastSyncDate 2:00 PM, an assignment created at 1:59 PM is skipped even
                    // if it was changed at 3:00 PM.
                    list = await conn.QueryAsync<j_user_group_assign>("select * from a_user_group_assign where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Both branches run the same unfiltered query, so every call returns all of
        /// a_user_notification and LastSyncDate has no effect.
        /// </summary>
        public static async Task<IEnumerable<j_user_notification>> GetUserNotifications(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_notification> list = new List<j_user_notification>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user_notification>("select * from a_user_notification");
                }
                else
                {
                    list = await conn.QueryAsync<j_user_notification>("select * from a_user_notification");
                }
                
            }
            return list;
        }

        /// <summary>
        /// A full sync returns every session. An incremental call filters on LastSeen, so a session
        /// appears whenever it was seen after LastSyncDate. With LastSyncDate 09:00, a session last
        /// seen at 09:30 is returned again on each later sync until LastSyncDate passes 09:30.
        /// </summary>
        public static async Task<IEnumerable<j_user_session>> GetUserSessions(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_session> list = new List<j_user_session>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user_session>("select * from a_user_session");
                }
                else
                {
                    // Sessions with a NULL LastSeen are not returned by this branch.
                    list = await conn.QueryAsync<j_user_session>("select * from a_user_session where LastSeen > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        public static async Task<IEnumerable<j_user_sku_map>> GetUserSkuMap(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_sku_map> list = new List<j_user_sku_map>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user_sku_map>("select * from a_user_sku_map");
                }
                else
                {
                    list = await conn.QueryAsync<j_user_sku_map>("select * from a_user_sku_map where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Both branches keep only rows whose Vaildity column is true, so even a full sync does not
        /// return the whole a_user_token table.
        /// </summary>
        public static async Task<IEnumerable<j_user_token>> GetUserToken(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_token> list = new List<j_user_token>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Vaildity is used as a bare boolean condition, which depends on the dialect
                    // treating a nonzero column value as true.
                    list = await conn.QueryAsync<j_user_token>("select * from a_user_token where Vaildity");
                }
                else
                {
                    // The incremental branch also requires Start to be strictly after
                    // LastSyncDate. A still-valid token whose Start is on or before LastSyncDate
                    // is not returned again.
                    list = await conn.QueryAsync<j_user_token>("select * from a_user_token where Vaildity and Start > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Incremental calls filter on CreatedDate, so only mappings added after LastSyncDate are
        /// returned; later edits to older rows are not picked up.
        /// </summary>
        public static async Task<IEnumerable<j_user_warehouse_map>> GetUserWarehouseMap(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_user_warehouse_map> list = new List<j_user_warehouse_map>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_user_warehouse_map>("select * from a_user_warehouse_map");
                }
                else
                {
                    list = await conn.QueryAsync<j_user_warehouse_map>("select * from a_user_warehouse_map where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the UpdatedDate pattern for a_vehicle: the whole table on a full sync, otherwise
        /// rows updated after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_vehicle>> GetVehicles(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_vehicle> list = new List<j_vehicle>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_vehicle>("select * from a_vehicle where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_vehicle>("select * from a_vehicle where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Both branches are identical, so the full a_vehicle_ext table comes back on every call.
        /// </summary>
        public static async Task<IEnumerable<j_vehicle_ext>> GetVehicleExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_vehicle_ext> list = new List<j_vehicle_ext>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_vehicle_ext>("select * from a_vehicle_ext");
                }
                else
                {
                    list = await conn.QueryAsync<j_vehicle_ext>("select * from a_vehicle_ext");
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the UpdatedDate pattern for a_vendor, with the always-true 1 in both queries.
        /// </summary>
        public static async Task<IEnumerable<j_vendor>> GetVendors(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_vendor> list = new List<j_vendor>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_vendor>("select * from a_vendor where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_vendor>("select * from a_vendor where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Both branches are identical, so all of a_vendor_ext is returned whatever FullSync and
        /// LastSyncDate are.
        /// </summary>
        public static async Task<IEnumerable<j_vendor_ext>> GetVendorExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_vendor_ext> list = new List<j_vendor_ext>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_vendor_ext>("select * from a_vendor_ext");
                }
                else
                {
                    list = await conn.QueryAsync<j_vendor_ext>("select * from a_vendor_ext");
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the UpdatedDate pattern for a_stat: the whole table on a full sync, otherwise
        /// rows strictly newer than LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_stat>> GetStats(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_stat> list = new List<j_stat>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_stat>("select * from a_stat where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_stat>("select * from a_stat where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the UpdatedDate pattern for a_warehouse.
        /// </summary>
        public static async Task<IEnumerable<j_warehouse>> GetWarehouses(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_warehouse> list = new List<j_warehouse>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_warehouse>("select * from a_warehouse where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_warehouse>("select * from a_warehouse where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Unlike the other CreatedDate queries, this one keeps the always-true 1 before the date
        /// condition, which does not change which rows match. Incremental calls return only
        /// mappings created after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_warehouse_entity_map>> GetWarehouseEntityMap(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_warehouse_entity_map> list = new List<j_warehouse_entity_map>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_warehouse_entity_map>("select * from a_warehouse_entity_map where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_warehouse_entity_map>("select * from a_warehouse_entity_map where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Both branches are identical, so every call returns the whole a_warehouse_ext table.
        /// </summary>
        public static async Task<IEnumerable<j_warehouse_ext>> GetWarehouseExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_warehouse_ext> list = new List<j_warehouse_ext>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_warehouse_ext>("select * from a_warehouse_ext");
                }
                else
                {
                    list = await conn.QueryAsync<j_warehouse_ext>("select * from a_warehouse_ext");
                }
                
            }
            return list;
        }

        /// <summary>
        /// Incremental calls filter on CreatedDate, so a price type mapping is returned only in the
        /// sync after it was created, not after later edits.
        /// </summary>
        public static async Task<IEnumerable<j_warehouse_price_type_map>> GetWarehousePriceTypeMap(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_warehouse_price_type_map> list = new List<j_warehouse_price_type_map>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_warehouse_price_type_map>("select * from a_warehouse_price_type_map");
                }
                else
                {
                    list = await conn.QueryAsync<j_warehouse_price_type_map>("select * from a_warehouse_price_type_map where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the UpdatedDate pattern for a_warehouse_summary: the whole table on a full sync,
        /// otherwise rows updated strictly after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_warehouse_summary>> GetWarehouseSummaries(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_warehouse_summary> list = new List<j_warehouse_summary>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    list = await conn.QueryAsync<j_warehouse_summary>("select * from a_warehouse_summary where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_warehouse_summary>("select * from a_warehouse_summary where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }

        /// <summary>
        /// Follows the UpdatedDate pattern for a_warehouse_summary_log. The log is filtered on
        /// UpdatedDate rather than a creation date, so a log row appears again in the next
        /// incremental sync whenever it is updated.
        /// </summary>
        public static async Task<IEnumerable<j_warehouse_summary_log>> GetWarehouseSummaryLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_warehouse_summary_log> list = new List<j_warehouse_summary_log>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // A full sync loads the entire log table into memory in one buffered list. The
                    // result grows with the table, since no paging is applied.
                    list = await conn.QueryAsync<j_warehouse_summary_log>("select * from a_warehouse_summary_log where 1");
                }
                else
                {
                    list = await conn.QueryAsync<j_warehouse_summary_log>("select * from a_warehouse_summary_log where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
                
            }
            return list;
        }
    }
}
