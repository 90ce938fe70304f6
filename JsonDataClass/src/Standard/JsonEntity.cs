/*
 * Wraps a list of EntityFormat entries; the list is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonEntity
    {
        public List<EntityFormat> Entities { get; set; }
    }
}
