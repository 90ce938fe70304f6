/*
 * Describes one item line of a transfer delivery. Its serial list starts empty rather than null,
 * so entries can be added directly.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class TransferDeliveryDetailsViewFormat
    {
        public string ItemMaster { get; set; }
        public decimal Quantity { get; set; }
        public List<TransferDeliverySerialsViewFormat> TransferDeliverySerialsListing { get; set; } = new List<TransferDeliverySerialsViewFormat>();
    }
}
