/*
 * A printing template for one company, holding Template and AlternateTemplate text plus EPCPrefix,
 * EPCRef and EPCDigit settings, with an active flag and audit fields. Item masters that use it are
 * gathered in a_item_master, which starts empty.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_printing_template
    {
        public a_printing_template()
        {
            this.a_item_master = new HashSet<a_item_master>();
        }
    
        public int PrintingTemplateId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Template { get; set; }
        /// <summary>
        /// Both template strings are plain text; this class does not choose between them.
        /// </summary>
        public string AlternateTemplate { get; set; }
        public string EPCPrefix { get; set; }
        public string EPCRef { get; set; }
        /// <summary>
        /// EPCDigit is a non-nullable int, so a template built without setting it carries 0.
        /// </summary>
        public int EPCDigit { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_item_master> a_item_master { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
