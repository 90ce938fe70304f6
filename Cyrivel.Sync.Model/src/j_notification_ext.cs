/*
 * Holds one custom field value for a notification in one of four typed slots: a string, or a
 * nullable decimal, date or Boolean.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_notification_ext
    {
		public j_notification_ext()
		{
		}       

		public System.Int32 NotificationExtId {get; set;}
		public System.Int32 NotificationId {get; set;}
		public System.Int32 CustomFieldDetailId {get; set;}
		public System.String StringValue {get; set;}
		public System.Nullable<System.Decimal> IntValue {get; set;}
		public System.Nullable<System.DateTime> DateTimeValue {get; set;}
		public System.Nullable<System.Boolean> BitValue {get; set;}
    }
}
