/*
 * Keeps one period of a subscription: its type and SubPeriod, counts and list strings for
 * entities, locations and users, and its start, grace, expiry, subscribe and payment dates. It
 * also holds an IsFOC flag, sync and update times and deactivation details, and reaches its type
 * and subscription through virtual references.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_sub_history
    {
        public int SubHistoryId { get; set; }
        public int SubscriptionId { get; set; }
        public int SubTypeId { get; set; }
        public string SubPeriod { get; set; }
        /// <summary>
        /// Each count sits beside a list string, and nothing here keeps EntityCount equal to the
        /// number of items in EntityList; this class sets no list format.
        /// </summary>
        public int EntityCount { get; set; }
        public string EntityList { get; set; }
        public int LocationCount { get; set; }
        public string LocationList { get; set; }
        public int UserCount { get; set; }
        public string UserList { get; set; }
        public System.DateTime StartDate { get; set; }
        /// <summary>
        /// GracePeriodDay is an int number of days stored apart from ExpiryDate, so if code adds
        /// them, for example an expiry on day 10 plus 5 giving day 15, that sum is not kept here.
        /// </summary>
        public int GracePeriodDay { get; set; }
        public System.DateTime ExpiryDate { get; set; }
        public bool IsActive { get; set; }
        public bool IsFOC { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public System.DateTime SubscribeDate { get; set; }
        public System.DateTime PaymentDate { get; set; }
        public Nullable<int> LastUpdatedBy { get; set; }
        public Nullable<System.DateTime> LastUpdatedDate { get; set; }
        public Nullable<System.DateTime> LastSyncDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public string DeactivationRemark { get; set; }
    
        public virtual a_sub_type a_sub_type { get; set; }
        public virtual a_subscription a_subscription { get; set; }
        /// <summary>
        /// There are three a_user references beside CreatedBy, LastUpdatedBy and DeactivatedBy, and
        /// this class does not pair them.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
