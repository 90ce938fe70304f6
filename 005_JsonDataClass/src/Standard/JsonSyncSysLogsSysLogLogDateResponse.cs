using System;

namespace JsonDataClass.Standard
{
    public class JsonSyncSysLogsSysLogLogDateResponse
    {
        public DateTime UtcDateTime { get; set; }
    }
}
