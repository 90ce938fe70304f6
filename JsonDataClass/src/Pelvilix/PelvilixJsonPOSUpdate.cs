/*
 * One sale or return for a StoreCode and POSId: RefNo, date and time as strings, and item lines of
 * PelvilixJsonPOSUpdateDetail.
 */
using System.Collections.Generic;

namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonPOSUpdate
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public List<PelvilixJsonPOSUpdateDetail> Details { get; set; }
        public bool IsReturn { get; set; }
        public string POSId { get; set; }
        public string RefNo { get; set; }
        public string SalesDate { get; set; }
        public string SalesTime { get; set; }
        public string StoreCode { get; set; }
    }
}
