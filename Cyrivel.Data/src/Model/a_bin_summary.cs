/*
 * Keeps a count of one item, in one item unit and batch, within a bin. Dated counts are kept as
 * a_bin_summary_log rows linked to the summary, and IsActive plus created and updated dates record
 * its state.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_bin_summary
    {
        /// <summary>
        /// The log collection starts empty so entries can be added without a null check.
        /// </summary>
        public a_bin_summary()
        {
            this.a_bin_summary_log = new System.Collections.Generic.HashSet<a_bin_summary_log>();
        }
        public int BinSummaryId { get; set; }
        public int BinId { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public string Batch { get; set; }
        /// <summary>
        /// Count is a decimal, so fractional quantities such as 1.5 are allowed.
        /// </summary>
        public decimal Count { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }

        public virtual a_bin a_bin { get; set; }
        public virtual System.Collections.Generic.ICollection<a_bin_summary_log> a_bin_summary_log { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
    }
}
