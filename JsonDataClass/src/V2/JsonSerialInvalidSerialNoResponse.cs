/*
 * Wraps one EPC number reported in a reply's InvalidSerialNos list.
 */
namespace JsonDataClass.V2
{
    public class JsonSerialInvalidSerialNoResponse
    {
        public string EpcNo { get; set; }
    }
}
