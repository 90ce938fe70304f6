/*
 * A plain data record with no logic: it links one zone, item master and item unit by their integer
 * ids and holds a decimal count, an active flag and creation and optional update times.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Count of one item and unit in a zone.
    /// </summary>
    public class j_zone_summary
    {
        public j_zone_summary()
        {
        }

        public int ZoneSummaryId { get; set; }
        public int ZoneId { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        /// <summary>
        /// Decimal, so fractional unit quantities are kept.
        /// </summary>
        public decimal Count { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    }
}
