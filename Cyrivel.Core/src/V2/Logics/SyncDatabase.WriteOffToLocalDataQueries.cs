/*
 * Pulls rows from the write-off, zone, order transaction and local pending data tables through
 * Dapper, with one static reader per table. Each reader opens its own connection from a new
 * CyrivelDataEntities context and disposes it when its query finishes, so no state is shared
 * between calls and they can be called in any order. With FullSync set, a reader returns the whole
 * table. Otherwise most readers return only rows whose timestamp column is strictly later than
 * LastSyncDate. The ext tables and the order transaction detail table are always read in full, and
 * pending local data is selected by sync status instead of by date.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        #region Write Off
        /// <summary>
        /// Returns every write-off row on a full sync, otherwise only rows with UpdatedDate after
        /// LastSyncDate; the comparison is strict, so with LastSyncDate at 10:00:00 a row updated
        /// at exactly 10:00:00 is skipped and one at 10:00:01 is returned.
        /// </summary>
        public static async Task<IEnumerable<j_write_off>> GetWriteOffs(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_write_off> res = new List<j_write_off>();
            // The using block disposes the connection after the query; Dapper opens a closed
            // connection itself and buffers results by default, so the returned rows are already
            // materialized when the connection goes away.
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if(FullSync)
                {
                    // The "where 1" condition filters nothing, so the incremental query below
                    // differs only by its added and-clause.
                    res = await db.QueryAsync<j_write_off>("select * from a_write_off where 1");
                }
                else
                {
                    // Dapper binds the anonymous object's LastSyncDate property to the
                    // @LastSyncDate parameter by name, so renaming either side breaks the binding.
                    res = await db.QueryAsync<j_write_off>(
                    @"select * from a_write_off where 1 and UpdatedDate > @LastSyncDate", new
                    {
                        LastSyncDate,
                    });
                }

            }
            return res;
        }

        /// <summary>
        /// Both branches run the same unfiltered query, so LastSyncDate and FullSync do not change
        /// the result and every ext row is returned on each call.
        /// </summary>
        public static async Task<IEnumerable<j_write_off_ext>> GetWriteOffExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_write_off_ext> res = new List<j_write_off_ext>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_write_off_ext>("select * from a_write_off_ext");
                }
                else
                {
                    res = await db.QueryAsync<j_write_off_ext>(
                    @"select * from a_write_off_ext");
                }
                
            }
            return res;
        }

        /// <summary>
        /// Same full-or-incremental pattern as GetWriteOffs, keyed on UpdatedDate of the reason
        /// table.
        /// </summary>
        public static async Task<IEnumerable<j_write_off_reason>> GetWriteOffReasons(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_write_off_reason> res = new List<j_write_off_reason>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_write_off_reason>("select * from a_write_off_reason where 1");
                }
                else
                {
                    res = await db.QueryAsync<j_write_off_reason>(
                    @"select * from a_write_off_reason where 1 and UpdatedDate > @LastSyncDate", new
                    {
                        LastSyncDate,
                    });
                }

            }
            return res;
        }

        /// <summary>
        /// The incremental filter here uses CompletedDate rather than UpdatedDate, so a serial row
        /// appears in an incremental result only once its CompletedDate is later than LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_write_off_serial>> GetWriteOffSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_write_off_serial> res = new List<j_write_off_serial>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_write_off_serial>("select * from a_write_off_serial where 1");
                }
                else
                {
                    // Rows whose CompletedDate is null fail the comparison and are left out of
                    // incremental results; they are returned only on a full sync.
                    res = await db.QueryAsync<j_write_off_serial>(
                    @"select * from a_write_off_serial where 1 and CompletedDate > @LastSyncDate", new
                    {
                        LastSyncDate,
                    });
                }

            }
            return res;
        }
        #endregion

        #region Zone
        /// <summary>
        /// Full-or-incremental read of zones, with strict UpdatedDate comparison against
        /// LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_zone>> GetZones(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_zone> res = new List<j_zone>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_zone>("select * from a_zone where 1");
                }
                else
                {
                    res = await db.QueryAsync<j_zone>(
                    @"select * from a_zone where 1 and UpdatedDate > @LastSyncDate", new
                    {
                        LastSyncDate,
                    });
                }

            }
            return res;
        }

        /// <summary>
        /// As with the write-off ext reader, both branches return the whole zone ext table
        /// regardless of the parameters.
        /// </summary>
        public static async Task<IEnumerable<j_zone_ext>> GetZoneExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_zone_ext> res = new List<j_zone_ext>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_zone_ext>("select * from a_zone_ext");
                }
                else
                {
                    res = await db.QueryAsync<j_zone_ext>(
                    @"select * from a_zone_ext");
                }

            }
            return res;
        }

        /// <summary>
        /// Zone summaries follow the UpdatedDate pattern; a summary changed at the same instant as
        /// LastSyncDate is not picked up incrementally.
        /// </summary>
        public static async Task<IEnumerable<j_zone_summary>> GetZoneSummaries(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_zone_summary> res = new List<j_zone_summary>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_zone_summary>("select * from a_zone_summary where 1");
                }
                else
                {
                    res = await db.QueryAsync<j_zone_summary>(
                    @"select * from a_zone_summary where 1 and UpdatedDate > @LastSyncDate", new
                    {
                        LastSyncDate,
                    });
                }

            }
            return res;
        }
        
        /// <summary>
        /// Summary log rows are also filtered on UpdatedDate, independently of their parent
        /// summaries, so a log row and its summary can be returned in different syncs.
        /// </summary>
        public static async Task<IEnumerable<j_zone_summary_log>> GetZoneSummaryLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_zone_summary_log> res = new List<j_zone_summary_log>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_zone_summary_log>("select * from a_zone_summary_log where 1");
                }
                else
                {
                    res = await db.QueryAsync<j_zone_summary_log>(
                    @"select * from a_zone_summary_log where 1 and UpdatedDate > @LastSyncDate", new
                    {
                        LastSyncDate,
                    });
                }

            }
            return res;
        }
        #endregion

        #region Order Tran
        /// <summary>
        /// Order transactions are filtered on TransactionDate, and neither query carries the "where
        /// 1" prefix used by the other readers.
        /// </summary>
        public static async Task<IEnumerable<j_order_tran>> GetOrderTrans(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_order_tran> res = new List<j_order_tran>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_order_tran>("select * from a_order_tran");
                }
                else
                {
                    // Only transactions dated after LastSyncDate come back, so a later change to
                    // an older transaction is not returned here.
                    res = await db.QueryAsync<j_order_tran>(
                    @"select * from a_order_tran where TransactionDate > @LastSyncDate", new
                    {
                        LastSyncDate,
                    });
                }

            }
            return res;
        }

        /// <summary>
        /// Detail rows are returned in full on every call, so callers receive all details even when
        /// GetOrderTrans returned only recent transactions.
        /// </summary>
        public static async Task<IEnumerable<j_order_tran_detail>> GetOrderTranDtls(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_order_tran_detail> res = new List<j_order_tran_detail>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Both branches read a_order_tran_detail in full.
                    res = await db.QueryAsync<j_order_tran_detail>("select * from a_order_tran_detail");
                }
                else
                {
                    res = await db.QueryAsync<j_order_tran_detail>(
                    @"select * from a_order_tran_detail");
                }

            }
            return res;
        }
        #endregion

        #region Local Data Backup
        /// <summary>
        /// Local pending data is filtered on SubmitDate, so the incremental result holds entries
        /// submitted after LastSyncDate whatever their SyncSuccess value.
        /// </summary>
        public static async Task<IEnumerable<j_local_pending_data>> GetLocalDatas(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_local_pending_data> res = new List<j_local_pending_data>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    res = await db.QueryAsync<j_local_pending_data>("select * from a_local_pending_data");
                }
                else
                {
                    res = await db.QueryAsync<j_local_pending_data>(
                    @"select * from a_local_pending_data where SubmitDate > @LastSyncDate", new
                    {
                        LastSyncDate,
                    });
                }

            }
            return res;
        }

        /// <summary>
        /// Takes no date or sync flag and selects by SyncSuccess alone.
        /// </summary>
        public static async Task<IEnumerable<j_local_pending_data>> GetPendingLocalDatas()
        {
            IEnumerable<j_local_pending_data> res = new List<j_local_pending_data>();
            using (IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                // Rows with SyncSuccess equal to 0 are returned however old they are; rows with
                // any other value, including null, are excluded.
                res = await db.QueryAsync<j_local_pending_data>(
                    @"select * from a_local_pending_data where SyncSuccess = 0");
            }
            // Yields an empty sequence rather than null when no row is pending, since Dapper
            // returns an empty collection for no matches.
            return res;
        }
        #endregion
    }
}
