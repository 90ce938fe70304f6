/*
 * One zone movement line with its SKU and integer quantity.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixZoneMovementItemDetailJson
    {
        public int Qty { get; set; }
        public string Sku { get; set; }
    }
}
