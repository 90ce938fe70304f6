/*
 * Wraps a list of ClosePickingOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingClose
    {
        public List<ClosePickingOrderFormat> ClosePickingOrders { get; set; }
    }
}
