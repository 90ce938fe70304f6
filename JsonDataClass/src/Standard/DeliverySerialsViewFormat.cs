/*
 * Serial text with its decimal Quantity.
 */
namespace JsonDataClass.Standard
{
    public class DeliverySerialsViewFormat
    {
        public decimal Quantity { get; set; }
        public string Serials { get; set; }
    }
}
