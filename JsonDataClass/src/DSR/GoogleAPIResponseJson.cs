/*
 * Top level of a Google geocoding reply, holding a Results array and a Status string.
 */
namespace JsonDataClass.DSR
{
    public class GoogleAPIResponseJson
    {
        public GoogleAPIResponseResultJson[] Results { get; set; }
        public string Status { get; set; }
    }
}
