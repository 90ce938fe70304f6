/*
 * One geocoding result in which only Geometry is kept and other reply fields are not mapped.
 */
namespace JsonDataClass.DSR
{
    public class GoogleAPIResponseResultJson
    {
        public GoogleAPIResponseResultGeometryJson Geometry { get; set; }
    }
}
