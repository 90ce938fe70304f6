/*
 * One receiving line: item and UOM codes with an integer Quantity.
 */
namespace JsonDataClass.Standard
{
    public class CreateReceivingDetailDetailFormat
    {
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public int Quantity { get; set; }
    }
}
