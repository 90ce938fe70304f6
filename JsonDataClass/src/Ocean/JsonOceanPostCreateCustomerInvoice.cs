/*
 * Wrapper nesting a CustomerInvoice under a property of the same name.
 */
namespace JsonDataClass.Ocean
{
    public class JsonOceanPostCreateCustomerInvoice
    {
        public CustomerInvoice CustomerInvoice { get; set; }
    }
}
