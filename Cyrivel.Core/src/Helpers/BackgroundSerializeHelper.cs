using System.Collections.Generic;
using System.Linq;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Finishes, after a job has answered, the order history whose old values the job captured
    /// before it changed the lines.
    /// </summary>
    public static class BackgroundSerializeHelper
    {
        /// <summary>
        /// Reads each captured line again, serializes it as the line's new value (the same way the
        /// old value was serialized), marks the line edited when the two differ, and writes the
        /// history headers and lines (a_order_tran, a_order_tran_detail). The connection is opened
        /// here, so it takes part in the caller's ambient transaction scope. The history gets no
        /// user (0), since none is passed. Only discrepancy orders are read; a transaction of
        /// another order type is not written.
        /// </summary>
        public static void SerializeOrderTransaction(List<OrderTransactionModel> orderTransaction)
        {
            var readable = orderTransaction.Where(x => x.OrderType == OrderType.Discrepancy).ToList();
            if (readable.Count == 0)
            {
                return;
            }

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                connection.Open();
                var detailIds = readable.SelectMany(x => x.TransactionDetail).Where(x => x.DetailId.HasValue).Select(x => x.DetailId.Value).ToList();
                var currentValues = connection.Query<a_discrepancy_detail>("select * from a_discrepancy_detail where DiscrepancyDetailId in @Ids", new { Ids = detailIds })
                    .ToDictionary(x => (long)x.DiscrepancyDetailId, x => JsonConvert.SerializeObject(x));

                foreach (var detail in readable.SelectMany(x => x.TransactionDetail))
                {
                    if (detail.DetailId.HasValue && currentValues.TryGetValue(detail.DetailId.Value, out string json))
                    {
                        detail.JsonNewValue = json;
                        detail.IsEdited = detail.JsonOldValue != detail.JsonNewValue;
                    }
                }

                Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionWithConnAsync(readable, 0, null, null, 0, OperationType.TransactionUpdate, connection).GetAwaiter().GetResult();
            }
        }
    }
}
