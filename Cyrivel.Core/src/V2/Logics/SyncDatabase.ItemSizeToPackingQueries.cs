/*
 * Reads rows from a set of database tables for a sync process, returning either a whole table or
 * only the rows stamped after a given last-sync time. Each method creates its own connection from
 * CyrivelDataEntities, runs one Dapper query that maps columns by name onto a model type, and
 * disposes the connection before returning. The methods share no state, so they can be called in
 * any order or concurrently. The column used for the incremental filter differs by table
 * (UpdatedDate, CreatedDate, CreateDate or TransactionDate). Several tables return every row
 * whatever FullSync is set to.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        /// <summary>
        /// Passing FullSync as true returns the whole a_item_size table and ignores LastSyncDate.
        /// Otherwise only rows whose UpdatedDate is later than LastSyncDate are returned. Dapper
        /// fills j_item_size properties from columns whose names match, and it skips columns that
        /// have no matching property.
        /// </summary>
        public static async Task<IEnumerable<j_item_size>> GetItemSizes(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_size> oLists = new List<j_item_size>();
            // The connection is closed when it reaches QueryAsync. Dapper opens it for the query
            // and closes it afterwards, and the using block then disposes it.
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // The condition 1 is always true, so this returns every row. The incremental
                    // query below keeps the same prefix and adds its filter after "and".
                    oLists = await db.QueryAsync<j_item_size>(@"select * from a_item_size where 1");
                }
                else
                {
                    // LastSyncDate is bound as a parameter from the anonymous object and is not
                    // pasted into the SQL text. The comparison is strict: a row whose UpdatedDate
                    // equals LastSyncDate exactly is left out, while one stamped a second later is
                    // returned.
                    oLists = await db.QueryAsync<j_item_size>(@"select * from a_item_size where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            // Dapper buffers results by default, so every row has been read into memory before the
            // connection is disposed, and the caller can enumerate the result afterwards. When
            // nothing matches, the result is an empty sequence rather than null.
            return oLists;
        }

        /// <summary>
        /// This method follows the same pattern as GetItemSizes, reading a_item_sub_group and
        /// filtering on UpdatedDate when FullSync is false.
        /// </summary>
        public static async Task<IEnumerable<j_item_sub_group>> GetItemSubGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_sub_group> oLists = new List<j_item_sub_group>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_item_sub_group>(@"select * from a_item_sub_group where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_item_sub_group>(@"select * from a_item_sub_group where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method follows the same two-mode pattern for a_item_sub_group2, mapping rows onto
        /// j_item_sub_group2.
        /// </summary>
        public static async Task<IEnumerable<j_item_sub_group2>> GetItemSubGroups2(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_sub_group2> oLists = new List<j_item_sub_group2>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_item_sub_group2>(@"select * from a_item_sub_group2 where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_item_sub_group2>(@"select * from a_item_sub_group2 where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// In incremental mode, rows are selected by TransactionDate rather than by an update
        /// stamp. Only transactions dated after LastSyncDate are returned, whatever other columns
        /// have changed since.
        /// </summary>
        public static async Task<IEnumerable<j_item_tran>> GetItemTransactions(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_tran> oLists = new List<j_item_tran>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_item_tran>(@"select * from a_item_tran");
                }
                else
                {
                    // This query has no "where 1" prefix because its only condition is
                    // TransactionDate.
                    oLists = await db.QueryAsync<j_item_tran>(@"select * from a_item_tran where TransactionDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// Both branches run the same query with no parameters, so the whole a_item_tran_detail
        /// table comes back whatever LastSyncDate and FullSync are.
        /// </summary>
        public static async Task<IEnumerable<j_item_tran_detail>> GetItemTransactionDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_tran_detail> oLists = new List<j_item_tran_detail>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_item_tran_detail>(@"select * from a_item_tran_detail");
                }
                else
                {
                    oLists = await db.QueryAsync<j_item_tran_detail>(@"select * from a_item_tran_detail");
                }
            }

            return oLists;
        }

        /// <summary>
        /// For a_item_uom, full mode returns every row and incremental mode returns rows with
        /// UpdatedDate after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_item_uom>> GetItemUoms(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_uom> oLists = new List<j_item_uom>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_item_uom>(@"select * from a_item_uom where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_item_uom>(@"select * from a_item_uom where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// The query text is the same in both branches, so every a_item_uom_ext row is returned on
        /// every call.
        /// </summary>
        public static async Task<IEnumerable<j_item_uom_ext>> GetItemUomExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_item_uom_ext> oLists = new List<j_item_uom_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_item_uom_ext>(@"select * from a_item_uom_ext");
                }
                else
                {
                    oLists = await db.QueryAsync<j_item_uom_ext>(@"select * from a_item_uom_ext");
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method reads a_misc, filtering on UpdatedDate only when FullSync is false.
        /// </summary>
        public static async Task<IEnumerable<j_misc>> GetMiscs(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_misc> oLists = new List<j_misc>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                   oLists = await db.QueryAsync<j_misc>(@"select * from a_misc where 1");
                }
                else
                {
                   oLists = await db.QueryAsync<j_misc>(@"select * from a_misc where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method uses the same two-mode pattern for a_misc_detail. Detail rows are filtered
        /// on their own UpdatedDate, independent of a_misc.
        /// </summary>
        public static async Task<IEnumerable<j_misc_detail>> GetMiscDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_misc_detail> oLists = new List<j_misc_detail>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_misc_detail>(@"select * from a_misc_detail where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_misc_detail>(@"select * from a_misc_detail where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method applies the same two modes to a_misc_serial, mapped onto j_misc_serial.
        /// </summary>
        public static async Task<IEnumerable<j_misc_serial>> GetMiscSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_misc_serial> oLists = new List<j_misc_serial>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_misc_serial>(@"select * from a_misc_serial where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_misc_serial>(@"select * from a_misc_serial where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method returns only a_module rows with no parent (ParentModuleId IS NULL), i.e. the
        /// top-level modules. The incremental query keeps that condition and adds the UpdatedDate
        /// filter.
        /// </summary>
        public static async Task<IEnumerable<j_module>> GetParentModules(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_module> oLists = new List<j_module>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_module>(@"select * from a_module where 1 and ParentModuleId IS NULL");
                }
                else
                {
                    oLists = await db.QueryAsync<j_module>(@"select * from a_module where 1 and ParentModuleId IS NULL and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method returns the a_module rows that do have a parent. With GetParentModules it
        /// splits a_module in two: a row with a null ParentModuleId never appears here, and one
        /// with a value never appears there. Both methods map onto j_module.
        /// </summary>
        public static async Task<IEnumerable<j_module>> GetModules(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_module> oLists = new List<j_module>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_module>(@"select * from a_module where 1 and ParentModuleId IS NOT NULL");
                }
                else
                {
                    // The parent test and the date test are combined with "and", so a child module
                    // is returned only if it is both non-top-level and updated after LastSyncDate.
                    oLists = await db.QueryAsync<j_module>(@"select * from a_module where 1 and ParentModuleId IS NOT NULL and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        public static async Task<IEnumerable<j_notification>> GetNotifications(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_notification> oLists = new List<j_notification>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_notification>(@"select * from a_notification where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_notification>(@"select * from a_notification where 1", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// Both branches run the same unfiltered query, so all of a_notification_ext is returned on
        /// each call.
        /// </summary>
        public static async Task<IEnumerable<j_notification_ext>> GetNotificationExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_notification_ext> oLists = new List<j_notification_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_notification_ext>(@"select * from a_notification_ext");
                }
                else
                {
                    oLists = await db.QueryAsync<j_notification_ext>(@"select * from a_notification_ext");
                }
            }

            return oLists;
        }

        /// <summary>
        /// Incremental mode selects by CreatedDate, so it returns only messages created after
        /// LastSyncDate. A later edit to an older message does not bring it back in this mode.
        /// </summary>
        public static async Task<IEnumerable<j_notification_message>> GetNotificationMessages(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_notification_message> oLists = new List<j_notification_message>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_notification_message>(@"select * from a_notification_message");
                }
                else
                {
                    oLists = await db.QueryAsync<j_notification_message>(@"select * from a_notification_message where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method reads a_notification_warehouse, filtering on UpdatedDate when FullSync is
        /// false.
        /// </summary>
        public static async Task<IEnumerable<j_notification_warehouse>> GetNotificationWarehouses(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_notification_warehouse> oLists = new List<j_notification_warehouse>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_notification_warehouse>(@"select * from a_notification_warehouse where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_notification_warehouse>(@"select * from a_notification_warehouse where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// Incremental mode selects recipient rows by CreatedDate, so only recipients added after
        /// LastSyncDate are returned. Full mode returns the whole table.
        /// </summary>
        public static async Task<IEnumerable<j_notification_warehouse_recipient>> GetNotificationWarehouseRecipients(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_notification_warehouse_recipient> oLists = new List<j_notification_warehouse_recipient>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_notification_warehouse_recipient>(@"select * from a_notification_warehouse_recipient");
                }
                else
                {
                    oLists = await db.QueryAsync<j_notification_warehouse_recipient>(@"select * from a_notification_warehouse_recipient where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// Here the filter column is CreateDate, not CreatedDate. The name in the SQL must match
        /// the a_oracle_posting column exactly, or the query fails at run time.
        /// </summary>
        public static async Task<IEnumerable<j_oracle_posting>> GetOraclePostings(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_oracle_posting> oLists = new List<j_oracle_posting>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_oracle_posting>(@"select * from a_oracle_posting");
                }
                else
                {
                    oLists = await db.QueryAsync<j_oracle_posting>(@"select * from a_oracle_posting where CreateDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// Detail rows are filtered on their own CreateDate. The parent postings from
        /// GetOraclePostings and these details are fetched by separate calls with separate
        /// connections.
        /// </summary>
        public static async Task<IEnumerable<j_oracle_posting_dtl>> GetOraclePostingDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_oracle_posting_dtl> oLists = new List<j_oracle_posting_dtl>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_oracle_posting_dtl>(@"select * from a_oracle_posting_dtl");
                }
                else
                {
                    oLists = await db.QueryAsync<j_oracle_posting_dtl>(@"select * from a_oracle_posting_dtl where CreateDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// For a_order, full mode returns every row and incremental mode returns rows with
        /// UpdatedDate after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_order>> GetOrders(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_order> oLists = new List<j_order>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_order>(@"select * from a_order where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_order>(@"select * from a_order where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// Order details are filtered on their own UpdatedDate, not their order's. An incremental
        /// call can therefore return a detail whose order GetOrders left out because the order
        /// itself did not change.
        /// </summary>
        public static async Task<IEnumerable<j_order_detail>> GetOrderDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_order_detail> oLists = new List<j_order_detail>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_order_detail>(@"select * from a_order_detail where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_order_detail>(@"select * from a_order_detail where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            return oLists;
        }

        /// <summary>
        /// The query is the same in both branches, so every a_order_detail_ext row is returned
        /// whatever FullSync is.
        /// </summary>
        public static async Task<IEnumerable<j_order_detail_ext>> GetOrderDetailExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_order_detail_ext> oLists = new List<j_order_detail_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_order_detail_ext>(@"select * from a_order_detail_ext");
                }
                else
                {
                    oLists = await db.QueryAsync<j_order_detail_ext>(@"select * from a_order_detail_ext");
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method likewise returns the whole of a_order_ext in both modes, mapped onto
        /// j_order_ext.
        /// </summary>
        public static async Task<IEnumerable<j_order_ext>> GetOrderExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_order_ext> oLists = new List<j_order_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_order_ext>(@"select * from a_order_ext");
                }
                else
                {
                    oLists = await db.QueryAsync<j_order_ext>(@"select * from a_order_ext");
                }
            }

            return oLists;
        }

        /// <summary>
        /// This method reads a_packing into j_packing, returning all rows in full mode and rows
        /// updated after LastSyncDate otherwise.
        /// </summary>
        public static async Task<IEnumerable<j_packing>> GetPacking(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_packing> oLists = new List<j_packing>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    oLists = await db.QueryAsync<j_packing>(@"select * from a_packing where 1");
                }
                else
                {
                    oLists = await db.QueryAsync<j_packing>(@"select * from a_packing where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }

            // The rows were buffered while the connection was open, so the caller receives a fully
            // loaded sequence after the connection has been disposed.
            return oLists;
        }
    }
}
