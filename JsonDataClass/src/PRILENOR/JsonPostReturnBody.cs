/*
 * Batch of ReturnReceivingOrder entries under Orders, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostReturnBody
    {
        public List<ReturnReceivingOrder> Orders { get; set; }
    }
}
