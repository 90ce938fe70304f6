/*
 * Line of an APS transfer receipt, in which Gross and Rate are strings while Quantity is a whole
 * number.
 */
namespace JsonDataClass.APS
{
    public class ApsRCVTransferDetailJson
    {
        public string Gross { get; set; }
        public string Product__Code { get; set; }
        public int Quantity { get; set; }
        public string Rate { get; set; }
        public string Unit__Code { get; set; }
    }
}
