namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// One unit of measure of an item: its id, code and how many base units it holds.
    /// </summary>
    public class ItemUomMaster
    {
        public int ItemUomId { get; set; }
        public string UomCode { get; set; }
        public decimal Multiplier { get; set; }
    }
}
