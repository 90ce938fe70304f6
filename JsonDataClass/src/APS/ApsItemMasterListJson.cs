/*
 * Wraps a batch of item master entries in a Details list, which is null until set.
 */
using System.Collections.Generic;

namespace JsonDataClass.APS
{
    public class ApsItemMasterListJson
    {
        public List<ApsItemMasterListDetailJson> Details { get; set; }
    }
}
