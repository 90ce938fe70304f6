/*
 * Geometry of one geocoding result, reduced to its Location.
 */
namespace JsonDataClass.DSR
{
    public class GoogleAPIResponseResultGeometryJson
    {
        public GoogleAPIResponseResultGeometryLocationJson Location { get; set; }
    }
}
