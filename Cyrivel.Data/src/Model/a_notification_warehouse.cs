/*
 * Enables a notification for one warehouse and holds the per-warehouse recipient links. Its
 * ApprovalLevel is nullable here, unlike on a_notification_cfg_dtl, so the level may be absent. It
 * tracks creation, update and deactivation audit fields alongside IsActive.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_notification_warehouse
    {
        /// <summary>
        /// The recipient set starts empty. a_notification_warehouse_recipient does not override
        /// Equals, so adding the same object twice keeps one entry, while two objects with the same
        /// id both stay.
        /// </summary>
        public a_notification_warehouse()
        {
            this.a_notification_warehouse_recipient = new HashSet<a_notification_warehouse_recipient>();
        }
    
        public int NotificationWarehouseId { get; set; }
        public int WarehouseId { get; set; }
        public int NotificationId { get; set; }
        public Nullable<int> ApprovalLevel { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_notification a_notification { get; set; }
        public virtual ICollection<a_notification_warehouse_recipient> a_notification_warehouse_recipient { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
