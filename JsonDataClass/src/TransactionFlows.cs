namespace JsonDataClass
{
    /// <summary>
    /// The flow set for a kind of transaction (a_system_transaction_type.TransactionFlow). Active
    /// transactions are dated with the company's current transaction date; 0 means none is set.
    /// </summary>
    public enum TransactionFlows
    {
        Active = 1
    }
}
