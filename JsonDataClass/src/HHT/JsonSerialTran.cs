/*
 * One transaction entry for a serial, with its id, type, location and description; the date is
 * kept as a string, not a DateTime.
 */
namespace JsonDataClass.HHT
{
    public class JsonSerialTran
    {
        public ulong ItemTranId { get; set; }
        public string TranType { get; set; }
        public string TranDate { get; set; }
        public string TranLocation { get; set; }
        public string TranDesc { get; set; }
    }
}
