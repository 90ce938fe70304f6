/*
 * Wraps a list of ItemGroupFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonItemGroup
    {
        public List<ItemGroupFormat> ItemGroups { get; set; }
    }
}
