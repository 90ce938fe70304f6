/*
 * Empty class; it declares no members and so carries no data.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateCustomerDeliveryOrderSimpleResponse
    {
    }
}
