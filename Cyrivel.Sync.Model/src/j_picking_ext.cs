/*
 * Plain data record holding one custom-field value for a picking, keyed by PickingId and
 * CustomFieldDetailId, with typed value slots that may each be null.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_picking_ext
    {

        public long PickingExtId { get; set; }
        public long PickingId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_picking_ext()
        {
        }
    }
}
