/*
 * Holds one notification definition for a company: a name, an active flag and a flag for approval
 * levels. Around it sit collections of the rows that hang off it: configuration details, extension
 * values, messages, warehouse links, user approval settings and user subscriptions. CompanyId and
 * a_company are separate plain properties, and nothing here keeps them in step.
 */
namespace Cyrivel.Data.Model
{
    using System.Collections.Generic;
    
    public class a_notification
    {
        /// <summary>
        /// Starts every collection as an empty HashSet, so code can add to a new instance at once
        /// and count zero items without a null check. A later setter can still replace any of them
        /// with null.
        /// </summary>
        public a_notification()
        {
            this.a_notification_cfg_dtl = new HashSet<a_notification_cfg_dtl>();
            this.a_notification_ext = new HashSet<a_notification_ext>();
            this.a_notification_message = new HashSet<a_notification_message>();
            this.a_notification_warehouse = new HashSet<a_notification_warehouse>();
            this.a_user_approval_cfg = new HashSet<a_user_approval_cfg>();
            this.a_user_notification = new HashSet<a_user_notification>();
        }
    
        public int NotificationId { get; set; }
        public int CompanyId { get; set; }
        public string Name { get; set; }
        public bool HasApprovalLevel { get; set; }
        public bool IsActive { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_notification_cfg_dtl> a_notification_cfg_dtl { get; set; }
        public virtual ICollection<a_notification_ext> a_notification_ext { get; set; }
        public virtual ICollection<a_notification_message> a_notification_message { get; set; }
        public virtual ICollection<a_notification_warehouse> a_notification_warehouse { get; set; }
        public virtual ICollection<a_user_approval_cfg> a_user_approval_cfg { get; set; }
        public virtual ICollection<a_user_notification> a_user_notification { get; set; }
    }
}
