/*
 * OrderFulfilment summarises an order with a reference, customer, remark, and creation and
 * fulfilment user and time strings; OrderFulfilmentDetail is one line with SKU, description, unit,
 * and ordered Qty and FulfilledQty as ints.
 */
namespace Cyrivel.Data.Models
{
    public class OrderFulfilment
    {
        public long OrderId { get; set; }
        public string RefNo { get; set; }
        public string Customer { get; set; }
        public string Remark { get; set; }
        public string CreatedTimestamp { get; set; }
        public string CreatedUser { get; set; }
        public string FulfilledTimestamp { get; set; }
        public string FulfilledUser { get; set; }
    }

    public class OrderFulfilmentDetail
    {
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public int Qty { get; set; }
        public int FulfilledQty { get; set; }


    }
}
