/*
 * Wraps a list of EntityGroupsFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonEntityGroups
    {
        public List<EntityGroupsFormat> EntityGroups { get; set; }
    }
}
