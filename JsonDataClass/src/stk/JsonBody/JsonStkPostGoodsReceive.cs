/*
 * Goods receipt made of ReceivedItem lines plus text fields. ReceiveDate and ReceivingDate are
 * separate strings, and Id is a nullable long that can stay unset.
 */
using System.Collections.Generic;

namespace JsonDataClass.stk.JsonBody
{
    public class JsonStkPostGoodsReceive
    {
        public long? Id { get; set; }
        public string InvoiceNo { get; set; }
        public string Outlet { get; set; }
        public string ReceiveDate { get; set; }
        public List<ReceivedItem> ReceivedItems { get; set; }
        public string ReceivedStatus { get; set; }
        public string ReceiveType { get; set; }
        public string ReceivingDate { get; set; }
        public string Remark { get; set; }
    }
}
