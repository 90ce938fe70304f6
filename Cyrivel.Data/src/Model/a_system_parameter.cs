/*
 * Stores one named setting for a company with an int Type and four nullable typed value slots;
 * this class does not tie a Type value to a slot.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_system_parameter
    {
        public int SystemParameterId { get; set; }
        public int CompanyId { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }

        public virtual a_company a_company { get; set; }
    }
}
