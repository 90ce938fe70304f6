/*
 * Batch of warehouse messages for a bulk request, and MessageList starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP.Functions.ASN
{
    public class BulkWarehouseJson
    {
        public List<BulkWarehouseMessageJson> MessageList { get; set; }
    }
}
