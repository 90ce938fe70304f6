/*
 * Holds one notification message with a read flag that starts false and required creator values,
 * and it has no update audit fields.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_notification_message
    {
		public j_notification_message()
		{
		}       

		public System.Int32 NotificationMessageId {get; set;}
		public System.Int32 NotificationId {get; set;}
		public System.String Message {get; set;}
		public System.Boolean IsRead {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
    }
}
