/*
 * One serial's placement: IsPallet and IsMix flags, a decimal Qty, a Packages count, and item,
 * zone, bin, container and pallet references.
 */
namespace JsonDataClass.Request
{
    public class SerialProjection
    {
        public bool IsPallet { get; set; }
        public bool IsMix { get; set; }
        public string SerialNo { get; set; }
        public decimal Qty { get; set; }
        public int Packages { get; set; }
        public string ItemCode { get; set; }
        public string ZoneCode { get; set; }
        public string BinCode { get; set; }
        public string ContainerRefNo { get; set; }
        public string PalletNo { get; set; }
    }
}
