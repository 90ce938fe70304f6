/*
 * Carries a change to one picking line. It names the picking and reservation references, the item
 * and unit, an integer quantity and the change type.
 */
namespace JsonDataClass.Standard
{
    public class UpdatePickingOrderDetailsFormat
    {
        public string ItemMaster { get; set; }
        public string ItemUOM { get; set; }
        public string PickingRefNo { get; set; }
        public int Quantity { get; set; }
        public string ReservationRefNo { get; set; }
        public PickingOrderDetailType Type { get; set; }
    }
}
