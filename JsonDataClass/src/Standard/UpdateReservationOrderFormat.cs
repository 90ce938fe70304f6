/*
 * Carries header changes for a reservation order found by RefNo, including a new destination
 * warehouse and a picking reference.
 */
namespace JsonDataClass.Standard
{
    public class UpdateReservationOrderFormat
    {
        public string Customer { get; set; }
        public string Entity { get; set; }
        public string NewDestinationWarehouse { get; set; }
        public string PickingRefNo { get; set; }
        public string RefNo { get; set; }
        public string Remarks { get; set; }
        public string Warehouse { get; set; }
    }
}
