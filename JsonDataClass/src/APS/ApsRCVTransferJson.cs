/*
 * Header of an APS transfer receipt with branch, date, document number and two inventory tag
 * codes.
 */
namespace JsonDataClass.APS
{
    public class ApsRCVTransferJson
    {
        public string Branch__Code { get; set; }
        public string Date { get; set; }
        public string DocNo { get; set; }
        public string InvTag2__Code { get; set; }
        public string InvTag__Code { get; set; }
    }
}
