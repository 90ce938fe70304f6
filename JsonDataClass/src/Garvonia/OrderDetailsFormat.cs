/*
 * One order item line that mixes ids, codes, names and quantities. amount is a plain decimal and
 * qty and po_line_num are ints, while the other quantity, rate and total fields are nullable
 * decimals.
 */
namespace JsonDataClass.Garvonia
{
    public class OrderDetailsFormat
    {
        public decimal amount { get; set; }
        public string code { get; set; }
        /// <summary>
        /// Nullable, so a quantity missing from the payload stays null and can be told apart from
        /// an explicit 0.
        /// </summary>
        public decimal? delivery_quantity { get; set; }
        public string get { get; set; }
        public long id { get; set; }
        public string item_uuid { get; set; }
        public string name { get; set; }
        /// <summary>
        /// A non-nullable long, so an absent value reads as 0.
        /// </summary>
        public long ns_line_id { get; set; }
        public decimal? order_quantity { get; set; }
        public decimal? pick_quantity { get; set; }
        public int po_line_num { get; set; }
        public string productLineItem { get; set; }
        public int qty { get; set; }
        public decimal? quantity { get; set; }
        public decimal? rate { get; set; }
        public decimal? short_quantity { get; set; }
        public decimal? total_amount { get; set; }
        public string value { get; set; }
    }
}
