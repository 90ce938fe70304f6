namespace JsonDataClass
{
    public class JsonIncomingCalendar
    {
        public object Calendars { get; set; }
    }
}
