namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_misc_reason
    {
        /// <summary>
        /// Entity Framework entity for a reason code of one company; Type says which kind of
        /// miscellaneous transaction (e.g. SALES_RETURN) the reason belongs to.
        /// </summary>
        public int MiscReasonId { get; set; }
        public int CompanyId { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// Serial remarks are matched to this text, so it is kept exactly as picked.
        /// </summary>
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
