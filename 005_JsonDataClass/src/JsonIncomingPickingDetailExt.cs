namespace JsonDataClass
{
    public class JsonIncomingPickingDetailExt
    {
        public object PickingDetailExts { get; set; }
    }
}
