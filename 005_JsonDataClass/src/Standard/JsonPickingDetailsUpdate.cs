using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingDetailsUpdate
    {
        public List<UpdateReservationOrderFormat> PickingOrdersDetailsUpdates { get; set; }
    }
}
