/*
 * Stores a unit cost for one item and unit of measure, with three cost figures, an optional
 * effective date range, an active flag and audit fields.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_unit_cost
    {
        public int UnitCostId { get; set; }
        public string Description { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        /// <summary>
        /// UnitCost, UnitCost2 and UnitCost3 are three separate decimals, and this class gives no
        /// rule for which one applies.
        /// </summary>
        public decimal UnitCost { get; set; }
        public decimal UnitCost2 { get; set; }
        public decimal UnitCost3 { get; set; }
        /// <summary>
        /// Either date may be null, which leaves that end open; nothing here checks that From is
        /// not after To or that ranges for the same item and unit do not overlap.
        /// </summary>
        public Nullable<System.DateTime> EffectiveDateFrom { get; set; }
        public Nullable<System.DateTime> EffectiveDateTo { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
