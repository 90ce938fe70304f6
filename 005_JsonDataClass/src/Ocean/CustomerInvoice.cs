using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class CustomerInvoice
    {
        public List<AcCusInvoiceD> DocumentDetails { get; set; }
        public CustomerInvoiceDocumentHeader DocumentHeader { get; set; }
    }
}
