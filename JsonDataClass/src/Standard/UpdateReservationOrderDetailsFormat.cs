/*
 * Carries a change to one reservation line, found by RefNo and LineNo within an entity and
 * warehouse. It holds the item, unit, integer quantity and change type.
 */
namespace JsonDataClass.Standard
{
    public class UpdateReservationOrderDetailsFormat
    {
        public string Entity { get; set; }
        public string ItemMaster { get; set; }
        public string ItemUOM { get; set; }
        public int LineNo { get; set; }
        public int Quantity { get; set; }
        public string RefNo { get; set; }
        public ReservationOrderDetailType Type { get; set; }
        public string Warehouse { get; set; }
    }
}
