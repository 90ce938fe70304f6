/*
 * Holds the code and description used to define a write-off reason.
 */
namespace JsonDataClass.Standard
{
    public class WriteOffReasonFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
