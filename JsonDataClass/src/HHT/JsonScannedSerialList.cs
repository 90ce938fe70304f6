/*
 * Scanned serials grouped with their warehouse, which is given as a string rather than an id.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonScannedSerialList
    {
        public List<JsonScannedSerial> ScannedSerialList { get; set; }
        public string Warehouse { get; set; }
    }
}
