namespace JsonDataClass.Dorvanix.V2
{
    public class JsonCrossWarehouseAdjustDetailSerialIdPosting
    {
        public string GetRange { get; set; }
    }
}
