/*
 * Wraps a list of SerialProjection rows; ZoneProjection.Zone_Bin holds these.
 */
using System.Collections.Generic;

namespace JsonDataClass.Request
{
    public class ZoneBinProjection
    {
        public List<SerialProjection> Zone_Bin_Serial { get; set; }
    }
}
