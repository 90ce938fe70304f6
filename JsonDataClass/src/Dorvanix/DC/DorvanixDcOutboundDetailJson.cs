/*
 * One outbound line, giving carton id, EPC and external line number.
 */
namespace JsonDataClass.Dorvanix.DC
{
    public class DorvanixDcOutboundDetailJson
    {
        public string CartonId { get; set; }
        public string EPC { get; set; }
        public string ExternLineNo { get; set; }
    }
}
