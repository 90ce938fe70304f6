/*
 * Names a destination sub-warehouse by its code, plus its warehouse's code and id.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListDestinationSubWarehouse
    {
        public string Code { get; set; }
        public string WarehouseCode { get; set; }
        public int WarehouseId { get; set; }
    }
}
