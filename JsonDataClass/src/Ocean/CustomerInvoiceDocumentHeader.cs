/*
 * Invoice header matching the delivery-order header without DeliveryDate and with DocumentRemark;
 * DocumentDate is a string and all totals are int.
 */
namespace JsonDataClass.Ocean
{
    public class CustomerInvoiceDocumentHeader
    {
        public string AcCusInvoiceMID { get; set; }
        public long AcCustomerID { get; set; }
        public string AcLocationID { get; set; }
        public int DocumentCentBalance { get; set; }
        public string DocumentDate { get; set; }
        public int DocumentFinalAmount { get; set; }
        public int DocumentNetAmount { get; set; }
        public string DocumentRemark { get; set; }
    }
}
