/*
 * Pairs a unit code with a decimal Multiplier, which is zero when unset.
 */
namespace JsonDataClass
{
    public class JsonUomModel
    {
        public string Code { get; set; }
        public decimal Multiplier { get; set; }
    }
}
