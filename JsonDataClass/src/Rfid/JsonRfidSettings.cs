/*
 * One named setting with typed slots: a bit, a nullable date, a decimal IntValue and a string.
 */
using System;

namespace JsonDataClass.Rfid
{
    public class JsonRfidSettings
    {
        public bool BitValue { get; set; }
        public string ConfigName { get; set; }
        public DateTime? DateValue { get; set; }
        public decimal IntValue { get; set; }
        public string StringValue { get; set; }
    }
}
