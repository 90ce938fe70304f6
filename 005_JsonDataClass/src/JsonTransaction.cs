namespace JsonDataClass
{
    public class JsonTransaction
    {
        public int CompanyId { get; set; }
        public string HostAddress { get; set; }
        public string ItemMaster { get; set; }
        public string JsonString { get; set; }
        public string OrderNo { get; set; }
        public string TransType { get; set; }
        public JsonTransactionUserMaster UserMaster { get; set; }
        public int WarehouseId { get; set; }
    }
}
