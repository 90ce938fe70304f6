namespace Cyrivel.Core.V2.Models
{
    /// <summary>
    /// The kind of staging area a receiving comes through; a_receiving.SourceBin holds its name
    /// (for example "RECEIVING" for orders received at the receiving staging bin).
    /// </summary>
    public enum WarehouseZoneTypeEnum
    {
        RECEIVING
    }
}
