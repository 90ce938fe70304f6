/*
 * Wraps one Serials string within IssuanceDetailFormat.
 */
namespace JsonDataClass.Standard
{
    public class IssuanceSerialsFormat
    {
        public string Serials { get; set; }
    }
}
