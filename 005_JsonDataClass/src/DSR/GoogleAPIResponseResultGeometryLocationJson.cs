namespace JsonDataClass.DSR
{
    public class GoogleAPIResponseResultGeometryLocationJson
    {
        public string Lat { get; set; }
        public string Lng { get; set; }
    }
}
