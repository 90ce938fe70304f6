/*
 * Settings for one antenna: number, name, bin and enable flag, an integer Mode, Power and RSSI as
 * decimals, and SeenCount and TagHoldSecond as integers.
 */
namespace JsonDataClass.Rfid
{
    public class AntConfig
    {
        public string AntName { get; set; }
        public int AntNo { get; set; }
        public string BinCode { get; set; }
        public bool Enable { get; set; }
        public int Mode { get; set; }
        public decimal Power { get; set; }
        public decimal RSSI { get; set; }
        public int SeenCount { get; set; }
        public int TagHoldSecond { get; set; }
    }
}
