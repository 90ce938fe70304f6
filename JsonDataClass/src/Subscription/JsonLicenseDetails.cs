/*
 * Carries a license result: a success flag and message, the license key, name and company id, and
 * lists of entity, location and user entries. Each list starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Subscription
{
    public class JsonLicenseDetails
    {
        public List<EntityDetails> EntityList { get; set; }
        public string LicenseKey { get; set; }
        public List<LocationDetails> LocationList { get; set; }
        public string Message { get; set; }
        public string Name { get; set; }
        public bool Success { get; set; }
        public List<UserDetails> UserList { get; set; }
        public int CompanyId { get; set; }
    }
}
