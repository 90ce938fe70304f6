using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Custom field value for a write-off. IntValue is decimal despite its name.
    /// </summary>
    public class j_write_off_ext
    {
        public j_write_off_ext()
        {
        }

        public int WriteOffExtId { get; set; }
        public int WriteOffId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    }
}
