/*
 * Pairs an item master list with a raw ResponseString.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonModel
    {
        public List<JsonItemMasterObj> ItemMaster { get; set; }
        public string ResponseString { get; set; }
    }
}
