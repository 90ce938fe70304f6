/*
 * Online flag of a reader by ReaderId, with per-antenna status; Antennas is null unless assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class RfidReaderStatus
    {
        public List<RfidAntennaStatus> Antennas { get; set; }
        public bool IsOnline { get; set; }
        public int ReaderId { get; set; }
    }
}
