/*
 * One history row: SKU, decimal quantity, origin, destination, transacting location, TranType,
 * reference, description and a TimeStamp kept as a string.
 */
namespace JsonDataClass
{
    public class SerialHistories
    {
        public string Description { get; set; }
        public string Destination { get; set; }
        public string Origin { get; set; }
        public decimal Qty { get; set; }
        public string RefNo { get; set; }
        public string SKU { get; set; }
        public string TimeStamp { get; set; }
        public string TransactedLoc { get; set; }
        public string TranType { get; set; }
    }
}
