/*
 * Pairs a Success flag and Message with an EntityViewFormat list that starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonEntityListing
    {
        public List<EntityViewFormat> EntityListing { get; set; } = new List<EntityViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
