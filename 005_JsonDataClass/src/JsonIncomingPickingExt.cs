namespace JsonDataClass
{
    public class JsonIncomingPickingExt
    {
        public string PickingExts { get; set; }
    }
}
