/*
 * Pairs Success and Message with a list of a_item_brand_ext records in BrandExts. The constructor
 * creates that list empty rather than leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemBrandExt
    {
        public JsonIncomingItemBrandExt()
        {
            BrandExts = new List<a_item_brand_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_brand_ext> BrandExts { get; set; }
    }
}
