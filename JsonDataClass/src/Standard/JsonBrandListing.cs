/*
 * Pairs a Success flag and Message with a BrandViewFormat list that starts empty rather than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonBrandListing
    {
        public List<BrandViewFormat> BrandListing { get; set; } = new List<BrandViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
