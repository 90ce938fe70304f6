/*
 * Holds one source bin code string, which is null until assigned.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListSourceBin
    {
        public string BinCode { get; set; }
    }
}
