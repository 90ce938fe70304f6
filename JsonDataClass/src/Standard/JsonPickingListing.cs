/*
 * Pairs a Success flag and Message with a PickingViewFormat list that starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPickingListing
    {
        public string Message { get; set; }
        public List<PickingViewFormat> PickingListing { get; set; } = new List<PickingViewFormat>();
        public bool Success { get; set; }
    }
}
