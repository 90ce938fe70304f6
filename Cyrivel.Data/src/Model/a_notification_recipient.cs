/*
 * Describes a notification recipient with a code, description, name, email and active flag. It may
 * be tied to a warehouse, a user and a recipient group through three nullable ids, any of which
 * can be left null. It owns collections of the configurations that reference it, its detail rows
 * and its warehouse-recipient links, and keeps creation and update audit fields.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_notification_recipient
    {
        /// <summary>
        /// Each collection starts empty rather than null, so counting or iterating a fresh instance
        /// gives zero items.
        /// </summary>
        public a_notification_recipient()
        {
            this.a_notification_cfg = new HashSet<a_notification_cfg>();
            this.a_notification_recipient_dtl = new HashSet<a_notification_recipient_dtl>();
            this.a_notification_warehouse_recipient = new HashSet<a_notification_warehouse_recipient>();
        }
    
        public int NotificationRecipientId { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<int> UserId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public Nullable<int> NotificationRecipientGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual ICollection<a_notification_cfg> a_notification_cfg { get; set; }
        public virtual a_notification_recipient_group a_notification_recipient_group { get; set; }
        public virtual ICollection<a_notification_recipient_dtl> a_notification_recipient_dtl { get; set; }
        public virtual ICollection<a_notification_warehouse_recipient> a_notification_warehouse_recipient { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
