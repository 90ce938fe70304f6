/*
 * List of ReceivingOrder, the slimmer form without entity or warehouse codes.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPutReceivingOrderBody
    {
        public List<ReceivingOrder> Orders { get; set; }
    }
}
