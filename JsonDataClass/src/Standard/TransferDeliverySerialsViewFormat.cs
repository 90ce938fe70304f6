/*
 * Pairs a serial string with a decimal quantity for one delivery line.
 */
namespace JsonDataClass.Standard
{
    public class TransferDeliverySerialsViewFormat
    {
        public decimal Quantity { get; set; }
        public string Serials { get; set; }
    }
}
