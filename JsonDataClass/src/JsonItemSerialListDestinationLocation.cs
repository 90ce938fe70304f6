namespace JsonDataClass
{
    public class JsonItemSerialListDestinationLocation
    {
        public string Code { get; set; }
        public bool IsVSFA { get; set; }
        public int WarehouseId { get; set; }

        /// <summary>
        /// Callers also hand this object where a warehouse code is expected; it then stands for
        /// its Code.
        /// </summary>
        public static implicit operator string(JsonItemSerialListDestinationLocation value)
        {
            return value == null ? null : value.Code;
        }
    }
}
