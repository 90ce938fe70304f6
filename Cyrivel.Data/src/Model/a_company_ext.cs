/*
 * Holds one custom-field value for a company, keyed by CompanyId and CustomFieldDetailId, with
 * four typed value slots. Nothing here says which slot must be filled, and IntValue is a nullable
 * decimal, so it can hold fractions.
 */
using System;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_company_ext
    {
        public int CompanyExtId { get; set; }
        public int CompanyId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
    }
}
