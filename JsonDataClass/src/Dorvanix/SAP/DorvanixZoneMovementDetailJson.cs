/*
 * Holds zone movements in MovementDetails, which starts as an empty list rather than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixZoneMovementDetailJson
    {
        public List<DorvanixZoneMovementJson> MovementDetails { get; set; } = new List<DorvanixZoneMovementJson>();
    }
}
