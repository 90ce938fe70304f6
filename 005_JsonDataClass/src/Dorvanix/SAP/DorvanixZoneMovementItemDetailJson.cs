namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixZoneMovementItemDetailJson
    {
        public decimal Qty { get; set; }
        public string Sku { get; set; }
    }
}
