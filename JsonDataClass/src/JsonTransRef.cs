/*
 * Holds a list of reference strings, which is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonTransRef
    {
        public List<string> ReferenceList { get; set; }
    }
}
