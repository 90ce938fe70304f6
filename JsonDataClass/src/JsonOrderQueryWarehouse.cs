namespace JsonDataClass
{
    public class JsonOrderQueryWarehouse
    {
        public string Code { get; set; }
        public int WarehouseId { get; set; }

        /// <summary>
        /// Callers also hand this object where a warehouse code is expected; it then stands for
        /// its Code.
        /// </summary>
        public static implicit operator string(JsonOrderQueryWarehouse value)
        {
            return value == null ? null : value.Code;
        }
    }
}
