/*
 * Reply bundling all item master and unit of measure records with a message and success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonAllItemInfoResponse
    {
        public List<JsonItemMaster> ItemMasters { get; set; }
        public List<JsonUom> ItemUoms { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
