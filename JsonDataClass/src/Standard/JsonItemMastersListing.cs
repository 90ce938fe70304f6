/*
 * Pairs a Success flag and Message with an ItemMastersViewFormat list that starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonItemMastersListing
    {
        public List<ItemMastersViewFormat> ItemMasterListing { get; set; } = new List<ItemMastersViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
