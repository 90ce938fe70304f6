/*
 * Identifies a disposal order by OrderNo only.
 */
namespace JsonDataClass.Standard
{
    public class DisposalUpdateOrderFormat
    {
        public string OrderNo { get; set; }
    }
}
