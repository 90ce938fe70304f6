namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Formats quantities for display.
    /// </summary>
    public static class FormatHelper
    {
        /// <summary>
        /// The quantity without trailing zeros in its scale (12.500 gives 12.5, 3.000 gives 3), so a
        /// converted quantity shows as the plain number.
        /// </summary>
        public static decimal FormatDecimal(decimal value)
        {
            return value / 1.000000000000000000000000000000000m;
        }

        /// <summary>
        /// The display text of an enum member (its Description attribute, or its name).
        /// </summary>
        public static string GetEnumDescription(System.Enum value)
        {
            return EnumHelper.GetEnumDescription(value);
        }
    }
}
