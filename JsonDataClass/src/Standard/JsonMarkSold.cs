/*
 * Wraps a SerialUpdateFormat list named Listing, which starts empty, not null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonMarkSold
    {
        public List<SerialUpdateFormat> Listing { get; set; } = new List<SerialUpdateFormat>();
    }
}
