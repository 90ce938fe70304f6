/*
 * Dated entry per company with a reason and remark; nothing here stops two entries for the same
 * CompanyId and Date.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_calendar
    {
        public int CalendarId { get; set; }
        public int CompanyId { get; set; }
        public System.DateTime Date { get; set; }
        public string Reason { get; set; }
        public string Remark { get; set; }
    }
}
