/*
 * Plain data record holding one custom-field value for a picking line, keyed by PickingDetailId
 * and CustomFieldDetailId, with one typed slot per value kind.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_picking_detail_ext
    {

        public long PickingDetailExtId { get; set; }
        public long PickingDetailId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }

        public j_picking_detail_ext()
        {
        }
    }
}
