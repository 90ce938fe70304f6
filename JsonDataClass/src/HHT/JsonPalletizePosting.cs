/*
 * Posted palletize request: a pallet id, a warehouse id and a list of integer serial values.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonPalletizePosting
    {
        public ulong PalletId { get; set; }
        public List<int> SerialList { get; set; }
        public int WarehouseId { get; set; }
    }
}
