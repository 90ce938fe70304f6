using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs a Success flag and Message with a RegionViewFormat list that starts empty rather than
    /// null.
    /// </summary>
    public class JsonRegionListing
    {
        public string Message { get; set; }
        public List<RegionViewFormat> RegionListing { get; set; } = new List<RegionViewFormat>();
        public bool Success { get; set; }
    }
}
