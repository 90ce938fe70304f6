/*
 * Describes a user as read back, with name, contact details and audit fields; it has no password
 * property.
 */
using System;

namespace JsonDataClass.Standard
{
    public class UserViewFormat
    {
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// The deactivation and update dates are nullable while CreatedDate is not. This property
        /// is spelled DeactivateDate.
        /// </summary>
        public DateTime? DeactivateDate { get; set; }
        public string DeactivatedBy { get; set; }
        public string Email { get; set; }
        public string EntityCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MobileNo { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string UserGroup { get; set; }
        public string Username { get; set; }
        public string WarehouseCode { get; set; }
    }
}
