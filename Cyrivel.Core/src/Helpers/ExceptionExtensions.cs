using System;

namespace Cyrivel.Core.Helpers
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the exception and of the exceptions it wraps, as LogHelper writes it.
        /// </summary>
        public static string GetExceptionMessage(this Exception ex)
        {
            return LogHelper.GetExceptionMessage(ex);
        }
    }
}

namespace Cyrivel.Core.Helpers
{
    public static class NumberExtensions
    {
        /// <summary>The number as a decimal (0.ToDecimal() compares with decimal quantities).</summary>
        public static decimal ToDecimal(this int value)
        {
            return value;
        }

        /// <summary>The number as text (a TransactionType number compared with a stored type id).</summary>
        public static string GetString(this int value)
        {
            return value.ToString();
        }
    }
}
