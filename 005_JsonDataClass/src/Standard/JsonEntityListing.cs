using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonEntityListing
    {
        public List<string> EntityListing { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
