/*
 * Header of an APS receiving, with branch and warehouse codes, a date string and a document
 * number.
 */
namespace JsonDataClass.APS
{
    public class ApsReceivingJson
    {
        public string Branch__Code { get; set; }
        public string Date { get; set; }
        public string DocNo { get; set; }
        public string Warehouse__Code { get; set; }
    }
}
