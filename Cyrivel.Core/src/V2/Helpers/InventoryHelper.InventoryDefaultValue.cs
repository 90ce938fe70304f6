namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Ids used where an inventory action runs without a signed-in user or a chosen
        /// warehouse: the first user (the seeded administrator) and the first warehouse.
        /// </summary>
        public enum InventoryDefaultValue
        {
            CreatedById = 1,
            WarehouseId = 1
        }
    }
}
