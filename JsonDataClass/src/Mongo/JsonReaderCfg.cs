/*
 * Configures a reader model with a double BufferTime and a warehouse code.
 */
namespace JsonDataClass.Mongo
{
    public class JsonReaderCfg
    {
        public string Model { get; set; }
        public double BufferTime { get; set; }
        public string WarehouseCode { get; set; }
    }
}
