using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonUser
    {
        public List<string> Users { get; set; }
    }
}
