namespace JsonDataClass
{
    public class JsonIncomingPickingExt
    {
        public object PickingExts { get; set; }
    }
}
