namespace JsonDataClass
{
    public class JsonIncomingRegionExt
    {
        public object RegionExts { get; set; }
    }
}
