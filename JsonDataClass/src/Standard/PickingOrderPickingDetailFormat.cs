namespace JsonDataClass.Standard
{
    /// <summary>
    /// One requested picking line with item, unit, and a whole-number quantity, so fractions cannot
    /// be expressed.
    /// </summary>
    public class PickingOrderPickingDetailFormat
    {
        public string ItemMaster { get; set; }
        public string ItemUOM { get; set; }
        public int Quantity { get; set; }
    }
}
