using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of RejectTransferReservationOrderFormat entries; the list stays null until
    /// assigned.
    /// </summary>
    public class JsonRejectTransferReservation
    {
        public List<RejectTransferReservationOrderFormat> RejectTransferReservationOrders { get; set; }
    }
}
