using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanPostSerialBody
    {
        public List<JsonOceanPostSerialListingBody> Listing { get; set; }
    }
}
