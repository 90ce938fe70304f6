using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of ZoneFormat entries; the list is null until assigned.
    /// </summary>
    public class JsonZone
    {
        public List<ZoneFormat> Zones { get; set; }
    }
}
