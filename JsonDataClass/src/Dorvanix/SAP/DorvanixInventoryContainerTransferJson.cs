/*
 * Moves the listed SKU quantities from FromContainer to ToContainer within a numeric warehouse,
 * and Details starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixInventoryContainerTransferJson
    {
        public List<DorvanixInventoryContainerTransferDetailJson> Details { get; set; }
        public string FromContainer { get; set; }
        public string ToContainer { get; set; }
        public int WarehouseId { get; set; }
    }
}
