/*
 * Holds one user listed under a notification-warehouse pairing, with an optional ApprovalLevel and
 * creator values but no active flag or update fields.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_notification_warehouse_recipient
    {
		public j_notification_warehouse_recipient()
		{
		}       

		public System.Int32 NotificationWarehouseRecipientId {get; set;}
		public System.Int32 NotificationWarehouseId {get; set;}
		public System.Int32 UserId {get; set;}
		public System.Nullable<System.Int32> ApprovalLevel {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
    }
}
