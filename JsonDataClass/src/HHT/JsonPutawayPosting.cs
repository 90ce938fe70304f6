/*
 * Posted putaway request carrying serial ids, a target bin given by both code and id, an existing
 * pallet serial id and the warehouse id.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonPutawayPosting
    {
        public string BinCode { get; set; }
        public int BinId { get; set; }
        public int ExistingPalletSerialId { get; set; }
        public List<ulong> SerialId { get; set; }
        public int WarehouseId { get; set; }
    }
}
