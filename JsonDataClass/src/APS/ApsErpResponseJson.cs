/*
 * Minimal ERP reply holding only an integer Result code, with no message field.
 */
namespace JsonDataClass.APS
{
    public class ApsErpResponseJson
    {
        public int Result { get; set; }
    }
}
