/*
 * Wraps a list of a_region rows with a Success flag and a Message, creating the list empty so it
 * starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingRegion
    {
        public JsonIncomingRegion()
        {
            Regions = new List<a_region>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_region> Regions { get; set; }
    }
}
