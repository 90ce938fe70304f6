/*
 * Holds Success, Message and a list of a_calendar records. The constructor gives Calendars an
 * empty list so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCalendar
    {
        public JsonIncomingCalendar()
        {
            Calendars = new List<a_calendar>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_calendar> Calendars { get; set; }
    }
}
