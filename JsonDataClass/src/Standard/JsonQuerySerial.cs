/*
 * Wraps a list of JsonQuerySerialListing identifiers, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonQuerySerial
    {
        public List<JsonQuerySerialListing> listing { get; set; }
    }
}
