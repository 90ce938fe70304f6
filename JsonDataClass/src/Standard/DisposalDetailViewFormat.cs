/*
 * One disposal line: item and UOM codes with a decimal Quantity.
 */
namespace JsonDataClass.Standard
{
    public class DisposalDetailViewFormat
    {
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public decimal Quantity { get; set; }
    }
}
