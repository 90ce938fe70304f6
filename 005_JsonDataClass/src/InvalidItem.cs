using System;

namespace JsonDataClass
{
    public class InvalidItem
    {
        public string Description { get; set; }
        public int Qty { get; set; }
        public DateTime ScannedDate { get; set; }
        public string SKU { get; set; }
    }
}
