/*
 * One transfer line with its SKU, unit and integer quantity.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixInventoryContainerTransferDetailJson
    {
        public int Qty { get; set; }
        public string Sku { get; set; }
        public string UOM { get; set; }
    }
}
