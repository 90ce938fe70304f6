/*
 * Logs one anti-theft read: EPC, store code, string timestamp and alarm flag.
 */
namespace JsonDataClass.Mongo
{
    public class AntiTheftLog
    {
        public string CreatedDate { get; set; }
        public string EPC { get; set; }
        public bool IsAlarmTriggered { get; set; }
        public string StoreCode { get; set; }
    }
}
