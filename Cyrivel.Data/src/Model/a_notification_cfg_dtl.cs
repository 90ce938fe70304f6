/*
 * Joins one configuration to one notification at a given ApprovalLevel, with creation and update
 * audit fields. All three are non-nullable ints, so an instance never assigned carries 0 for each
 * rather than null.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_notification_cfg_dtl
    {
        public int NotificationCfgDtlId { get; set; }
        public int NotificationCfgId { get; set; }
        public int NotificationId { get; set; }
        public int ApprovalLevel { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_notification a_notification { get; set; }
        public virtual a_notification_cfg a_notification_cfg { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
