/*
 * Posted body pairing one warehouse id with a list of unsigned serial ids.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonGenerateReceivingPosting
    {
        public List<ulong> SerialId { get; set; }
        public int WarehouseId { get; set; }
    }
}
