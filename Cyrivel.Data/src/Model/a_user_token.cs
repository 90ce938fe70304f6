/*
 * Holds an integer token key for a company and, since UserId is nullable, optionally a user. It
 * also keeps a start time, a Vaildity flag, a ValidTill time and free-text remarks.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_user_token
    {
        public int UserTokenId { get; set; }
        public int CompanyId { get; set; }
        public Nullable<int> UserId { get; set; }
        public int TokenKey { get; set; }
        public System.DateTime Start { get; set; }
        public bool Vaildity { get; set; }
        public System.DateTime ValidTill { get; set; }
        public string Remarks { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
