/*
 * Plain data record holding one custom-field value for a receiving, keyed by ReceivingId and
 * CustomFieldDetailId, with nullable typed value slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_receiving_ext
    {

        public long ReceivingExtId { get; set; }
        public long ReceivingId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_receiving_ext()
        {
        }
    }
}
