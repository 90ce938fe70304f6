/*
 * Plain record of one user account with no behaviour. Its ids point to an entity, a user group, a
 * default warehouse and an optional printer, and two flags gate unit cost and price views. A
 * temporary-password and reset group sits beside the usual audit pairs.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// User of an entity, with the group, warehouse and printer it works with and what prices
    /// it may see.
    /// </summary>
    public class j_user
    {
        public j_user()
        {
        }

        public int UserId { get; set; }
        public int EntityId { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Password and TempPassword are plain strings, and nothing in this class hashes or checks
        /// them.
        /// </summary>
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MobileNo { get; set; }
        public string Email { get; set; }
        public int UserGroupId { get; set; }
        public int WarehouseId { get; set; }
        /// <summary>
        /// PrinterId is nullable, so a user may have no printer, but WarehouseId is a plain int and
        /// reads 0 until set.
        /// </summary>
        public Nullable<int> PrinterId { get; set; }
        public bool AllowUnitCostView { get; set; }
        public bool AllowUnitPriceView { get; set; }
        public string EpcTag { get; set; }
        public string TempPassword { get; set; }
        public bool TempPasswordUsed { get; set; }
        /// <summary>
        /// IsSystem is a nullable bool, so it has three states: true, false and unset.
        /// </summary>
        public Nullable<bool> IsSystem { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public bool NeedReset { get; set; }
        public Nullable<System.DateTime> LastResetDate { get; set; }
        /// <summary>
        /// No range is enforced on GlobalApprovalLevel here.
        /// </summary>
        public int GlobalApprovalLevel { get; set; }
    }
}
