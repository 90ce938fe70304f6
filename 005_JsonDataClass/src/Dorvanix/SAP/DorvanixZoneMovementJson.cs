using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixZoneMovementJson
    {
        public List<DorvanixZoneMovementItemDetailJson> Details { get; set; }
        public string FromZone { get; set; }
        public string OperatingSite { get; set; }
        public string ToZone { get; set; }
    }
}
