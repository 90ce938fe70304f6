namespace JsonDataClass
{
    public class JsonIncomingCalendar
    {
        public string Calendars { get; set; }
    }
}
