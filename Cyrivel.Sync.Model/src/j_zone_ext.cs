using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Custom field value for a zone. IntValue is decimal despite its name.
    /// </summary>
    public class j_zone_ext
    {
        public j_zone_ext()
        {
        }

        public int ZoneExtId { get; set; }
        public int ZoneId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    }
}
