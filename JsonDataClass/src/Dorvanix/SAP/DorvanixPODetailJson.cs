/*
 * One DorvanixPOJson line with its line number, SKU, unit and decimal ordered quantity, which
 * allows fractional amounts.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixPODetailJson
    {
        public string POLineNumber { get; set; }
        public decimal QtyOrdered { get; set; }
        public string Sku { get; set; }
        public string UOM { get; set; }
    }
}
