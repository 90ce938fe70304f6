/*
 * One custom-field value for a company, keyed by CompanyId and CustomFieldDetailId, with a typed
 * slot per kind of value; IntValue is a nullable decimal.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_company_ext
    {
        public int CompanyExtId { get; set; }
        public int CompanyId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    }
}
