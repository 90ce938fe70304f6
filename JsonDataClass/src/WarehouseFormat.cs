/*
 * Warehouse description that mixes PascalCase properties with snake_case ones such as
 * warehouse_code. All of its values are plain strings.
 */
namespace JsonDataClass
{
    public class WarehouseFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public string Entity { get; set; }
        public string Region { get; set; }
        public string subsidiary_code { get; set; }
        public string warehouse_code { get; set; }
        public string warehouse_desc { get; set; }
    }
}
