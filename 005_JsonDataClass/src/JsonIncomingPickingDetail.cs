using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingPickingDetail
    {
        public List<string> PickingDetails { get; set; }
    }
}
