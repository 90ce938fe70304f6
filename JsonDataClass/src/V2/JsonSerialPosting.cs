/*
 * Carries a list of serial postings; the list starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonSerialPosting
    {
        public List<JsonSerialSerialPosting> Serials { get; set; }
    }
}
