/*
 * Reply holding a list of item master records with a message and success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemMastersResponse
    {
        public List<JsonItemMaster> Items { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
