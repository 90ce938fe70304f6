/*
 * Holds one custom-field value for a bin, keyed by BinId and CustomFieldDetailId, with one typed
 * slot per kind of value; IntValue is a nullable decimal, not an integer.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_bin_ext
    {
        public int BinExtId { get; set; }
        public int BinId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    }
}
