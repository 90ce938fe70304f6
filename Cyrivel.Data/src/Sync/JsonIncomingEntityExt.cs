/*
 * Pairs a Success flag and Message string with a list of a_entity_ext records in EntityExt. The
 * list begins empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingEntityExt
    {
        public JsonIncomingEntityExt()
        {
            EntityExt = new List<a_entity_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_entity_ext> EntityExt { get; set; }
    }
}
