/*
 * Names a sub-warehouse by its code, its warehouse code and its warehouse id.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListSubWarehouse
    {
        public string Code { get; set; }
        public string WarehouseCode { get; set; }
        public int WarehouseId { get; set; }
    }
}
