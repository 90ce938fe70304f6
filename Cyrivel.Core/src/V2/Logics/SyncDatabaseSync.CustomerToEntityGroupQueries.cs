/*
 * Reads rows from customer, delivery order, discrepancy, disposal and entity tables into lists of
 * matching j_ model objects, one static method per table. Every method builds a new Entity
 * Framework context, takes its database connection, runs one Dapper query and returns the rows as
 * a list. FullSync true returns all rows. Otherwise most methods return only rows whose change
 * stamp is later than LastSyncDate, while the extension-table readers return all rows either way.
 * The methods share no state, so they can be called in any order and from separate threads.
 */
using Cyrivel.Sync.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        /// <summary>
        /// Returns customer rows, either all of them or only those updated after LastSyncDate.
        /// LastSyncDate is not used when FullSync is true.
        /// </summary>
        public static List<j_customer> GetCustomers(DateTime LastSyncDate, bool FullSync = false)
        {
            // The list starts empty and is then replaced by the query result. An empty table
            // therefore gives an empty list, never null.
            List<j_customer> DBData = new List<j_customer>();
            // The connection comes from a new context and is disposed when the block ends. Dapper
            // opens a closed connection for the query and closes it again afterwards, so no
            // explicit Open call is needed.
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    // The always-true condition 1 keeps every row, and the database must accept a
                    // bare integer as a condition for this text to run. select * maps each column
                    // onto the j_customer property with the same name, and Dapper skips columns
                    // that have no matching property.
                    DBData =        conn.Query<j_customer>("select * from a_customer where 1").ToList();
                }
                else
                {
                    // The comparison is strict: with LastSyncDate at 10:00:00, a row stamped
                    // 10:00:00 is left out and one stamped 10:00:01 is returned. Rows whose
                    // UpdatedDate is NULL never match, because a comparison with NULL is not true.
                    // The date is passed as a Dapper parameter, not spliced into the SQL text.
                    DBData =        conn.Query<j_customer>("select * from a_customer where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            // ToList has already read every row, so the list stays usable after the connection is
            // disposed.
            return DBData;
        }

        /// <summary>
        /// Both branches run the same query with no filter. Every customer extension row is
        /// returned whatever LastSyncDate and FullSync are.
        /// </summary>
        public static List<j_customer_ext> GetCustomerExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_customer_ext> DBData = new List<j_customer_ext>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_customer_ext>("select * from a_customer_ext").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_customer_ext>("select * from a_customer_ext").ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Customer groups follow the same full-or-changed-since pattern as GetCustomers, keyed on
        /// the group table's UpdatedDate.
        /// </summary>
        public static List<j_customer_group> GetCustomerGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_customer_group> DBData = new List<j_customer_group>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_customer_group>("select * from a_customer_group where 1").ToList();
                }
                else
                {
                    // A caller passing default(DateTime), the smallest DateTime, gets every row
                    // with a non-null UpdatedDate. That is close to a full sync, but a full sync
                    // also keeps rows whose UpdatedDate is NULL.
                    DBData =        conn.Query<j_customer_group>("select * from a_customer_group where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Special requests use the same pattern, with UpdatedDate as the change stamp.
        /// </summary>
        public static List<j_customer_special_request> GetCustomerSpecialRequests(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_customer_special_request> DBData = new List<j_customer_special_request>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_customer_special_request>("select * from a_customer_special_request where 1").ToList();
                }
                else
                {
                    // The comparison assumes LastSyncDate and the stored UpdatedDate are on the
                    // same clock. A LastSyncDate taken in another time zone would shift which rows
                    // pass.
                    DBData =        conn.Query<j_customer_special_request>("select * from a_customer_special_request where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
         }
        /// <summary>
        /// Delivery orders are filtered on SyncUpdatedDate instead of UpdatedDate. An incremental
        /// read therefore picks up a row only when its SyncUpdatedDate is later than LastSyncDate,
        /// whatever its other date columns hold.
        /// </summary>
        public static List<j_delivery_order> GetDeliveryOrders(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_delivery_order> DBData = new List<j_delivery_order>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_delivery_order>("select * from a_delivery_order where 1").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_delivery_order>("select * from a_delivery_order where 1 and SyncUpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
         }
        /// <summary>
        /// Delivery order details are also keyed on SyncUpdatedDate.
        /// </summary>
        public static List<j_delivery_order_detail> GetDeliveryOrderDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_delivery_order_detail> DBData = new List<j_delivery_order_detail>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_delivery_order_detail>("select * from a_delivery_order_detail").ToList();
                }
                else
                {
                    // This query has no where 1 prefix, but the filter alone selects the same rows
                    // that the prefixed form would.
                    DBData =        conn.Query<j_delivery_order_detail>("select * from a_delivery_order_detail where SyncUpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Both branches run the same unfiltered query, so all delivery order extension rows are
        /// returned and the parameters have no effect.
        /// </summary>
        public static List<j_delivery_order_ext> GetDeliveryOrderExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_delivery_order_ext> DBData = new List<j_delivery_order_ext>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_delivery_order_ext>("select * from a_delivery_order_ext").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_delivery_order_ext>("select * from a_delivery_order_ext").ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Delivery order serials use LastSyncedDate as their change stamp.
        /// </summary>
        public static List<j_delivery_order_serial> GetDeliveryOrderSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_delivery_order_serial> DBData = new List<j_delivery_order_serial>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_delivery_order_serial>("select * from a_delivery_order_serial").ToList();
                }
                else
                {
                    // A serial row is returned incrementally only when its LastSyncedDate is later
                    // than LastSyncDate. A row with a NULL LastSyncedDate appears only in a full
                    // sync.
                    DBData =        conn.Query<j_delivery_order_serial>("select * from a_delivery_order_serial where LastSyncedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Discrepancies are filtered on UpdatedDate, the same as customers.
        /// </summary>
        public static List<j_discrepancy> GetDiscrepancies(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_discrepancy> DBData = new List<j_discrepancy>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_discrepancy>("select * from a_discrepancy where 1").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_discrepancy>("select * from a_discrepancy where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        
        /// <summary>
        /// Details are filtered on their own UpdatedDate. A detail row is returned when its own
        /// stamp is newer, not when only its parent discrepancy's stamp is.
        /// </summary>
        public static List<j_discrepancy_detail> GetDiscrepancyDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_discrepancy_detail> DBData = new List<j_discrepancy_detail>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_discrepancy_detail>("select * from a_discrepancy_detail where 1").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_discrepancy_detail>("select * from a_discrepancy_detail where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Both branches are identical here, so every discrepancy detail extension row is returned
        /// on each call.
        /// </summary>
        public static List<j_discrepancy_detail_ext> GetDiscrepancyDetailExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_discrepancy_detail_ext> DBData = new List<j_discrepancy_detail_ext>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_discrepancy_detail_ext>("select * from a_discrepancy_detail_ext").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_discrepancy_detail_ext>("select * from a_discrepancy_detail_ext").ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// As with the other extension readers, both modes return the whole discrepancy extension
        /// table.
        /// </summary>
        public static List<j_discrepancy_ext> GetDiscrepancyExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_discrepancy_ext> DBData = new List<j_discrepancy_ext>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_discrepancy_ext>("select * from a_discrepancy_ext").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_discrepancy_ext>("select * from a_discrepancy_ext").ToList();
                }
            }
            return DBData;
        }

        /// <summary>
        /// Discrepancy serials are keyed on CreatedDate rather than on an update stamp.
        /// </summary>
        public static List<j_discrepancy_serial> GetDiscrepancySerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_discrepancy_serial> DBData = new List<j_discrepancy_serial>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_discrepancy_serial>("select * from a_discrepancy_serial where 1").ToList();
                }
                else
                {
                    // With CreatedDate as the filter, only rows created after LastSyncDate come
                    // back. A row created earlier and changed later is not returned by an
                    // incremental read.
                    DBData =        conn.Query<j_discrepancy_serial>("select * from a_discrepancy_serial where 1 and CreatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Disposals follow the UpdatedDate pattern.
        /// </summary>
        public static List<j_disposal> GetDisposals(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_disposal> DBData = new List<j_disposal>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_disposal>("select * from a_disposal where 1").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_disposal>("select * from a_disposal where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        
        /// <summary>
        /// All disposal extension rows are returned in both modes.
        /// </summary>
        public static List<j_disposal_ext> GetDisposalExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_disposal_ext> DBData = new List<j_disposal_ext>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_disposal_ext>("select * from a_disposal_ext").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_disposal_ext>("select * from a_disposal_ext").ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Disposal serials use LastSyncedDate, like delivery order serials.
        /// </summary>
        public static List<j_disposal_serial> GetDisposalSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_disposal_serial> DBData = new List<j_disposal_serial>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_disposal_serial>("select * from a_disposal_serial where 1").ToList();
                }
                else
                {
                    // If LastSyncDate is 09:00:00, a serial with LastSyncedDate 09:30:00 is
                    // returned and one at 08:59:59 is not.
                    DBData =        conn.Query<j_disposal_serial>("select * from a_disposal_serial where 1 and LastSyncedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Serial images are keyed on CreatedDate, so an incremental read returns only images added
        /// after LastSyncDate.
        /// </summary>
        public static List<j_disposal_serial_image> GetDisposalSerialImages(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_disposal_serial_image> DBData = new List<j_disposal_serial_image>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_disposal_serial_image>("select * from a_disposal_serial_image where 1").ToList();
                }
                else
                {
                    // An image whose row is edited after creation keeps its CreatedDate and is not
                    // returned again until a full sync.
                    DBData =        conn.Query<j_disposal_serial_image>("select * from a_disposal_serial_image where 1 and CreatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// This method reads the a_dispose_reason table into j_dispose_reason objects, filtered on
        /// UpdatedDate.
        /// </summary>
        public static List<j_dispose_reason> GetDisposalReasons(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_dispose_reason> DBData = new List<j_dispose_reason>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_dispose_reason>("select * from a_dispose_reason where 1").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_dispose_reason>("select * from a_dispose_reason where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Both branches query the whole dispose reason extension table.
        /// </summary>
        public static List<j_dispose_reason_ext> GetDisposalReasonExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_dispose_reason_ext> DBData = new List<j_dispose_reason_ext>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_dispose_reason_ext>("select * from a_dispose_reason_ext").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_dispose_reason_ext>("select * from a_dispose_reason_ext").ToList();
                }
            }
            return DBData;
        }

        /// <summary>
        /// Entities follow the UpdatedDate pattern.
        /// </summary>
        public static List<j_entity> GetEntities(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_entity> DBData = new List<j_entity>();
            using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_entity>("select * from a_entity where 1").ToList();
                }
                else
                {
                    // Each call builds its own context and connection, so reading entities and
                    // entity groups back to back opens two separate connections.
                    DBData =        conn.Query<j_entity>("select * from a_entity where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Every entity extension row is returned, whether or not a full sync is asked for.
        /// </summary>
        public static List<j_entity_ext> GetEntityExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_entity_ext> DBData = new List<j_entity_ext>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_entity_ext>("select * from a_entity_ext").ToList();
                }
                else
                {
                    DBData =        conn.Query<j_entity_ext>("select * from a_entity_ext").ToList();
                }
            }
            return DBData;
        }
        /// <summary>
        /// Entity groups use the same full-or-changed-since shape as the other tables keyed on
        /// UpdatedDate.
        /// </summary>
        public static List<j_entity_group> GetEntityGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_entity_group> DBData = new List<j_entity_group>();
             using (var conn = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                if (FullSync)
                {
                    DBData =        conn.Query<j_entity_group>("select * from a_entity_group where 1").ToList();
                }
                else
                {
                    // Rows stamped exactly at LastSyncDate are excluded here as in the other
                    // strict comparisons. A row written in the same instant as the stored sync
                    // time is returned only by a later full sync or by a call with an earlier
                    // LastSyncDate.
                    DBData =        conn.Query<j_entity_group>("select * from a_entity_group where 1 and UpdatedDate > @LastSyncDate",new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return DBData;
        }


    }
}
