/*
 * Flat record of an id, a code, five free-text info lines and audit fields; the empty constructor
 * sets nothing, so strings start null.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_info
    {
        public j_item_info()
        {
        }

        public long ItemInfoId { get; set; }
        public string Code { get; set; }
        public string InfoLine1 { get; set; }
        public string InfoLine2 { get; set; }
        public string InfoLine3 { get; set; }
        public string InfoLine4 { get; set; }
        public string InfoLine5 { get; set; }
        public int CreatedBy { get; set; }
        public DateTime Createddate { get; set; }
        /// <summary>
        /// Update and deactivation fields are nullable while the creation pair is not, so only the
        /// later audit fields can be left unset.
        /// </summary>
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
    }
}
