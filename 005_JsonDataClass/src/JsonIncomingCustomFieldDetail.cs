using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingCustomFieldDetail
    {
        public List<string> CustomFieldDetails { get; set; }
    }
}
