/*
 * Assigns a user, through the required UserId, to a notification warehouse entry, optionally
 * naming a recipient and an approval level through nullable ids. It carries creation audit fields
 * but no update or deactivation fields.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_notification_warehouse_recipient
    {
        public int NotificationWarehouseRecipientId { get; set; }
        public int NotificationWarehouseId { get; set; }
        public int UserId { get; set; }
        public Nullable<int> NotificationRecipientId { get; set; }
        public Nullable<int> ApprovalLevel { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_notification_recipient a_notification_recipient { get; set; }
        public virtual a_notification_warehouse a_notification_warehouse { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
