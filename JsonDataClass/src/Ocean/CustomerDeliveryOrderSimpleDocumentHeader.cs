/*
 * Dates are plain strings here, not DateTime, so their format is whatever the caller supplies; the
 * customer id is long and all money totals are int.
 */
namespace JsonDataClass.Ocean
{
    public class CustomerDeliveryOrderSimpleDocumentHeader
    {
        public string AcCusDeliveryOrderMID { get; set; }
        public long AcCustomerID { get; set; }
        public string AcLocationID { get; set; }
        public string DeliveryDate { get; set; }
        public int DocumentCentBalance { get; set; }
        public string DocumentDate { get; set; }
        public int DocumentFinalAmount { get; set; }
        public int DocumentNetAmount { get; set; }
    }
}
