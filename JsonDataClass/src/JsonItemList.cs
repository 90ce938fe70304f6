/*
 * Wrapper holding item list entries under ItemLists.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemList
    {
        public List<JsonItemListItemList> ItemLists { get; set; }
    }
}
