/*
 * A price type code within one company (CompanyId), tied to one currency (CurrencyId), with an
 * active flag and audit fields. Its unit prices and warehouse mappings are held in collections
 * that start empty.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_price_type
    {
        public a_price_type()
        {
            // Empty HashSets let unit prices and warehouse links be added without a null check.
            this.a_unit_price = new HashSet<a_unit_price>();
            this.a_warehouse_price_type_map = new HashSet<a_warehouse_price_type_map>();
        }
    
        public int PriceTypeId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// CurrencyId is a non-nullable int, so each price type names exactly one currency, and 0
        /// is the value a new object starts with.
        /// </summary>
        public int CurrencyId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_currency a_currency { get; set; }
        public virtual ICollection<a_unit_price> a_unit_price { get; set; }
        public virtual ICollection<a_warehouse_price_type_map> a_warehouse_price_type_map { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
