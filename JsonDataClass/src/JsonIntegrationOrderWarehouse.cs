namespace JsonDataClass
{
    public class JsonIntegrationOrderWarehouse
    {
        public string Code { get; set; }

        /// <summary>
        /// Callers also hand this object where a warehouse code is expected; it then stands for
        /// its Code.
        /// </summary>
        public static implicit operator string(JsonIntegrationOrderWarehouse value)
        {
            return value == null ? null : value.Code;
        }
    }
}
