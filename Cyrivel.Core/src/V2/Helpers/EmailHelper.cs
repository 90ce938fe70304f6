/*
 * Builds HTML notification mails for inventory documents and sends them over SMTP. Each document
 * builder loads its record in its own data context. It turns the record into label/value rows and
 * item rows as HTML table fragments, merges them into an embedded template through
 * RenderViewToStringAsync and string Replace, and passes the finished task to SendEmail. The
 * SendEmail overload that takes a warehouse id finds recipients from the active notification setup
 * for the type name, company and warehouse, and routes by approval level for a few document types.
 * The other overload sends to the addresses carried on the task. The SMTP settings are static
 * properties shared by every send, so they must be set before the first mail. Send failures come
 * back as a logged false, but most builders throw on a missing document before SendEmail is
 * reached.
 */
using System.Text.RegularExpressions;
using System;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using System.Data.Entity;
using System.Text;
using JsonDataClass;
using JsonDataClass.Pelvilix;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Net.Mail;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using Cyrivel.Core.Models.Pelvilix;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;
using InvalidScanModel = Cyrivel.Core.Models.Pelvilix.InvalidScanModel;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Static helper that builds HTML notification mails from embedded templates and sends them
    /// over SMTP. Recipients come from per-warehouse notification setup and, for documents with
    /// approval levels, from the document's approval state.
    /// </summary>
    public class EmailHelper
    {
        /// <summary>
        /// The SMTP settings are shared process-wide static properties. They are read at every
        /// send, so changing them affects all mail sent afterwards, including sends already running
        /// on other threads.
        /// </summary>
        public static string Sender { get; set; }
        /// <summary>
        /// Password is only ever paired with Sender to build the NetworkCredential. Both SendEmail
        /// overloads read it fresh on each send, so a new value takes effect on the next mail
        /// without rebuilding anything.
        /// </summary>
        public static string Password { get; set; }
        /// <summary>
        /// Host and Port go straight to the SmtpClient constructor on every send. No client is
        /// cached, so there is no connection state to reset when they change.
        /// </summary>
        public static string Host { get; set; }
        public static bool UseDefaultCredential { get; set; }
        /// <summary>
        /// Port starts at int's default of 0 and is passed to SmtpClient unchanged, so the value
        /// assigned here is the only port any send uses.
        /// </summary>
        public static int Port { get; set; }
        /// <summary>
        /// EnableSSL defaults to false and is copied to SmtpClient.EnableSsl on each send, so
        /// encryption follows whatever was last assigned before that mail went out.
        /// </summary>
        public static bool EnableSSL { get; set; }

        /// <summary>
        /// This overload sends to a fixed address list taken from the task itself and never looks
        /// at any notification setup. It returns true only after the SMTP send completes. Every
        /// exception is logged with the task's Operation and turned into false, so callers never
        /// see it thrown.
        /// </summary>
        public static async Task<bool> SendEmail(ModelEmailTask theTask, int compId)
        {
            // A fresh LogHelper is created per call. compId only tags its log entries and plays no
            // part in choosing recipients or SMTP settings in this overload.
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper();
            try
            {
                // The sender address is parsed first, so an unset or malformed Sender throws
                // before any recipient is looked at, and the whole call reports false through the
                // catch.
                MailMessage mailMessage = new MailMessage();
                mailMessage.From = new MailAddress(Sender);
                // Subject and Body are copied from the task as they are. This method adds no
                // encoding or template handling of its own, so whatever the caller built is what
                // the reader sees.
                mailMessage.Subject = theTask.Subject;
                mailMessage.Body = theTask.Body;
                // IsBodyHtml is set because the bodies produced in this class are HTML templates
                // with table markup pasted in. Without it, mail clients would show that markup as
                // raw text.
                mailMessage.IsBodyHtml = true;
                // ReceiverList takes precedence. Receiver is used only when the list is empty. A
                // null ReceiverList throws here and ends in the catch as false.
                if (theTask.ReceiverList.Count > 0)
                {
                    // Each entry becomes its own MailAddress in To, so the mail goes out as one
                    // message with every listed address visible to the others, not as one message
                    // per receiver.
                    foreach (var receiver in theTask.ReceiverList)
                    {
                        // MailAddress throws on a malformed entry. Because that happens inside the
                        // try, one bad address stops the whole message and logs the exception
                        // text.
                        mailMessage.To.Add(new MailAddress(receiver));
                    }

                }
                else
                {
                    // A single Receiver goes through the same MailAddress parsing. A null or blank
                    // Receiver throws, and the method returns false without contacting the server.
                    mailMessage.To.Add(new MailAddress(theTask.Receiver));
                }

                // The SMTP settings come from the static properties, so they must be assigned
                // before any send. An unset Host or Sender makes the constructor or MailAddress
                // throw, and that ends up as a logged false.
                SmtpClient smtpClient = new SmtpClient(Host, Port);
                // Explicit credentials built from Sender and Password are always used here,
                // whatever UseDefaultCredential holds, because it is never read.
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(Sender, Password);
                smtpClient.EnableSsl = EnableSSL;
                // Network delivery sends straight to Host and Port. No pickup directory is
                // involved, so Host must point at a reachable SMTP server for any mail to leave.
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                // SmtpClient.Send blocks, so it runs on a thread-pool thread to keep the caller's
                // context free. Neither the client nor the message is disposed after the send.
                await Task.Run(() => smtpClient.Send(mailMessage));

                // The log category joins the task's Operation with the helper name, so success and
                // failure entries for one operation are grouped together.
                Logger.Log(compId, theTask.Operation + " EmailHelper", "Email sent successfully");
                // True means only that SmtpClient.Send returned without throwing. Bounces or a
                // later rejection by the receiving server are not reflected in this result.
                return true;
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, so the exception type, inner exceptions and stack
                // trace are dropped. The entry uses the same category as the success line, so both
                // outcomes sit under one heading.
                Logger.Log(compId, theTask.Operation + " EmailHelper", ex.Message);
            }
            // This line is reached only after the catch has run, because the try block returns
            // true on success.
            return false;
        }

        /// <summary>
        /// This overload picks recipients from the notification setup for docType, company and
        /// warehouse, and ignores the task's ReceiverList and Receiver entirely. docId is needed
        /// only for document types that have approval levels, and destWarehouseId only when the
        /// destination warehouse's recipients should be added as well.
        /// </summary>
        public static async Task<bool> SendEmail(ModelEmailTask theTask, int compId, int warehouseId, string docType,
                                                    long? docId = null, int? destWarehouseId = null)
        {
            // This overload tags its log entries with docType, not with the task's Operation.
            // Entries for one document type therefore group together, whatever Operation holds.
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper();
            try
            {
                // The message shell is built exactly as in the first overload: From comes from
                // Sender, and Subject and Body come from the task. Only the way To gets filled
                // differs.
                MailMessage mailMessage = new MailMessage();
                mailMessage.From = new MailAddress(Sender);
                mailMessage.Subject = theTask.Subject;
                mailMessage.Body = theTask.Body;
                mailMessage.IsBodyHtml = true;

                // With an empty docType no recipients are looked up at all, so the To list stays
                // empty and the method returns false.
                if (!string.IsNullOrEmpty(docType))
                {
                    // This context is disposed when the block ends. The a_notification_warehouse
                    // and recipient navigations are read inside it, so they must be fully
                    // materialised before the block closes.
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // The notification setup is looked up by document type name and company,
                        // and only an active entry counts. Without one, nothing is sent and false
                        // is returned, so a caller can switch a document type's mail off by
                        // deactivating its notification row.
                        var notification = db.a_notification.FirstOrDefault(s => s.Name == docType && s.CompanyId == compId && s.IsActive);
                        if (notification == null)
                        {
                            // Returning here skips the outer catch, so no log line records why
                            // nothing was sent.
                            return false;
                        }

                        // Documents with approval levels choose recipients from the document's
                        // approval state. All other types go to every recipient of the source
                        // warehouse and, when one is given, of the destination warehouse.
                        if (notification.HasApprovalLevel)
                        {
                            bool is_approved = false;
                            bool is_rejected = false;
                            int total_approval_level = 0;
                            int current_approval_level = 0;

                            // The docType strings must match the notification Name values exactly.
                            // Any type not listed here leaves every flag false and every level 0,
                            // so neither recipient branch below adds anyone.
                            switch (docType)
                            {
                                case "Disposal":
                                    // DbSet.Find checks entities already tracked by this context
                                    // before querying. Because the context was just created, the
                                    // disposal is read from the database here, and the result is
                                    // null when docId matches no row.
                                    var disposal = db.a_disposal.Find(docId);
                                    if (disposal == null)
                                    {
                                        return false;
                                    }

                                    is_approved = disposal.IsApproved;
                                    is_rejected = disposal.IsRejected;
                                    break;

                                case "Write Off":
                                    var write_off = db.a_write_off.Find(docId);
                                    if (write_off == null)
                                    {
                                        return false;
                                    }

                                    is_approved = write_off.IsApproved;
                                    is_rejected = write_off.IsRejected;
                                    break;

                                case "Adjustment Request":
                                    var adj_request = db.a_adjustment.Find(docId);
                                    if (adj_request == null)
                                    {
                                        return false;
                                    }

                                    // These two values are read through .Value, so an adjustment
                                    // without TotalApprovalLevel or CurrentApprovalLevel throws.
                                    // The catch turns that into a logged failure and a false
                                    // result.
                                    total_approval_level = adj_request.TotalApprovalLevel.Value;
                                    current_approval_level = adj_request.CurrentApprovalLevel.Value;
                                    // With all four values set, an adjustment takes the level
                                    // branch below while levels remain and it is not rejected,
                                    // even if IsApproved is already true. The outcome branch
                                    // covers every other combination.
                                    is_approved = adj_request.IsApproved;
                                    is_rejected = adj_request.IsRejected;
                                    break;

                                case "Loan":
                                    // Loan reads only its outcome flags here. The borrower is
                                    // looked at later, when the outcome branch picks the extra
                                    // address to tell.
                                    var loan = db.a_loan.Find(docId);
                                    if (loan == null)
                                    {
                                        return false;
                                    }

                                    is_approved = loan.IsApproved;
                                    is_rejected = loan.IsRejected;
                                    break;

                                // The default case leaves every value at its start. An
                                // approval-level type missing from this switch therefore falls
                                // through both branches below and returns false at the To count
                                // check.
                                default:
                                    break;
                            }

                            // Approval-level routing applies only while the document still has
                            // levels left and is not rejected. Example: TotalApprovalLevel 3 and
                            // CurrentApprovalLevel 1 mean the next approver sits at level 2, so
                            // only recipients configured with ApprovalLevel 2 are added. Disposal,
                            // Write Off and Loan never set the level counters, so both stay 0,
                            // this branch is skipped for them, and they only get mail once
                            // approved or rejected.
                            if (current_approval_level < total_approval_level && !is_rejected)
                            {
                                // Only an active notification entry for this exact warehouse
                                // supplies recipients. A warehouse without one adds nobody, even
                                // when the notification itself is active.
                                var warehouse = notification.a_notification_warehouse.FirstOrDefault(s => s.WarehouseId == warehouseId && s.IsActive);
                                // If the warehouse has no active entry for this notification, To
                                // stays empty and the call ends with false at the To count check.
                                if (warehouse != null)
                                {
                                    // Only the approvers of the very next level are addressed.
                                    // Earlier levels have already acted, and later levels must
                                    // wait their turn.
                                    var emails = warehouse.a_notification_warehouse_recipient.Where(s => s.ApprovalLevel == current_approval_level + 1).Select(s => s.a_user.Email)
                                        .ToList();

                                    // Duplicates are kept. Two recipient rows for the same user at
                                    // the same level put the same address into To twice.
                                    foreach (var email in emails)
                                    {
                                        // Addresses are filtered with a pattern and a
                                        // case-insensitive match before MailAddress sees them, so
                                        // one bad user record cannot throw and drop the mail for
                                        // every other recipient. Empty and null e-mails are
                                        // skipped first, because Regex.IsMatch throws on null
                                        // input.
                                        if (!string.IsNullOrEmpty(email) && Regex.IsMatch(email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase))
                                        {
                                            mailMessage.To.Add(new MailAddress(email));
                                        }
                                    }
                                }
                            }
                            else if (is_approved || is_rejected)
                            {
                                // The outcome branch repeats the warehouse lookup. A missing entry
                                // skips only the warehouse recipients, because the linked-user
                                // address further down is added outside this if.
                                var warehouse = notification.a_notification_warehouse.FirstOrDefault(s => s.WarehouseId == warehouseId && s.IsActive);
                                if (warehouse != null)
                                {
                                    // Seeding an empty list keeps recipients non-null, although
                                    // both branches below replace it before it is read.
                                    IEnumerable<Cyrivel.Data.Model.a_notification_warehouse_recipient> recipients = new List<Cyrivel.Data.Model.a_notification_warehouse_recipient>();
                                    // An approval tells every recipient configured for the
                                    // warehouse, whatever their level.
                                    if (is_approved)
                                    {
                                        recipients = warehouse.a_notification_warehouse_recipient.ToList();
                                    }
                                    else
                                    {
                                        // A rejection reaches only the levels that could have seen
                                        // the document: those up to and including the level that
                                        // acted. Example: CurrentApprovalLevel 1 gives levels 1
                                        // and 2, so level 3 approvers never hear of a request that
                                        // never reached them.
                                        recipients = warehouse.a_notification_warehouse_recipient.Where(s => s.ApprovalLevel <= current_approval_level + 1).ToList();
                                    }

                                    // The chosen rows are turned into their users' addresses in
                                    // one pass. The loop below then drops blanks and entries the
                                    // pattern rejects, one at a time, without stopping on them.
                                    var emails = recipients.Select(s => s.a_user.Email).ToList();

                                    foreach (var email in emails)
                                    {
                                        if (!string.IsNullOrEmpty(email) && Regex.IsMatch(email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase))
                                        {
                                            mailMessage.To.Add(new MailAddress(email));
                                        }
                                    }
                                }

                                // Besides the warehouse recipients, the user linked to the
                                // document through a_user2 is told of the outcome. For a loan, the
                                // borrower takes that place whenever BorrowerId is set.
                                string send_to = "";
                                // The switch on docType is repeated instead of keeping the entity
                                // from the first switch. Find returns the instance this context
                                // already tracks, so the document itself is not queried a second
                                // time, although its user navigation is read here.
                                switch (docType)
                                {
                                    case "Disposal":
                                        // This reloads the document by docId. The earlier switch
                                        // has already returned false when the document is missing,
                                        // so Find is expected to succeed here.
                                        send_to = db.a_disposal.Find(docId).a_user2.Email;
                                        break;
                                    case "Write Off":
                                        send_to = db.a_write_off.Find(docId).a_user2.Email;
                                        break;
                                    case "Adjustment Request":
                                        send_to = db.a_adjustment.Find(docId).a_user2.Email;
                                        break;
                                    case "Loan":
                                        var loan = db.a_loan.Find(docId);
                                        send_to = loan.BorrowerId != null ? loan.a_user5.Email : loan.a_user2.Email;
                                        break;
                                    // Types outside the four listed leave send_to empty, so no
                                    // linked-user address is added for them.
                                    default:
                                        break;
                                }

                                // The extra address gets the same pattern check as the warehouse
                                // recipients, so a blank or malformed user e-mail is left out
                                // instead of making MailAddress throw and cancel the whole send.
                                if (!string.IsNullOrEmpty(send_to) && Regex.IsMatch(send_to, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase))
                                {
                                    // The linked user may also be one of the warehouse recipients.
                                    // That address then sits in To twice.
                                    mailMessage.To.Add(new MailAddress(send_to));
                                }
                            }
                        }
                        else
                        {
                            // Without approval levels, the recipients' ApprovalLevel values are
                            // ignored, and every recipient row of the active warehouse entry is
                            // addressed.
                            var warehouse = notification.a_notification_warehouse.FirstOrDefault(s => s.WarehouseId == warehouseId && s.IsActive);
                            if (warehouse != null)
                            {
                                var emails = warehouse.a_notification_warehouse_recipient.Select(s => s.a_user.Email).ToList();
                                foreach (var email in emails)
                                {
                                    if (!string.IsNullOrEmpty(email) && Regex.IsMatch(email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase))
                                    {
                                        mailMessage.To.Add(new MailAddress(email));
                                    }
                                }
                            }

                            // destWarehouseId is a nullable int. A null compares as false here,
                            // and so does 0, which the integration-error mail passes when it has
                            // no destination; in both cases the destination warehouse is skipped.
                            if (destWarehouseId > 0)
                            {
                                // The warehouse variable is reused for the destination lookup.
                                // Recipients from both warehouses go into the same To list, and
                                // MailAddressCollection does not drop a user who is configured for
                                // both.
                                warehouse = notification.a_notification_warehouse.FirstOrDefault(s => s.WarehouseId == destWarehouseId && s.IsActive);
                                // A destination without an active entry adds nobody. The source
                                // recipients already in To still get the mail.
                                if (warehouse != null)
                                {
                                    var emails = warehouse.a_notification_warehouse_recipient.Select(s => s.a_user.Email).ToList();
                                    foreach (var email in emails)
                                    {
                                        if (!string.IsNullOrEmpty(email) && Regex.IsMatch(email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase))
                                        {
                                            mailMessage.To.Add(new MailAddress(email));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Every path that finds no valid address ends here. The caller gets false, and no
                // SMTP connection is opened.
                if (mailMessage.To.Count == 0)
                {
                    return false;
                }

                SmtpClient smtpClient = new SmtpClient(Host, Port);
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(Sender, Password);
                smtpClient.EnableSsl = EnableSSL;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                await Task.Run(() => smtpClient.Send(mailMessage));

                // The success entry records only the type and a fixed text. The recipient
                // addresses are not written to the log.
                Logger.Log(compId, docType + " EmailHelper", "Email sent successfully");
                return true;
            }
            catch (Exception ex)
            {
                // Failures from the data context, from loading navigations, from address parsing
                // and from SMTP all end here. Each is logged by message under the docType category
                // and turned into false.
                Logger.Log(compId, docType + " EmailHelper", ex.Message);
            }
            return false;
        }

        public static async Task<string> RenderViewToStringAsync(string htmlName)
        {
            // GetExecutingAssembly is the assembly holding this class, so the layout and every
            // body template have to be embedded in this same project for the lookups below to find
            // them.
            Assembly assm = Assembly.GetExecutingAssembly();

            StreamReader baseReader = new StreamReader(assm.GetManifestResourceStream("Cyrivel.Core.Email.EmailLayout.html"));
            // The layout is read in full first. Its text is then searched for the body token once
            // the body has been read.
            string baseViewString = await baseReader.ReadToEndAsync();

            // htmlName is appended to the same resource prefix. A name that matches no embedded
            // resource gives a null stream, so the StreamReader constructor throws
            // ArgumentNullException and the caller's task faults before any mail is built.
            StreamReader reader = new StreamReader(assm.GetManifestResourceStream("Cyrivel.Core.Email." + htmlName));
            // Only the @RenderBody() token is replaced. Any other @ markup in the layout stays as
            // literal text unless a caller replaces it.
            baseViewString = baseViewString.Replace(@"@RenderBody()", await reader.ReadToEndAsync());

            // The returned text still holds every @Model placeholder of the body template. Each
            // caller replaces its own set, and any placeholder a caller does not replace stays as
            // literal text in the sent mail.
            return baseViewString;
        }

        /// <summary>
        /// An address counts as valid when MailAddress accepts it. This is looser than the pattern
        /// used for recipients above, so an address can pass here and still be left out of a
        /// notification.
        /// </summary>
        public static bool IsValid(string email)
        {
            // The flag starts true and is cleared only when parsing throws. Any input MailAddress
            // accepts, including a display-name form such as a name followed by an address in
            // angle brackets, counts as valid.
            bool isValid = true;
            try
            {
                // The parsed value is discarded. Only whether the constructor throws matters, and
                // null or empty input also throws, so it gives false.
                MailAddress m = new MailAddress(email);
            }
            catch
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Every user- or data-sourced value in the HTML bodies goes through this. Convert.ToString
        /// turns null into an empty string, so missing values show as blank cells instead of
        /// failing.
        /// </summary>
        private static string HtmlText(object value)
        {
            // Example: a description "A&B <1kg>" becomes "A&amp;B &lt;1kg&gt;". A value therefore
            // cannot add tags or break the table cell it lands in, and numbers pass through
            // unchanged apart from becoming text.
            return WebUtility.HtmlEncode(Convert.ToString(value));
        }

        /// <summary>
        /// This version puts the temporary password into the body. tempPassword and baseUrl are
        /// inserted without HtmlText, so they land in the HTML exactly as given.
        /// </summary>
        public static async Task<bool> SendForgotPasswordEmail(int compId, int userId, string tempPassword, string baseUrl)
        {
            // The context stays open until SendEmail has finished, because the send is awaited
            // inside the using block. The user entity is read while it is open.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The user is fetched with FirstOrDefault but used straight away. An unknown
                // userId throws a NullReferenceException here, outside SendEmail's catch, so the
                // caller's task faults instead of returning false.
                var user = db.a_user.FirstOrDefault(s => (s.UserId == userId));
                // The logo URL is built from the system base URL read with company id 1, so every
                // company uses the same base.
                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                // Receiver is the user's stored e-mail. If it is blank, MailAddress throws inside
                // SendEmail, and the call returns false instead of throwing.
                ModelEmailTask newemail = new ModelEmailTask()
                {
                    Subject = "CYRIVEL IMS Password Reset",
                    Receiver = user.Email,
                    Body = await RenderViewToStringAsync("ForgotPassword.html")
                };

                // The name is encoded because user fields are free text. The title and logo are
                // fixed strings and go in as they are.
                newemail.Body = newemail.Body.Replace("@Model.Title", "Password Reset")
                                                .Replace("@Model.Name", HtmlText(user.Username + " (" + user.LastName + ", " + user.FirstName + ")"))
                                                .Replace("@Model.Url", baseUrl)
                                                .Replace("@Model.TempPass", tempPassword)
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // Only Receiver is set, so the first SendEmail overload sends to this one user.
                return await SendEmail(newemail, compId);
            }
        }

        public static async Task<bool> SendForgot_PasswordEmail(int compId, int userId, string baseUrl)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var user = db.a_user.FirstOrDefault(s => (s.UserId == userId));
                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask()
                {
                    Subject = "CYRIVEL IMS Password Reset",
                    Receiver = user.Email,
                    Body = await RenderViewToStringAsync("Forgot_Password.html")
                };

                newemail.Body = newemail.Body.Replace("@Model.Title", "Password Reset")
                                                .Replace("@Model.Name", HtmlText(user.Username + " (" + user.LastName + ", " + user.FirstName + ")"))
                                                .Replace("@Model.Url", baseUrl)
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                return await SendEmail(newemail, compId);
            }
        }

        /// <summary>
        /// Exactly one of the flags is expected. They are checked in the order created, edited,
        /// cancelled, expired. With none set, the action text stays empty and an empty line is
        /// still sent to everyone.
        /// </summary>
        public static async Task<bool> SendStockCountEmail(int compId, int userId, long stockCountId, bool IsCreated = false,
                                                            bool IsEdited = false, bool IsCancelled = false, bool IsExpired = false)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // user is used only to name who acted in the action text. The acting user never
                // receives this mail, because the recipient query below leaves out that id.
                var user = db.a_user.FirstOrDefault(s => (s.UserId == userId));
                // Every other active user in the database receives the mail. The query is not
                // limited to compId or to any warehouse, and the user who acted is left out.
                var emailUsers = db.a_user.Where(s => (s.UserId != userId) && (s.IsActive));
                // A missing stock count throws when RefNo is read, unless every flag is false.
                var stockCount = db.a_stock_count.FirstOrDefault(x => x.StockCountId == stockCountId);

                // action stays empty when no flag is set, and HtmlText then fills @Model.Type with
                // an empty string.
                string action = "";
                // One task object serves every recipient. Subject, Body and Receiver are all
                // reassigned on each pass, so nothing from one user's mail carries into the next.
                ModelEmailTask newemail = new ModelEmailTask();
                if (IsCreated)
                {
                    // Example: a count with RefNo "SC1", created by a user with Username "u1",
                    // LastName "L" and FirstName "F", reads "To inform you that a new stock count
                    // : [SC1] has been created by u1 (L, F)." On this branch and the next two, a
                    // null user throws.
                    action = "To inform you that a new stock count : [" + stockCount.RefNo + "] has been created by " + user.Username +
                        " (" + user.LastName + ", " + user.FirstName + ").";
                }
                else if (IsEdited)
                {
                    action = "To inform you that stock count : [" + stockCount.RefNo + "] date has been edited by " + user.Username +
                        " (" + user.LastName + ", " + user.FirstName + ").";
                }
                else if (IsCancelled)
                {
                    action = "To inform you that stock count : [" + stockCount.RefNo + "] has been cancelled by " + user.Username +
                        " (" + user.LastName + ", " + user.FirstName + ").";
                }
                else if (IsExpired)
                {
                    // Expiry has no acting user, so user may be null on this branch without
                    // failing.
                    action = "To inform you that stock count : [" + stockCount.RefNo + "] was expired.";
                }

                // The base URL is read once before the loop and reused for every user's logo link.
                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);

                // One mail goes to each user separately, so recipients do not see each other's
                // addresses. A single user's failure is logged by SendEmail and does not stop the
                // loop, which is why the method always returns true.
                foreach (var emailUser in emailUsers)
                {
                    newemail.Subject = "CYRIVEL Stock Count Update";
                    // The template is rendered again on every pass because the Replace calls below
                    // overwrite Body with one user's values.
                    newemail.Body = await RenderViewToStringAsync("StockCountAction.html");
                    // Only Receiver is assigned on the task, so each mail is addressed to exactly
                    // one user.
                    newemail.Receiver = emailUser.Email;
                    newemail.Body = newemail.Body.Replace("@Model.Title", "Stock Count Update")
                                                    .Replace("@Model.Name", HtmlText(emailUser.Username + " (" + emailUser.LastName + ", " + emailUser.FirstName + ")"))
                                                    .Replace("@Model.Type", HtmlText(action))
                                                    .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                    // Each send is awaited before the next begins, so a large user list makes the
                    // call take as long as all the sends put together.
                    await SendEmail(newemail, compId);
                }
                // True comes back even when no other active user exists and nothing was sent, and
                // even when every single send failed.
                return true;
            }
        }

        /// <summary>
        /// type is the notification name SendEmail looks up. The adjustment id is passed on so that
        /// it can read the approval level and decide who is notified next.
        /// </summary>
        public static async Task<bool> SendAdjustmentEmail(int compId, long id, string type)
        {
            // The context stays open for the whole build and until SendEmail returns. The
            // adjustment type, serial lines and item masters read below are all loaded while it is
            // open.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // A missing adjustment throws here, outside any catch, so the caller's task faults
                // instead of returning false.
                var order = db.a_adjustment.FirstOrDefault(s => (s.AdjustmentId == id));
                // One warehouse record serves the subject and the detail row. order.WarehouseId,
                // passed on at the end, drives the recipient lookup.
                var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                // adj is the adjustment type code. It is shown in the detail rows and repeated in
                // every item row.
                var adj = order.a_adjustment_type.Code;
                // Rows are label and value pairs printed in this order. Example:
                // CurrentApprovalLevel 1 and TotalApprovalLevel 3 give "1 of 3". A null level
                // interpolates as an empty string, so a missing current level shows " of 3".
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Order No:", order.RefNo),
                    new Tuple<string, string>("Adjustment Type:", adj),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>(Resources.Localization.a_warehouse_Code + ":", sourceWH.Code + " - " + sourceWH.Description),
                    new Tuple<string, string>("Approval Status:", $"{order.CurrentApprovalLevel} of {order.TotalApprovalLevel}")
                };

                // The remark row is added only for rejected adjustments, after the approval status
                // row.
                if (order.IsRejected)
                {
                    list.Add(new Tuple<string, string>("Rejected Remark:", order.RejectedRemark));
                }

                // Each pair becomes one two-cell table row. The joined rows replace
                // @Model.DetailTable in the template.
                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    // The labels are fixed or come from resources, so only the values are
                    // HTML-encoded.
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                // The header is built as an ordinary row with column names from the localisation
                // resources, so it lands inside @Model.ItemTable together with the item rows.
                itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>" + Resources.Localization.a_adjustment_type_Code + @"</td>
                                            <td>Adjust Qty</td>
                                        </tr>");

                // count numbers the rows from 1, in the order the serial lines come back.
                var count = 0;
                // Every serial row is listed. The adjustment type code is repeated on each row
                // because one adjustment has a single type.
                foreach (a_adjustment_serial adjust in order.a_adjustment_serial.ToList())
                {
                    count++;
                    // The quantity is the change from OriginalQty to NewQty, shown without its
                    // sign. NewQty 3 and OriginalQty 8 give -5, formatted "-5" and shown as "5".
                    // NewQty 12 and OriginalQty 8 show "4". "#" prints no digits for zero, so an
                    // unchanged line leaves the cell empty, and a null on either side throws at
                    // .Value.
                    itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                            </tr>", count, HtmlText(adjust.a_item_serial.a_item_master.Code), HtmlText(adjust.a_item_serial.a_item_master.Description), HtmlText(adj),
                    (adjust.NewQty - adjust.OriginalQty).Value.ToString("#").Replace("-", "")));
                }

                ModelEmailTask newemail = new ModelEmailTask();
                string subject = "";
                // The subject follows the approval state: approved first, then rejected, otherwise
                // the document still counts as a request.
                if (order.IsApproved)
                {
                    subject = "Adjustment Approved | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsRejected)
                {
                    subject = "Adjustment Rejected | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else
                {
                    subject = "Adjustment Request | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                // The header repeats the subject and is encoded, because the subject carries the
                // reference number and warehouse texts.
                newemail.Body = newemail.Body.Replace("@Model.Title", "Adjustment")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // The adjustment id is required here, because "Adjustment Request" reads its
                // approval levels by that id.
                return await SendEmail(newemail, compId, order.WarehouseId, type, order.AdjustmentId);
            }
        }

        /// <summary>
        /// The mail goes to the source warehouse's recipients, and also to the destination's when
        /// the notification has no approval levels.
        /// </summary>
        public static async Task<bool> SendTransferOrderEmail(int compId, long id, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // A missing order makes the warehouse lookup on the next line throw, so the
                // caller's task faults instead of getting false.
                var order = db.a_order.FirstOrDefault(s => (s.OrderId == id));
                var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                // The cast throws when the order has no destination warehouse.
                var destinationWH = StandardHelper.GetWarehouse((int)order.DestinationWarehouseId);
                // The destination row is listed before the origin row. Both come from the
                // warehouse records looked up above, not from navigations on the order.
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Order No:", order.RefNo),
                    new Tuple<string, string>("Doc Type:", order.DocType),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", destinationWH.Code + " - " + destinationWH.Description),
                    new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description)
                };

                string subject = "";

                string status = "";
                // Status checks run in a fixed order: cancelled, short-closed with some line
                // under-issued, issued with some line over-issued, issued, otherwise active.
                // Reordering them changes which label a mixed order gets. These Any checks look at
                // every detail line, inactive ones included, while the table below shows only
                // active lines.
                if (order.IsCancelled)
                {
                    status = "Cancelled";
                    subject = "Transfer Out Cancelled | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsClosed && order.a_order_detail.Any(s => s.Qty > s.IssuedQty))
                {
                    // Example: an order with IsClosed set and one line at Qty 10 and IssuedQty 6
                    // is a short close, whatever its other lines show.
                    status = "Short Close";
                    subject = "Transfer Out Short Close | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsIssued && order.a_order_detail.Any(s => s.IssuedQty > s.Qty))
                {
                    // Example: IsIssued with a line at Qty 10 and IssuedQty 12 is labelled
                    // Completed (Excess), unless the short-close test above matched first.
                    status = "Completed (Excess)";
                    subject = "Transfer Out Completed (Excess) | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsIssued)
                {
                    status = "Completed";
                    subject = "Transfer Out Completed | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else
                {
                    // Active is also the label for a closed order that has no under-issued line
                    // while IsIssued is false. An example is every line at Qty 10 and IssuedQty 10
                    // with only IsClosed set.
                    status = "Active";
                    subject = "New Transfer Out | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }

                // The status row is appended after the fixed rows, so it is always the last detail
                // row.
                list.Add(new Tuple<string, string>("Order Status:", status));

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                // Closed or issued orders get an Issued Qty column and a totals row. Active orders
                // show only the ordered and balance quantities.
                if (order.IsClosed || order.IsIssued)
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Issued Qty</td>
                                            <td>Bal. Qty</td>
                                        </tr>");
                }
                else
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Bal. Qty</td>
                                        </tr>");
                }

                // The totals are summed only over the active lines printed below. They stay
                // decimals until formatted, so rounding happens once, at display.
                int count = 0;
                decimal orderTotal = 0;
                decimal issuedTotal = 0;
                foreach (a_order_detail po in order.a_order_detail.Where(s => s.IsActive).ToList())
                {
                    count++;
                    orderTotal += po.Qty;
                    issuedTotal += po.IssuedQty;
                    if (order.IsClosed || order.IsIssued)
                    {
                        // Example: Qty 10 and IssuedQty 4 show 10, 4 and 6. A fully issued line,
                        // Qty 10 and IssuedQty 10, leaves the balance blank, since "#" prints
                        // nothing for zero. An over-issue of 12 shows -2.
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"),
                            po.IssuedQty.ToString("#"), (po.Qty - po.IssuedQty).ToString("#")));
                    }
                    else
                    {
                        // The balance here uses the same Qty minus IssuedQty, so a partial issue
                        // on an order not yet issued or closed still shows in this column.
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"),
                            (po.Qty - po.IssuedQty).ToString("#")));
                    }
                }

                // The totals row covers only the active lines added above. The balance column is
                // left blank there.
                if (order.IsClosed || order.IsIssued)
                {
                    // Example: active lines ordered 10 and 5, with 10 and 3 issued, give a totals
                    // row of 15 under Order Qty and 13 under Issued Qty.
                    itemTable.Append(@"
                                            <tr>
                                                <td></td>
                                                <td></td>
                                                <td>Total</td>
                                                <td>" + orderTotal.ToString("#") + @"</td>
                                                <td>" + issuedTotal.ToString("#") + @"</td>
                                                <td></td>
                                            </tr>");
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Transfer Order")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // The destination warehouse id is passed so both ends of the transfer are told
                // when the notification has no approval levels.
                return await SendEmail(newemail, compId, order.WarehouseId, type, order.OrderId, order.DestinationWarehouseId);
            }
        }

        /// <summary>
        /// The loan id lets SendEmail read the approval state and tell the borrower or the linked
        /// user once the loan is decided.
        /// </summary>
        public static async Task<bool> SendLoanEmail(int compId, long id, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // As in the other builders, a missing loan throws at the next line instead of
                // returning false.
                var order = db.a_loan.FirstOrDefault(s => (s.LoanId == id));
                var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                // The loan rows cover only reference, creator, time and warehouse. There is no doc
                // type or destination row.
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Order No:", order.RefNo),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>(Resources.Localization.a_warehouse_Code + ":", sourceWH.Code + " - " + sourceWH.Description),
                };

                if (order.IsRejected)
                {
                    list.Add(new Tuple<string, string>("Rejected Remark:", order.RejectedRemark));
                }

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Loan Qty</td>
                                        </tr>");

                var count = 0;
                // Every loan line is listed. There is no IsActive filter and no totals row, unlike
                // the transfer and stock order mails.
                foreach (a_loan_detail po in order.a_loan_detail.ToList())
                {
                    count++;
                    // Loan Qty uses the "#" format, so a zero quantity shows as an empty cell and
                    // fractions are rounded to whole numbers.
                    itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#")));
                }

                ModelEmailTask newemail = new ModelEmailTask();
                string subject = "";
                // The subject checks approved, then rejected, and otherwise treats the loan as a
                // request, the same precedence as the adjustment mail.
                if (order.IsApproved)
                {
                    subject = "Loan Approved | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsRejected)
                {
                    subject = "Loan Rejected | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else
                {
                    subject = "Loan Request | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                // Unlike the other document mails, this one never fills in @Model.Logo, so that
                // placeholder stays in the body as literal text.
                newemail.Body = newemail.Body.Replace("@Model.Title", "Loan")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString());
                // When the notification named by type has no approval levels, the id is not used,
                // and the source warehouse's recipients get the mail.
                return await SendEmail(newemail, compId, order.WarehouseId, type, order.LoanId);
            }
        }

        /// <summary>
        /// This covers PO/ASN receiving at one warehouse. No document id is passed, so the
        /// notification for this type is not expected to use approval levels.
        /// </summary>
        public static async Task<bool> SendPOASNReceivingEmail(int compId, long id, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The lookup is by receiving id only. A missing record throws on the next line, as
                // in the other builders.
                var order = db.a_receiving.FirstOrDefault(s => (s.ReceivingId == id));
                var outletWH = StandardHelper.GetWarehouse(order.WarehouseId);
                // The origin row shows the vendor code, not a warehouse. ?? supplies an empty
                // string only when Code itself is null.
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Ref No:", order.ReceivingRefNo),
                    new Tuple<string, string>("Doc Type:", order.DocType),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", outletWH.Code + " - " + outletWH.Description),
                    new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_vendor.Code ?? "")
                };

                string subject = "";
                string status = "";
                // Receiving adds an IsGenerated state, checked after the received states, so a
                // received document is never labelled generated.
                if (order.IsCancelled)
                {
                    status = "Cancelled";
                    subject = "Receiving Cancelled | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description;
                }
                else if (order.IsClosed && order.a_receiving_detail.Any(s => s.Qty > s.ReceivedQty))
                {
                    // Example: a closed receipt with one line at Qty 10 and ReceivedQty 7 is
                    // labelled Short Close, even if other lines were over-received.
                    status = "Short Close";
                    subject = "Receiving Short Close | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description;
                }
                else if (order.IsReceived && order.a_receiving_detail.Any(s => s.ReceivedQty > s.Qty))
                {
                    status = "Completed Receiving (Excess)";
                    subject = "Receiving Completed (Excess) | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description;
                }
                else if (order.IsReceived)
                {
                    status = "Completed Receiving";
                    subject = "Receiving Completed | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description;
                }
                else if (order.IsGenerated)
                {
                    status = "Completed Generated";
                    subject = "Receiving Completed Generated | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description;
                }
                else
                {
                    status = "Active";
                    subject = "New Receiving | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description;
                }

                list.Add(new Tuple<string, string>("Order Status:", status));

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                // The header shows received columns for closed documents too. Rows pick their date
                // from ReceivedDate when received and ClosedDate when only closed, and a missing
                // date leaves the cell empty.
                if (order.IsReceived || order.IsClosed)
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Carton No.</td>
                                            <td>Supplier Ref. No.</td>
                                            <td>Order Qty</td>
                                            <td>Received Qty</td>
                                            <td>Received Date</td>
                                        </tr>");
                }
                else
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Carton No.</td>
                                            <td>Supplier Ref. No.</td>
                                            <td>Order Qty</td>
                                        </tr>");
                }

                int count = 0;
                decimal orderTotal = 0;
                decimal receivedTotal = 0;
                // All receiving lines are listed with no IsActive filter, and both totals cover
                // every line.
                foreach (a_receiving_detail po in order.a_receiving_detail.ToList())
                {
                    count++;
                    orderTotal += po.Qty;
                    receivedTotal += po.ReceivedQty;
                    // Rows test IsReceived first, so a document that is both received and closed
                    // shows ReceivedDate. ClosedDate is used only when the document is closed but
                    // not received.
                    if (order.IsReceived)
                    {
                        // The date comes from the document, not the line, so every row shows the
                        // same value. A null date is passed to string.Format as null, and the cell
                        // comes out empty.
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                                <td>{6}</td>
                                                <td>{7}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), HtmlText(po.CtnNumber), HtmlText(po.SupplierRefNo), po.Qty.ToString("#"), po.ReceivedQty.ToString("#"),
                            order.ReceivedDate.HasValue ? order.ReceivedDate.Value.ToString("F") : null));
                    }
                    else if (order.IsClosed)
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                                <td>{6}</td>
                                                <td>{7}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), HtmlText(po.CtnNumber), HtmlText(po.SupplierRefNo), po.Qty.ToString("#"), po.ReceivedQty.ToString("#"),
                            order.ClosedDate.HasValue ? order.ClosedDate.Value.ToString("F") : null));
                    }
                    else
                    {
                        // Open receipts show ordered quantities only and get no totals row.
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), HtmlText(po.CtnNumber), HtmlText(po.SupplierRefNo), po.Qty.ToString("#")));
                    }
                }

                // The totals row has four blank leading cells so that Total lines up under
                // Supplier Ref. No. Total ordered and total received sit under their columns.
                if (order.IsReceived || order.IsClosed)
                {
                    itemTable.Append(@"
                                            <tr>
                                                <td></td>
                                                <td></td>
                                                <td></td>
                                                <td></td>
                                                <td>Total</td>
                                                <td>" + orderTotal.ToString("#") + @"</td>
                                                <td>" + receivedTotal.ToString("#") + @"</td>
                                                <td></td>
                                            </tr>");
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Receiving")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // Neither a document id nor a destination is passed, so recipients come only from
                // the receiving warehouse's entry for this type.
                return await SendEmail(newemail, compId, order.WarehouseId, type);
            }
        }

        /// <summary>
        /// This is the same as the PO/ASN receiving mail, but without the carton and supplier
        /// reference columns and with transfer-in wording.
        /// </summary>
        public static async Task<bool> SendDODNReceivingEmail(int compId, long id, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var order = db.a_receiving.FirstOrDefault(s => (s.ReceivingId == id));
                var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                // The origin row uses a_vendor?.Code, so a record without a vendor gives an empty
                // cell here instead of throwing.
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Ref No:", order.ReceivingRefNo),
                    new Tuple<string, string>("Doc Type:", order.DocType),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description),
                    new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_vendor?.Code ?? "")
                };

                string subject = "";
                string status = "";
                // Status precedence matches the PO/ASN mail, including the generated state. Only
                // the subject wording changes to transfer in.
                if (order.IsCancelled)
                {
                    status = "Cancelled";
                    subject = "Transfer In Cancelled | " + order.ReceivingRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsClosed && order.a_receiving_detail.Any(s => s.Qty > s.ReceivedQty))
                {
                    status = "Short Close";
                    subject = "Transfer In Short Close | " + order.ReceivingRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsReceived && order.a_receiving_detail.Any(s => s.ReceivedQty > s.Qty))
                {
                    status = "Completed Receiving (Excess)";
                    subject = "Transfer In Completed (Excess) | " + order.ReceivingRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsReceived)
                {
                    status = "Completed Receiving";
                    subject = "Transfer In Completed | " + order.ReceivingRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsGenerated)
                {
                    status = "Completed Generated";
                    subject = "Transfer In Completed Generated | " + order.ReceivingRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else
                {
                    status = "Active";
                    subject = "New Transfer In | " + order.ReceivingRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }

                list.Add(new Tuple<string, string>("Order Status:", status));

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                if (order.IsReceived || order.IsClosed)
                {
                    // Without the carton and supplier columns, the received header has six cells,
                    // matching the six-cell item rows and totals row below.
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Received Qty</td>
                                            <td>Received Date</td>
                                        </tr>");
                }
                else
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                        </tr>");
                }

                int count = 0;
                decimal orderTotal = 0;
                decimal receivedTotal = 0;
                foreach (a_receiving_detail po in order.a_receiving_detail.ToList())
                {
                    count++;
                    orderTotal += po.Qty;
                    receivedTotal += po.ReceivedQty;
                    // As in the PO/ASN mail, IsReceived wins over IsClosed when choosing which
                    // document date fills the last column.
                    if (order.IsReceived)
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"), po.ReceivedQty.ToString("#"),
                            order.ReceivedDate.HasValue ? order.ReceivedDate.Value.ToString("F") : null));
                    }
                    else if (order.IsClosed)
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"), po.ReceivedQty.ToString("#"),
                            order.ClosedDate.HasValue ? order.ClosedDate.Value.ToString("F") : null));
                    }
                    else
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#")));
                    }
                }

                if (order.IsReceived || order.IsClosed)
                {
                    // Total sits under the description column. The ordered and received totals go
                    // under their own headers, and the date cell is left blank.
                    itemTable.Append(@"
                                            <tr>
                                                <td></td>
                                                <td></td>
                                                <td>Total</td>
                                                <td>" + orderTotal.ToString("#") + @"</td>
                                                <td>" + receivedTotal.ToString("#") + @"</td>
                                                <td></td>
                                            </tr>");
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Transfer Receiving Order")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // Only the receiving warehouse's recipients are looked up. No document id or
                // destination is passed.
                return await SendEmail(newemail, compId, order.WarehouseId, type);
            }
        }

        /// <summary>
        /// The receiving mail of a DO/DN receiving run: one mapped-order mail ("DO/DN Receiving") for
        /// each delivery order the run received into, to the end isorigin names.
        /// </summary>
        public static async Task<bool> SendDOReceivingEmail(int compId, List<a_delivery_order> orders, bool isorigin)
        {
            // Starting at true means an empty list reports success without sending anything.
            bool sent = true;
            foreach (var order in orders)
            {
                // &= does not short-circuit, so every order is still mailed after a failure.
                // Example: results true, false and true leave sent false. An exception from one
                // order, such as a missing delivery order, ends the loop and faults the task.
                sent &= await SendDODNMappedEmail(compId, order.DeliveryOrderId, isorigin, "DO/DN Receiving");
            }
            return sent;
        }

        /// <summary>
        /// isorigin picks which end of the transfer is the subject and gets the mail: the issuing
        /// warehouse when true, the destination when false. The detail rows always show both ends
        /// taken from the order.
        /// </summary>
        public static async Task<bool> SendDODNMappedEmail(int compId, long id, bool isorigin, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // A missing delivery order, or one without a parent order, throws on the next
                // line.
                var order = db.a_delivery_order.FirstOrDefault(s => (s.DeliveryOrderId == id));
                // The destination is loaded first and replaced for the origin case. The cast
                // throws for orders without a destination, even when isorigin is true.
                var sourceWH = StandardHelper.GetWarehouse((int)order.a_order.DestinationWarehouseId);
                // Only this one warehouse is swapped. It decides the subject text and the
                // warehouse id passed to SendEmail.
                if (isorigin)
                {
                    sourceWH = StandardHelper.GetWarehouse(order.a_order.WarehouseId);
                }
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Ref No:", order.DeliveryRefNo),
                };

                // The extra reference is shown only when it has a value, so the row is left out,
                // not left blank.
                if (!string.IsNullOrEmpty(order.ContainerNo))
                {
                    list.Add(new Tuple<string, string>("M3 DN No:", order.ContainerNo));
                }

                // From here the rows read the parent order, so the doc type shown is the order's,
                // not the delivery order's.
                list.Add(new Tuple<string, string>("Doc Type:", order.a_order.DocType));
                list.Add(new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)));
                list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                // The two warehouse rows read the parent order's a_warehouse and a_warehouse1
                // navigations directly. ?. guards only order, which cannot be null by this point.
                list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", order?.a_order.a_warehouse.Code + " - " + order?.a_order.a_warehouse.Description));
                list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_order.a_warehouse1.Code + " - " + order?.a_order.a_warehouse1.Description));

                string subject = "";
                string status = "";
                // Status precedence: cancelled, closed with an under-received line, received with
                // an over-received line, received, otherwise active. There is no generated state
                // here, and the status text is the same for both sides.
                if (order.IsCancelled)
                {
                    status = "Cancelled";
                    if (isorigin)
                    {
                        // Example: isorigin true gives "Transfer Out Cancelled | " followed by the
                        // delivery reference and the issuing warehouse's code and description.
                        // False gives "Transfer In Cancelled" with the destination warehouse.
                        subject = "Transfer Out Cancelled | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                    else
                    {
                        subject = "Transfer In Cancelled | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                }
                else if (order.IsClosed && order.a_delivery_order_detail.Any(s => s.Qty > s.ReceivedQty))
                {
                    status = "Short Close";
                    if (isorigin)
                    {
                        subject = "Transfer Out Short Close | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                    else
                    {
                        subject = "Transfer In Short Close | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                }
                else if (order.IsReceived && order.a_delivery_order_detail.Any(s => s.ReceivedQty > s.Qty))
                {
                    status = "Completed Transfer In (Excess)";
                    if (isorigin)
                    {
                        subject = "Transfer Out Completed (Excess) | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                    else
                    {
                        subject = "Transfer In Completed (Excess) | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                }
                else if (order.IsReceived)
                {
                    status = "Completed Transfer In";
                    if (isorigin)
                    {
                        subject = "Transfer Out Completed | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                    else
                    {
                        subject = "Transfer In Completed | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                }
                else
                {
                    status = "Active";
                    if (isorigin)
                    {
                        subject = "New Transfer Out | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                    else
                    {
                        subject = "New Transfer In | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                    }
                }

                list.Add(new Tuple<string, string>("Order Status:", status));

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                if (order.IsReceived || order.IsClosed)
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Received Qty</td>
                                            <td>Received Date</td>
                                        </tr>");
                }
                else
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                        </tr>");
                }

                int count = 0;
                decimal orderTotal = 0;
                decimal receivedTotal = 0;
                // Every delivery line is listed and counted in the totals. There is no IsActive
                // filter here.
                foreach (a_delivery_order_detail po in order.a_delivery_order_detail.ToList())
                {
                    count++;
                    orderTotal += po.Qty;
                    receivedTotal += po.ReceivedQty;
                    if (order.IsReceived)
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"), po.ReceivedQty.ToString("#"),
                            order.ReceivedDate.HasValue ? order.ReceivedDate.Value.ToString("F") : null));
                    }
                    else if (order.IsClosed)
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"), po.ReceivedQty.ToString("#"),
                            order.ClosedDate.HasValue ? order.ClosedDate.Value.ToString("F") : null));
                    }
                    else
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#")));
                    }
                }

                if (order.IsReceived || order.IsClosed)
                {
                    itemTable.Append(@"
                                            <tr>
                                                <td></td>
                                                <td></td>
                                                <td>Total</td>
                                                <td>" + orderTotal.ToString("#") + @"</td>
                                                <td>" + receivedTotal.ToString("#") + @"</td>
                                                <td></td>
                                            </tr>");
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Transfer Order")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // Only the chosen side's warehouse is notified here. No destination id is passed,
                // so a notification without approval levels never reaches the other end.
                return await SendEmail(newemail, compId, isorigin ? order.a_order.WarehouseId : order.a_order.DestinationWarehouseId.Value, type);
            }
        }

        /// <summary>
        /// Pick &amp; Pack reuses the transfer order tables. Only the side that issues the goods is
        /// notified.
        /// </summary>
        public static async Task<bool> SendPickPackEmail(int compId, long id, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The order is loaded as for a transfer order. A missing order or a null
                // destination throws before any mail is built.
                var order = db.a_order.FirstOrDefault(s => (s.OrderId == id));
                var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                var destinationWH = StandardHelper.GetWarehouse((int)order.DestinationWarehouseId);
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Ref No:", order.RefNo),
                    new Tuple<string, string>("Doc Type:", order.DocType),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", destinationWH.Code + " - " + destinationWH.Description),
                    new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description)
                };

                string subject = "";
                string status = "";
                // Status precedence matches the transfer order mail. Only the subject prefix
                // changes to P&P.
                if (order.IsCancelled)
                {
                    status = "Cancelled";
                    subject = "P&P Cancelled | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsClosed && order.a_order_detail.Any(s => s.Qty > s.IssuedQty))
                {
                    status = "Short Close";
                    subject = "P&P Short Close | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsIssued && order.a_order_detail.Any(s => s.IssuedQty > s.Qty))
                {
                    status = "Completed (Excess)";
                    subject = "P&P Completed Receiving | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsIssued)
                {
                    status = "Completed";
                    subject = "P&P Completed | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else
                {
                    status = "Active";
                    subject = "New P&P | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }

                list.Add(new Tuple<string, string>("Order Status:", status));

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                if (order.IsClosed || order.IsIssued)
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Issued Qty</td>
                                            <td>Bal. Qty</td>
                                        </tr>");
                }
                else
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Bal. Qty</td>
                                        </tr>");
                }

                int count = 0;
                decimal orderTotal = 0;
                decimal issuedTotal = 0;
                // Only active lines are printed and summed, as in the transfer order mail. The
                // status tests above still look at every line.
                foreach (a_order_detail po in order.a_order_detail.Where(s => s.IsActive).ToList())
                {
                    count++;
                    orderTotal += po.Qty;
                    issuedTotal += po.IssuedQty;
                    if (order.IsClosed || order.IsIssued)
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"),
                            po.IssuedQty.ToString("#"), (po.Qty - po.IssuedQty).ToString("#")));
                    }
                    else
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"),
                            (po.Qty - po.IssuedQty).ToString("#")));
                    }
                }

                if (order.IsClosed || order.IsIssued)
                {
                    itemTable.Append(@"
                                            <tr>
                                                <td></td>
                                                <td></td>
                                                <td>Total</td>
                                                <td>" + orderTotal.ToString("#") + @"</td>
                                                <td>" + issuedTotal.ToString("#") + @"</td>
                                                <td></td>
                                            </tr>");
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Pick & Pack")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // Only the order's own warehouse id is passed. There is no document id, so a
                // notification with approval levels has no document state to route by.
                return await SendEmail(newemail, compId, order.WarehouseId, type);
            }
        }

        /// <summary>
        /// One mail is sent per record, and the return value is the result of the last send only.
        /// An empty list returns false without sending anything.
        /// </summary>
        public static async Task<bool> SendInvalidScanEmail(int compId, bool IsPOASN, List<InvalidScanModel> model)
        {
            // One context serves every record in the list, so all lookups for the batch share it.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                bool result = false;
                // Each record's OrderId is read as a receiving id when IsPOASN is true, and as a
                // delivery order id otherwise.
                foreach (var record in model)
                {
                    // These are declared unassigned outside the branches, so the compiler's
                    // definite-assignment check forces each branch to set every one before it is
                    // used.
                    string type;
                    string subject;
                    StringBuilder detailTable;
                    StringBuilder itemTable;
                    string BaseUri;
                    ModelEmailTask newemail;

                    if (IsPOASN)
                    {
                        // This fixed type name is the notification SendEmail looks up, so
                        // invalid-scan mail can be switched on separately from normal receiving
                        // mail.
                        type = "PO/ASN Alien Item Submission";
                        // A missing receiving record throws on the next line. The exception leaves
                        // the loop, so records after it get no mail.
                        var order = db.a_receiving.FirstOrDefault(s => (s.ReceivingId == record.OrderId));
                        var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                        var list = new List<Tuple<string, string>>
                        {
                            new Tuple<string, string>("Ref No:", order.ReceivingRefNo),
                            new Tuple<string, string>("Doc Type:", order.DocType),
                            new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                            new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                            new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description),
                            new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_vendor.Code ?? "")
                        };
                        // Both branches use the same subject prefix. The two kinds of invalid scan
                        // are told apart only by the reference and warehouse that follow it.
                        subject = "Invalid Scanning Activity | " + order.ReceivingRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                        // The status follows the receiving mail's precedence, but it only feeds
                        // the status row and does not change the subject.
                        string status = "";
                        if (order.IsCancelled)
                        {
                            status = "Cancelled";
                        }
                        else if (order.IsClosed && order.a_receiving_detail.Any(s => s.Qty > s.ReceivedQty))
                        {
                            status = "Short Close";
                        }
                        else if (order.IsReceived && order.a_receiving_detail.Any(s => s.ReceivedQty > s.Qty))
                        {
                            status = "Completed Receiving (Excess)";
                        }
                        else if (order.IsReceived)
                        {
                            status = "Completed Receiving";
                        }
                        else if (order.IsGenerated)
                        {
                            status = "Completed Generated";
                        }
                        else
                        {
                            status = "Active";
                        }
                        list.Add(new Tuple<string, string>("Order Status:", status));
                        detailTable = new StringBuilder();
                        foreach (var item in list)
                        {
                            detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                        }

                        itemTable = new StringBuilder();
                        itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Qty</td>
                                            <td>Scanned Date</td>
                                        </tr>");
                        int count = 0;
                        // These rows come from the scan records passed in, not from the document's
                        // lines, so they list only the items flagged as invalid.
                        foreach (InvalidItem i in record.Listing.ToList())
                        {
                            count++;
                            // Qty uses "#", so a zero quantity leaves an empty cell. ScannedDate
                            // uses the culture's full date and time pattern.
                            itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                            </tr>", count, HtmlText(i.SKU), HtmlText(i.Description), i.Qty.ToString("#"), i.ScannedDate.ToString("F")));
                        }

                        // The base URL is read again for every record. It is the same company-1
                        // value each time.
                        BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                        newemail = new ModelEmailTask();
                        newemail.Subject = subject;
                        newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                        newemail.Body = newemail.Body.Replace("@Model.Title", "Receiving Order")
                                                        .Replace("@Model.Header", HtmlText(subject))
                                                        .Replace("@Model.DetailTable", detailTable.ToString())
                                                        .Replace("@Model.ItemTable", itemTable.ToString())
                                                        .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                        // Each send's result overwrites the one before it. A failure on an earlier
                        // record is still logged inside SendEmail.
                        result = await SendEmail(newemail, compId, order.WarehouseId, type);
                    }
                    else
                    {
                        // Transfer-in scans are sent to the destination warehouse's recipients,
                        // because that is where the goods were scanned.
                        type = "Transfer In Alien/Excess Item Submission";
                        // Delivery orders are read together with their parent order. A missing
                        // record throws on the next line and stops the remaining records.
                        var order = db.a_delivery_order.FirstOrDefault(s => (s.DeliveryOrderId == record.OrderId));
                        var sourceWH = StandardHelper.GetWarehouse((int)order.a_order.DestinationWarehouseId);
                        var list = new List<Tuple<string, string>>
                        {
                            new Tuple<string, string>("Order No:", order.DeliveryRefNo),
                            new Tuple<string, string>("Doc Type:", order.a_order.DocType),
                            new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                            new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                            new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description),
                            new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_order.a_warehouse1.Code ?? "")
                        };
                        subject = "Invalid Scanning Activity | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                        string status = "";
                        if (order.IsCancelled)
                        {
                            status = "Cancelled";
                        }
                        else if (order.IsClosed && order.a_delivery_order_detail.Any(s => s.Qty > s.ReceivedQty))
                        {
                            status = "Short Close";
                        }
                        else if (order.IsReceived && order.a_delivery_order_detail.Any(s => s.ReceivedQty > s.Qty))
                        {
                            status = "Completed Transfer In (Excess)";
                        }
                        else if (order.IsReceived)
                        {
                            status = "Completed Transfer In";
                        }
                        else
                        {
                            status = "Active";
                        }
                        list.Add(new Tuple<string, string>("Order Status:", status));
                        // From here the two builders swap roles: itemTable collects the
                        // label/value rows and detailTable collects the scanned items. The Replace
                        // calls below swap them back, so the label rows still land in
                        // @Model.DetailTable and the items in @Model.ItemTable.
                        itemTable = new StringBuilder();
                        foreach (var item in list)
                        {
                            itemTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                        }

                        detailTable = new StringBuilder();
                        detailTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Qty</td>
                                            <td>Scanned Date</td>
                                        </tr>");

                        int count = 0;
                        foreach (InvalidItem i in record.Listing.ToList())
                        {
                            count++;
                            detailTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                            </tr>", count, HtmlText(i.SKU), HtmlText(i.Description), i.Qty.ToString("#"), i.ScannedDate.ToString("F")));
                        }

                        BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                        newemail = new ModelEmailTask();
                        newemail.Subject = subject;
                        newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                        newemail.Body = newemail.Body.Replace("@Model.Title", "Transfer Order")
                                                        .Replace("@Model.Header", HtmlText(subject))
                                                        .Replace("@Model.DetailTable", itemTable.ToString())
                                                        .Replace("@Model.ItemTable", detailTable.ToString())
                                                        .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                        // The destination cast was already done above for the warehouse lookup, so
                        // a null destination would have thrown there first.
                        result = await SendEmail(newemail, compId, (int)order.a_order.DestinationWarehouseId, type);
                    }
                }

                return result;
            }
        }

        // M3
        public static async Task<bool> SendM3ErrorResponseEmail(string error, int compId, string type, long id)
        {
            // One context serves every branch. Only the branch that matches type reads from it.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // Both ids start at 0. A type that matches no branch keeps them at 0, leaves the
                // subject empty and the table without rows, and still calls SendEmail.
                int warehouseId = 0;
                int destWarehouseId = 0;
                // transferFlow is set only by the five branches that test the MLB prefix, and it
                // ends up only in the subject text.
                string transferFlow = "";
                string subject = "";
                List<Tuple<string, string>> list = new List<Tuple<string, string>>();
                // Any failure while loading a document is swallowed, so the mail is still
                // attempted with whatever rows were gathered before the error.
                try
                {
                    // type must equal one of the literal names below exactly. String == compares
                    // ordinally and case-sensitively.
                    if (type == "POASNReceiving")
                    {
                        var order = db.a_receiving.FirstOrDefault(s => s.ReceivingId == id);
                        var outletWH = StandardHelper.GetWarehouse(order.WarehouseId);
                        // warehouseId is set before the rows are added, so a failure while reading
                        // the rows still leaves the mail addressed to this warehouse.
                        warehouseId = outletWH.WarehouseId;
                        subject = "PO/ASN Receiving M3 Integration Error | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description;
                        list.Add(new Tuple<string, string>("Ref No:", order.ReceivingRefNo));
                        list.Add(new Tuple<string, string>("Doc Type:", order.DocType));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", outletWH.Code + " - " + outletWH.Description));
                        list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_vendor.Code ?? ""));
                        // The error text is added last, so a failure part way through drops it.
                        // Example: if GetUserName throws here, the mail carries only the Ref No
                        // and Doc Type rows, although the subject and warehouse are already set.
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "ClosePOASNReceiving")
                    {
                        var order = db.a_receiving.FirstOrDefault(s => s.ReceivingId == id);
                        var outletWH = StandardHelper.GetWarehouse(order.WarehouseId);
                        warehouseId = order.WarehouseId;
                        subject = "Close PO/ASN Receiving M3 Integration Error | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description;
                        list.Add(new Tuple<string, string>("Ref No:", order.ReceivingRefNo));
                        list.Add(new Tuple<string, string>("Doc Type:", order.DocType));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", outletWH.Code + " - " + outletWH.Description));
                        list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_vendor.Code ?? ""));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "ShortCloseNonVSFAReceiving")
                    {
                        var order = db.a_receiving.FirstOrDefault(s => s.ReceivingId == id);
                        var outletWH = StandardHelper.GetWarehouse(order.WarehouseId);

                        // The "MLB" code prefix only chooses between two wording variants in the
                        // subject. It does not change who receives the mail.
                        transferFlow = outletWH.Code.StartsWith("MLB") ? "WTS to STS" : "Non-VSFA to VSFA";
                        warehouseId = outletWH.WarehouseId;
                        subject = ("Short Close " + transferFlow + " Receiving M3 Integration Error | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description);
                        list.Add(new Tuple<string, string>("Ref No:", order.ReceivingRefNo));
                        list.Add(new Tuple<string, string>("Doc Type:", order.DocType));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", outletWH.Code + " - " + outletWH.Description));
                        list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_vendor.Code ?? ""));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "ShortCloseTransferOrder")
                    {
                        var order = db.a_delivery_order.FirstOrDefault(s => s.DeliveryOrderId == id);
                        var sourceWH = StandardHelper.GetWarehouse(order.a_order.WarehouseId);
                        // The destination cast runs before warehouseId is set. A transfer without
                        // a destination therefore leaves both ids at 0, the catch swallows the
                        // exception, and the send is still attempted with an empty subject.
                        var destinationWH = StandardHelper.GetWarehouse((int)order.a_order.DestinationWarehouseId);

                        // For transfer types the prefix is tested on the source warehouse code.
                        // The receiving branches test the receiving warehouse code instead.
                        transferFlow = sourceWH.Code.StartsWith("MLB") ? "STS to STS" : "VSFA to VSFA";
                        warehouseId = sourceWH.WarehouseId;
                        // Transfer errors set a destination as well, so both warehouses are
                        // notified. Receiving and adjustment errors keep 0, which SendEmail treats
                        // as no destination.
                        destWarehouseId = destinationWH.WarehouseId;
                        subject = ("Short Close " + transferFlow + " Transfer Receiving M3 Integration Error | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description);
                        list.Add(new Tuple<string, string>("Ref No:", order.DeliveryRefNo));
                        list.Add(new Tuple<string, string>("Doc Type:", order.a_order.DocType));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", destinationWH.Code + " - " + destinationWH.Description));
                        list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "TransferIssuance")
                    {
                        // Transfer issuance reads an order, not a delivery order, so id is an
                        // order id on this branch.
                        var order = db.a_order.FirstOrDefault(s => s.OrderId == id);
                        var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                        var destinationWH = StandardHelper.GetWarehouse((int)order.DestinationWarehouseId);

                        transferFlow = sourceWH.Code.StartsWith("MLB") ? "STS to STS" : "VSFA to VSFA";
                        warehouseId = sourceWH.WarehouseId;
                        destWarehouseId = destinationWH.WarehouseId;
                        subject = (transferFlow + " Transfer Issuance M3 Integration Error | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description);
                        list.Add(new Tuple<string, string>("Ref No:", order.RefNo));
                        list.Add(new Tuple<string, string>("Doc Type:", order.DocType));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", destinationWH.Code + " - " + destinationWH.Description));
                        list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "NonVSFAReceving")
                    {
                        // These are the same receiving rows as in the PO/ASN branches. Only the
                        // subject wording and the MLB-based flow text differ.
                        var order = db.a_receiving.FirstOrDefault(s => s.ReceivingId == id);
                        var outletWH = StandardHelper.GetWarehouse(order.WarehouseId);

                        transferFlow = outletWH.Code.StartsWith("MLB") ? "WTS to STS" : "Non-VSFA to VSFA";
                        warehouseId = outletWH.WarehouseId;
                        subject = (transferFlow + " Transfer Receiving M3 Integration Error | " + order.ReceivingRefNo + " | " + outletWH.Code + " - " + outletWH.Description);
                        list.Add(new Tuple<string, string>("Ref No:", order.ReceivingRefNo));
                        list.Add(new Tuple<string, string>("Doc Type:", order.DocType));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", outletWH.Code + " - " + outletWH.Description));
                        list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", order?.a_vendor.Code ?? ""));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "VSFATransferReceiving")
                    {
                        // As in the short-close transfer branch, id is a delivery order id, and
                        // both warehouses come from its parent order.
                        var order = db.a_delivery_order.FirstOrDefault(s => s.DeliveryOrderId == id);
                        var sourceWH = StandardHelper.GetWarehouse(order.a_order.WarehouseId);
                        var destinationWH = StandardHelper.GetWarehouse((int)order.a_order.DestinationWarehouseId);

                        transferFlow = sourceWH.Code.StartsWith("MLB") ? "STS to STS" : "VSFA to VSFA";
                        warehouseId = sourceWH.WarehouseId;
                        destWarehouseId = destinationWH.WarehouseId;
                        subject = (transferFlow + " Transfer Receiving M3 Integration Error | " + order.DeliveryRefNo + " | " + sourceWH.Code + " - " + sourceWH.Description);
                        list.Add(new Tuple<string, string>("Ref No:", order.DeliveryRefNo));
                        list.Add(new Tuple<string, string>("Doc Type:", order.a_order.DocType));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", destinationWH.Code + " - " + destinationWH.Description));
                        list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "Adjustment")
                    {
                        // Adjustment and stock count errors name one warehouse and carry no doc
                        // type row. destWarehouseId stays 0, so only that warehouse is notified.
                        var order = db.a_adjustment.FirstOrDefault(s => s.AdjustmentId == id);
                        var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                        warehouseId = sourceWH.WarehouseId;
                        subject = ("Adjustment M3 Integration Error | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description);
                        list.Add(new Tuple<string, string>("Ref No:", order.RefNo));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>(Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "StockCountAdjustment")
                    {
                        // id is read as a stock count id on this branch.
                        var order = db.a_stock_count.FirstOrDefault(s => s.StockCountId == id);
                        var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                        warehouseId = sourceWH.WarehouseId;
                        subject = ("Stock Count Adjustment M3 Integration Error | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description);
                        list.Add(new Tuple<string, string>("Ref No:", order.RefNo));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>(Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                    else if (type == "ClosePickPack")
                    {
                        // Close Pick & Pack notifies both ends, like the transfer errors, because
                        // it sets destWarehouseId.
                        var order = db.a_order.FirstOrDefault(s => s.OrderId == id);
                        var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                        var destinationWH = StandardHelper.GetWarehouse((int)order.DestinationWarehouseId);
                        warehouseId = sourceWH.WarehouseId;
                        destWarehouseId = destinationWH.WarehouseId;
                        subject = ("Close Pick & Pack M3 Integration Error | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description);
                        list.Add(new Tuple<string, string>("Ref No:", order.RefNo));
                        list.Add(new Tuple<string, string>("Doc Type:", order.DocType));
                        list.Add(new Tuple<string, string>("Created By: ", AclHelper.GetUserName(order.CreatedBy)));
                        list.Add(new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")));
                        list.Add(new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", destinationWH.Code + " - " + destinationWH.Description));
                        list.Add(new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description));
                        list.Add(new Tuple<string, string>("Error Message:", error));
                    }
                }
                catch (Exception)
                { }

                // The table is built from whatever rows were gathered, which may be none.
                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                // @Model.ItemTable is replaced with an empty string, so error mails carry only the
                // detail rows.
                newemail.Body = newemail.Body.Replace("@Model.Title", "M3 Error Response")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", "")
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // All error types share one notification name, so recipients are set up once per
                // warehouse, not per error type.
                return await SendEmail(newemail, compId, warehouseId, "M3 Error Response", null, destWarehouseId);
            }
        }

        /// <summary>
        /// A sub-location transfer needs both a source and a destination sub-warehouse. If either
        /// is missing, or the delivery order is not found, the method returns false and nothing is
        /// built.
        /// </summary>
        public static async Task<bool> SendSubLocationTransferEmail(int compId, long id, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The delivery order is looked up first. The check below decides whether anything
                // is sent.
                var order = db.a_delivery_order.FirstOrDefault(s => s.DeliveryOrderId == id);
                // These empty objects are placeholders. The only path that continues replaces both
                // of them.
                a_sub_warehouse sourceSW = new a_sub_warehouse();
                a_sub_warehouse destinationSW = new a_sub_warehouse();

                // Both sub-warehouse ids on the parent order must be set. Example: an order with
                // SubWarehouseId set but no DestinationSubWarehouseId returns false before any row
                // is built.
                if (order != null && order.a_order.SubWarehouseId != null && order.a_order.DestinationSubWarehouseId != null)
                {
                    sourceSW = StandardHelper.GetSubWarehouse((int)order.a_order.SubWarehouseId);
                    destinationSW = StandardHelper.GetSubWarehouse((int)order.a_order.DestinationSubWarehouseId);
                }
                else
                {
                    return false;
                }

                // The row labels and the sub-warehouses are paired as written: "Dest." shows the
                // source sub-warehouse and "Ori." shows the destination.
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Ref No:", order.a_order.RefNo),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>("Dest. "+Resources.Localization.a_sub_warehouse_Code+":", sourceSW.Code + " - " + sourceSW.Description),
                    new Tuple<string, string>("Ori. "+Resources.Localization.a_sub_warehouse_Code+":", destinationSW.Code + " - " + destinationSW.Description)
                };

                string subject = "";
                string status = "";
                // Only cancelled and closed are told apart here. Received or issued quantities
                // play no part in the status.
                if (order.IsCancelled)
                {
                    status = "Cancelled";
                    subject = "Sublocation Transfer Cancelled | " + order.a_order.RefNo + " | " + sourceSW.Code + " - " + sourceSW.Description;
                }
                else if (order.IsClosed)
                {
                    status = "Closed";
                    subject = "Sublocation Transfer Closed | " + order.a_order.RefNo + " | " +  sourceSW.Code + " - " + sourceSW.Description;
                }
                else
                {
                    status = "Active";
                    subject = "New Sublocation Transfer | " + order.a_order.RefNo + " | " + sourceSW.Code + " - " + sourceSW.Description;
                }
                list.Add(new Tuple<string, string>("Order Status:", status));

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                        </tr>");

                int count = 0;
                decimal orderTotal = 0;
                // The received total is summed but never shown, because this table has no totals
                // row.
                decimal receivedTotal = 0;
                // Every delivery line is listed with its ordered quantity only.
                foreach (a_delivery_order_detail po in order.a_delivery_order_detail.ToList())
                {
                    count++;
                    orderTotal += po.Qty;
                    receivedTotal += po.ReceivedQty;
                    itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#")));
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Sublocation Transfer")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // Only the parent order's main warehouse is notified. The sub-warehouses play no
                // part in choosing recipients.
                return await SendEmail(newemail, compId, order.a_order.WarehouseId, type);
            }
        }

        /// <summary>
        /// The period and warehouse come from the caller, and each discrepancy row is printed as
        /// given. An empty result still sends a mail with only the header row.
        /// </summary>
        public static async Task<bool> SendDiscrepancyTranEmail(int compId, string type, int warehouseId, DateTime yesterday_start, DateTime yesterday_end, List<IntegrationDiscrepancyFormat> result)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The warehouse record supplies the outlet code for the detail row and the
                // subject, and its id for the recipient lookup.
                var warehouse = StandardHelper.GetWarehouse(warehouseId);
                // A fixed day-month-year format is used so that the period reads the same whatever
                // the server culture. Example: "01-02-2024 00:00:00 to 01-02-2024 23:59:59".
                var PeriodStr = String.Join(" to ", new string[] { yesterday_start.ToString("dd-MM-yyyy HH:mm:ss"), yesterday_end.ToString("dd-MM-yyyy HH:mm:ss") });

                var list = new List<Tuple<string, string>>();
                list.Add(new Tuple<string, string>("Tran. Period: ", PeriodStr));
                // The outlet row shows the code alone, without the description the other mails
                // add.
                list.Add(new Tuple<string, string>("Outlet: ", warehouse.Code));

                StringBuilder detailTable = new StringBuilder();

                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                itemTable.Append(@"
                                    <tr>
                                        <td>No.</td>
                                        <td>Doc No.</td>
                                        <td>Doc Type</td>
                                        <td>Order Qty</td>
                                        <td>Received Qty</td>
                                        <td>Posted Qty</td>
                                    </tr>");

                var count = 0;
                // Example: a row with OrderQty 10, ReceivedQty 10 and PostedQty 0 prints 10, 10
                // and an empty cell, since "#" prints nothing for zero.
                foreach (IntegrationDiscrepancyFormat i in result)
                {
                    count++;
                    itemTable.Append(string.Format(@"
                                        <tr>
                                            <td>{0}</td>
                                            <td>{1}</td>
                                            <td>{2}</td>
                                            <td>{3}</td>
                                            <td>{4}</td>
                                            <td>{5}</td>
                                        </tr>", count, HtmlText(i.DocNo), HtmlText(i.DocType), i.OrderQty.ToString("#"), i.ReceivedQty.ToString("#"), i.PostedQty.ToString("#")));
                }

                // The subject holds only the warehouse code. The period appears in the detail rows
                // alone.
                string subject = "Daily Integration Discrepancy for " + warehouse.Code;
                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Daily Integration Discrepancy")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // No document id or destination is passed, so only this warehouse's recipients for
                // type are looked up.
                return await SendEmail(newemail, compId, warehouse.WarehouseId, type);
            }
        }

        /// <summary>
        /// Stock orders notify both the source and the destination warehouses. The order id is
        /// passed in case the notification for this type has approval levels.
        /// </summary>
        public static async Task<bool> SendCreateStockOrderEmail(int compId, long id, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // A missing order, or one without a destination warehouse, throws within the next
                // two lines instead of returning false.
                var order = db.a_order.FirstOrDefault(s => s.OrderId == id);
                var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                var destWH = StandardHelper.GetWarehouse((int)order.DestinationWarehouseId);
                // Doc Type shows "-" when empty or null, where the transfer order mail prints the
                // value as stored.
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Order No:", order.RefNo),
                    new Tuple<string, string>("Doc Type:", string.IsNullOrEmpty(order.DocType) ? "-" : order.DocType),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", destWH.Code + " - " + destWH.Description),
                    new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description)
                };

                string subject = "";
                string status = "";
                // Status precedence matches the transfer order mail: cancelled, short close,
                // excess, completed, then active.
                if (order.IsCancelled)
                {
                    status = "Cancelled";
                    subject = "Stock Order Cancelled | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsClosed && order.a_order_detail.Any(s => s.Qty > s.IssuedQty))
                {
                    status = "Short Close";
                    subject = "Stock Order Short Close | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsIssued && order.a_order_detail.Any(s => s.IssuedQty > s.Qty))
                {
                    status = "Completed (Excess)";
                    subject = "Stock Order Completed (Excess) | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsIssued)
                {
                    status = "Completed";
                    subject = "Stock Order Completed | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else
                {
                    status = "Active";
                    subject = "New Stock Order | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }

                list.Add(new Tuple<string, string>("Order Status:", status));

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                if (order.IsClosed || order.IsIssued)
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Issued Qty</td>
                                            <td>Bal. Qty</td>
                                        </tr>");
                }
                else
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Bal. Qty</td>
                                        </tr>");
                }

                int count = 0;
                decimal orderTotal = 0;
                decimal issuedTotal = 0;
                // Only active lines are printed and summed. The status tests above look at every
                // line.
                foreach (a_order_detail po in order.a_order_detail.Where(s => s.IsActive).ToList())
                {
                    count++;
                    orderTotal += po.Qty;
                    issuedTotal += po.IssuedQty;
                    if (order.IsClosed || order.IsIssued)
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"), 
                            po.IssuedQty.ToString("#"), (po.Qty-po.IssuedQty).ToString("#")));
                    }
                    else
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"), 
                            (po.Qty - po.IssuedQty).ToString("#")));
                    }
                }

                if (order.IsClosed || order.IsIssued)
                {
                    // Example: two active lines ordered 8 and 4, with 8 and 0 issued, give totals
                    // of 12 and 8. The zero-issued line shows a blank Issued Qty cell.
                    itemTable.Append(@"
                                            <tr>
                                                <td></td>
                                                <td></td>
                                                <td>Total</td>
                                                <td>" + orderTotal.ToString("#") + @"</td>
                                                <td>" + issuedTotal.ToString("#") + @"</td>
                                                <td></td>
                                            </tr>");
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Stock Order")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");
                // The order id and the destination are both passed. A notification with approval
                // levels gets the id, and one without them also reaches the destination warehouse.
                return await SendEmail(newemail, compId, order.WarehouseId, type, order.OrderId, order.DestinationWarehouseId);
            }
        }

        /// <summary>
        /// This differs from the create mail only in the subject for active orders, which reads
        /// "Edited" instead of "New".
        /// </summary>
        public static async Task<bool> SendEditStockOrderEmail(int compId, long id, string type)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The order is loaded exactly as in the create mail. The difference between the
                // two mails is confined to the active-state subject.
                var order = db.a_order.FirstOrDefault(s => s.OrderId == id);
                var sourceWH = StandardHelper.GetWarehouse(order.WarehouseId);
                var destWH = StandardHelper.GetWarehouse((int)order.DestinationWarehouseId);
                var list = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>("Order No:", order.RefNo),
                    new Tuple<string, string>("Doc Type:", string.IsNullOrEmpty(order.DocType) ? "-" : order.DocType),
                    new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                    new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                    new Tuple<string, string>("Dest. "+Resources.Localization.a_warehouse_Code+":", destWH.Code + " - " + destWH.Description),
                    new Tuple<string, string>("Ori. "+Resources.Localization.a_warehouse_Code+":", sourceWH.Code + " - " + sourceWH.Description)
                };

                string subject = "";
                string status = "";
                // The states other than active share the create mail's subjects, so an edit made
                // after issue or closure reads the same as any other update in that state.
                if (order.IsCancelled)
                {
                    status = "Cancelled";
                    subject = "Stock Order Cancelled | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsClosed && order.a_order_detail.Any(s => s.Qty > s.IssuedQty))
                {
                    status = "Short Close";
                    subject = "Stock Order Short Close | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsIssued && order.a_order_detail.Any(s => s.IssuedQty > s.Qty))
                {
                    status = "Completed (Excess)";
                    subject = "Stock Order Completed (Excess) | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else if (order.IsIssued)
                {
                    status = "Completed";
                    subject = "Stock Order Completed | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                else
                {
                    status = "Active";
                    // Edits are reported only while the order is active. Later states keep their
                    // usual subjects.
                    subject = "Stock Order Edited | " + order.RefNo + " | " + sourceWH.Code + " - " + sourceWH.Description;
                }
                list.Add(new Tuple<string, string>("Order Status:", status));

                StringBuilder detailTable = new StringBuilder();
                foreach (var item in list)
                {
                    detailTable.Append(@"
                                            <tr>
                                                <td>" + item.Item1 + @"</td>
                                                <td>" + HtmlText(item.Item2) + @"</td>
                                            </tr>");
                }

                // Item Detail
                StringBuilder itemTable = new StringBuilder();
                if (order.IsClosed || order.IsIssued)
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Issued Qty</td>
                                            <td>Bal. Qty</td>
                                        </tr>");
                }
                else
                {
                    itemTable.Append(@"
                                        <tr>
                                            <td>No</td>
                                            <td>" + Resources.Localization.a_item_master_Code + @"</td>
                                            <td>" + Resources.Localization.a_item_master_Description + @"</td>
                                            <td>Order Qty</td>
                                            <td>Bal. Qty</td>
                                        </tr>");
                }

                int count = 0;
                decimal orderTotal = 0;
                decimal issuedTotal = 0;
                foreach (a_order_detail po in order.a_order_detail.Where(s => s.IsActive).ToList())
                {
                    count++;
                    orderTotal += po.Qty;
                    issuedTotal += po.IssuedQty;
                    if (order.IsClosed || order.IsIssued)
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                                <td>{5}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"),
                            po.IssuedQty.ToString("#"), (po.Qty - po.IssuedQty).ToString("#")));
                    }
                    else
                    {
                        itemTable.Append(string.Format(@"
                                            <tr>
                                                <td>{0}</td>
                                                <td>{1}</td>
                                                <td>{2}</td>
                                                <td>{3}</td>
                                                <td>{4}</td>
                                            </tr>", count, HtmlText(po.a_item_master.Code), HtmlText(po.a_item_master.Description), po.Qty.ToString("#"),
                            (po.Qty - po.IssuedQty).ToString("#")));
                    }
                }

                if (order.IsClosed || order.IsIssued)
                {
                    itemTable.Append(@"
                                            <tr>
                                                <td></td>
                                                <td></td>
                                                <td>Total</td>
                                                <td>" + orderTotal.ToString("#") + @"</td>
                                                <td>" + issuedTotal.ToString("#") + @"</td>
                                                <td></td>
                                            </tr>");
                }

                string BaseUri = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(1, SystemParameter.SP_BaseUrl);
                ModelEmailTask newemail = new ModelEmailTask();
                newemail.Subject = subject;
                newemail.Body = await RenderViewToStringAsync("OrderTemplate.html");
                newemail.Body = newemail.Body.Replace("@Model.Title", "Stock Order")
                                                .Replace("@Model.Header", HtmlText(subject))
                                                .Replace("@Model.DetailTable", detailTable.ToString())
                                                .Replace("@Model.ItemTable", itemTable.ToString())
                                                .Replace("@Model.Logo", BaseUri + "/Content/Images/logoSelmedor.png");

                // The recipient rule is the same as in the create mail: the source warehouse, plus
                // the destination when the notification for type has no approval levels.
                return await SendEmail(newemail, compId, order.WarehouseId, type, order.OrderId, order.DestinationWarehouseId);
            }
        }
    }
}
