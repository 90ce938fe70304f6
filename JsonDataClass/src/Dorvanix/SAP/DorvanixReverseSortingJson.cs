/*
 * One reverse sorting entry with its container, SKU, integer quantity and wave number.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixReverseSortingJson
    {
        public string ContainerId { get; set; }
        public int Qty { get; set; }
        public string Sku { get; set; }
        public string WaveNo { get; set; }
    }
}
