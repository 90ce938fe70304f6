/*
 * Stores a unit price for one item and unit of measure, with an optional currency and price type,
 * three price figures, an optional effective date range, an active flag and audit fields.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_unit_price
    {
        public int UnitPriceId { get; set; }
        public string Description { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        /// <summary>
        /// CurrencyId and PriceTypeId are nullable, so a price row may carry neither.
        /// </summary>
        public Nullable<int> CurrencyId { get; set; }
        public Nullable<int> PriceTypeId { get; set; }
        /// <summary>
        /// UnitPrice, UnitPrice2 and UnitPrice3 are three separate decimals with no rule here for
        /// which one applies.
        /// </summary>
        public decimal UnitPrice { get; set; }
        public decimal UnitPrice2 { get; set; }
        public decimal UnitPrice3 { get; set; }
        /// <summary>
        /// Either date may be null, which leaves that end open; nothing here checks the order of
        /// the two dates or overlap with other rows.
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
    
        public virtual a_currency a_currency { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_price_type a_price_type { get; set; }
        /// <summary>
        /// This class does not match the three a_user references to CreatedBy, UpdatedBy or
        /// DeactivatedBy.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
