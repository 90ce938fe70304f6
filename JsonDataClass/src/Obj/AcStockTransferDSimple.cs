/*
 * Gives one stock transfer line with string ids, item number, quantity and remark, plus match
 * fields: a document number, item number, type and a single-char active marker. ItemQuantity is a
 * double, so fractions are binary floating point, not exact decimals.
 */
namespace JsonDataClass.Obj
{
    public class AcStockTransferDSimple
    {
        public string AcStockID { get; set; }
        public string AcStockTransferDID { get; set; }
        public string AcStockTransferMID { get; set; }
        public string AcStockUOMID { get; set; }
        public int ItemNo { get; set; }
        public double ItemQuantity { get; set; }
        public string ItemRemark1 { get; set; }
        public string MatchDocumentNo { get; set; }
        public char MatchIsActive { get; set; }
        public int MatchItemNo { get; set; }
        public string MatchType { get; set; }
    }
}
