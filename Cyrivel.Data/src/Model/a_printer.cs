/*
 * A printer owned by one company, with an IsUSB flag, an Address, an optional Port, and optional
 * Darkness and PrintingDelayMs settings. It collects the print queue rows aimed at it and, in the
 * a_user collection, a set of users.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_printer
    {
        public a_printer()
        {
            this.a_printing_queue = new HashSet<a_printing_queue>();
            // Here a_user is a collection, unlike the single a_user1 to a_user3 references below,
            // so it holds many users rather than one.
            this.a_user = new HashSet<a_user>();
        }
    
        public int PrinterId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public bool IsUSB { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Port, Darkness and PrintingDelayMs are nullable, so null means no value is set and
        /// callers must handle that case.
        /// </summary>
        public Nullable<int> Port { get; set; }
        public Nullable<int> Darkness { get; set; }
        public Nullable<int> PrintingDelayMs { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_printing_queue> a_printing_queue { get; set; }
        public virtual ICollection<a_user> a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
    }
}
