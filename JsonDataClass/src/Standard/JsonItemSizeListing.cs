/*
 * Pairs a Success flag and Message with an ItemSizeViewFormat list that starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonItemSizeListing
    {
        public List<ItemSizeViewFormat> ItemSizeListing { get; set; } = new List<ItemSizeViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
