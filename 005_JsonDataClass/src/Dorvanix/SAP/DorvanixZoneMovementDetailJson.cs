using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixZoneMovementDetailJson
    {
        public List<DorvanixZoneMovementDetailMovementDetailJson> MovementDetails { get; set; }
    }
}
