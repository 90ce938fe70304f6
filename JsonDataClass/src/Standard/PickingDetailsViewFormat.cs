namespace JsonDataClass.Standard
{
    /// <summary>
    /// One picking line for display: item and unit as strings, requested, picked, issued and
    /// DO-issued quantities as decimals, and audit fields whose dates are strings.
    /// </summary>
    public class PickingDetailsViewFormat
    {
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public bool IsActive { get; set; }
        public decimal IssuedDOQuantity { get; set; }
        public decimal IssuedQuantity { get; set; }
        public string ItemMaster { get; set; }
        public string ItemUOM { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal Quantity { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
    }
}
