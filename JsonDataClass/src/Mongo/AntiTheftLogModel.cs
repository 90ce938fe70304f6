/*
 * Holds the same four fields as the anti-theft log entry, with Epc in mixed case.
 */
namespace JsonDataClass.Mongo
{
    public class AntiTheftLogModel
    {
        public string CreatedDate { get; set; }
        public string Epc { get; set; }
        public bool IsAlarmTriggered { get; set; }
        public string StoreCode { get; set; }
    }
}
