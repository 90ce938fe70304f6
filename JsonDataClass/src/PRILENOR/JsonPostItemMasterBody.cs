/*
 * Batch of item master entries under ItemMasters, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostItemMasterBody
    {
        public List<JsonPostItemMasterItemMasterBody> ItemMasters { get; set; }
    }
}
