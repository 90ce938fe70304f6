/*
 * Warehouse wrapper that holds only a name.
 */
namespace JsonDataClass.Garvonia
{
    public class OrderWarehouseFormat
    {
        public string name { get; set; }
    }
}
