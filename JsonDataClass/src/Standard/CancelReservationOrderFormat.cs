/*
 * Identifies a reservation by its RefNo within an Entity and Warehouse.
 */
namespace JsonDataClass.Standard
{
    public class CancelReservationOrderFormat
    {
        public string Entity { get; set; }
        public string RefNo { get; set; }
        public string Warehouse { get; set; }
    }
}
