/*
 * Pairs a Success flag and Message with an EntityGroupsViewFormat list that starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonEntityGroupListing
    {
        public List<EntityGroupsViewFormat> EntityGroupsListing { get; set; } = new List<EntityGroupsViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
