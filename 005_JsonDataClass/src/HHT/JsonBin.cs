using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonBin
    {
        public List<JsonDataClass.Standard.BinFormat> Bin { get; set; }
        public int BinId { get; set; }
        public string Code { get; set; }
        public string ZoneCode { get; set; }
        public List<JsonOrderSerial> ExistingPalletSerialDetails { get; set; }
    }
}
