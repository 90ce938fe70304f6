/*
 * Holds one destination bin code string, which is null until assigned.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListDestinationBin
    {
        public string BinCode { get; set; }
    }
}
