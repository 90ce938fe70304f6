/*
 * Holds one pairing of a warehouse and a notification as plain get/set properties. ApprovalLevel
 * is nullable, so a pairing can carry no level, and deactivation is recorded by IsActive plus
 * nullable who and when values.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_notification_warehouse
    {
		public j_notification_warehouse()
		{
		}       

		public System.Int32 NotificationWarehouseId {get; set;}
		public System.Int32 WarehouseId {get; set;}
		public System.Int32 NotificationId {get; set;}
		public System.Nullable<System.Int32> ApprovalLevel {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> DeactivatedBy {get; set;}
		public System.Nullable<System.DateTime> DeactivatedDate {get; set;}
    }
}
