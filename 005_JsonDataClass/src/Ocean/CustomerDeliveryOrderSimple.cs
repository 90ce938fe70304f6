using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class CustomerDeliveryOrderSimple
    {
        public List<AcCusDeliveryOrderDSimple> DocumentDetails { get; set; }
        public CustomerDeliveryOrderSimpleDocumentHeader DocumentHeader { get; set; }
    }
}
