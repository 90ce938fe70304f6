/*
 * Reads rows from the a_* tables with Dapper, over the connection of a new CyrivelDataEntities,
 * and returns them as lists of the matching j_* types, one static method per table. Each method
 * takes LastSyncDate and a FullSync flag. With FullSync true it returns the whole table, apart
 * from fixed filters on a few tables. Otherwise most methods return only rows whose date column is
 * later than LastSyncDate, though four methods return every row in both modes. The methods share
 * no state and each makes its own context and connection, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Cyrivel.Sync.Model;
using Dapper;
using Cyrivel.Data.Model;
using System.Linq;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        /// <summary>
        /// Returns only serial rows that have both a ParentSerialId and an OriginSerialId, in both
        /// modes. In incremental mode the cutoff column is ReceivedDate, not UpdatedDate, so the
        /// filter matches serials by when they were received and ignores later changes to older
        /// rows.
        /// </summary>
        public static List<j_item_serial> GetItemSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            // The empty list is replaced by the query result on both branches. When no row
            // matches, Dapper yields an empty list, so the caller gets an empty list rather than
            // null.
            List<j_item_serial> j_item_serials = new List<j_item_serial>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            // The using block disposes the connection taken from the context when it ends. Dapper
            // opens a closed connection for the query and closes it again afterward, so the method
            // never opens it itself.
            using (var connection = dbContext.Database.Connection)
            {
                // FullSync defaults to false, so a caller that passes only LastSyncDate gets the
                // incremental query.
                if (FullSync == true)
                {
                    // "where 1" is a constant true condition, so each real filter can be added
                    // with "and". Here the two IS NOT NULL checks are the only filters, and no
                    // date limit applies.
                    j_item_serials = connection.Query<j_item_serial>(@"select * from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NOT NULL").ToList();
                }
                else
                {
                    // The comparison is strict: a row received exactly at LastSyncDate is skipped,
                    // while one received a second later is returned. Dapper binds the anonymous
                    // object's LastSyncDate property to @LastSyncDate as a parameter, not as text
                    // spliced into the SQL.
                    j_item_serials = connection.Query<j_item_serial>(@"select * from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NOT NULL and ReceivedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_item_serials;
        }

        /// <summary>
        /// Reads item sizes in the common pattern: the whole table on a full sync, or else rows
        /// whose UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static List<j_item_size> GetItemSizes(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_size> j_item_sizes = new List<j_item_size>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    // A null parameter object tells Dapper there is nothing to bind, which matches
                    // the query having no placeholders.
                    j_item_sizes = connection.Query<j_item_size>(@"select * from a_item_size where 1", null).ToList();
                }
                else
                {
                    j_item_sizes = connection.Query<j_item_size>(@"select * from a_item_size where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_item_sizes;
        }

        /// <summary>
        /// Reads item sub-groups: the whole table on a full sync, or else rows whose UpdatedDate is
        /// later than LastSyncDate.
        /// </summary>
        public static List<j_item_sub_group> GetItemSubGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_sub_group> j_item_sub_groups = new List<j_item_sub_group>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_item_sub_groups = connection.Query<j_item_sub_group>(@"select * from a_item_sub_group where 1", null).ToList();
                }
                else
                {
                    j_item_sub_groups = connection.Query<j_item_sub_group>(@"select * from a_item_sub_group where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_item_sub_groups;
        }

        /// <summary>
        /// Reads the a_item_sub_group2 table into j_item_sub_group2 objects, filtered on
        /// UpdatedDate in incremental mode like GetItemSubGroups. The two methods run separately
        /// and their results are not merged here.
        /// </summary>
        public static List<j_item_sub_group2> GetItemSubGroups2(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_sub_group2> j_item_sub_groups = new List<j_item_sub_group2>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_item_sub_groups = connection.Query<j_item_sub_group2>(@"select * from a_item_sub_group2 where 1", null).ToList();
                }
                else
                {
                    j_item_sub_groups = connection.Query<j_item_sub_group2>(@"select * from a_item_sub_group2 where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_item_sub_groups;
        }

        /// <summary>
        /// Item transactions are filtered on TransactionDate instead of UpdatedDate. Incremental
        /// mode therefore returns transactions dated after LastSyncDate, whenever the row itself
        /// last changed.
        /// </summary>
        public static List<j_item_tran> GetItemTransactions(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_tran> j_item_trans = new List<j_item_tran>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    // This query has no "where 1" prefix because it has no filter to append.
                    j_item_trans = connection.Query<j_item_tran>(@"select * from a_item_tran", null).ToList();
                }
                else
                {
                    j_item_trans = connection.Query<j_item_tran>(@"select * from a_item_tran where TransactionDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_item_trans;
        }

        /// <summary>
        /// Both branches run the same unfiltered query. Every detail row is returned on each call,
        /// whatever FullSync or LastSyncDate holds, so the result can be much larger than the
        /// matching incremental transaction list.
        /// </summary>
        public static List<j_item_tran_detail> GetItemTransactionDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_tran_detail> j_item_trans = new List<j_item_tran_detail>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_item_trans = connection.Query<j_item_tran_detail>(@"select * from a_item_tran_detail", null).ToList();
                }
                else
                {
                    // This is the same text as the full-sync query and binds no parameters, so
                    // LastSyncDate plays no part here.
                    j_item_trans = connection.Query<j_item_tran_detail>(@"select * from a_item_tran_detail",
                    null).ToList();
                }
            }
            return j_item_trans;
        }

        /// <summary>
        /// Reads units of measure: the whole table on a full sync, or else rows whose UpdatedDate
        /// is later than LastSyncDate.
        /// </summary>
        public static List<j_item_uom> GetItemUoms(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_uom> j_item_uoms = new List<j_item_uom>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_item_uoms = connection.Query<j_item_uom>(@"select * from a_item_uom where 1", null).ToList();
                }
                else
                {
                    j_item_uoms = connection.Query<j_item_uom>(@"select * from a_item_uom where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_item_uoms;
        }

        /// <summary>
        /// As in GetItemTransactionDetails, both branches read the whole a_item_uom_ext table, so
        /// LastSyncDate and FullSync do not change the result.
        /// </summary>
        public static List<j_item_uom_ext> GetItemUomExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_uom_ext> j_item_uom_exts = new List<j_item_uom_ext>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_item_uom_exts = connection.Query<j_item_uom_ext>(@"select * from a_item_uom_ext", null).ToList();
                }
                else
                {
                    j_item_uom_exts = connection.Query<j_item_uom_ext>(@"select * from a_item_uom_ext",
                    null).ToList();
                }
            }
            return j_item_uom_exts;
        }

        /// <summary>
        /// Reads misc rows: the whole a_misc table on a full sync, or else rows whose UpdatedDate
        /// is later than LastSyncDate.
        /// </summary>
        public static List<j_misc> GetMiscs(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_misc> j_mics = new List<j_misc>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_mics = connection.Query<j_misc>(@"select * from a_misc where 1", null).ToList();
                }
                else
                {
                    j_mics = connection.Query<j_misc>(@"select * from a_misc where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_mics;
        }

        /// <summary>
        /// Misc detail rows are filtered on their own UpdatedDate, independent of GetMiscs. An
        /// incremental call can return details whose misc header was not itself updated after
        /// LastSyncDate.
        /// </summary>
        public static List<j_misc_detail> GetMiscDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_misc_detail> j_misc_details = new List<j_misc_detail>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_misc_details = connection.Query<j_misc_detail>(@"select * from a_misc_detail where 1", null).ToList();
                }
                else
                {
                    j_misc_details = connection.Query<j_misc_detail>(@"select * from a_misc_detail where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_misc_details;
        }

        /// <summary>
        /// Reads misc serials with the same UpdatedDate cutoff. Its result is gathered separately
        /// from the misc headers and details.
        /// </summary>
        public static List<j_misc_serial> GetMiscSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_misc_serial> j_mics = new List<j_misc_serial>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_mics = connection.Query<j_misc_serial>(@"select * from a_misc_serial where 1", null).ToList();
                }
                else
                {
                    j_mics = connection.Query<j_misc_serial>(@"select * from a_misc_serial where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_mics;
        }

        /// <summary>
        /// Returns only top-level modules, meaning rows with a null ParentModuleId. GetModules
        /// takes the rows where it is not null, so on a full sync the two results together hold
        /// every module row exactly once.
        /// </summary>
        public static List<j_module> GetParentModules(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_module> j_mics = new List<j_module>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_mics = connection.Query<j_module>(@"select * from a_module where 1 and ParentModuleId IS NULL", null).ToList();
                }
                else
                {
                    // The ParentModuleId check applies in incremental mode too. A top-level module
                    // updated after LastSyncDate therefore never appears in GetModules' result.
                    j_mics = connection.Query<j_module>(@"select * from a_module where 1 and ParentModuleId IS NULL and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_mics;
        }

        /// <summary>
        /// Returns only child modules, meaning rows whose ParentModuleId is set. It is the
        /// counterpart of GetParentModules, and both share the j_module type.
        /// </summary>
        public static List<j_module> GetModules(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_module> j_mics = new List<j_module>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_mics = connection.Query<j_module>(@"select * from a_module where 1 and ParentModuleId IS NOT NULL", null).ToList();
                }
                else
                {
                    j_mics = connection.Query<j_module>(@"select * from a_module where 1 and ParentModuleId IS NOT NULL and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_mics;
        }

        /// <summary>
        /// Returns every notification row in both modes.
        /// </summary>
        public static List<j_notification> GetNotifications(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_notification> j_notifications = new List<j_notification>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_notifications = connection.Query<j_notification>(@"select * from a_notification where 1", null).ToList();
                }
                else
                {
                    // An anonymous object with LastSyncDate is passed, but the SQL has no
                    // @LastSyncDate placeholder. The value filters nothing, and the result equals
                    // the full-sync query.
                    j_notifications = connection.Query<j_notification>(@"select * from a_notification where 1",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_notifications;
        }

        /// <summary>
        /// Both branches read the whole a_notification_ext table, so the result does not depend on
        /// LastSyncDate or FullSync.
        /// </summary>
        public static List<j_notification_ext> GetNotificationExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_notification_ext> j_notification_exts = new List<j_notification_ext>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_notification_exts = connection.Query<j_notification_ext>(@"select * from a_notification_ext", null).ToList();
                }
                else
                {
                    j_notification_exts = connection.Query<j_notification_ext>(@"select * from a_notification_ext",
                    null).ToList();
                }
            }
            return j_notification_exts;
        }

        /// <summary>
        /// Incremental mode filters notification messages on CreatedDate. It returns messages
        /// created after LastSyncDate, and changes made later to an older message are not matched
        /// by this filter.
        /// </summary>
        public static List<j_notification_message> GetNotificationMessages(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_notification_message> j_notification_messages = new List<j_notification_message>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_notification_messages = connection.Query<j_notification_message>(@"select * from a_notification_message", null).ToList();
                }
                else
                {
                    j_notification_messages = connection.Query<j_notification_message>(@"select * from a_notification_message where CreatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_notification_messages;
        }

        /// <summary>
        /// Reads notification warehouses: the whole table on a full sync, or else rows whose
        /// UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static List<j_notification_warehouse> GetNotificationWarehouses(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_notification_warehouse> j_notification_warehouses = new List<j_notification_warehouse>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_notification_warehouses = connection.Query<j_notification_warehouse>(@"select * from a_notification_warehouse where 1", null).ToList();
                }
                else
                {
                    j_notification_warehouses = connection.Query<j_notification_warehouse>(@"select * from a_notification_warehouse where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_notification_warehouses;
        }

        /// <summary>
        /// Recipients are filtered on CreatedDate rather than UpdatedDate. An incremental call
        /// returns only recipients created after LastSyncDate, whatever the update time of their
        /// warehouse row.
        /// </summary>
        public static List<j_notification_warehouse_recipient> GetNotificationWarehouseRecipients(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_notification_warehouse_recipient> j_notification_warehouse_recipients = new List<j_notification_warehouse_recipient>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_notification_warehouse_recipients = connection.Query<j_notification_warehouse_recipient>(@"select * from a_notification_warehouse_recipient", null).ToList();
                }
                else
                {
                    j_notification_warehouse_recipients = connection.Query<j_notification_warehouse_recipient>(@"select * from a_notification_warehouse_recipient where CreatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_notification_warehouse_recipients;
        }

        /// <summary>
        /// Posting headers are filtered on a column named CreateDate, not CreatedDate as in the
        /// notification queries. Renaming either column must be matched in the SQL text here.
        /// </summary>
        public static List<j_oracle_posting> GetOraclePostings(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_oracle_posting> j_oracle_postings = new List<j_oracle_posting>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_oracle_postings = connection.Query<j_oracle_posting>(@"select * from a_oracle_posting", null).ToList();
                }
                else
                {
                    j_oracle_postings = connection.Query<j_oracle_posting>(@"select * from a_oracle_posting where CreateDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_oracle_postings;
        }

        /// <summary>
        /// Posting details use the same CreateDate cutoff as GetOraclePostings. A header and its
        /// details created after LastSyncDate are both returned, but by two separate queries.
        /// </summary>
        public static List<j_oracle_posting_dtl> GetOraclePostingDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_oracle_posting_dtl> j_oracle_posting_details = new List<j_oracle_posting_dtl>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_oracle_posting_details = connection.Query<j_oracle_posting_dtl>(@"select * from a_oracle_posting_dtl", null).ToList();
                }
                else
                {
                    j_oracle_posting_details = connection.Query<j_oracle_posting_dtl>(@"select * from a_oracle_posting_dtl where CreateDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_oracle_posting_details;
        }

        /// <summary>
        /// Reads orders: the whole a_order table on a full sync, or else rows whose UpdatedDate is
        /// later than LastSyncDate.
        /// </summary>
        public static List<j_order> GetOrders(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_order> j_orders = new List<j_order>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_orders = connection.Query<j_order>(@"select * from a_order where 1", null).ToList();
                }
                else
                {
                    j_orders = connection.Query<j_order>(@"select * from a_order where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_orders;
        }

        /// <summary>
        /// Order details are read on their own UpdatedDate, independent of GetOrders. An
        /// incremental call can return a detail whose order header was not updated since
        /// LastSyncDate, or a header with none of its details.
        /// </summary>
        public static List<j_order_detail> GetOrderDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_order_detail> j_order_details = new List<j_order_detail>();
            CyrivelDataEntities dbContext = new CyrivelDataEntities();
            using (var connection = dbContext.Database.Connection)
            {
                if (FullSync == true)
                {
                    j_order_details = connection.Query<j_order_detail>(@"select * from a_order_detail where 1", null).ToList();
                }
                else
                {
                    // The strict ">" leaves out a detail stamped exactly at LastSyncDate. If the
                    // next sync uses that same instant as its cutoff, such a row is not picked up
                    // by either run.
                    j_order_details = connection.Query<j_order_detail>(@"select * from a_order_detail where 1 and UpdatedDate > @LastSyncDate",
                    new { LastSyncDate }).ToList();
                }
            }
            return j_order_details;
        }
    }
}
