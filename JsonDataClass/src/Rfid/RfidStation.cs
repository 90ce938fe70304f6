/*
 * A station that groups RFIDReadersConfig readers under an id, name, site and operation, with an
 * active flag, description and remarks.
 */
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class RfidStation
    {
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public string Operation { get; set; }
        public List<RFIDReadersConfig> ReaderList { get; set; }
        public string Remarks { get; set; }
        public string Site { get; set; }
        public int StationId { get; set; }
        public string StationName { get; set; }
    }
}
