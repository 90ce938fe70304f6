/*
 * Asks for locations, giving the IsWarehouse flag and a warehouse's id and brands.
 */
namespace JsonDataClass
{
    public class JsonLocationRequest
    {
        public bool IsWarehouse { get; set; }
        public JsonLocationRequestWarehouse Warehouse { get; set; }
    }
}
