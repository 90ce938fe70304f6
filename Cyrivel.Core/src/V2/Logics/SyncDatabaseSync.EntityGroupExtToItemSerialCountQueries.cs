/*
 * Reads sync data from the database with Dapper, one static method per table, and each method
 * opens a fresh connection from CyrivelDataEntities and releases it when its query is done. Every
 * method takes a LastSyncDate and a FullSync flag. A full sync reads the table whole, while most
 * incremental reads keep only rows whose UpdatedDate, CreatedDate or ReceivedDate is strictly
 * later than LastSyncDate. The a_item_serial readers split rows into four sets by whether
 * ParentSerialId and OriginSerialId are null, and the count methods run those same conditions to
 * return just the number of matching rows. The methods share no state, so they can be called in
 * any order.
 */
namespace Cyrivel.Core.V2.Logics
{
    using Cyrivel.Data.Model;
    using Cyrivel.Sync.Model;
    using Dapper;
    using System.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;

    public partial class SyncDatabaseSync
    {
        /// <summary>
        /// Each reader opens its own connection from a new CyrivelDataEntities and disposes it
        /// before returning. With FullSync set, LastSyncDate is not read. The result is never null;
        /// an empty table gives an empty list.
        /// </summary>
        public static List<j_entity_group_ext> GetEntityGroupExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_entity_group_ext> EntityGroupExts = new List<j_entity_group_ext>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Dapper binds each returned column to the j_entity_group_ext member of the
                    // same name. Because the query is select *, a column added to the table with
                    // no matching member is left out of the result, and a member with no matching
                    // column keeps its default value.
                    EntityGroupExts = conn.Query<j_entity_group_ext>("select * from a_entity_group_ext").ToList();
                }
                else
                {
                    EntityGroupExts = conn.Query<j_entity_group_ext>("select * from a_entity_group_ext").ToList();
                }
            }
            return EntityGroupExts;
        }

        /// <summary>
        /// Returns j_grower rows. Its pattern (a where 1 base, then an UpdatedDate test for
        /// incremental reads) is shared by the brand, color, group, item master, alt, bin, summary
        /// and summary log readers below.
        /// </summary>
        public static List<j_grower> GetGrowers(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_grower> Growers = new List<j_grower>();
            // Dapper opens this connection if it is closed, and the using block disposes it once
            // the list is built, so no connection outlives the call even when the query throws.
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // where 1 is a condition every row meets, so the full read returns all
                    // growers; the incremental query adds its real filter after it with and.
                    Growers = conn.Query<j_grower>("select * from a_grower where 1").ToList();
                }
                else
                {
                    // The anonymous object's LastSyncDate property binds to @LastSyncDate by name,
                    // so renaming either side breaks the parameter. The test is strict: with
                    // LastSyncDate at 10:00:00, a row updated at 10:00:00 is skipped and one
                    // updated at 10:00:01 is returned. A row whose UpdatedDate is NULL never
                    // passes, because a comparison with NULL is not true in SQL.
                    Growers = conn.Query<j_grower>("select * from a_grower where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return Growers;
        }

        /// <summary>
        /// Returns j_invalid_scan rows. Unlike most readers here, its incremental branch keys on
        /// CreatedDate.
        /// </summary>
        public static List<j_invalid_scan> GetInvalidScans(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_invalid_scan> InvalidScans = new List<j_invalid_scan>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    InvalidScans = conn.Query<j_invalid_scan>("select * from a_invalid_scan").ToList();
                }
                else
                {
                    // Only the row's CreatedDate decides whether it comes back, so a value
                    // strictly after LastSyncDate is required, and NULL is excluded as with the
                    // other timestamp filters.
                    InvalidScans = conn.Query<j_invalid_scan>("select * from a_invalid_scan where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return InvalidScans;
        }

        public static List<j_item_brand_ext> GetItemBrandExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_brand_ext> ItemBrandExts = new List<j_item_brand_ext>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemBrandExts = conn.Query<j_item_brand_ext>("select * from a_item_brand_ext").ToList();
                }
                else
                {
                    ItemBrandExts = conn.Query<j_item_brand_ext>("select * from a_item_brand_ext").ToList();
                }
            }
            return ItemBrandExts;
        }

        /// <summary>
        /// Returns j_item_brand rows. The incremental branch uses the same strict UpdatedDate test
        /// as GetGrowers, so passing the time of the last sync returns only rows updated after it.
        /// </summary>
        public static List<j_item_brand> GetItemBrands(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_brand> ItemBrands = new List<j_item_brand>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemBrands = conn.Query<j_item_brand>("select * from a_item_brand where 1").ToList();
                }
                else
                {
                    // The where 1 prefix keeps this string in the same shape as the full query,
                    // with one extra and clause for the time filter.
                    ItemBrands = conn.Query<j_item_brand>("select * from a_item_brand where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemBrands;
        }

        /// <summary>
        /// Returns j_item_color rows; full and incremental reads differ only in the UpdatedDate
        /// clause.
        /// </summary>
        public static List<j_item_color> GetItemColors(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_color> ItemColors = new List<j_item_color>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemColors = conn.Query<j_item_color>("select * from a_item_color where 1").ToList();
                }
                else
                {
                    // Rows updated exactly at LastSyncDate are not returned, so a caller that
                    // stores the sync time must record it in a way that does not miss rows written
                    // at that same instant.
                    ItemColors = conn.Query<j_item_color>("select * from a_item_color where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemColors;
        }

        /// <summary>
        /// Returns j_item_group rows, filtered on UpdatedDate when FullSync is false.
        /// </summary>
        public static List<j_item_group> GetItemGroups(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_group> ItemGroups = new List<j_item_group>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemGroups = conn.Query<j_item_group>("select * from a_item_group where 1").ToList();
                }
                else
                {
                    ItemGroups = conn.Query<j_item_group>("select * from a_item_group where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemGroups;
        }

        public static List<j_item_group_ext> GetItemGroupExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_group_ext> ItemGroupExts = new List<j_item_group_ext>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemGroupExts = conn.Query<j_item_group_ext>("select * from a_item_group_ext").ToList();
                }
                else
                {
                    ItemGroupExts = conn.Query<j_item_group_ext>("select * from a_item_group_ext").ToList();
                }
            }
            return ItemGroupExts;
        }

        /// <summary>
        /// Returns j_item_master rows, filtered on UpdatedDate when FullSync is false.
        /// </summary>
        public static List<j_item_master> GetItemMasters(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_master> ItemMasters = new List<j_item_master>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemMasters = conn.Query<j_item_master>("select * from a_item_master where 1").ToList();
                }
                else
                {
                    // With FullSync false and LastSyncDate set to DateTime.MinValue, every row
                    // with a non-NULL UpdatedDate later than that value passes, so the result
                    // comes close to a full read but still drops rows whose UpdatedDate is NULL.
                    ItemMasters = conn.Query<j_item_master>("select * from a_item_master where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemMasters;
        }

        /// <summary>
        /// Returns j_item_master_alt rows, filtered on UpdatedDate when FullSync is false.
        /// </summary>
        public static List<j_item_master_alt> GetItemMasterAlts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_master_alt> ItemMasterAlts = new List<j_item_master_alt>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemMasterAlts = conn.Query<j_item_master_alt>("select * from a_item_master_alt where 1").ToList();
                }
                else
                {
                    ItemMasterAlts = conn.Query<j_item_master_alt>("select * from a_item_master_alt where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemMasterAlts;
        }

        public static List<j_item_master_alt_ext> GetItemMasterAltExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_master_alt_ext> ItemMasterAltExts = new List<j_item_master_alt_ext>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemMasterAltExts = conn.Query<j_item_master_alt_ext>("select * from a_item_master_alt_ext").ToList();
                }
                else
                {
                    ItemMasterAltExts = conn.Query<j_item_master_alt_ext>("select * from a_item_master_alt_ext").ToList();
                }
            }
            return ItemMasterAltExts;
        }

        /// <summary>
        /// Returns j_item_master_bin rows, filtered on UpdatedDate when FullSync is false.
        /// </summary>
        public static List<j_item_master_bin> GetItemMasterBins(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_master_bin> ItemMasterBins = new List<j_item_master_bin>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemMasterBins = conn.Query<j_item_master_bin>("select * from a_item_master_bin where 1").ToList();
                }
                else
                {
                    ItemMasterBins = conn.Query<j_item_master_bin>("select * from a_item_master_bin where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemMasterBins;
        }

        public static List<j_item_master_ext> GetItemMasterExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_master_ext> ItemMasterExts = new List<j_item_master_ext>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemMasterExts = conn.Query<j_item_master_ext>("select * from a_item_master_ext").ToList();
                }
                else
                {
                    ItemMasterExts = conn.Query<j_item_master_ext>("select * from a_item_master_ext").ToList();
                }
            }
            return ItemMasterExts;
        }

        /// <summary>
        /// Returns j_item_master_history rows. Its incremental branch keys on CreatedDate, like
        /// GetInvalidScans.
        /// </summary>
        public static List<j_item_master_history> GetItemMasterHistories(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_master_history> ItemMasterHistories = new List<j_item_master_history>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemMasterHistories = conn.Query<j_item_master_history>("select * from a_item_master_history").ToList();
                }
                else
                {
                    // A history row is picked up by its CreatedDate alone, strictly after
                    // LastSyncDate.
                    ItemMasterHistories = conn.Query<j_item_master_history>("select * from a_item_master_history where CreatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemMasterHistories;
        }

        /// <summary>
        /// Returns a list of j_item_master_summary rows, empty when nothing matches, filtered on
        /// UpdatedDate when FullSync is false.
        /// </summary>
        public static List<j_item_master_summary> GetItemMasterSummary(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_master_summary> ItemMasterSummaries = new List<j_item_master_summary>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemMasterSummaries = conn.Query<j_item_master_summary>("select * from a_item_master_summary where 1").ToList();
                }
                else
                {
                    ItemMasterSummaries = conn.Query<j_item_master_summary>("select * from a_item_master_summary where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemMasterSummaries;
        }

        /// <summary>
        /// Returns j_item_master_summary_log rows. The incremental branch keys on UpdatedDate
        /// rather than CreatedDate, so it follows the same rule as the summary table.
        /// </summary>
        public static List<j_item_master_summary_log> GetItemMasterSummaryLogs(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_master_summary_log> ItemMasterSummaryLogs = new List<j_item_master_summary_log>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemMasterSummaryLogs = conn.Query<j_item_master_summary_log>("select * from a_item_master_summary_log where 1").ToList();
                }
                else
                {
                    ItemMasterSummaryLogs = conn.Query<j_item_master_summary_log>("select * from a_item_master_summary_log where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemMasterSummaryLogs;
        }


        /// <summary>
        /// Counts a_item_serial rows where both ParentSerialId and OriginSerialId are NULL.
        /// GetItemIndependentSerials uses the same conditions, so for the same arguments on an
        /// unchanged table this count equals the length of that list. No matching rows gives 0, and
        /// the count is computed in the database without loading any rows.
        /// </summary>
        public static int GetItemIndependentSerialsCount(DateTime LastSyncDate, bool FullSync = false)
        {
            int Count = 0;
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    Count = conn.ExecuteScalar<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NULL");
                }
                else
                {
                    // Incremental serial reads key on ReceivedDate, so a serial whose ReceivedDate
                    // is NULL or not later than LastSyncDate is left out, whatever its other
                    // columns hold.
                    Count = conn.ExecuteScalar<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return Count;
        }

        /// <summary>
        /// Loads the rows that GetItemIndependentSerialsCount counts: ParentSerialId and
        /// OriginSerialId both NULL, plus the ReceivedDate filter when FullSync is false.
        /// </summary>
        public static List<j_item_serial> GetItemIndependentSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_serial> ItemSerials = new List<j_item_serial>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemSerials = conn.Query<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NULL").ToList();
                }
                else
                {
                    ItemSerials = conn.Query<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemSerials;
        }

        /// <summary>
        /// Counts a_item_serial rows where ParentSerialId is NULL and OriginSerialId is not NULL.
        /// The conditions match GetItemParentSerials exactly.
        /// </summary>
        public static int GetItemParentSerialsCount(DateTime LastSyncDate, bool FullSync = false)
        {
            int Count = 0;
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    Count = conn.ExecuteScalar<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NOT NULL");
                }
                else
                {
                    // This string must stay in step with the list query in GetItemParentSerials;
                    // if one changes and the other does not, the count and the loaded list can
                    // disagree.
                    Count = conn.ExecuteScalar<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NOT NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return Count;
        }

        /// <summary>
        /// Loads rows where ParentSerialId is NULL and OriginSerialId is set, with the same
        /// ReceivedDate rule as the other serial readers.
        /// </summary>
        public static List<j_item_serial> GetItemParentSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_serial> ItemSerials = new List<j_item_serial>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemSerials = conn.Query<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NOT NULL").ToList();
                }
                else
                {
                    ItemSerials = conn.Query<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NULL and OriginSerialId IS NOT NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemSerials;
        }

        /// <summary>
        /// Counts a_item_serial rows where ParentSerialId is not NULL and OriginSerialId is NULL.
        /// The conditions match GetItemOriginSerials exactly.
        /// </summary>
        public static int GetItemOriginSerialsCount(DateTime LastSyncDate, bool FullSync = false)
        {
            int Count = 0;
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    Count = conn.ExecuteScalar<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NULL");
                }
                else
                {
                    Count = conn.ExecuteScalar<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return Count;
        }

        /// <summary>
        /// Loads rows where ParentSerialId is set and OriginSerialId is NULL, filtered on
        /// ReceivedDate when FullSync is false.
        /// </summary>
        public static List<j_item_serial> GetItemOriginSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_item_serial> ItemSerials = new List<j_item_serial>();
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    ItemSerials = conn.Query<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NULL").ToList();
                }
                else
                {
                    ItemSerials = conn.Query<j_item_serial>("select * from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate }).ToList();
                }
            }
            return ItemSerials;
        }

        /// <summary>
        /// Counts the fourth pairing, with both ParentSerialId and OriginSerialId set. The four
        /// serial conditions cover each null and non-null pairing once, so no row is counted twice.
        /// For example, five rows with 2 having both NULL, 1 having only OriginSerialId set, 1
        /// having only ParentSerialId set and 1 having both set give the independent, parent,
        /// origin and this count as 2, 1, 1 and 1. With FullSync the four counts sum to the table's
        /// row count.
        /// </summary>
        public static int GetItemSerialsCount(DateTime LastSyncDate, bool FullSync = false)
        {
            int Count = 0;
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    Count = conn.ExecuteScalar<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NOT NULL");
                }
                else
                {
                    // With FullSync false, the four counts together sum to the number of rows
                    // whose ReceivedDate is later than LastSyncDate.
                    Count = conn.ExecuteScalar<int>("select count(*) from a_item_serial where 1 and ParentSerialId IS NOT NULL and OriginSerialId IS NOT NULL and ReceivedDate > @LastSyncDate", new { LastSyncDate = LastSyncDate });
                }
            }
            return Count;
        }

    }
}
