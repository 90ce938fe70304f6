/*
 * Stores one custom field value for a delivery order, linked by the long DeliveryOrderId and an
 * int CustomFieldDetailId, with four typed value slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_delivery_order_ext
    {
        public long DeliveryOrderExtId { get; set; }
        public long DeliveryOrderId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
        public j_delivery_order_ext() 
        { }
    }
}
