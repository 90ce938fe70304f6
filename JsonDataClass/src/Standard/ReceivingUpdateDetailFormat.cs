/*
 * Carries one detail change made up of item and unit codes, a whole-number quantity and the
 * UpdateType for that change.
 */
namespace JsonDataClass.Standard
{
    public class ReceivingUpdateDetailFormat
    {
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public int Quantity { get; set; }
        public UpdateType UpdateType { get; set; }
    }
}
