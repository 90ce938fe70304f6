/*
 * Reads rows from a set of a_ tables through Dapper and returns them as lists of the matching j_
 * types, one static method per table, for a sync step to use. Each method takes a cutoff date and
 * a flag. When the flag is set, the method reads the whole table. Otherwise most methods add a
 * strict greater-than test on a date column, so only rows stamped after the cutoff come back, and
 * that column differs by table (UpdatedDate, CreatedDate, TransactedDate, LastSeen or Start). The
 * methods share no state and each opens and disposes its own connection, so they can be called in
 * any order.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        public static List<j_system_layout> GetSysLayout(DateTime LastSyncDate, bool FullSync = false)
        {
            // Starts as an empty list, but one of the two branches always replaces it with the
            // query result. A query that matches no rows still yields an empty list from ToList,
            // never null. A query that fails throws out of the method instead of returning this
            // list.
            List<j_system_layout> results = new List<j_system_layout>();
            // The connection comes from a new CyrivelDataEntities context and is disposed at the
            // end of the using block. Dapper opens a closed connection for the duration of the
            // query and closes it again, so no explicit Open call is needed here.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Dapper maps each column onto the j_system_layout property of the same name,
                    // and skips columns that have no matching property.
                    results = connection.Query<j_system_layout>("select * from a_system_layout").ToList();
                }
                else
                {
                    results = connection.Query<j_system_layout>("select * from a_system_layout").ToList();
                }
            }
            return results;
        }

        /// <summary>
        /// Two kinds of call give different results: with FullSync true, every log row is returned;
        /// with false, only rows whose TransactedDate is after the cutoff are returned.
        /// </summary>
        public static List<j_system_log> GetSystemLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_system_log> results = new List<j_system_log>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_system_log>("select * from a_system_log").ToList();
                }
                else
                {
                    // The comparison is strict: with a cutoff of 10:00:00, a row at 10:00:00 is
                    // left out and a row at 10:00:01 is included. The anonymous object supplies
                    // the @LastSyncDate parameter, so the date is sent as a parameter value and is
                    // not spliced into the SQL text.
                    results = connection.Query<j_system_log>("select * from a_system_log where TransactedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        /// <summary>
        /// The result holds whole rows from select *, so each j_system_parameter property with a
        /// matching column name is filled.
        /// </summary>
        public static List<j_system_parameter> GetSysParams(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_system_parameter> results = new List<j_system_parameter>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_system_parameter>("select * from a_system_parameter").ToList();
                }
                else
                {
                    results = connection.Query<j_system_parameter>("select * from a_system_parameter").ToList();
                }
            }
            return results;
        }

        /// <summary>
        /// With FullSync false, the result depends only on when each admin row was created.
        /// </summary>
        public static List<j_system_admin> GetSystemAdmin(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_system_admin> results = new List<j_system_admin>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_system_admin>("select * from a_system_admin").ToList();
                }
                else
                {
                    // This filters on CreatedDate. A row inserted before the cutoff and changed
                    // afterwards is not returned by this branch; only rows created after
                    // LastSyncDate are.
                    results = connection.Query<j_system_admin>("select * from a_system_admin where CreatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_transfer_type> GetTransferType(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_transfer_type> results = new List<j_transfer_type>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // where 1 is a constant condition that passes every row in a database that
                    // treats a nonzero number as true. This branch therefore returns the whole
                    // table, and the other branch can append its date test with and.
                    results = connection.Query<j_transfer_type>("select * from a_transfer_type where 1").ToList();
                }
                else
                {
                    // Rows updated strictly after LastSyncDate are returned. A row whose
                    // UpdatedDate is null fails the comparison and is left out.
                    results = connection.Query<j_transfer_type>("select * from a_transfer_type where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_unit_cost> GetUnitCost(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_unit_cost> results = new List<j_unit_cost>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_unit_cost>("select * from a_unit_cost where 1").ToList();
                }
                else
                {
                    // The comparison runs in the database, so the DateTime is matched against the
                    // column as the provider converts it. This code applies no time zone
                    // adjustment to the cutoff.
                    results = connection.Query<j_unit_cost>("select * from a_unit_cost where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        /// <summary>
        /// With FullSync true, every a_unit_price row is returned and LastSyncDate is not
        /// consulted. With false, only rows whose UpdatedDate is later than the cutoff are
        /// returned.
        /// </summary>
        public static List<j_unit_price> GetUnitPrice(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_unit_price> results = new List<j_unit_price>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_unit_price>("select * from a_unit_price where 1").ToList();
                }
                else
                {
                    // Example: with a cutoff of 1 March 00:00, a price updated on 28 February is
                    // skipped and one updated on 1 March at 00:00:01 is returned.
                    results = connection.Query<j_unit_price>("select * from a_unit_price where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_user> GetUsers(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user> results = new List<j_user>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_user>("select * from a_user where 1").ToList();
                }
                else
                {
                    // A user row is picked up by UpdatedDate alone, so its related rows in other
                    // tables are returned only if their own date columns also pass their own
                    // methods' tests.
                    results = connection.Query<j_user>("select * from a_user where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_user_action> GetUserActions(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_action> results = new List<j_user_action>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_user_action>("select * from a_user_action where 1").ToList();
                }
                else
                {
                    // The same strict UpdatedDate cutoff as the other where 1 queries applies
                    // here, so an action row stamped exactly at LastSyncDate is not returned.
                    results = connection.Query<j_user_action>("select * from a_user_action where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_user_ext> GetUserExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_ext> results = new List<j_user_ext>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Each a_user_ext row is mapped onto j_user_ext by column name.
                    results = connection.Query<j_user_ext>("select * from a_user_ext").ToList();
                }
                else
                {
                    results = connection.Query<j_user_ext>("select * from a_user_ext").ToList();
                }
            }
            return results;
        }

        public static List<j_user_group> GetUserGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_group> results = new List<j_user_group>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_user_group>("select * from a_user_group where 1").ToList();
                }
                else
                {
                    // Group rows are selected by UpdatedDate, while the assignment rows read by
                    // GetUserGroupAssigns are selected by CreatedDate, so the two lists can
                    // reflect different cutoffs for the same group.
                    results = connection.Query<j_user_group>("select * from a_user_group where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_user_group_assign> GetUserGroupAssigns(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_group_assign> results = new List<j_user_group_assign>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_user_group_assign>("select * from a_user_group_assign").ToList();
                }
                else
                {
                    // Only assignments created after the cutoff are returned. An assignment
                    // created earlier and altered later is not included in this branch.
                    results = connection.Query<j_user_group_assign>("select * from a_user_group_assign where CreatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_user_notification> GetUserNotifications(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_notification> results = new List<j_user_notification>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Each a_user_notification row is mapped onto j_user_notification by column
                    // name.
                    results = connection.Query<j_user_notification>("select * from a_user_notification").ToList();
                }
                else
                {
                    results = connection.Query<j_user_notification>("select * from a_user_notification").ToList();
                }
            }
            return results;
        }

        public static List<j_user_session> GetUserSessions(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_session> results = new List<j_user_session>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_user_session>("select * from a_user_session").ToList();
                }
                else
                {
                    // This filters on LastSeen rather than on a creation or update stamp. A
                    // session created before the cutoff but seen again after it is returned, while
                    // one last seen exactly at LastSyncDate is not.
                    results = connection.Query<j_user_session>("select * from a_user_session where LastSeen > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_user_sku_map> GetUserSkuMap(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_sku_map> results = new List<j_user_sku_map>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_user_sku_map>("select * from a_user_sku_map").ToList();
                }
                else
                {
                    // This uses the CreatedDate cutoff, so a mapping row is returned once, in the
                    // first incremental call whose cutoff is earlier than its creation time.
                    results = connection.Query<j_user_sku_map>("select * from a_user_sku_map where CreatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_user_token> GetUserToken(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_token> results = new List<j_user_token>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Vaildity is used as the whole condition, so only rows where that column
                    // evaluates to true are read. Even the full branch leaves out rows where it is
                    // false or null.
                    results = connection.Query<j_user_token>("select * from a_user_token where Vaildity").ToList();
                }
                else
                {
                    // A token must both pass the Vaildity test and have a Start later than
                    // LastSyncDate. A token started before the cutoff is not returned, even while
                    // Vaildity is still true.
                    results = connection.Query<j_user_token>("select * from a_user_token where Vaildity and Start > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_user_warehouse_map> GetUserWarehouseMap(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_user_warehouse_map> results = new List<j_user_warehouse_map>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_user_warehouse_map>("select * from a_user_warehouse_map").ToList();
                }
                else
                {
                    // Warehouse mappings are selected by CreatedDate, like the SKU mappings above,
                    // and are not selected by an update stamp.
                    results = connection.Query<j_user_warehouse_map>("select * from a_user_warehouse_map where CreatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_vehicle> GetVehicles(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_vehicle> results = new List<j_vehicle>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_vehicle>("select * from a_vehicle where 1").ToList();
                }
                else
                {
                    // A vehicle row with UpdatedDate after the cutoff is returned in full,
                    // including columns that did not change.
                    results = connection.Query<j_vehicle>("select * from a_vehicle where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_vehicle_ext> GetVehicleExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_vehicle_ext> results = new List<j_vehicle_ext>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Each a_vehicle_ext row is mapped onto j_vehicle_ext by column name.
                    results = connection.Query<j_vehicle_ext>("select * from a_vehicle_ext").ToList();
                }
                else
                {
                    results = connection.Query<j_vehicle_ext>("select * from a_vehicle_ext").ToList();
                }
            }
            return results;
        }

        public static List<j_vendor> GetVendors(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_vendor> results = new List<j_vendor>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_vendor>("select * from a_vendor where 1").ToList();
                }
                else
                {
                    // Vendors are filtered by UpdatedDate with the same strict greater-than test.
                    // A vendor updated at 09:59:59 against a 10:00:00 cutoff is skipped.
                    results = connection.Query<j_vendor>("select * from a_vendor where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_vendor_ext> GetVendorExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_vendor_ext> results = new List<j_vendor_ext>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Each a_vendor_ext row is mapped onto j_vendor_ext by column name.
                    results = connection.Query<j_vendor_ext>("select * from a_vendor_ext").ToList();
                }
                else
                {
                    results = connection.Query<j_vendor_ext>("select * from a_vendor_ext").ToList();
                }
            }
            return results;
        }

        public static List<j_stat> GetStats(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_stat> results = new List<j_stat>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_stat>("select * from a_stat where 1").ToList();
                }
                else
                {
                    // Stat rows with a null UpdatedDate never pass this test, so only the full
                    // branch returns them.
                    results = connection.Query<j_stat>("select * from a_stat where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }

        public static List<j_warehouse> GetWarehouses(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_warehouse> results = new List<j_warehouse>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    results = connection.Query<j_warehouse>("select * from a_warehouse where 1").ToList();
                }
                else
                {
                    // Warehouses follow the same pattern as the other where 1 tables: the full
                    // branch reads every row, and this branch reads rows whose UpdatedDate is
                    // later than LastSyncDate.
                    results = connection.Query<j_warehouse>("select * from a_warehouse where 1 and UpdatedDate > @LastSyncDate",
                        new { LastSyncDate }).ToList();
                }
            }
            return results;
        }
    }
}
