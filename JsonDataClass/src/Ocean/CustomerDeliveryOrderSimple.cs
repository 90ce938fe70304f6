/*
 * Both members start initialized, an empty detail list and a new header, so neither is null right
 * after construction.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class CustomerDeliveryOrderSimple
    {
        public List<AcCusDeliveryOrderDSimple> DocumentDetails { get; set; } = new List<AcCusDeliveryOrderDSimple>();
        public CustomerDeliveryOrderSimpleDocumentHeader DocumentHeader { get; set; } = new CustomerDeliveryOrderSimpleDocumentHeader();
    }
}
