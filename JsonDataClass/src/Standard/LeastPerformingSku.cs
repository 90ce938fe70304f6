namespace JsonDataClass.Standard
{
    /// <summary>
    /// One SKU row with an int item id, code and decimal quantity.
    /// </summary>
    public class LeastPerformingSku
    {
        public string Code { get; set; }
        public int ItemMasterId { get; set; }
        public decimal Qty { get; set; }
    }
}
