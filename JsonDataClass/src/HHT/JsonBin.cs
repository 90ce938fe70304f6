/*
 * One bin with its id, code and type, its zone and warehouse, volume, weight and pallet limits as
 * decimals, and a colour string. It also holds nested BinFormat entries and the existing pallet
 * serials.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonBin
    {
        /// <summary>
        /// Nested bin entries from JsonDataClass.Standard, null until assigned.
        /// </summary>
        public List<JsonDataClass.Standard.BinFormat> Bin { get; set; }
        public int BinId { get; set; }
        public string Code { get; set; }
        public string ZoneCode { get; set; }
        /// <summary>
        /// Null until assigned, because neither list in this class is created up front.
        /// </summary>
        public List<JsonOrderSerial> ExistingPalletSerialDetails { get; set; }
        public int BinTypeId { get; set; }
        public string BinTypeCode { get; set; }
        public int ZoneId { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseCode { get; set; }
        public decimal CurrentVolume { get; set; }
        public decimal MaxVolume { get; set; }
        public decimal CurrentWeight { get; set; }
        public decimal MaxWeight { get; set; }
        public decimal MaxPalletQty { get; set; }
        public string BackGroundColor { get; set; }
    }
}
