/*
 * Like the delivery-order container, both the detail list and the header start non-null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class CustomerInvoice
    {
        public List<AcCusInvoiceD> DocumentDetails { get; set; } = new List<AcCusInvoiceD>();
        public CustomerInvoiceDocumentHeader DocumentHeader { get; set; } = new CustomerInvoiceDocumentHeader();
    }
}
