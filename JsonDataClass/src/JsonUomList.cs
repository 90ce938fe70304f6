/*
 * Wraps the UomLists list, which is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonUomList
    {
        public List<JsonUomListUomList> UomLists { get; set; }
    }
}
