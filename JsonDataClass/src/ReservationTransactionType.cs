namespace JsonDataClass
{
    /// <summary>
    /// What happened to a reserved order; its name is what the order's history records.
    /// </summary>
    public enum ReservationTransactionType
    {
        Created
    }
}
