/*
 * Carries a Success flag, a Message text and a list of a_item_brand records in Brands. The list
 * starts empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemBrand
    {
        public JsonIncomingItemBrand()
        {
            Brands = new List<a_item_brand>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_brand> Brands { get; set; }
    }
}
