/*
 * Transfer request that lists long serial ids for Carton and names OriginCarton and
 * OriginCartonSerial within a numeric warehouse.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonSerialTransferPosting
    {
        public string Carton { get; set; }
        public string OriginCarton { get; set; }
        public string OriginCartonSerial { get; set; }
        public List<long> Serials { get; set; }
        public int WarehouseId { get; set; }
    }
}
