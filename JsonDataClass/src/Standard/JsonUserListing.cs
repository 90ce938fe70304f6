using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs Success and Message with a UserViewFormat list named Listing, which starts empty.
    /// </summary>
    public class JsonUserListing
    {
        public List<UserViewFormat> Listing { get; set; } = new List<UserViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
