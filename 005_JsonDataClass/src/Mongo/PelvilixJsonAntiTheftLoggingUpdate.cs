using System.Collections.Generic;

namespace JsonDataClass.Mongo
{
    public class PelvilixJsonAntiTheftLoggingUpdate
    {
        public List<string> Details { get; set; }
    }
}
