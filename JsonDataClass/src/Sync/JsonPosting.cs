/*
 * Carries one posting keyed by PosId and StoreCode, with a sales date, a remark and a list of
 * serial records that starts null.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Sync
{
    public class JsonPosting
    {
        public string PosId { get; set; }
        public string Remark { get; set; }
        public DateTime SalesDate { get; set; }
        public List<JsonSerialInfo> Serials { get; set; }
        public string StoreCode { get; set; }
    }
}
