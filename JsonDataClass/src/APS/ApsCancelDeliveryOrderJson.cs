/*
 * Request to cancel one delivery order by its reference number, with a POValid flag.
 */
namespace JsonDataClass.APS
{
    public class ApsCancelDeliveryOrderJson
    {
        public string DORefNo { get; set; }
        public bool POValid { get; set; }
    }
}
