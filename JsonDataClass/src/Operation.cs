namespace JsonDataClass
{
    /// <summary>
    /// The operation a discrepancy was found in (a_discrepancy_log.Operation holds its name).
    /// </summary>
    public enum Operation
    {
        Inbound
    }
}
