/*
 * Reads rows from a set of related tables for synchronization, with one static method per table
 * that maps each row onto the matching j_ type through Dapper. Each method opens its own
 * connection from a new CyrivelDataEntities context, so the methods share no connection and can be
 * awaited one after another or together. When FullSync is true a method returns the whole table.
 * Otherwise most methods return only rows whose date column is later than LastSyncDate, while a
 * few tables ignore the date and return every row either way. The static properties at the top
 * hold process-wide settings that the query methods here never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading.Tasks;

using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;

using Z.Dapper.Plus;
using Dapper;


using Newtonsoft.Json;

using RestSharp;





using Polly;

using System.Data.SqlClient;
namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        /// <summary>
        /// Static, so one value is shared by every caller in the process, and setting it anywhere
        /// changes it for all of them; the same holds for the four properties below.
        /// </summary>
        public static bool IsMaster { get; set; }
        public static bool AllowOverride { get; set; }
        public static bool CompressedTransmission { get; set; }
        /// <summary>
        /// No check is made when these URL strings are set, so a null or empty value is stored
        /// exactly as given.
        /// </summary>
        public static string MasterApiUrl { get; set; }
        public static string SlaveApiUrl { get; set; }

        /// <summary>
        /// Returns a_action rows as j_action. With FullSync the date is ignored. Otherwise the test
        /// is strictly greater-than: with LastSyncDate at 10:00, a row updated at exactly 10:00 is
        /// skipped and one updated at 10:00:01 is returned. A row whose UpdatedDate is NULL fails
        /// the comparison in SQL, so it comes back only from a full sync.
        /// </summary>
        public static async Task<IEnumerable<j_action>> GetActions(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_action> result = new List<j_action>();
            // The connection comes from a fresh context and is disposed when the block ends;
            // Dapper opens a closed connection for the query and closes it again afterwards.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // The condition 1 holds for every row, so this reads the whole table. The
                    // incremental query keeps the same prefix and appends its date test with and.
                    result = await conn.QueryAsync<j_action>(@"select * from a_action where 1");

                }
                else
                {
                    string sql = "select * from a_action where 1 and UpdatedDate > @LastSyncDate";
                    // Dapper binds the anonymous object's LastSyncDate property to @LastSyncDate,
                    // so the date is sent as a parameter and is not spliced into the SQL text.
                    result = await conn.QueryAsync<j_action>(sql, new { LastSyncDate = LastSyncDate });
                }

            }
            // QueryAsync buffers by default, so all rows are already read into memory and stay
            // usable after the connection above has been disposed.
            return result;
        }
        /// <summary>
        /// Works like GetActions but reads a_adjustment: the whole table with FullSync, otherwise
        /// only rows whose UpdatedDate is after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_adjustment>> GetAdjustments(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_adjustment> result = new List<j_adjustment>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_adjustment>(@"select * from a_adjustment where 1");
                }
                else
                {
                    string sql = "select * from a_adjustment where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_adjustment>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_adjustment_serial. Unlike most tables here, the incremental path filters on a
        /// different date column, described below.
        /// </summary>
        public static async Task<IEnumerable<j_adjustment_serial>> GetAdjustmentSerials(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_adjustment_serial> result = new List<j_adjustment_serial>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_adjustment_serial>(@"select * from a_adjustment_serial where 1");
                }
                else
                {
                    // Filters on LastSyncedDate instead of UpdatedDate, so a row is returned only
                    // once that column has moved past LastSyncDate. A change that leaves
                    // LastSyncedDate untouched is picked up only by a full sync.
                    string sql = "select * from a_adjustment_serial where 1 and LastSyncedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_adjustment_serial>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_adjustment_serial_image, either the whole table or the rows inserted since
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_adjustment_serial_image>> GetAdjustmentSerialImages(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_adjustment_serial_image> result = new List<j_adjustment_serial_image>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_adjustment_serial_image>(@"select * from a_adjustment_serial_image where 1");
                }
                else
                {
                    // Filters on CreatedDate, so only rows inserted after LastSyncDate come back.
                    // An image row edited after it was created is returned again only by a full
                    // sync.
                    string sql = "select * from a_adjustment_serial_image where 1 and CreatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_adjustment_serial_image>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_adjustment_type, either the whole table or the rows whose UpdatedDate is after
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_adjustment_type>> GetAdjustmentType(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_adjustment_type> result = new List<j_adjustment_type>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_adjustment_type>(@"select * from a_adjustment_type where 1");
                }
                else
                {
                    string sql = "select * from a_adjustment_type where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_adjustment_type>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_area with the same full or UpdatedDate-filtered choice as GetActions.
        /// </summary>
        public static async Task<IEnumerable<j_area>> GetAreas(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_area> result = new List<j_area>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_area>(@"select * from a_area where 1");
                }
                else
                {
                    string sql = "select * from a_area where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_area>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_area_group, either the whole table or the rows whose UpdatedDate is after
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_area_group>> GetAreaGroups(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_area_group> result = new List<j_area_group>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_area_group>(@"select * from a_area_group where 1");
                }
                else
                {
                    string sql = "select * from a_area_group where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_area_group>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_bin with the same full or UpdatedDate-filtered choice as GetActions.
        /// </summary>
        public static async Task<IEnumerable<j_bin>> GetBins(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_bin> result = new List<j_bin>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_bin>(@"select * from a_bin where 1");
                }
                else
                {
                    string sql = "select * from a_bin where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_bin>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Both branches run the same unfiltered query, so every a_bin_ext row is returned whatever
        /// LastSyncDate and FullSync are. An incremental sync therefore costs as much as a full one
        /// for this table.
        /// </summary>
        public static async Task<IEnumerable<j_bin_ext>> GetBinExts(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_bin_ext> result = new List<j_bin_ext>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // No where 1 prefix is used here because no date condition is ever appended.
                    result = await conn.QueryAsync<j_bin_ext>(@"select * from a_bin_ext");
                }
                else
                {
                    string sql = "select * from a_bin_ext";
                    result = await conn.QueryAsync<j_bin_ext>(sql);
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_bin_summary, either the whole table or the rows whose UpdatedDate is after
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_bin_summary>> GetBinSummary(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_bin_summary> result = new List<j_bin_summary>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_bin_summary>(@"select * from a_bin_summary where 1");
                }
                else
                {
                    string sql = "select * from a_bin_summary where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_bin_summary>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_bin_summary_log with the same full or UpdatedDate-filtered choice as GetActions.
        /// </summary>
        public static async Task<IEnumerable<j_bin_summary_log>> GetBinSummaryLogs(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_bin_summary_log> result = new List<j_bin_summary_log>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_bin_summary_log>(@"select * from a_bin_summary_log where 1");
                }
                else
                {
                    string sql = "select * from a_bin_summary_log where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_bin_summary_log>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_bin_type, either the whole table or the rows whose UpdatedDate is after
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_bin_type>> GetBinTypes(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_bin_type> result = new List<j_bin_type>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_bin_type>(@"select * from a_bin_type where 1");
                }
                else
                {
                    string sql = "select * from a_bin_type where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_bin_type>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Both branches read the whole a_calendar table, so LastSyncDate has no effect and every
        /// call returns all rows.
        /// </summary>
        public static async Task<IEnumerable<j_calendar>> GetCalendars(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_calendar> result = new List<j_calendar>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_calendar>(@"select * from a_calendar");

                }
                else
                {
                    string sql = "select * from a_calendar";
                    result = await conn.QueryAsync<j_calendar>(sql);
                }

            }
            return result;
        }
        /// <summary>
        /// Reads a_company, either the whole table or the rows whose UpdatedDate is after
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_company>> GetCompanies(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_company> result = new List<j_company>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_company>(@"select * from a_company where 1");
                }
                else
                {
                    string sql = "select * from a_company where 1 and UpdatedDate > @LastSyncDate";

                    result = await conn.QueryAsync<j_company>(sql, new { LastSyncDate = LastSyncDate });
                }

            }
            return result;
        }
        /// <summary>
        /// Both branches run the same unfiltered query, so every a_company_ext row is returned on
        /// each call, as with the other _ext tables here.
        /// </summary>
        public static async Task<IEnumerable<j_company_ext>> GetCompanyExts(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_company_ext> result = new List<j_company_ext>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_company_ext>(@"select * from a_company_ext");
                }
                else
                {
                    string sql = "select * from a_company_ext";
                    result = await conn.QueryAsync<j_company_ext>(sql);
                }

            }
            return result;
        }
        /// <summary>
        /// Reads a_condition with the same full or UpdatedDate-filtered choice as GetActions.
        /// </summary>
        public static async Task<IEnumerable<j_condition>> GetConditions(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_condition> result = new List<j_condition>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_condition>(@"select * from a_condition where 1");
                }
                else
                {
                    string sql = "select * from a_condition where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_condition>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_container, either the whole table or the rows whose UpdatedDate is after
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_container>> GetContainers(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_container> result = new List<j_container>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_container>(@"select * from a_container where 1");
                }
                else
                {
                    string sql = "select * from a_container where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_container>(sql, new { LastSyncDate = LastSyncDate });

                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_container_detail. The full query has no where clause, and the incremental one
        /// filters on CreatedDate.
        /// </summary>
        public static async Task<IEnumerable<j_container_detail>> GetContainerDetails(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_container_detail> result = new List<j_container_detail>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_container_detail>(@"select * from a_container_detail");
                }
                else
                {
                    // Because the filter uses CreatedDate, detail rows edited after they were
                    // inserted are not returned incrementally; only a full sync brings them back.
                    string sql = "select * from a_container_detail where CreatedDate > @LastSyncDate";

                    result = await conn.QueryAsync<j_container_detail>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_country, either the whole table or the rows whose UpdatedDate is after
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_country>> GetCountry(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_country> result = new List<j_country>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_country>(@"select * from a_country where 1");
                }
                else
                {
                    string sql = "select * from a_country where 1 and UpdatedDate > @LastSyncDate";

                    result = await conn.QueryAsync<j_country>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_currency with the same full or UpdatedDate-filtered choice as GetActions.
        /// </summary>
        public static async Task<IEnumerable<j_currency>> GetCurrency(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_currency> result = new List<j_currency>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_currency>(@"select * from a_currency where 1");
                }
                else
                {
                    string sql = "select * from a_currency where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_currency>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Both branches read the whole a_custom_field table, so the result does not depend on
        /// LastSyncDate or FullSync.
        /// </summary>
        public static async Task<IEnumerable<j_custom_field>> GetCustomFields(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_custom_field> result = new List<j_custom_field>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_custom_field>(@"select * from a_custom_field");
                }
                else
                {
                    string sql = "select * from a_custom_field";
                    result = await conn.QueryAsync<j_custom_field>(sql);
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_custom_field_detail, either the whole table or the rows whose UpdatedDate is
        /// after LastSyncDate. So field details can be synced incrementally even though their
        /// parent table is always read in full.
        /// </summary>
        public static async Task<IEnumerable<j_custom_field_detail>> GetCustomFieldDetails(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_custom_field_detail> result = new List<j_custom_field_detail>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_custom_field_detail>(@"select * from a_custom_field_detail where 1");
                }
                else
                {
                    string sql = "select * from a_custom_field_detail where 1 and UpdatedDate > @LastSyncDate";
                    result = await conn.QueryAsync<j_custom_field_detail>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Reads a_customer with the same full or UpdatedDate-filtered choice as GetActions; rows
        /// with a NULL UpdatedDate appear only in a full sync.
        /// </summary>
        public static async Task<IEnumerable<j_customer>> GetCustomers(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_customer> result = new List<j_customer>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_customer>(@"select * from a_customer where 1");
                }
                else
                {
                    string sql = "select * from a_customer where 1 and UpdatedDate > @LastSyncDate";

                    result = await conn.QueryAsync<j_customer>(sql, new { LastSyncDate = LastSyncDate });
                }
            }
            return result;
        }
        /// <summary>
        /// Both branches run the same unfiltered query, so every a_customer_ext row is returned on
        /// each call, whatever the arguments.
        /// </summary>
        public static async Task<IEnumerable<j_customer_ext>> GetCustomerExts(DateTime LastSyncDate, Boolean FullSync = false)
        {
            IEnumerable<j_customer_ext> result = new List<j_customer_ext>();
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await conn.QueryAsync<j_customer_ext>(@"select * from a_customer_ext");
                }
                else
                {
                    string sql = "select * from a_customer_ext";
                    result = await conn.QueryAsync<j_customer_ext>(sql);
                }
            }
            return result;
        }
    }
}
