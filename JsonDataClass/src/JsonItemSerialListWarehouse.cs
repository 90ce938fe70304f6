namespace JsonDataClass
{
    public class JsonItemSerialListWarehouse
    {
        public string Code { get; set; }
        public int? CompanyId { get; set; }
        public long Id { get; set; }
        public string WarehouseCode { get; set; }
        public int WarehouseId { get; set; }

        /// <summary>
        /// Callers also hand this object where a warehouse code is expected; it then stands for
        /// its Code.
        /// </summary>
        public static implicit operator string(JsonItemSerialListWarehouse value)
        {
            return value == null ? null : value.Code;
        }
    }
}
