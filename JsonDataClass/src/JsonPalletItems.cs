/*
 * Lists the items attached to one pallet serial.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonPalletItems
    {
        public List<AttachedItem> AttachedItems { get; set; }
        public string PalletSerial { get; set; }
    }
}
