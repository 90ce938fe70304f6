/*
 * Top of the zone tree: a zone in a warehouse holding bin groups and pallet groups, each with its
 * serial rows.
 */
using System.Collections.Generic;

namespace JsonDataClass.Request
{
    public class ZoneProjection
    {
        public string ZoneCode { get; set; }
        public string WarehouseCode { get; set; }
        public List<ZoneBinProjection> Zone_Bin { get; set; }
        public List<ZonePalletProjection> Zone_Pallet { get; set; }
    }
}
