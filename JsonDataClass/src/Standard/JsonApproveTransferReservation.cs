/*
 * Wraps a list of ApproveTransferReservationOrderFormat entries; the list stays null until
 * assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonApproveTransferReservation
    {
        public List<ApproveTransferReservationOrderFormat> ApproveTransferReservationOrders { get; set; }
    }
}
