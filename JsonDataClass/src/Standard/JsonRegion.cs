using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of RegionFormat entries; the list is null until assigned.
    /// </summary>
    public class JsonRegion
    {
        public List<RegionFormat> Regions { get; set; }
    }
}
