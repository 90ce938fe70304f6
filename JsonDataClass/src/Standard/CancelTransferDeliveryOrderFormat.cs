/*
 * Names the transfer delivery order by DeliveryRefNo only.
 */
namespace JsonDataClass.Standard
{
    public class CancelTransferDeliveryOrderFormat
    {
        public string DeliveryRefNo { get; set; }
    }
}
