/*
 * Carries a vehicle number, its previous number and a status, along with lists of delivery order
 * references and EPC tags.
 */
using System.Collections.Generic;

namespace JsonDataClass.APS
{
    public class ApsRegisterVehicleJson
    {
        public List<string> DORefNo { get; set; }
        public string OldVehicleNo { get; set; }
        public string Status { get; set; }
        public List<string> TagEPC { get; set; }
        public string VehicleNo { get; set; }
    }
}
