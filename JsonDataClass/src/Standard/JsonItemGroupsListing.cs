/*
 * Pairs a Success flag and Message with an ItemGroupsViewFormat list that starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonItemGroupsListing
    {
        public List<ItemGroupsViewFormat> ItemGroupListing { get; set; } = new List<ItemGroupsViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
