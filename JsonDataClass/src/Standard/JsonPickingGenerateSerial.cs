/*
 * Wraps a list of GenerateSerialFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingGenerateSerial
    {
        public List<GenerateSerialFormat> GenerateSerial { get; set; }
    }
}
