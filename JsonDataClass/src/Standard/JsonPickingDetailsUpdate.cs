/*
 * Wraps a list of UpdatePickingOrderDetailsFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingDetailsUpdate
    {
        public List<UpdatePickingOrderDetailsFormat> PickingOrdersDetailsUpdates { get; set; }
    }
}
