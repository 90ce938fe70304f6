namespace Cyrivel.Sync.Helpers
{
    /// <summary>
    /// Status codes used by the receiving sync. Callers read them through an alias and cast the
    /// values to int where a status id is stored or logged.
    /// </summary>
    public static class Enumerator
    {
        public enum Status
        {
            Available,
            InProgress
        }

        public enum StatusReceiving
        {
            Available
        }

        /// <summary>
        /// Only named as a parameter type so far; no caller reads a value of it.
        /// </summary>
        public enum StatusReceivingCode
        {
        }
    }
}
