/*
 * One product record row with several reference numbers as text and an integer id and Quantity.
 * ReceivedQty is a decimal, so it can hold fractions.
 */
namespace JsonDataClass.Valrito
{
    public class JsonRecord
    {
        public string BatchNumber { get; set; }
        public string ChargeNumber { get; set; }
        public string DeliveryNoteNumber { get; set; }
        public string PartNumber { get; set; }
        public int ProductRecordId { get; set; }
        public int Quantity { get; set; }
        public decimal ReceivedQty { get; set; }
        public string StockOrderNumber { get; set; }
    }
}
