/*
 * Stores one custom-field value for a notification, keyed by NotificationId and
 * CustomFieldDetailId, in one of four nullable typed slots.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_notification_ext
    {
        public int NotificationExtId { get; set; }
        public int NotificationId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// Declared as a nullable decimal, so it accepts fractional values such as 2.5 as well as
        /// whole numbers.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_notification a_notification { get; set; }
    }
}
