/*
 * Item location reply with one Location or a Locations list that starts empty, virtual zone names,
 * an attempt count, a message and a success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemLocationResponse
    {
        public int Attempts { get; set; }
        public JsonLocation Location { get; set; }
        public List<JsonLocation> Locations { get; set; } = new List<JsonLocation>();
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<string> VirtualZones { get; set; }
    }
}
