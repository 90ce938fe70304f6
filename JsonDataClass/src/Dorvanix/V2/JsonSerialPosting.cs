/*
 * Serial posting for an order and a submission, both given as unsigned ids. SKU rows appear at the
 * top level in Details and also inside each carton.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonSerialPosting
    {
        public List<JsonSerialCartonPosting> Cartons { get; set; }
        /// <summary>
        /// A string, while WarehouseId beside it is an int.
        /// </summary>
        public string DestinationWarehouseId { get; set; }
        public List<JsonDataClass.HHT.JsonSKU> Details { get; set; }
        public ulong OrderId { get; set; }
        public string Remark { get; set; }
        public ulong SubmissionId { get; set; }
        public int WarehouseId { get; set; }
        public int ZoneId { get; set; }
    }
}
