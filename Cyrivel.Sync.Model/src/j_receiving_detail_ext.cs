/*
 * Plain data record holding one custom-field value for a receiving line, keyed by
 * ReceivingDetailId and CustomFieldDetailId, with typed value slots that may be null.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_receiving_detail_ext
    {

        public long ReceivingDetailExtId { get; set; }
        public long ReceivingDetailId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }

        public j_receiving_detail_ext()
        {
        }
    }
}
