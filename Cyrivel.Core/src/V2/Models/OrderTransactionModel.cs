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
        /// <summary>The document number of the order, for history lines.</summary>
        public string DocumentNo { get; set; }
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
        /// <summary>
        /// A history line names its new value NewValue (the same value as JsonNewValue) and
        /// carries who made it, when, from where, for which company, and its transaction type,
        /// action and action type (Single, Mix, Sum, Pallet-Single, Pallet-Mix, Container-Single).
        /// </summary>
        public string NewValue { get { return JsonNewValue; } set { JsonNewValue = value; } }
        public System.DateTime? CreatedDate { get; set; }
        public int? CreatedBy { get; set; }
        public string CreatedName { get; set; }
        public int? CompanyId { get; set; }
        public string IPAddress { get; set; }
        public int? TransactionTypeId { get; set; }
        public int? TransactionActionId { get; set; }
        public string ActionType { get; set; }
    }
}
