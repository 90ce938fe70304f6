/*
 * Names the delivery order by DeliveryRefNo only.
 */
namespace JsonDataClass.Standard
{
    public class CancelDeliveryOrderFormat
    {
        public string DeliveryRefNo { get; set; }
    }
}
