/*
 * One item line of a delivery with its decimal quantity and a breakdown by serial; the serial list
 * starts empty rather than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class DeliveryDetailsViewFormat
    {
        public List<DeliverySerialsViewFormat> DeliverySerialsListing { get; set; } = new List<DeliverySerialsViewFormat>();
        public string ItemMaster { get; set; }
        public decimal Quantity { get; set; }
    }
}
