/*
 * Reads sync rows from one table per record type and maps them with Dapper onto the matching j_
 * class. Every method follows the same steps: take the connection of a new CyrivelDataEntities
 * context, run a "select *" on the table, and return the rows as a list. With FullSync set, a
 * method returns the whole table. Otherwise most methods keep only rows whose date column is later
 * than LastSyncDate, but the column differs by table and the _ext readers ignore the date
 * entirely. The methods share no state, and each opens its own connection, so they can be called
 * in any order.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using Dapper;
using JsonDataClass;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {

        /// <summary>
        /// Returns customer groups for a sync pass. With FullSync set, every row comes back;
        /// otherwise only rows whose UpdatedDate is strictly later than LastSyncDate. For example,
        /// with LastSyncDate at 10:00, a row updated at 10:00 is left out and one updated at 10:01
        /// is returned. A row whose UpdatedDate is NULL never passes the comparison in SQL, so it
        /// shows up only in a full sync.
        /// </summary>
        public static async Task<IEnumerable<j_customer_group>> GetCustomerGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_customer_group>();


            // The using block disposes the context's connection once the query finishes. Dapper
            // opens the connection itself if it is closed when QueryAsync is called.
            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                // "where 1" is an always-true condition, so this statement keeps every row. The
                // incremental branch below replaces the whole string rather than appending to it.
                string SQLStatement = "select * from a_customer_group where 1";
                // Both branches replace the initial empty list, so an empty table yields an empty
                // list rather than null.
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_customer_group>(SQLStatement)).ToList();  
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_customer_group where 1 and UpdatedDate > @LastSyncDate";
                    // Dapper binds the anonymous object's LastSyncDate property to @LastSyncDate
                    // by name, so renaming either side alone breaks the parameter binding.
                    result = (await connection.QueryAsync<j_customer_group>(SQLStatement, new { LastSyncDate })).ToList();   
                }               
            }

            // ToList has already read every row before the connection is disposed, so the caller
            // gets a list that no longer depends on the database.
            return result;
        }


        /// <summary>
        /// Reads customer special requests with the same UpdatedDate rule as GetCustomerGroups: all
        /// rows on FullSync, otherwise only rows updated strictly after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_customer_special_request>> GetCustomerSpecialRequests(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_customer_special_request>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_customer_special_request where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_customer_special_request>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_customer_special_request where 1 and UpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_customer_special_request>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Delivery orders use SyncUpdatedDate rather than UpdatedDate as the incremental filter.
        /// An order is picked up only when that column holds a time later than the caller's
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_delivery_order>> GetDeliveryOrders(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_delivery_order>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_delivery_order where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_delivery_order>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_delivery_order where 1 and SyncUpdatedDate > @LastSyncDate";
                    // The comparison is strict, so a row stamped exactly at LastSyncDate is
                    // excluded. A caller passing the time of its previous sync gets only rows
                    // stamped after it.
                    result = (await connection.QueryAsync<j_delivery_order>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }
        /// <summary>
        /// Delivery order details also filter on SyncUpdatedDate. Neither statement uses the "where
        /// 1" prefix, and the full query reads the table with no condition at all.
        /// </summary>
        public static async Task<IEnumerable<j_delivery_order_detail>> GetDeliveryOrderDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_delivery_order_detail>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_delivery_order_detail";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_delivery_order_detail>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_delivery_order_detail where SyncUpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_delivery_order_detail>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }
        /// <summary>
        /// Returns the whole table in both branches. The non-full branch runs the same statement as
        /// the full one and never reads LastSyncDate, so every call transfers every delivery order
        /// ext row.
        /// </summary>
        public static async Task<IEnumerable<j_delivery_order_ext>> GetDeliveryOrderExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_delivery_order_ext>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_delivery_order_ext";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_delivery_order_ext>(SQLStatement)).ToList();
                }
                else
                {
                    // This reassigns the same unfiltered statement, so FullSync makes no
                    // difference to what this method returns.
                    SQLStatement = "select * from a_delivery_order_ext";
                    result = (await connection.QueryAsync<j_delivery_order_ext>(SQLStatement)).ToList();
                }
            }

            return result;
        }
        /// <summary>
        /// Delivery order serials are filtered on LastSyncedDate, a different column from the
        /// UpdatedDate and SyncUpdatedDate used elsewhere. A serial appears in an incremental
        /// result only when that column is later than LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_delivery_order_serial>> GetDeliveryOrderSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_delivery_order_serial>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_delivery_order_serial";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_delivery_order_serial>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_delivery_order_serial where LastSyncedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_delivery_order_serial>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads discrepancies: all rows on FullSync, otherwise rows whose UpdatedDate is strictly
        /// after LastSyncDate, as in GetCustomerGroups.
        /// </summary>
        public static async Task<IEnumerable<j_discrepancy>> GetDiscrepancies(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_discrepancy>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_discrepancy where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_discrepancy>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_discrepancy where 1 and UpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_discrepancy>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }
        /// <summary>
        /// Filters on UpdatedDate, but only within this table. The result for a given cutoff is
        /// independent of what GetDiscrepancies returns for the same cutoff.
        /// </summary>
        public static async Task<IEnumerable<j_discrepancy_detail>> GetDiscrepancyDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_discrepancy_detail>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_discrepancy_detail where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_discrepancy_detail>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_discrepancy_detail where 1 and UpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_discrepancy_detail>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// As with the other ext readers, LastSyncDate and FullSync have no effect here: both
        /// branches select every discrepancy detail ext row.
        /// </summary>
        public static async Task<IEnumerable<j_discrepancy_detail_ext>> GetDiscrepancyDetailExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_discrepancy_detail_ext>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_discrepancy_detail_ext";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_discrepancy_detail_ext>(SQLStatement)).ToList();
                }
                else
                {
                    SQLStatement = "select * from a_discrepancy_detail_ext";
                    result = (await connection.QueryAsync<j_discrepancy_detail_ext>(SQLStatement)).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns every discrepancy ext row on each call, because the non-full branch repeats the
        /// unfiltered statement.
        /// </summary>
        public static async Task<IEnumerable<j_discrepancy_ext>> GetDiscrepancyExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_discrepancy_ext>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_discrepancy_ext";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_discrepancy_ext>(SQLStatement)).ToList();
                }
                else
                {
                    SQLStatement = "select * from a_discrepancy_ext";
                    result = (await connection.QueryAsync<j_discrepancy_ext>(SQLStatement)).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Discrepancy serials are filtered on CreatedDate, so an incremental pass returns only
        /// serials inserted after LastSyncDate. A later change to an older row is not matched by
        /// this condition.
        /// </summary>
        public static async Task<IEnumerable<j_discrepancy_serial>> GetDiscrepancySerials(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_discrepancy_serial>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_discrepancy_serial where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_discrepancy_serial>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_discrepancy_serial where 1 and CreatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_discrepancy_serial>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads disposals: the full table on FullSync, otherwise rows whose UpdatedDate is
        /// strictly later than LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_disposal>> GetDisposals(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_disposal>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_disposal where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_disposal>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_disposal where 1 and UpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_disposal>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }


        /// <summary>
        /// Returns all disposal ext rows whatever the arguments, since both branches run the same
        /// select with no condition.
        /// </summary>
        public static async Task<IEnumerable<j_disposal_ext>> GetDisposalExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_disposal_ext>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_disposal_ext";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_disposal_ext>(SQLStatement)).ToList();
                }
                else
                {
                    SQLStatement = "select * from a_disposal_ext";
                    result = (await connection.QueryAsync<j_disposal_ext>(SQLStatement)).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Disposal serials use LastSyncedDate, as GetDeliveryOrderSerials does. For example, with
        /// a cutoff of 09:30, a row stamped 09:31 is returned, while one stamped 09:30 or NULL is
        /// not.
        /// </summary>
        public static async Task<IEnumerable<j_disposal_serial>> GetDisposalSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_disposal_serial>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_disposal_serial where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_disposal_serial>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_disposal_serial where 1 and LastSyncedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_disposal_serial>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }
        /// <summary>
        /// Disposal serial images are selected by CreatedDate, as in GetDiscrepancySerials. Only
        /// images inserted after the cutoff come back in an incremental pass.
        /// </summary>
        public static async Task<IEnumerable<j_disposal_serial_image>> GetDisposalSerialImages(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_disposal_serial_image>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_disposal_serial_image where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_disposal_serial_image>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_disposal_serial_image where 1 and CreatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_disposal_serial_image>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads dispose reasons: the full table on FullSync, otherwise rows updated strictly after
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_dispose_reason>> GetDisposalReasons(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_dispose_reason>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_dispose_reason where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_dispose_reason>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_dispose_reason where 1 and UpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_dispose_reason>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }
        /// <summary>
        /// Always reads the dispose reason ext table in full. LastSyncDate is accepted but never
        /// read.
        /// </summary>
        public static async Task<IEnumerable<j_dispose_reason_ext>> GetDisposalReasonExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_dispose_reason_ext>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_dispose_reason_ext";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_dispose_reason_ext>(SQLStatement)).ToList();
                }
                else
                {
                    SQLStatement = "select * from a_dispose_reason_ext";
                    result = (await connection.QueryAsync<j_dispose_reason_ext>(SQLStatement)).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads entities: every row on FullSync, otherwise rows whose UpdatedDate is after
        /// LastSyncDate. Rows with a NULL UpdatedDate are reached only by a full sync.
        /// </summary>
        public static async Task<IEnumerable<j_entity>> GetEntities(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_entity>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_entity where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_entity>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_entity where 1 and UpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_entity>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns all entity ext rows regardless of FullSync, so the cost of this call grows with
        /// the size of the table rather than with the number of changes.
        /// </summary>
        public static async Task<IEnumerable<j_entity_ext>> GetEntityExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_entity_ext>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_entity_ext";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_entity_ext>(SQLStatement)).ToList();
                }
                else
                {
                    SQLStatement = "select * from a_entity_ext";
                    result = (await connection.QueryAsync<j_entity_ext>(SQLStatement)).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Entity groups use the UpdatedDate rule. Because the comparison is strict, a group
        /// updated exactly at LastSyncDate is skipped in an incremental pass.
        /// </summary>
        public static async Task<IEnumerable<j_entity_group>> GetEntityGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_entity_group>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_entity_group where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_entity_group>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_entity_group where 1 and UpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_entity_group>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads every entity group ext row on each call; neither branch applies a condition.
        /// </summary>
        public static async Task<IEnumerable<j_entity_group_ext>> GetEntityGroupExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_entity_group_ext>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_entity_group_ext";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_entity_group_ext>(SQLStatement)).ToList();
                }
                else
                {
                    SQLStatement = "select * from a_entity_group_ext";
                    result = (await connection.QueryAsync<j_entity_group_ext>(SQLStatement)).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads growers: the full table on FullSync, otherwise rows whose UpdatedDate is strictly
        /// after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_grower>> GetGrowers(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_grower>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_grower where 1";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_grower>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_grower where 1 and UpdatedDate > @LastSyncDate";
                    result = (await connection.QueryAsync<j_grower>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Invalid scans are filtered on CreatedDate without the "where 1" prefix. An incremental
        /// sync returns only scans recorded after LastSyncDate; a full sync returns the whole table
        /// with no condition.
        /// </summary>
        public static async Task<IEnumerable<j_invalid_scan>> GetInvalidScans(DateTime LastSyncDate, bool FullSync = false)
        {
            var result = new List<j_invalid_scan>();


            using (var connection = (new CyrivelDataEntities()).Database.Connection)
            {
                string SQLStatement = "select * from a_invalid_scan";
                if (FullSync)
                {
                    // all records
                    result = (await connection.QueryAsync<j_invalid_scan>(SQLStatement)).ToList();
                }
                else
                {
                    // updated only
                    SQLStatement = "select * from a_invalid_scan where CreatedDate > @LastSyncDate";
                    // If no scan was created after the cutoff, Dapper yields no rows and the
                    // method returns an empty list.
                    result = (await connection.QueryAsync<j_invalid_scan>(SQLStatement, new { LastSyncDate })).ToList();
                }
            }

            return result;
        }


    }
}
