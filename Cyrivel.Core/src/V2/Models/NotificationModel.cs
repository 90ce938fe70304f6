/*
 * Describes who a notification goes to over three channels, with web and HHT recipients as int ids
 * and email recipients as name and address pairs, and reports per channel whether sending
 * succeeded and with what message.
 */
using System.Collections.Generic;

namespace Cyrivel.Core.V2.Models
{
    public class NotificationRecipient
    {
        /// <summary>
        /// Starting all three lists empty lets callers add recipients at once and loop over a
        /// channel with no recipients without a null check, unless a setter later assigns null.
        /// </summary>
        public NotificationRecipient()
        {
            WebRecipients = new List<int>();
            EmailRecipients = new List<EmailRecipient>();
            HHTRecipients = new List<int>();
        }
        public List<int> WebRecipients { get; set; }
        public List<EmailRecipient> EmailRecipients { get; set; }
        public List<int> HHTRecipients { get; set; }
    }

    public class EmailRecipient
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class NotificationResponse
    {
        public bool WebSuccess { get; set; }
        public string WebMessage { get; set; }
        public bool HHTSuccess { get; set; }
        public string HHTMessage { get; set; }
        public bool EmailSuccess { get; set; }
        public string EmailMessage { get; set; }
    }

    /// <summary>
    /// Holds the outcome of the web channel alone, with the same success flag and message as the
    /// web fields of NotificationResponse.
    /// </summary>
    public class WebNotificationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
