using System;
using System.Collections.Generic;

namespace JsonDataClass.stk.JsonBody
{
    public class JsonStkPostGoodsReceive
    {
        public long Id { get; set; }
        public string InvoiceNo { get; set; }
        public string Outlet { get; set; }
        public DateTime ReceiveDate { get; set; }
        public List<string> ReceivedItems { get; set; }
        public string ReceivedStatus { get; set; }
        public string ReceiveType { get; set; }
        public DateTime ReceivingDate { get; set; }
        public string Remark { get; set; }
    }
}
