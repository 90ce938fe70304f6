/*
 * Holds a single boolean setting, EnableIntegration, false unless set.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListCompany
    {
        public bool EnableIntegration { get; set; }
    }
}
