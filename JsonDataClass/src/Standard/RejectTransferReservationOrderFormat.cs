/*
 * Carries the reference number of the order being rejected and the rejection remark.
 */
namespace JsonDataClass.Standard
{
    public class RejectTransferReservationOrderFormat
    {
        public string RefNo { get; set; }
        public string RejectRemark { get; set; }
    }
}
