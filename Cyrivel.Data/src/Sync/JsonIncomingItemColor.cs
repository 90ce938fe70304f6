/*
 * Holds a Success flag, a Message string and a list of a_item_color records in Colors. The list
 * starts empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemColor
    {
        public JsonIncomingItemColor()
        {
            Colors = new List<a_item_color>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_color> Colors { get; set; }
    }
}
