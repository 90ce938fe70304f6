/*
 * One entry of PelvilixJsonPOASN.Details, identified by CtnNumber, ItemCode and LineNo, with
 * LineNo held as text and Qty as an integer.
 */
namespace JsonDataClass.Pelvilix
{
    public class POASNDetailFormat
    {
        public string CtnNumber { get; set; }
        public string ItemCode { get; set; }
        public string LineNo { get; set; }
        public string LineRemark { get; set; }
        public int Qty { get; set; }
        public string SupplierRefNo { get; set; }
    }
}
