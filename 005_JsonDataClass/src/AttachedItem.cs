namespace JsonDataClass
{
    public class AttachedItem
    {
        public string PalletSerial { get; set; }
        public string Serial { get; set; }
    }
}
