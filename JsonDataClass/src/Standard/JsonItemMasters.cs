/*
 * Wraps a list of ItemMasterFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonItemMasters
    {
        public List<ItemMasterFormat> ItemMasters { get; set; }
    }
}
