/*
 * Wraps a list of received serial entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemSerialListReceivedDetail
    {
        public List<JsonItemSerialListReceivedDetailItemSerial> ItemSerialList { get; set; }
    }
}
