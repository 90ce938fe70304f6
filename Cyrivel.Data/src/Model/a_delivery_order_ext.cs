/*
 * Stores one custom field value for a delivery order, linking the order (DeliveryOrderId) to a
 * field definition (CustomFieldDetailId) and holding the value in one of four nullable typed
 * columns.
 */
using System;

namespace Cyrivel.Data.Model
{
    public partial class a_delivery_order_ext
    {
        public long DeliveryOrderExtId { get; set; }
        public long DeliveryOrderId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// Declared decimal despite its name, so fractional numbers keep their digits.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_delivery_order a_delivery_order { get; set; }
    }
}
