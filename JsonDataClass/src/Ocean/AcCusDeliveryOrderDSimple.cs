/*
 * Detail line of CustomerDeliveryOrderSimple carrying stock, unit, quantity, price and match
 * fields.
 */
namespace JsonDataClass.Ocean
{
    public class AcCusDeliveryOrderDSimple
    {
        public string AcCusDeliveryOrderMID { get; set; }
        public string AcStockID { get; set; }
        public string AcStockUOMID { get; set; }
        /// <summary>
        /// The money fields here are int, so amounts are whole units only; a price of 12.50 cannot
        /// be held.
        /// </summary>
        public int ItemDiscountAmount { get; set; }
        public int ItemGrossTotal { get; set; }
        public int ItemNo { get; set; }
        /// <summary>
        /// A double, unlike the int prices, so quantities may be fractional.
        /// </summary>
        public double ItemQuantity { get; set; }
        public string ItemRemark1 { get; set; }
        public int ItemTotalPrice { get; set; }
        public int ItemUnitPrice { get; set; }
        public string MatchDocumentNo { get; set; }
        public string MatchIsActive { get; set; }
        public int MatchItemNo { get; set; }
        public string MatchType { get; set; }
    }
}
