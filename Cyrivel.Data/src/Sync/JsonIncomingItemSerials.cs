/*
 * Holds a Success flag, a Message string and a list of a_item_serial records. ItemSerials is set
 * to an empty list at construction rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemSerials
    {
        public JsonIncomingItemSerials()
        {
            ItemSerials = new List<a_item_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_serial> ItemSerials { get; set; }
    }
}
