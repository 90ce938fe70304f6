/*
 * One entry of an ERP login reply, carrying only FSessionId as a string.
 */
namespace JsonDataClass.APS
{
    public class ApsErpLoginResponseDataJson
    {
        public string FSessionId { get; set; }
    }
}
