/*
 * One row of that reply, listing its serials in the HHT order-serial format.
 */
using System.Collections.Generic;

namespace JsonDataClass.Document.Outbound
{
    public class PickingList_SkuResponseRowModel
    {
        public List<JsonDataClass.HHT.JsonOrderSerial> Serials { get; set; }
    }
}
