namespace JsonDataClass
{
    public class JsonIncomingRegionExt
    {
        public string RegionExts { get; set; }
    }
}
