using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingContainerDetail
    {
        public List<string> ContainerDetails { get; set; }
    }
}
