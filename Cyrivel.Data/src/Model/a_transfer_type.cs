/*
 * Defines a transfer type by an int TransferType, a code and a description, with an active flag
 * and creator, updater and deactivator ids and dates.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_transfer_type
    {
        public int TransferType { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        /// <summary>
        /// There are three a_user references, and this class does not pair them with CreatedBy,
        /// UpdatedBy or DeactivatedBy.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
