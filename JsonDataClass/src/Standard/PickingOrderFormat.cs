/*
 * One picking order tied to a reservation by reference number, with remarks and a detail list that
 * stays null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class PickingOrderFormat
    {
        public List<PickingOrderPickingDetailFormat> PickingDetails { get; set; }
        public string PickingOrderRefNo { get; set; }
        public string Remarks { get; set; }
        public string ReservationOrderRefNo { get; set; }
    }
}
