using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of JsonSyncSysLogsSysLogResponse entries, null until assigned.
    /// </summary>
    public class JsonSyncSysLogsResponse
    {
        public List<JsonSyncSysLogsSysLogResponse> SysLogs { get; set; }
    }
}
