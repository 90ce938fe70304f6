/*
 * Identifies one line by its ItemMaster and ItemUOM codes.
 */
namespace JsonDataClass.Standard
{
    public class CancelLineCancelLineItemFormat
    {
        public string ItemMaster { get; set; }
        public string ItemUOM { get; set; }
    }
}
