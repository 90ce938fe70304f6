/*
 * Wraps a list of UnpickSerialFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingUnpickSerial
    {
        public List<UnpickSerialFormat> UnpickSerial { get; set; }
    }
}
