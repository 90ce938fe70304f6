using System.Collections.Generic;

namespace JsonDataClass.DSR
{
    public class GoogleAPIResponseJson
    {
        public List<GoogleAPIResponseResultJson> Results { get; set; }
        public string Status { get; set; }
    }
}
