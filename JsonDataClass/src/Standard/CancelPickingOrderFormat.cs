/*
 * Identifies the picking order by RefNo only.
 */
namespace JsonDataClass.Standard
{
    public class CancelPickingOrderFormat
    {
        public string RefNo { get; set; }
    }
}
