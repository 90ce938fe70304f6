namespace Cyrivel.Core.Logics
{
    /// <summary>
    /// One grouped total: the group's item master and the quantity summed over the group
    /// (used where picked serials are totalled per item master).
    /// </summary>
    public class ItemQtyTotal<TKey, TValue>
    {
        public ItemQtyTotal(TKey itemMaster, TValue qty)
        {
            ItemMaster = itemMaster;
            Qty = qty;
        }

        public TKey ItemMaster { get; set; }
        public TValue Qty { get; set; }
    }
}
