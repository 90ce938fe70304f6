/*
 * One customer entry: account number, company name and group.
 */
namespace JsonDataClass
{
    public class JsonCustomerListCustomer
    {
        public string AccNo { get; set; }
        public string CompanyName { get; set; }
        public string Group { get; set; }
    }
}
