/*
 * Serial generation request: item, unit and warehouse ids, the serial count, a printer id and an
 * auto-receive flag.
 */
namespace JsonDataClass.HHT
{
    public class JsonSerialGeneratePosting
    {
        public bool IsAutoReceived { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public int PrinterId { get; set; }
        public int SerialCount { get; set; }
        public int WarehouseId { get; set; }
    }
}
