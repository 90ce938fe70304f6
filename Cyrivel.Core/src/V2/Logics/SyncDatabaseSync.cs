/*
 * Reads database tables for synchronisation, one getter per table, and returns each table as a
 * list of Sync.Model objects. Each getter creates a new Entity Framework context only to borrow
 * its database connection, runs a MySQL-style SELECT through Dapper, and disposes the connection
 * once the list is built. When FullSync is true a getter returns the whole table. Otherwise most
 * getters return only rows whose timestamp column is later than LastSyncDate, but the column
 * differs between tables and some getters ignore both arguments. The getters share no state and
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using JsonDataClass;
using MySql.Data.MySqlClient;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        #region #Params

        /// <summary>
        /// Static auto-properties, so each holds one value for the whole process, shared and
        /// changeable by every caller. The getters below take their row filters from their own
        /// arguments, not from these settings.
        /// </summary>
        public static bool IsMaster { get; set; }
        public static bool AllowOverride { get; set; }
        public static bool CompressedTransmission { get; set; }
        public static string MasterApiUrl { get; set; }
        public static string SlaveApiUrl { get; set; }

        #endregion

        #region Table Sets
                

        /// <summary>
        /// Returns a_action rows: all of them when FullSync is true, otherwise only those whose
        /// UpdatedDate is later than LastSyncDate. Each call queries afresh and hands the caller a
        /// new list; nothing is cached between calls.
        /// </summary>
        public static List<j_action> GetActions(DateTime LastSyncDate, bool FullSync = false)
        {
            // The empty list is replaced by whichever query runs. If the query throws, the
            // exception leaves the method and no list is returned.
            var _actions = new List<j_action>();
            // Only the connection is taken from the context, and the using block disposes it on
            // exit, on success or on an exception. Dapper opens a closed connection for the query
            // and closes it again afterwards.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // In MySQL "where 1" is always true, so this reads every row. It also gives
                    // the incremental query a base to which it can append conditions with "and".
                    _actions = connection.Query<j_action>("select * from a_action where 1").ToList();
                }
                else
                {
                    // The comparison is strict. With LastSyncDate at 10:00:00, a row updated at
                    // exactly 10:00:00 is skipped and one updated at 10:00:01 is returned. A row
                    // whose UpdatedDate is NULL fails the comparison and is never returned here.
                    // Dapper binds the anonymous object's LastSyncDate property to @LastSyncDate
                    // as a query parameter.
                    _actions = connection.Query<j_action>("select * from a_action where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _actions;
        }
        /// <summary>
        /// Same pattern for a_adjustment: the whole table on a full sync, otherwise rows with
        /// UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_adjustment> GetAdjustments(DateTime LastSyncDate, bool FullSync = false)
        {
            var _adjustments = new List<Sync.Model.j_adjustment>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Every column is selected, and Dapper fills the j_adjustment properties whose
                    // names match the column names.
                    _adjustments = connection.Query<Cyrivel.Sync.Model.j_adjustment>("select * from a_adjustment where 1").ToList();
                }
                else
                {
                    _adjustments = connection.Query<Cyrivel.Sync.Model.j_adjustment>("select * from a_adjustment where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _adjustments;
        }
        /// <summary>
        /// Reads a_adjustment_serial. In incremental mode it keys on a different column from most
        /// other getters here.
        /// </summary>
        public static List<j_adjustment_serial> GetAdjustmentSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            var _adjustmentSerials = new List<Sync.Model.j_adjustment_serial>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _adjustmentSerials = connection.Query<Cyrivel.Sync.Model.j_adjustment_serial>("select * from a_adjustment_serial where 1").ToList();
                }
                else
                {
                    // Filters on LastSyncedDate, not UpdatedDate. A row comes back only when that
                    // column is later than the cutoff, and a row with a NULL LastSyncedDate is
                    // left out.
                    _adjustmentSerials = connection.Query<Cyrivel.Sync.Model.j_adjustment_serial>("select * from a_adjustment_serial where 1 and LastSyncedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _adjustmentSerials;
        }
        /// <summary>
        /// Reads a_adjustment_serial_image. In incremental mode it selects rows by creation time
        /// rather than update time.
        /// </summary>
        public static List<j_adjustment_serial_image> GetAdjustmentSerialImages(DateTime LastSyncDate, bool FullSync = false)
        {
            var _adjustmentSerialImage = new List<Sync.Model.j_adjustment_serial_image>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _adjustmentSerialImage = connection.Query<Cyrivel.Sync.Model.j_adjustment_serial_image>("select * from a_adjustment_serial_image where 1").ToList();
                }
                else
                {
                    // CreatedDate is the filter here. An image row edited after it was created is
                    // not returned again by an incremental call; only a full sync picks up such
                    // edits.
                    _adjustmentSerialImage = connection.Query<Cyrivel.Sync.Model.j_adjustment_serial_image>("select * from a_adjustment_serial_image where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _adjustmentSerialImage;
        }
        /// <summary>
        /// Reads a_adjustment_type, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_adjustment_type> GetAdjustmentType(DateTime LastSyncDate, bool FullSync = false)
        {
            var _adjustmentTypes = new List<Sync.Model.j_adjustment_type>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _adjustmentTypes = connection.Query<Cyrivel.Sync.Model.j_adjustment_type>("select * from a_adjustment_type where 1").ToList();
                }
                else
                {
                    _adjustmentTypes = connection.Query<Cyrivel.Sync.Model.j_adjustment_type>("select * from a_adjustment_type where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _adjustmentTypes;
        }
        /// <summary>
        /// Reads a_area, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_area> GetAreas(DateTime LastSyncDate, bool FullSync = false)
        {
            var _areas = new List<Sync.Model.j_area>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _areas = connection.Query<Cyrivel.Sync.Model.j_area>("select * from a_area where 1").ToList();
                }
                else
                {
                    _areas = connection.Query<Cyrivel.Sync.Model.j_area>("select * from a_area where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _areas;
        }
        /// <summary>
        /// Reads a_area_group, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_area_group> GetAreaGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            var _area_groups = new List<Sync.Model.j_area_group>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _area_groups = connection.Query<Cyrivel.Sync.Model.j_area_group>("select * from a_area_group where 1").ToList();
                }
                else
                {
                    _area_groups = connection.Query<Cyrivel.Sync.Model.j_area_group>("select * from a_area_group where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _area_groups;
        }
        /// <summary>
        /// Reads a_bin, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_bin> GetBins(DateTime LastSyncDate, bool FullSync = false)
        {
            var _bins = new List<Sync.Model.j_bin>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _bins = connection.Query<Cyrivel.Sync.Model.j_bin>("select * from a_bin where 1").ToList();
                }
                else
                {
                    _bins = connection.Query<Cyrivel.Sync.Model.j_bin>("select * from a_bin where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _bins;
        }
        /// <summary>
        /// Reads a_bin_ext. Both branches run the same query, so the result never depends on
        /// LastSyncDate or FullSync.
        /// </summary>
        public static List<j_bin_ext> GetBinExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var _bin_exts = new List<Sync.Model.j_bin_ext>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _bin_exts = connection.Query<Cyrivel.Sync.Model.j_bin_ext>("select * from a_bin_ext").ToList();
                }
                else
                {
                    // This is the same unfiltered query as the full-sync branch. Every call
                    // returns the entire table, so its cost grows with table size rather than with
                    // recent changes.
                    _bin_exts = connection.Query<Cyrivel.Sync.Model.j_bin_ext>("select * from a_bin_ext").ToList();
                }
            }

            return _bin_exts;
        }
        /// <summary>
        /// Reads a_bin_summary, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_bin_summary> GetBinSummary(DateTime LastSyncDate, bool FullSync = false)
        {
            var _bin_summaries = new List<Cyrivel.Sync.Model.j_bin_summary>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _bin_summaries = connection.Query<Cyrivel.Sync.Model.j_bin_summary>("select * from a_bin_summary where 1").ToList();
                }
                else
                {
                    _bin_summaries = connection.Query<Cyrivel.Sync.Model.j_bin_summary>("select * from a_bin_summary where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _bin_summaries;
        }
        /// <summary>
        /// Reads a_bin_summary_log, filtered on UpdatedDate in incremental mode like the other
        /// tables that use that column.
        /// </summary>
        public static List<j_bin_summary_log> GetBinSummaryLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            var _bin_summary_logs = new List<Cyrivel.Sync.Model.j_bin_summary_log>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _bin_summary_logs = connection.Query<Cyrivel.Sync.Model.j_bin_summary_log>("select * from a_bin_summary_log where 1").ToList();
                }
                else
                {
                    _bin_summary_logs = connection.Query<Cyrivel.Sync.Model.j_bin_summary_log>("select * from a_bin_summary_log where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _bin_summary_logs;
        }
        /// <summary>
        /// Reads a_bin_type, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_bin_type> GetBinTypes(DateTime LastSyncDate, bool FullSync = false)
        {
            var _bin_types = new List<Sync.Model.j_bin_type>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _bin_types = connection.Query<Cyrivel.Sync.Model.j_bin_type>("select * from a_bin_type where 1").ToList();
                }
                else
                {
                    _bin_types = connection.Query<Cyrivel.Sync.Model.j_bin_type>("select * from a_bin_type where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _bin_types;
        }
        /// <summary>
        /// Reads a_calendar. Both branches run the same unfiltered query, so every call returns the
        /// whole table whatever the arguments.
        /// </summary>
        public static List<j_calendar> GetCalendars(DateTime LastSyncDate, bool FullSync = false)
        {
            var _calendar = new List<Sync.Model.j_calendar>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _calendar = connection.Query<Cyrivel.Sync.Model.j_calendar>("select * from a_calendar").ToList();
                }
                else
                {
                    // Same query as the full-sync branch; LastSyncDate is never sent to the
                    // database.
                    _calendar = connection.Query<Cyrivel.Sync.Model.j_calendar>("select * from a_calendar").ToList();
                }
            }

            return _calendar;
        }
        /// <summary>
        /// Reads a_company, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_company> GetCompanies(DateTime LastSyncDate, bool FullSync = false)
        {
            var _companies = new List<Sync.Model.j_company>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _companies = connection.Query<Cyrivel.Sync.Model.j_company>("select * from a_company where 1").ToList();
                }
                else
                {
                    _companies = connection.Query<Cyrivel.Sync.Model.j_company>("select * from a_company where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _companies;
        }
        /// <summary>
        /// Reads a_company_ext. Both branches are identical, so the whole table is returned on
        /// every call.
        /// </summary>
        public static List<j_company_ext> GetCompanyExts(DateTime LastSyncDate, bool FullSync = false)
        {
            var _company_exts = new List<Sync.Model.j_company_ext>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _company_exts = connection.Query<Cyrivel.Sync.Model.j_company_ext>("select * from a_company_ext").ToList();
                }
                else
                {
                    // Same query as the full-sync branch; no date filter is applied.
                    _company_exts = connection.Query<Cyrivel.Sync.Model.j_company_ext>("select * from a_company_ext").ToList();
                }
            }

            return _company_exts;
        }
        /// <summary>
        /// Reads a_condition, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_condition> GetConditions(DateTime LastSyncDate, bool FullSync = false)
        {
            var _conditions = new List<Sync.Model.j_condition>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _conditions = connection.Query<Cyrivel.Sync.Model.j_condition>("select * from a_condition where 1").ToList();
                }
                else
                {
                    _conditions = connection.Query<Cyrivel.Sync.Model.j_condition>("select * from a_condition where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _conditions;
        }
        /// <summary>
        /// Reads a_container, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_container> GetContainers(DateTime LastSyncDate, bool FullSync = false)
        {
            var _containers = new List<Sync.Model.j_container>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _containers = connection.Query<Cyrivel.Sync.Model.j_container>("select * from a_container where 1").ToList();
                }
                else
                {
                    _containers = connection.Query<Cyrivel.Sync.Model.j_container>("select * from a_container where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _containers;
        }
        /// <summary>
        /// Reads a_container_detail. In incremental mode it filters on CreatedDate, so rows edited
        /// after creation are not returned again.
        /// </summary>
        public static List<j_container_detail> GetContainerDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            var _containerDetails = new List<Sync.Model.j_container_detail>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // The query has no "where 1" clause but still returns every row. The
                    // incremental query below writes its own WHERE clause instead of appending
                    // "and".
                    _containerDetails = connection.Query<Cyrivel.Sync.Model.j_container_detail>("select * from a_container_detail").ToList();
                }
                else
                {
                    // With LastSyncDate at 09:30, a detail row created at 09:45 is returned. A row
                    // created at 09:00 and edited at 09:45 is not.
                    _containerDetails = connection.Query<Cyrivel.Sync.Model.j_container_detail>("select * from a_container_detail where CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _containerDetails;
        }
        /// <summary>
        /// Reads a_country, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_country> GetCountry(DateTime LastSyncDate, bool FullSync = false)
        {
            var _countries = new List<Sync.Model.j_country>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _countries = connection.Query<Cyrivel.Sync.Model.j_country>("select * from a_country where 1").ToList();
                }
                else
                {
                    _countries = connection.Query<Cyrivel.Sync.Model.j_country>("select * from a_country where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _countries;
        }
        /// <summary>
        /// Reads a_currency, all rows or those with UpdatedDate after the cutoff.
        /// </summary>
        public static List<j_currency> GetCurrency(DateTime LastSyncDate, bool FullSync = false)
        {
            var _currencies = new List<Sync.Model.j_currency>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _currencies = connection.Query<Cyrivel.Sync.Model.j_currency>("select * from a_currency where 1").ToList();
                }
                else
                {
                    _currencies = connection.Query<Cyrivel.Sync.Model.j_currency>("select * from a_currency where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _currencies;
        }
        /// <summary>
        /// Reads a_custom_field. Both branches run the same unfiltered query, so the full table
        /// comes back on every call.
        /// </summary>
        public static List<j_custom_field> GetCustomFields(DateTime LastSyncDate, bool FullSync = false)
        {
            var _custom_fields = new List<Sync.Model.j_custom_field>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _custom_fields = connection.Query<Cyrivel.Sync.Model.j_custom_field>("select * from a_custom_field").ToList();
                }
                else
                {
                    // Same query as the full-sync branch; neither argument changes the rows
                    // returned.
                    _custom_fields = connection.Query<Cyrivel.Sync.Model.j_custom_field>("select * from a_custom_field").ToList();
                }
            }

            return _custom_fields;
        }
        /// <summary>
        /// Reads a_custom_field_detail, all rows or those with UpdatedDate after the cutoff. The
        /// strict comparison means a row stamped exactly at LastSyncDate is left out.
        /// </summary>
        public static List<j_custom_field_detail> GetCustomFieldDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            var _custom_field_details = new List<Sync.Model.j_custom_field_detail>();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    _custom_field_details = connection.Query<Cyrivel.Sync.Model.j_custom_field_detail>("select * from a_custom_field_detail where 1").ToList();
                }
                else
                {
                    _custom_field_details = connection.Query<Cyrivel.Sync.Model.j_custom_field_detail>("select * from a_custom_field_detail where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }

            return _custom_field_details;
        }


        #endregion

    }
}
