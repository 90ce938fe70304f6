using JsonDataClass;
using System;
using System.Collections.Generic;

namespace Cyrivel.Core.V2.Models
{
    /// <summary>
    /// The kind of change an order history entry records.
    /// </summary>
    public enum WSType
    {
        Delete
    }

    /// <summary>
    /// One change of an order's lines for the order history: the warehouse and company it was made
    /// in, its kind, the order kind, the lines with the values they had before the change, and who
    /// made it when.
    /// </summary>
    public class CUSTransactionModel
    {
        public long WarehouseId { get; set; }
        public string WarehouseCode { get; set; }
        public int CompanyId { get; set; }
        public WSType TransactionType { get; set; }
        public OrderType TransactionOrderType { get; set; }
        public List<OrderTransactionModel> TransactionList { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
