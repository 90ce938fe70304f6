/*
 * Holds a Success flag, a Message text and a list of a_picking records. The constructor gives
 * Pickings an empty list, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPicking
    {
        public JsonIncomingPicking()
        {
            Pickings = new List<a_picking>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_picking> Pickings { get; set; }
    }
}
