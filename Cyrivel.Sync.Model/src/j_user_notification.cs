/*
 * Plain link row pairing a UserId with a NotificationId under its own UserNotificationId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_user_notification
    {
        public int UserNotificationId { get; set; }

        public int UserId { get; set; }

        public int NotificationId { get; set; }

    }
}
