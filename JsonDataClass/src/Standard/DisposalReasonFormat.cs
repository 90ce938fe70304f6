/*
 * Disposal reason code and description pair.
 */
namespace JsonDataClass.Standard
{
    public class DisposalReasonFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
