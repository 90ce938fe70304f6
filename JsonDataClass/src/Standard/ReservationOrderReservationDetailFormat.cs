/*
 * Holds one requested reservation line: item and unit codes, batch, source and destination, an
 * integer quantity and an integration key.
 */
namespace JsonDataClass.Standard
{
    public class ReservationOrderReservationDetailFormat
    {
        public string Batch { get; set; }
        public string Destination { get; set; }
        public int IntegrationKey { get; set; }
        public string ItemMaster { get; set; }
        public string ItemUOM { get; set; }
        public int Quantity { get; set; }
        public string Source { get; set; }
    }
}
