/*
 * One movement of SKU quantities from FromZone to ToZone at an operating site. Details starts as
 * an empty list.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixZoneMovementJson
    {
        public List<DorvanixZoneMovementItemDetailJson> Details { get; set; } = new List<DorvanixZoneMovementItemDetailJson>();
        public string FromZone { get; set; }
        public string OperatingSite { get; set; }
        public string ToZone { get; set; }
    }
}
