/*
 * Groups transaction records under a Created string; the Transactions list starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Sync
{
    public class JsonSyncTransaction
    {
        public string Created { get; set; }
        public List<JsonSyncTransactionTransaction> Transactions { get; set; }
    }
}
