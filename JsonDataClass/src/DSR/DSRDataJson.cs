/*
 * Inventory query for DSR, giving a query type, SKU codes in one string, and store and user info.
 */
namespace JsonDataClass.DSR
{
    public class DSRDataJson
    {
        public int queryType { get; set; }
        public string skuCodes { get; set; }
        public DSRDataStoreInfoJson StoreInfo { get; set; }
        public DSRDataUserInfoJson UserInfo { get; set; }
    }
}
