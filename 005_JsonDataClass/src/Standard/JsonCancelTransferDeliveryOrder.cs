using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCancelTransferDeliveryOrder
    {
        public List<string> CancelTransferDeliveryOrders { get; set; }
    }
}
