/*
 * Holds a Success flag, a Message text and a list of a_entity_group records in EntityGroup. The
 * constructor creates it empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingEntityGroup
    {
        public JsonIncomingEntityGroup()
        {
            EntityGroup = new List<a_entity_group>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_entity_group> EntityGroup { get; set; }
    }
}
