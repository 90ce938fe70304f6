/*
 * Holds only a RefNo that identifies the order.
 */
namespace JsonDataClass.Standard
{
    public class ApproveTransferReservationOrderFormat
    {
        public string RefNo { get; set; }
    }
}
