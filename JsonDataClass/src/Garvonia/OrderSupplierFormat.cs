/*
 * Supplier reference with a numeric id, a code and a name.
 */
namespace JsonDataClass.Garvonia
{
    public class OrderSupplierFormat
    {
        public string code { get; set; }
        public long id { get; set; }
        public string name { get; set; }
    }
}
