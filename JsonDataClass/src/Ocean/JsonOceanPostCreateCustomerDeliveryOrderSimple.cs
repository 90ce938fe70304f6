/*
 * Wrapper nesting a CustomerDeliveryOrderSimple under the CustomerDeliveryOrder name.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateCustomerDeliveryOrderSimple
    {
        public CustomerDeliveryOrderSimple CustomerDeliveryOrder { get; set; }
    }
}
