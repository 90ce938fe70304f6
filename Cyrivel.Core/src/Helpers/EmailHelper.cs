/*
 * Sends HTML email over SMTP using static sender, password, host, port and SSL settings that must
 * be assigned before any send. SendEmail addresses a message from a ModelEmailTask. SendEmail2
 * instead looks up a notification in the database and addresses the users attached to its active
 * entry for one warehouse. Both run the blocking SmtpClient.Send on a thread-pool task and log the
 * outcome through LogHelper under the company id. They report failure by returning false rather
 * than throwing.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Linq;
using Cyrivel.Data.Model;

namespace Cyrivel.Core.Helpers
{
    public class EmailHelper
    {
        /// <summary>
        /// These settings are shared by every caller in the process; Sender is used both as the
        /// From address and as the login name.
        /// </summary>
        public static string Sender { get; set; }
        public static string Password { get; set; }
        public static string Host { get; set; }
        public static bool UseDefaultCredential { get; set; }
        public static int Port { get; set; }
        public static bool EnableSSL { get; set; }

        /// <summary>
        /// Any invalid or null address, unset Sender or SMTP error is caught, logged with its
        /// message under the task's Operation plus " EmailHelper", and returns false.
        /// </summary>
        public static async Task<bool> SendEmail(ModelEmailTask theTask, int compId)
        {
            var Logger = new LogHelper();

            try
            {
                var mailMessage = new MailMessage();
                mailMessage.From = new MailAddress(Sender);
                mailMessage.Subject = theTask.Subject;
                mailMessage.Body = theTask.Body;
                mailMessage.IsBodyHtml = true;
                // ReceiverList takes precedence, and Receiver is used only when the list is empty;
                // the list must not be null.
                if (theTask.ReceiverList.Count > 0)
                {
                    foreach (var mail in theTask.ReceiverList)
                    {
                        mailMessage.To.Add(new MailAddress(mail));
                    }
                }
                else
                {
                    mailMessage.To.Add(new MailAddress(theTask.Receiver));
                }


                var smtpClient = new SmtpClient(Host, Port);
                smtpClient.UseDefaultCredentials = false;
                // Credentials always come from Sender and Password, never from the process
                // account.
                smtpClient.Credentials = new NetworkCredential(Sender, Password);
                smtpClient.EnableSsl = EnableSSL;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                // Task.Run moves the synchronous send off the caller's thread, and its exceptions
                // surface through await into the catch.
                await Task.Run(() => smtpClient.Send(mailMessage));

                Logger.Log(compId, theTask.Operation + " EmailHelper", "Email sent successfully");

                return true;
            }
            catch (Exception e)
            {
                Logger.Log(compId, theTask.Operation + " EmailHelper", e.Message);
            }

            return false;
        }

        //sent to multi emails
        public static async Task<bool> SendEmail2(string name, string subject, string body, int compId, int warehouseId)
        {
            var Logger = new LogHelper();

            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    var notificationType = db.a_notification.FirstOrDefault(s => s.Name == name && s.CompanyId == compId);
                    if (notificationType != null)
                    {
                        var mailMessage = new MailMessage();
                        mailMessage.From = new MailAddress(Sender);
                        mailMessage.Subject = subject;
                        mailMessage.Body = body;
                        mailMessage.IsBodyHtml = true;

                        // Only the first active entry for the warehouse is used; without one the
                        // message has no To address, so SmtpClient.Send throws, and the call logs
                        // and returns false.
                        var notificationWarehouse = notificationType.a_notification_warehouse.FirstOrDefault(s => s.WarehouseId == warehouseId && s.IsActive == true);
                        if (notificationWarehouse != null)
                        {
                            var receiverList = notificationWarehouse.a_notification_warehouse_recipient.Select(s => new { Email = s.a_user.Email }).ToList();

                            foreach (var receiver in receiverList)
                            {
                                // Users with an empty email are skipped, while a malformed address
                                // throws and aborts the whole send.
                                if (!string.IsNullOrEmpty(receiver.Email))
                                {
                                    mailMessage.To.Add(new MailAddress(receiver.Email));
                                }
                            }
                        }

                        var smtpClient = new SmtpClient(Host, Port);
                        smtpClient.UseDefaultCredentials = false;
                        smtpClient.Credentials = new NetworkCredential(Sender, Password);
                        smtpClient.EnableSsl = EnableSSL;
                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                        await Task.Run(() => smtpClient.Send(mailMessage));

                        Logger.Log(compId, name + " EmailHelper", "Email sent successfully");
                    }
                }

                // This is reached both after a send and when the notification lookup found
                // nothing.
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(compId, name + " EmailHelper", e.Message);
            }

            return false;
        }
    }

    public class ModelEmailTask
    {
        /// <summary>
        /// Creating the list here keeps SendEmail's Count check from failing on a task that sets
        /// only Receiver.
        /// </summary>
        public ModelEmailTask()
        {
            ReceiverList = new System.Collections.Generic.List<string>();
        }

        public string Receiver { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public System.Collections.Generic.List<string> ReceiverList { get; set; }

        public string Operation { get; set; }
    }
}
