/*
 * Marks one date for a company, linked by CompanyId, with a reason and a remark.
 */
namespace Cyrivel.Data.Model
{
    public class a_calendar
    {
        public int CalendarId { get; set; }
        public int CompanyId { get; set; }
        public System.DateTime Date { get; set; }
        public string Reason { get; set; }
        public string Remark { get; set; }

        public virtual a_company a_company { get; set; }
    }
}
