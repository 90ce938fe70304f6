/*
 * Wraps a list of CancelPickingOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingCancel
    {
        public List<CancelPickingOrderFormat> CancelPickingOrders { get; set; }
    }
}
