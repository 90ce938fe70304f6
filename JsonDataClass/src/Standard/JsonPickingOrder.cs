/*
 * Wraps a list of PickingOrderFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingOrder
    {
        public List<PickingOrderFormat> PickingOrders { get; set; }
    }
}
