/*
 * Envelope pairing a success flag and message with a j_calendar list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCalendar
    {
        public JsonSyncCalendar()
        {
            Calendars = new List<j_calendar>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_calendar> Calendars { get; set; }
    }
}
