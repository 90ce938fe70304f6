/*
 * Wraps a Success flag, a Message string and a list of a_entity_group_ext records in
 * EntityGroupExt. The constructor starts that list empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingEntityGroupExt
    {
        public JsonIncomingEntityGroupExt()
        {
            EntityGroupExt = new List<a_entity_group_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_entity_group_ext> EntityGroupExt { get; set; }
    }
}
