/*
 * Carries the selected UOM Code string, which is null when unset.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListSelectedUOM
    {
        public string Code { get; set; }
    }
}
