namespace Cyrivel.Data.Model.Enums
{
    /// <summary>
    /// Transaction types of an order, as held (by name) in a_order.DocType.
    /// </summary>
    public enum OrderTransactionType
    {
        ECOM
    }
}
