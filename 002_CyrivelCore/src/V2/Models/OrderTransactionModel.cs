using JsonDataClass;
using System.Collections.Generic;

namespace Cyrivel.Core.V2.Models
{
    public class OrderTransactionModel
    {
        /// <summary>
        /// TransactionDetail starts empty, so an order with no detail changes still iterates
        /// safely.
        /// </summary>
        public OrderTransactionModel()
        {
            TransactionDetail = new List<OrderTransactionDetailModel>();
        }
        public long? TransactionId { get; set; }
        public JsonDataClass.OrderType OrderType { get; set; }
        public List<OrderTransactionDetailModel> TransactionDetail { get; set; }
    }

    public class OrderTransactionDetailModel
    {
        public long? DetailId { get; set; }
        /// <summary>
        /// Old and new values are kept as JSON strings, so a detail's change can be compared before
        /// and after.
        /// </summary>
        public string JsonOldValue { get; set; }
        public string JsonNewValue { get; set; }
        public bool IsEdited { get; set; }
    }
}
