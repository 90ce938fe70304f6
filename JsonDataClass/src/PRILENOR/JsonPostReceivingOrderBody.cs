/*
 * Batch of receiving orders using the fuller post form rather than ReceivingOrder.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostReceivingOrderBody
    {
        public List<JsonPostReceivingOrderOrderBody> Orders { get; set; }
    }
}
