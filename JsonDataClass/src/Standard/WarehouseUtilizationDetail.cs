/*
 * Pairs current totals with capacity totals for pallets, serials and volume. TotalPallet and
 * TotalSerial are ints, and every other total is a decimal.
 */
namespace JsonDataClass.Standard
{
    public class WarehouseUtilizationDetail
    {
        public decimal TotalMaxPalletQty { get; set; }
        public decimal TotalMaxSerialQty { get; set; }
        public decimal TotalMaxVolume { get; set; }
        public int TotalPallet { get; set; }
        public decimal TotalQty { get; set; }
        public int TotalSerial { get; set; }
        public decimal TotalVolume { get; set; }
    }
}
