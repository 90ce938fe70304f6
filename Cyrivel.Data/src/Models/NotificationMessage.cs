/*
 * One notification: sender name, message text and time, all strings.
 */
namespace Cyrivel.Data.Models
{
    public class NotificationMessage
    {
        public string User { get; set; }
        public string Message { get; set; }
        public string Time { get; set; }
    }
}
