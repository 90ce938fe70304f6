/*
 * Coordinates of a geocoding result, as double latitude and longitude.
 */
namespace JsonDataClass.DSR
{
    public class GoogleAPIResponseResultGeometryLocationJson
    {
        public double Lat { get; set; }
        public double Lng { get; set; }
    }
}
