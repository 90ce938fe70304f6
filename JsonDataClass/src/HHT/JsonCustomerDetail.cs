/*
 * One customer with a numeric id, a code, a description and the first address line.
 */
namespace JsonDataClass.HHT
{
    public class JsonCustomerDetail
    {
        public int CustomerId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string AddressLine1 { get; set; }
    }
}
