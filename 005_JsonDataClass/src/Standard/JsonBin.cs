using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonBin
    {
        public List<BinFormat> Bin { get; set; }
        public int BinId { get; set; }
        public List<JsonDataClass.HHT.JsonOrderSerial> ExistingPalletSerialDetails { get; set; }
    }
}
