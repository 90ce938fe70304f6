/*
 * One pairing of a brand id with a warehouse id.
 */
namespace JsonDataClass.HHT
{
    public class JsonWarehouseBrandMap
    {
        public int BrandId { get; set; }
        public int WarehouseId { get; set; }
    }
}
