/*
 * Declares no members, so an instance carries no data at all.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanGetCustomerInvoicesBody
    {
    }
}
