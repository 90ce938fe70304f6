/*
 * Response wrapper with Success, Message and a Stations list of RfidStation.
 */
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class RfidStationResp
    {
        public string Message { get; set; }
        public List<RfidStation> Stations { get; set; }
        public bool Success { get; set; }
    }
}
