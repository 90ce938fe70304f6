namespace JsonDataClass
{
    public class JsonIncomingPickingDetailExt
    {
        public string PickingDetailExts { get; set; }
    }
}
