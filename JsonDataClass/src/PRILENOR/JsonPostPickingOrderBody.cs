/*
 * Batch of PickingOrder entries; the same shape as JsonPutPickingOrderBody.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostPickingOrderBody
    {
        public List<PickingOrder> Orders { get; set; }
    }
}
