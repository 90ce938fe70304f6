/*
 * Carries a single string field, TYP, and nothing else.
 */
namespace JsonDataClass.Standard
{
    public class JitterBitResp
    {
        public string TYP { get; set; }
    }
}
