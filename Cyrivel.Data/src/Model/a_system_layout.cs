/*
 * Stores one named layout value for a company in four typed slots; IntValue is decimal?, so
 * fractions such as 1.5 fit.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_system_layout
    {
        public int SystemLayoutId { get; set; }
        public int CompanyId { get; set; }
        public string Name { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_company a_company { get; set; }
    }
}
