/*
 * Holds one approval setting that ties a user, a warehouse and a notification to an integer
 * ApprovalLevel. It also keeps creation audit fields and virtual references to each related
 * record.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_user_approval_cfg
    {
        public int UserApprovalCfgId { get; set; }
        public int UserId { get; set; }
        public int WarehouseId { get; set; }
        public int NotificationId { get; set; }
        public int ApprovalLevel { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_notification a_notification { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
