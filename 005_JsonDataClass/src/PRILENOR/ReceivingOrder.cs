using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class ReceivingOrder
    {
        public int CollectionID { get; set; }
        public List<string> Details { get; set; }
        public string RefNo { get; set; }
    }
}
