/*
 * Pairs a Success flag and Message with Serials, an InventorySerialViewFormat list that starts
 * empty rather than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonInventorySerialListing
    {
        public string Message { get; set; }
        public List<InventorySerialViewFormat> Serials { get; set; } = new List<InventorySerialViewFormat>();
        public bool Success { get; set; }
    }
}
