/*
 * Identifies the picking order to close by RefNo only.
 */
namespace JsonDataClass.Standard
{
    public class ClosePickingOrderFormat
    {
        public string RefNo { get; set; }
    }
}
