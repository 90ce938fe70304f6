/*
 * Envelope pairing a success flag and message with a j_company_ext list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCompanyExt
    {
        public JsonSyncCompanyExt()
        {
            CompanyExts = new List<j_company_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_company_ext> CompanyExts { get; set; }
    }
}
