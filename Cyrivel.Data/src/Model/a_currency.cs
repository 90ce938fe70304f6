/*
 * Holds one currency for a company, with its code, description, active flag and audit fields. It
 * also holds the price types and unit prices that refer to it. The three a_user references stand
 * apart from the int audit fields, and a new instance starts inactive with CreatedBy 0 and
 * CreatedDate at DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_currency
    {
        /// <summary>
        /// Both collections start as separate empty HashSets, so price types and unit prices can be
        /// added straight after construction.
        /// </summary>
        public a_currency()
        {
            this.a_price_type = new HashSet<a_price_type>();
            this.a_unit_price = new HashSet<a_unit_price>();
        }
    
        public int CurrencyId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_price_type> a_price_type { get; set; }
        public virtual ICollection<a_unit_price> a_unit_price { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
