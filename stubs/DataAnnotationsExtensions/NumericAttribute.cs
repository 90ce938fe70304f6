// Stand-in for the DataAnnotationsExtensions package (not served on NuGet), written for this project:
// only the Numeric attribute that the view models use.
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace DataAnnotationsExtensions
{
    public class NumericAttribute : DataTypeAttribute
    {
        public NumericAttribute() : base("numeric")
        {
        }

        public override bool IsValid(object value)
        {
            if (value == null)
            {
                return true;
            }
            return double.TryParse(System.Convert.ToString(value, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out _);
        }
    }
}
