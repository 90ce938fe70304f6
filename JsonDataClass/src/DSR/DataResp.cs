/*
 * One inventory row, giving the stock count for a SKU at a store.
 */
namespace JsonDataClass.DSR
{
    public class DataResp
    {
        public int inventory { get; set; }
        public string skuCode { get; set; }
        public string storeCode { get; set; }
    }
}
