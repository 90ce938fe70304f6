namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>SQL pieces that the serial queries of the V2 logics share.</summary>
    public static class GeneralQuery
    {
        /// <summary>The table that holds the item serials of the company (one table for every company here).</summary>
        public static string SerialTableName(int compId)
        {
            return "a_item_serial";
        }

        /// <summary>
        /// The condition for a serial that still counts as stock: active, and neither sold, missing,
        /// disposed nor written off. alias is the serial table's alias in the query.
        /// </summary>
        public static string SerialStatus(string alias)
        {
            return $"{alias}.IsActive = 1 AND {alias}.IsSold = 0 AND {alias}.IsMissing = 0 AND {alias}.IsDisposed = 0 AND {alias}.IsWriteOff = 0";
        }
    }
}
