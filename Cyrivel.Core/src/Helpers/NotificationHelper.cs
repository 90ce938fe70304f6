/*
 * Builds Bootstrap modal HTML with jQuery start-up scripts for success, warning and error dialogs,
 * and dispatches notifications through in-app web messages, SMTP email and FCM pushes. The plain
 * dialog methods join fixed markup fragments around the message. The Once variants read the
 * company's EnableModernMessage parameter to choose between two markup styles. The send methods
 * first resolve recipients from active a_notification_recipient rows and their first config, then
 * build a JSON message and an HTML email from a template. They then bulk insert one
 * a_notification_message row per web recipient, signal the SignalR UserSessionHub, and send one
 * SMTP email, with SendNotifyNotification also pushing to handheld users. PushNotification relies
 * on the static _restClient and _firebaseToken, which InitializePushNotification sets up and
 * GetAccessTokenAsync refreshes when a push returns 401.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using JsonDataClass;
using Microsoft.AspNet.SignalR.Client;
using Resources;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Every member is static. The only shared state is the fixed markup fragments and the push
    /// client fields _restClient, _firebaseToken and PushNotificationUrl, which every caller of
    /// PushNotification shares.
    /// </summary>
    public class NotificationHelper
    {
        /// <summary>
        /// Opens three nested divs (modal, dialog, content) for the success dialog with id
        /// modal-info. They stay open until the last three closing tags of suffixinfo, so the
        /// fragments only balance when joined in the order prefix, content, message, suffix.
        /// </summary>
        private static string prefixinfo = "<div class=\"modal fade system-msg\" id=\"modal-info\">" +
                                                     "<div class=\"modal-dialog\">" +
                                                         "<div class=\"modal-content success-msg\">";
        /// <summary>
        /// Holds the close button, the check-circle icon and the Success label, and ends with an
        /// open paragraph tag that the message fills.
        /// </summary>
        private static string contentinfo = "<div class=\"content-close\">" +
                                                                 "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\">" +
                                                                     "<span><i class=\"bi bi-x\"></i></span>" +
                                                                 "</button>" +
                                                             "</div>" +
                                                             "<div class=\"content-icon\">" +
                                                                 "<div>" +
                                                                     "<i class=\"bi bi-check-circle\"></i>" +
                                                                 "</div>" +
                                                             "</div>" +
                                                             "<div class=\"content-text\">" +
                                                                 "<div>" +
                                                                     "<label>Success</label>" +
                                                                     "<p>";
        /// <summary>
        /// Closes the message paragraph and the text wrappers, adds a dismissing OK button, and
        /// then closes the three divs opened by prefixinfo.
        /// </summary>
        private static string suffixinfo = "</p>" +
                                                                 "</div>" +
                                                             "</div>" +
                                                             "<div class=\"content-button\">" +
	                                                            "<button class=\"btn btn-success\" data-dismiss=\"modal\">OK</button>" +
                                                             "</div>" +
                                                         "</div>" +
                                                     "</div>" +
                                                    "</div>";
        /// <summary>
        /// The script uses toggle rather than show, so running it a second time on the same page
        /// hides the dialog again.
        /// </summary>
        private static string openModalInfo = "<Script>$(document).ready(function(){ $('#modal-info').modal('toggle')});</Script>";


        /// <summary>
        /// Warning counterpart of prefixinfo, with id modal-warning and the warning-msg content
        /// class.
        /// </summary>
        private static string prefixwarn = "<div class=\"modal fade system-msg\" id=\"modal-warning\">" +
                                                       "<div class=\"modal-dialog\">" +
                                                           "<div class=\"modal-content warning-msg\">";
        /// <summary>
        /// Matches contentinfo except for the exclamation-triangle icon and the Warning label. The
        /// trailing open paragraph again expects the message next.
        /// </summary>
        private static string contentwarn = "<div class=\"content-close\">" +
                                                                 "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\">" +
                                                                     "<span><i class=\"bi bi-x\"></i></span>" +
                                                                 "</button>" +
                                                             "</div>" +
                                                             "<div class=\"content-icon\">" +
                                                                 "<div>" +
                                                                     "<i class=\"bi bi-exclamation-triangle\"></i>" +
                                                                 "</div>" +
                                                             "</div>" +
                                                             "<div class=\"content-text\">" +
                                                                 "<div>" +
                                                                     "<label>Warning</label>" +
                                                                     "<p>";
        /// <summary>
        /// Closes the warning dialog in the same way as suffixinfo, with a btn-warning OK button.
        /// </summary>
        private static string suffixwarn = "</p>" +
                                                                 "</div>" +
                                                             "</div>" +
                                                             "<div class=\"content-button\">" +
	                                                             "<button class=\"btn btn-warning\" data-dismiss=\"modal\">OK</button>" +
                                                             "</div>" +
                                                         "</div>" +
                                                     "</div>" +
                                                 "</div>";
        /// <summary>
        /// Like openModalInfo, this toggles rather than shows, so a second copy of the script on
        /// the same page hides the warning again.
        /// </summary>
        private static string openModalWarn = "<Script>$(document).ready(function(){ $('#modal-warning').modal('toggle')});</Script>";

        /// <summary>
        /// Error counterpart of prefixinfo, with id modal-danger and the danger-msg content class.
        /// </summary>
        private static string prefixerror = "<div class=\"modal fade system-msg\" id=\"modal-danger\">" +
                                                      "<div class=\"modal-dialog\">" +
                                                          "<div class=\"modal-content danger-msg\">";
        /// <summary>
        /// Matches contentinfo except for the x-octagon icon and the Error label.
        /// </summary>
        private static string contenterror = "<div class=\"content-close\">" +
                                                                 "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\">" +
                                                                     "<span><i class=\"bi bi-x\"></i></span>" +
                                                                 "</button>" +
                                                             "</div>" +
                                                             "<div class=\"content-icon\">" +
                                                                 "<div>" +
                                                                     "<i class=\"bi bi-x-octagon\"></i>" +
                                                                 "</div>" +
                                                             "</div>" +
                                                             "<div class=\"content-text\">" +
                                                                 "<div>" +
                                                                     "<label>Error</label>" +
                                                                     "<p>";
        /// <summary>
        /// Closes the error dialog with a btn-danger OK button and the three outer divs from
        /// prefixerror.
        /// </summary>
        private static string suffixerror = "</p>" +
                                                                 "</div>" +
                                                             "</div>" +
                                                             "<div class=\"content-button\">" +
		                                                         "<button class=\"btn btn-danger\" data-dismiss=\"modal\">OK</button>" +
		                                                     "</div>" +
                                                         "</div>" +
                                                     "</div>" +
                                                 "</div>";
        /// <summary>
        /// Toggles the modal-danger dialog once the document is ready, with the same toggle
        /// behaviour as the other two scripts.
        /// </summary>
        private static string openModalError = "<Script>$(document).ready(function(){ $('#modal-danger').modal('toggle')});</Script>";
        /// <summary>
        /// Builds the success dialog with the fixed id modal-info and a script that toggles it on
        /// page ready. The message goes in unencoded, and since the id is fixed, only one such
        /// dialog should be on a page at a time.
        /// </summary>
        public static string Inform(string message)
        {
            // The message sits between the open and close paragraph tags. A null message joins as
            // an empty string under C# concatenation, which leaves an empty paragraph in the
            // dialog.
            return prefixinfo + contentinfo + message + suffixinfo + openModalInfo;
        }
        /// <summary>
        /// This is the warning counterpart of Inform, using the fixed id modal-warning.
        /// </summary>
        public static string Warning(string message)
        {
            // Assembled in the same order as Inform, so the warning fragments balance only when
            // joined as prefix, content, message, suffix, script.
            return prefixwarn + contentwarn + message + suffixwarn + openModalWarn;
        }

        /// <summary>
        /// This is the error counterpart of Inform, using the fixed id modal-danger.
        /// </summary>
        public static string Error(string message)
        {
            // Same assembly as Inform with the error fragments. The modal-danger id is shared by
            // every dialog this method returns.
            return prefixerror + contenterror + message + suffixerror + openModalError;
        }

        /// <summary>
        /// Returns a dialog meant to be shown once: the element removes itself from the page after
        /// it is hidden, so the same id can be injected again later. The company's
        /// EnableModernMessage parameter selects between two markup styles.
        /// </summary>
        public static string InformOnce(string message, int companyId = 0)
        {
            // Stays false unless the system parameter below reads as true, so the classic markup
            // is the default.
            bool enableModernMsg = false;
            // A companyId of 0 means the first active company is used. If no company is active,
            // this throws.
            if (companyId == 0)
            {
                // FirstOrDefault is used without ordering here, so which active company counts as
                // first is left to the database.
                companyId = new CyrivelDataEntities().a_company.FirstOrDefault(x => x.IsActive).CompanyId;
            }

            // The parameter is read as a bool for the resolved company id. Only a true value
            // switches to the modern markup.
            if (StandardHelper.GetSystemParameter<bool>(companyId, SystemParameter.EnableModernMessage))
            {
                enableModernMsg = true;
            }

            // Both branches below assign the markup, so this empty value is never returned.
            string modal = "";
            // The modern style reuses the system-msg structure of Inform but has its own id,
            // modal-info-once, so it does not clash with a modal-info dialog on the same page.
            if (enableModernMsg)
            {
                // The message is placed into the markup as-is, so callers may pass HTML.
                modal = "<div class=\"modal fade system-msg\" id=\"modal-info-once\">" +
	                           "<div class=\"modal-dialog\">" +
		                           "<div class=\"modal-content success-msg\">" +
                                       "<div class=\"content-close\">" +
				                           "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\">" +
                                               "<span><i class=\"bi bi-x\"></i></span>" +
                                           "</button>" +
			                           "</div>" +
			                           "<div class=\"content-icon\">" +
				                           "<div>" +
					                           "<i class=\"bi bi-check-circle\"></i>" +
				                           "</div>" +
			                           "</div>" +
			                           "<div class=\"content-text\">" +
				                           "<div>" +
					                           "<label>Success</label>" +
					                           "<p>" + message + "</p>" +
				                           "</div>" +
                                       "</div>" +
                                       "<div class=\"content-button\">" +
						                   "<button class=\"btn btn-success\" data-dismiss=\"modal\">OK</button>" +
					                   "</div>" +
		                           "</div>" +
	                           "</div>" +
                           "</div>" +
                           "<Script>" +
                               "$(document).ready(function() { " +
                                   "$('#modal-info-once').modal('show');" +
                                   "$('#modal-info-once').on('hidden.bs.modal', function (e) {" +
                                       "$(this).remove();" +
                                   "});" +
                               "});" +
                           "</Script>";
            }
            else
            {
                // The classic style sets a z-index of 9999 so that it sits above other open
                // modals.
                modal = "<div class=\"modal fade\" id=\"modal-info-once\" style=\"z-index: 9999;\">" +
                               "<div class=\"modal-dialog\">" +
                                   "<div class=\"modal-content bg-info\">" +
                                       "<div class=\"modal-header\">" +
                                           "<h4 class=\"modal-title\">Information</h4>" +
                                           "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\"><span aria-hidden=\"true\">&times;</span></button>" +
                                       "</div>" +
                                       "<div class=\"modal-body\">" +
                                           "<p>" + message + "</p>" +
                                       "</div>" +
                                       "<div class=\"modal-footer justify-content-between\">" +
                                           "<button type=\"button\" class=\"btn btn-outline-light\" data-dismiss=\"modal\">Close</button>" +
                                       "</div>" +
                                   "</div>" +
                               "</div>" +
                           "</div>" +
                           "<Script>" +
                               "$(document).ready(function() { " +
                                   "$('#modal-info-once').modal('show');" +
                                   "$('#modal-info-once').on('hidden.bs.modal', function (e) {" +
                                       "$(this).remove();" +
                                   "});" +
                               "});" +
                           "</Script>";
            }

            // Returns the markup plus its script for the caller to inject. The script shows the
            // dialog and removes it from the page once it is hidden.
            return modal;
        }

        /// <summary>
        /// This is the warning counterpart of InformOnce, with the same company lookup and
        /// self-removal rules.
        /// </summary>
        public static string WarningOnce(string message, int companyId = 0)
        {
            // Starts as false, as in InformOnce. A change to the company lookup or parameter check
            // must be made in all three Once methods to keep them in step.
            bool enableModernMsg = false;
            if (companyId == 0)
            {
                // Resolves the company in the same way as InformOnce, with the same unordered
                // FirstOrDefault choice.
                companyId = new CyrivelDataEntities().a_company.FirstOrDefault(x => x.IsActive).CompanyId;
            }

            // The same EnableModernMessage parameter drives the success, warning and error Once
            // dialogs.
            if (StandardHelper.GetSystemParameter<bool>(companyId, SystemParameter.EnableModernMessage))
            {
                enableModernMsg = true;
            }

            // Overwritten by one of the two branches below.
            string modal = "";
            if (enableModernMsg)
            {
                // Uses id modal-warning-once, which differs from the modal-warning id used by
                // Warning, so one dialog of each kind can be present at once.
                modal = "<div class=\"modal fade system-msg\" id=\"modal-warning-once\">" +
	                           "<div class=\"modal-dialog\">" +
		                           "<div class=\"modal-content warning-msg\">" +
                                       "<div class=\"content-close\">" +
				                           "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\">" +
                                               "<span><i class=\"bi bi-x\"></i></span>" +
                                           "</button>" +
			                           "</div>" +
			                           "<div class=\"content-icon\">" +
				                           "<div>" +
					                           "<i class=\"bi bi-exclamation-triangle\"></i>" +
				                           "</div>" +
			                           "</div>" +
			                           "<div class=\"content-text\">" +
				                           "<div>" +
					                           "<label>Warning</label>" +
					                           "<p>" + message + "</p>" +
				                           "</div>" +
                                       "</div>" +
                                       "<div class=\"content-button\">" +
						                   "<button class=\"btn btn-warning\" data-dismiss=\"modal\">OK</button>" +
					                   "</div>" +
		                           "</div>" +
	                           "</div>" +
                           "</div>" +
                           "<Script>" +
                               "$(document).ready(function() { " +
                                   "$('#modal-warning-once').modal('show');" +
                                   "$('#modal-warning-once').on('hidden.bs.modal', function (e) {" +
                                       "$(this).remove();" +
                                   "});" +
                               "});" +
                           "</Script>";
            }
            else
            {
                // The classic warning dialog uses the bg-warning content class and an h4 Warning
                // title. It also carries the z-index of 9999 so that it sits above other modals.
                modal = "<div class=\"modal fade\" id=\"modal-warning-once\" style=\"z-index: 9999;\">" +
                               "<div class=\"modal-dialog\">" +
                                   "<div class=\"modal-content bg-warning\">" +
                                       "<div class=\"modal-header\">" +
                                           "<h4 class=\"modal-title\">Warning</h4>" +
                                           "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\"><span aria-hidden=\"true\">&times;</span></button>" +
                                       "</div>" +
                                       "<div class=\"modal-body\">" +
                                           "<p>" + message + "</p>" +
                                       "</div>" +
                                       "<div class=\"modal-footer justify-content-between\">" +
                                           "<button type=\"button\" class=\"btn btn-outline-light\" data-dismiss=\"modal\">Close</button>" +
                                       "</div>" +
                                   "</div>" +
                               "</div>" +
                           "</div>" +
                           "<Script>" +
                               "$(document).ready(function() { " +
                                   "$('#modal-warning-once').modal('show');" +
                                   "$('#modal-warning-once').on('hidden.bs.modal', function (e) {" +
                                       "$(this).remove();" +
                                   "});" +
                               "});" +
                           "</Script>";
            }

            // The script inside hooks hidden.bs.modal to remove the element, so the same id can be
            // injected again later.
            return modal;
        }

        /// <summary>
        /// This is the error counterpart of InformOnce, with the same company lookup and
        /// self-removal rules.
        /// </summary>
        public static string ErrorOnce(string message, int companyId = 0)
        {
            // Starts as false, as in InformOnce.
            bool enableModernMsg = false;
            if (companyId == 0)
            {
                // Same company resolution as the other Once methods.
                companyId = new CyrivelDataEntities().a_company.FirstOrDefault(x => x.IsActive).CompanyId;
            }

            // Reads the same EnableModernMessage parameter for the resolved company.
            if (StandardHelper.GetSystemParameter<bool>(companyId, SystemParameter.EnableModernMessage))
            {
                enableModernMsg = true;
            }

            // Overwritten by one of the two branches below.
            string modal = "";
            if (enableModernMsg)
            {
                // The modern error dialog uses id modal-danger-once and the danger-msg class. The
                // script uses show rather than toggle, so running it again does not hide the
                // dialog.
                modal = "<div class=\"modal fade system-msg\" id=\"modal-danger-once\">" +
	                           "<div class=\"modal-dialog\">" +
		                           "<div class=\"modal-content danger-msg\">" +
                                       "<div class=\"content-close\">" +
				                           "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\">" +
                                               "<span><i class=\"bi bi-x\"></i></span>" +
                                           "</button>" +
			                           "</div>" +
			                           "<div class=\"content-icon\">" +
				                           "<div>" +
					                           "<i class=\"bi bi-x-octagon\"></i>" +
				                           "</div>" +
			                           "</div>" +
			                           "<div class=\"content-text\">" +
				                           "<div>" +
					                           "<label>Error</label>" +
					                           "<p>" + message + "</p>" +
				                           "</div>" +
                                       "</div>" +
                                       "<div class=\"content-button\">" +
						                   "<button class=\"btn btn-danger\" data-dismiss=\"modal\">OK</button>" +
					                   "</div>" +
		                           "</div>" +
	                           "</div>" +
                           "</div>" +
                           "<Script>" +
                               "$(document).ready(function() { " +
                                   "$('#modal-danger-once').modal('show');" +
                                   "$('#modal-danger-once').on('hidden.bs.modal', function (e) {" +
                                       "$(this).remove();" +
                                   "});" +
                               "});" +
                           "</Script>";
            }
            else
            {
                // The classic error dialog uses bg-danger and the Error title, with the same
                // z-index and self-removal script as the other classic dialogs.
                modal = "<div class=\"modal fade\" id=\"modal-danger-once\" style=\"z-index: 9999;\">" +
                               "<div class=\"modal-dialog\">" +
                                   "<div class=\"modal-content bg-danger\">" +
                                       "<div class=\"modal-header\">" +
                                           "<h4 class=\"modal-title\">Error</h4>" +
                                           "<button type=\"button\" class=\"close\" data-dismiss=\"modal\" aria-label=\"Close\"><span aria-hidden=\"true\">&times;</span></button>" +
                                       "</div>" +
                                       "<div class=\"modal-body\">" +
                                           "<p>" + message + "</p>" +
                                       "</div>" +
                                       "<div class=\"modal-footer justify-content-between\">" +
                                           "<button type=\"button\" class=\"btn btn-outline-light\" data-dismiss=\"modal\">Close</button>" +
                                       "</div>" +
                                   "</div>" +
                               "</div>" +
                           "</div>" +
                           "<Script>" +
                               "$(document).ready(function() { " +
                                   "$('#modal-danger-once').modal('show');" +
                                   "$('#modal-danger-once').on('hidden.bs.modal', function (e) {" +
                                       "$(this).remove();" +
                                   "});" +
                               "});" +
                           "</Script>";
            }

            // Returns the assembled error markup with its script.
            return modal;
        }

        /// <summary>
        /// Returns the approval level configured for this user, warehouse and notification type. It
        /// returns 0 when the user is a recipient but has no entry for the type. It returns -1 when
        /// the user is not an active recipient there, or when the lookup throws.
        /// </summary>
        public static async Task<int> GetUserApprovelLevel(int locId, int userId, string type)
        {
            // A context is created for this single lookup and disposed when the method returns.
            using (var db = new CyrivelDataEntities())
            using (DbConnection conn = db.Database.Connection)
            {
                // Every failure inside the lookup, including a null navigation, is mapped to -1 by
                // the catch below.
                try
                {
                    // Matches on user, warehouse and IsActive together. If several active rows
                    // match, the first one returned decides the result.
                    var recipient = await db.a_notification_recipient.FirstOrDefaultAsync(x => x.UserId == userId && x.WarehouseId == locId && x.IsActive);
                    if (recipient != null)
                    {
                        // Only the recipient's first config is consulted. A recipient with no
                        // config at all throws here, and the catch turns that into -1.
                        var config = recipient.a_notification_cfg.FirstOrDefault().a_notification_cfg_dtl.FirstOrDefault(x => x.a_notification.Name == type);
                        // A config detail whose a_notification has the given name was found. For
                        // example, a detail for Loan at level 2 returns 2.
                        if (config != null)
                            return config.ApprovalLevel;

                        // The user is a recipient at this warehouse but has no detail for the
                        // type, which callers can tell apart from -1.
                        return 0;
                    }
                    else
                        return -1;
                }
                catch (Exception)
                {
                    // The exception is swallowed without logging, so callers see only -1.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Collects the web, email and handheld recipients for an approval notification at a
        /// warehouse. Only the first notification config of each active recipient is read. The
        /// return value is null when the type is unknown or anything throws.
        /// </summary>
        public static async Task<NotificationRecipient> GetApprovalRecipients(string type, int warehouseId, int currentApprovalLevel, int? notificationId = null, bool isApproved = false, bool isRejected = false, bool enableCrossLevel = false)
        {
            // The connection is taken from the context and is used for the Dapper lookup of the
            // notification id.
            using (var db = new CyrivelDataEntities())
            using (DbConnection conn = db.Database.Connection)
            {
                // Any exception in the body below, including a null config or a null linked user,
                // makes the whole method return null.
                try
                {
                    // Accumulates the three channel lists. One recipient row can land in several
                    // of them, depending on its config flags.
                    var model = new NotificationRecipient();
                    // The send methods pass the id they have already resolved, which skips this
                    // query. Direct callers can pass only the type.
                    if (notificationId is null)
                    {
                        // The query matches only types flagged with approval levels, so a
                        // notify-only type name returns null here.
                        notificationId = await conn.QueryFirstOrDefaultAsync<int?>("SELECT NotificationId FROM a_notification WHERE Name = @type AND HasApprovalLevel;", new { type });
                        // A null result tells callers that the type is unknown. The send methods
                        // turn it into the message "Unable to retrieve notification recipients!".
                        if (notificationId is null) return null;
                    }

                    // Loads every active recipient row of the warehouse into memory. The level
                    // filtering below runs per row on its first config through navigation
                    // properties.
                    var recipients = db.a_notification_recipient.Where(x => x.WarehouseId == warehouseId && x.IsActive).ToList();
                    foreach (var recipient in recipients)
                    {
                        // Only the first config is consulted. A row with no config yields null
                        // here, the Any call below then throws, and the catch returns null for the
                        // whole lookup.
                        var config = recipient.a_notification_cfg.FirstOrDefault();

                        // The checks run in order approved, rejected, cross-level, default. When
                        // isApproved is set, isRejected and enableCrossLevel are ignored.
                        if (isApproved)
                        {
                            // On approval, anyone configured for this notification at any level (0
                            // or above) is told.
                            if (!config.a_notification_cfg_dtl.Any(x => x.NotificationId == notificationId && x.ApprovalLevel >= 0)) continue;
                        }
                        else if (isRejected)
                        {
                            // On rejection, recipients at levels up to the next level are told.
                            // For example, with currentApprovalLevel 1, levels 0, 1 and 2 qualify.
                            if (!config.a_notification_cfg_dtl.Any(x => x.NotificationId == notificationId && x.ApprovalLevel <= (currentApprovalLevel+1))) continue;
                        }
                        else if (enableCrossLevel)
                        {
                            // With cross-level enabled, every level above the current one is told.
                            // For example, with current level 1, levels 2, 3 and so on qualify.
                            if (!config.a_notification_cfg_dtl.Any(x => x.NotificationId == notificationId && x.ApprovalLevel > currentApprovalLevel)) continue;
                        }
                        else
                        {
                            // By default only the next approver level is told. For example, with
                            // currentApprovalLevel 1, only level 2 recipients are included.
                            if (!config.a_notification_cfg_dtl.Any(x => x.NotificationId == notificationId && x.ApprovalLevel == (currentApprovalLevel + 1))) continue;
                        }
                        

                        // Each channel flag is tested on its own, so one recipient may be added to
                        // the web, email and handheld lists at once.
                        if (config.EnableWebNotification)
                        {
                            // Web and handheld notifications are keyed by user id, so an external
                            // recipient (one with no UserId) can only receive email.
                            if (recipient.UserId.HasValue)
                                model.WebRecipients.Add(recipient.UserId.Value);
                        }
                        // Email is the only channel that also reaches recipient rows with no
                        // linked user, using the name and email stored on the row.
                        if (config.EnableEmailNotification)
                        {
                            // A linked user's own name and email take precedence over the name and
                            // email stored on the recipient row.
                            if (recipient.UserId.HasValue)
                            {
                                // a_user2 is the navigation to the linked user. If that navigation
                                // resolves to null, reading Username throws and the method returns
                                // null.
                                var user = recipient.a_user2;
                                model.EmailRecipients.Add(new EmailRecipient { Name = user.Username, Email = user.Email });
                            }                               
                            else
                                model.EmailRecipients.Add(new EmailRecipient { Name = recipient.Name, Email = recipient.Email });
                        }
                        // Handheld pushes are addressed by user id, as web messages are, so
                        // external recipients are skipped here too.
                        if (config.EnableHHTNotification)
                        {
                            if (recipient.UserId.HasValue)
                                model.HHTRecipients.Add(recipient.UserId.Value);
                        }
                    }
                    // Returns the lists as built. They may be empty when no row matched the level
                    // rule, and the caller then reports "No valid recipient configured".
                    return model;

                }
                catch (Exception)
                {
                    // Any failure becomes null, with no detail of the cause kept.
                    return null;
                }
            }
        }

        /// <summary>
        /// Sends an approval-flow notification for an adjustment or loan as in-app web messages and
        /// email. The web and email results are reported separately in the response, and each
        /// channel's failure is caught on its own.
        /// </summary>
        public static async Task<NotificationResponse> SendApprovalNotification(int userId, string type, long id)
        {
            // The context, its connection and a DapperPlusContext over that connection are all
            // disposed when the method ends. The bulk insert below uses the DapperPlusContext.
            using (var db = new CyrivelDataEntities())
            using (DbConnection conn = db.Database.Connection)
            using (DapperPlusContext context = new DapperPlusContext(conn))
            {
                // Each channel's success flag and message is set independently below. HHTSuccess
                // and HHTMessage are set only on the early returns, because this method sends no
                // pushes.
                var response = new NotificationResponse();
                // Serialized as the Message column of each web notification row. Title, Message
                // and Destination are filled per type below.
                var newmessage = new NotificationMessageJson();
                // Holds the subject and HTML body that the SMTP section reads once the type branch
                // has run.
                var newemail = new ModelEmailTask();
                // Replaced by the recipient lookup in each known type branch. A type that passes
                // the database check but matches neither branch keeps this empty object, so web
                // and email both end as "No valid recipient configured".
                var recipients = new NotificationRecipient();

                // The log object is set up with this method's action and controller names.
                var log = new LogHelper
                {
                    Action = "SendApprovalNotification",
                    Controller = "NotificationHelper"
                };

                // Rejects null or empty types before any database call. All three channels get the
                // same failure message.
                if (string.IsNullOrEmpty(type))
                {
                    response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                    response.WebMessage = response.EmailMessage = response.HHTMessage = "Unspecified notification type!";
                    return response;
                }

                // Only notification types flagged with approval levels are accepted here. Plain
                // notify types go through SendNotifyNotification.
                var notificationId = await conn.QueryFirstOrDefaultAsync<int?>("SELECT NotificationId FROM a_notification WHERE Name = @type AND HasApprovalLevel;", new { type });
                // The name is either absent or not marked with approval levels. The method returns
                // here without sending anything.
                if (notificationId is null)
                {
                    response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                    response.WebMessage = response.EmailMessage = response.HHTMessage = "Invalid notification type!";
                    return response;
                }

                // The branch is chosen by an exact, case-sensitive comparison of the type name.
                if (type == "Adjustment Request")
                {
                    // FindAsync looks the order up by primary key. The steps before the send
                    // region have no try block, so an exception here, such as a missing order,
                    // propagates to the caller instead of going into the response.
                    var order = await db.a_adjustment.FindAsync(id);
                    // The warehouse code and description are used in the detail table and in the
                    // subject.
                    var warehouse = StandardHelper.GetWarehouse(order.WarehouseId);
                    // The adjustment type code is shown in the detail table and repeated on every
                    // item row.
                    var adjType = order.a_adjustment_type.Code;
                    // a_user2 serves as the requester. Its Username, Email and UserId feed the
                    // detail table, the email list and the final-outcome web message.
                    var requester = order.a_user2;

                    // A null CurrentApprovalLevel is treated as 0, so the first approvers
                    // addressed are level 1.
                    recipients = await GetApprovalRecipients(type, order.WarehouseId, order.CurrentApprovalLevel ?? 0, notificationId, order.IsApproved, order.IsRejected);
                    // A null result means the type lookup or the recipient query failed. All three
                    // channels are reported as failed, and no message or email is built.
                    if (recipients is null)
                    {
                        response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                        response.WebMessage = response.EmailMessage = response.HHTMessage = "Unable to retrieve notification recipients!";
                        return response;
                    }
                    // The reference number is carried in the web message as its Destination.
                    newmessage.Destination = order.RefNo;
                    // Approved is tested before rejected, so an order with both flags set is
                    // reported as approved. The subject below follows the same order.
                    if (order.IsApproved)
                    {
                        // The requester gets the web message only on the final outcome (approved
                        // or rejected). While the request is pending, only approvers get it.
                        recipients.WebRecipients.Add(requester.UserId);
                        // Title shown for the final approved outcome.
                        newmessage.Title = "Adjustment Request Approved";
                        // The created date uses a fixed invariant-style pattern. For example, 5
                        // March 2024 at 14:07:09 becomes 2024-03-05 14:07:09.
                        newmessage.Message = "Adjustment request has been approved. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                    }
                    else if (order.IsRejected)
                    {
                        recipients.WebRecipients.Add(requester.UserId);
                        newmessage.Title = "Adjustment Request Rejected";
                        // Same layout as the approved message, with the rejected wording.
                        newmessage.Message = "Adjustment request has been rejected. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                    }
                    else
                    {
                        newmessage.Title = "New Adjustment Request Pending";
                        // The pending wording is sent to the next-level approvers chosen by
                        // GetApprovalRecipients.
                        newmessage.Message = "A new adjustment order is pending for approval. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                    }

                    // Approval Status is formatted as "current of total". For example, level 1 of
                    // 3 gives "1 of 3", and a null current level formats as empty, which gives "
                    // of 3".
                    var fields = new List<Tuple<string, string>>
                    {
                        new Tuple<string, string>("Order No:", order.RefNo),
                        new Tuple<string, string>("Adjustment Type", adjType),
                        new Tuple<string, string>("Created By:", requester.Username),
                        new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                        new Tuple<string, string>(Localization.a_warehouse_Code + ":", warehouse.Code + " - " + warehouse.Description),
                        new Tuple<string, string>("Approval Status:", string.Format("{0} of {1}", order.CurrentApprovalLevel, order.TotalApprovalLevel))
                    };
                    // The remark is appended as the last detail row, and only for rejected orders.
                    if (order.IsRejected) fields.Add(new Tuple<string, string>("Rejected Remark:", order.RejectedRemark));

                    // The labels and values are HTML-encoded cell by cell, so the finished rows
                    // can go into the template without further encoding.
                    StringBuilder detailTable = new StringBuilder();
                    foreach (var field in fields)
                    {
                        detailTable.Append("<tr>" +
                                                  $"<td>{WebUtility.HtmlEncode(field.Item1)}</td>" +
                                                  $"<td>{WebUtility.HtmlEncode(field.Item2)}</td>" +
                                              $"</tr>");
                    }

                    StringBuilder itemTable = new StringBuilder();
                    // The header row uses the localized column names as they are, without
                    // encoding.
                    itemTable.Append("<tr>" +
                                            $"<td>No</td>" +
                                            $"<td>{Localization.a_item_master_Code}</td>" +
                                            $"<td>{Localization.a_item_master_Description}</td>" +
                                            $"<td>{Localization.a_adjustment_type_Code}</td>" +
                                            $"<td>Adjust Qty</td>" +
                                        $"</tr>");
                    // Row numbers start at 1 because the counter is incremented before each row is
                    // written.
                    int i = 0;
                    // The loop runs over a list copied from the serial navigation collection. Each
                    // row reaches the item master through the serial's a_item_serial.
                    foreach (var orderSerial in order.a_adjustment_serial.ToList())
                    {
                        i++;
                        // The "#" format drops the decimal part. For example, 12 shows "12", -2
                        // shows "-2", and 0 shows an empty cell, as a null quantity does.
                        itemTable.Append(string.Format("<tr>" +
                                                        "<td>{0}</td>" +
                                                        "<td>{1}</td>" +
                                                        "<td>{2}</td>" +
                                                        "<td>{3}</td>" +
                                                        "<td>{4}</td>" +
                                                    "</tr>", i, WebUtility.HtmlEncode(orderSerial.a_item_serial.a_item_master.Code), WebUtility.HtmlEncode(orderSerial.a_item_serial.a_item_master.Description), WebUtility.HtmlEncode(adjType), orderSerial.QtyToAdjust.HasValue ? orderSerial.QtyToAdjust.Value.ToString("#") : ""));
                    }

                    // The subject follows the same approved, rejected, pending precedence as the
                    // web message title.
                    string subject = "";
                    if (order.IsApproved)
                        subject = "Adjustment Approved | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                    else if (order.IsRejected)
                        subject = "Adjustment Rejected | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                    else
                        subject = "Adjustment Request | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;

                    #region email
                    // The logo URL is built from the system URL parameter of company 1, whatever
                    // the company of the order is.
                    var path = StandardHelper.GetSystemParameter<string>(1, SystemParameter.CurrentSystemURL);
                    // The same subject is used for the mail header line, where it is HTML-encoded.
                    newemail.Subject = subject;
                    // The body starts as the text of the OrderTemplate.html template returned by
                    // the V2 EmailHelper.
                    newemail.Body = await Cyrivel.Core.V2.Helpers.EmailHelper.RenderViewToStringAsync("OrderTemplate.html");
                    // Plain string replacement fills every occurrence of each placeholder. The
                    // detail and item tables go in as built, because their cells are already
                    // encoded.
                    newemail.Body = newemail.Body.Replace("@Model.Title", "Adjustment")
                                                 .Replace("@Model.Header", WebUtility.HtmlEncode(subject))
                                                 .Replace("@Model.DetailTable", detailTable.ToString())
                                                 .Replace("@Model.ItemTable", itemTable.ToString())
                                                 .Replace("@Model.Logo", path + "/Content/Images/logoSelmedor.png");
                    // The requester is always added to the email list, including for a pending
                    // request.
                    recipients.EmailRecipients.Add(new EmailRecipient { Name = requester.Username, Email = requester.Email });
                    #endregion
                }
                else if (type == "Loan")
                {
                    // The loan is looked up by primary key, and a missing loan propagates an
                    // exception as the adjustment branch does.
                    var order = await db.a_loan.FindAsync(id);
                    // The origin warehouse of the loan is used for the detail table and the
                    // subject.
                    var warehouse = StandardHelper.GetWarehouse(order.WarehouseId);
                    // When no BorrowerId is set, a_user5 stands in as the requester for loans.
                    var requester = order.BorrowerId.HasValue ? order.a_user2 : order.a_user5;

                    // Loans are always looked up at level 0, so in the pending case only level 1
                    // recipients are addressed.
                    recipients = await GetApprovalRecipients(type, order.WarehouseId, 0, notificationId, order.IsApproved, order.IsRejected);
                    // As in the adjustment branch, a failed lookup ends the method with all
                    // channels marked failed.
                    if (recipients is null)
                    {
                        response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                        response.WebMessage = response.EmailMessage = response.HHTMessage = "Unable to retrieve notification recipients!";
                        return response;
                    }
                    // The loan reference number becomes the web message Destination.
                    newmessage.Destination = order.RefNo;
                    // Approved wins over rejected here too. The requester's UserId is added to the
                    // web list only for the two final outcomes.
                    if (order.IsApproved)
                    {
                        recipients.WebRecipients.Add(requester.UserId);
                        newmessage.Title = "Loan Approved";
                        // Uses the same date pattern as the adjustment messages.
                        newmessage.Message = "Loan has been approved. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                    }
                    else if (order.IsRejected)
                    {
                        recipients.WebRecipients.Add(requester.UserId);
                        newmessage.Title = "Loan Rejected";
                        // Rejected wording for a loan.
                        newmessage.Message = "Loan has been rejected. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                    }
                    else
                    {
                        newmessage.Title = "New Loan Pending";
                        // Pending wording. Because the level passed is 0, only level 1 approvers
                        // receive it.
                        newmessage.Message = "A new Loan is pending for approval. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                    }

                    // The loan detail table has no adjustment type or approval status rows, unlike
                    // the adjustment table.
                    var fields = new List<Tuple<string, string>>
                    {
                        new Tuple<string, string>("Order No:", order.RefNo),
                        new Tuple<string, string>("Created By:", requester.Username),
                        new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                        new Tuple<string, string>(Localization.a_warehouse_Code + ":", warehouse.Code + " - " + warehouse.Description)
                    };
                    // The rejected remark is again the last row, and only on rejection.
                    if (order.IsRejected) fields.Add(new Tuple<string, string>("Rejected Remark:", order.RejectedRemark));

                    // Each pair is encoded, as in the adjustment branch.
                    StringBuilder detailTable = new StringBuilder();
                    foreach (var field in fields)
                    {
                        detailTable.Append("<tr>" +
                                                  $"<td>{WebUtility.HtmlEncode(field.Item1)}</td>" +
                                                  $"<td>{WebUtility.HtmlEncode(field.Item2)}</td>" +
                                              $"</tr>");
                    }

                    StringBuilder itemTable = new StringBuilder();
                    // The loan item table has four columns and no adjustment type column.
                    itemTable.Append("<tr>" +
                                            $"<td>No</td>" +
                                            $"<td>{Localization.a_item_master_Code}</td>" +
                                            $"<td>{Localization.a_item_master_Description}</td>" +
                                            $"<td>Loan Qty</td>" +
                                        $"</tr>");
                    // The counter numbers rows from 1.
                    int i = 0;
                    // Each loan detail line gives one row. Qty is formatted with "#", so a zero
                    // quantity shows an empty cell.
                    foreach (var loanItem in order.a_loan_detail.ToList())
                    {
                        i++;
                        // Code and description are encoded, while the row number and quantity are
                        // written as formatted.
                        itemTable.Append(string.Format("<tr>" +
                                                        "<td>{0}</td>" +
                                                        "<td>{1}</td>" +
                                                        "<td>{2}</td>" +
                                                        "<td>{3}</td>" +
                                                    "</tr>", i, WebUtility.HtmlEncode(loanItem.a_item_master.Code), WebUtility.HtmlEncode(loanItem.a_item_master.Description), loanItem.Qty.ToString("#")));
                    }

                    // Same precedence as the title: approved, then rejected, then request.
                    string subject = "";
                    if (order.IsApproved)
                        subject = "Loan Approved | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                    else if (order.IsRejected)
                        subject = "Loan Rejected | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                    else
                        subject = "Loan Request | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;

                    #region email
                    // The subject is shared by the mail header and the SMTP subject.
                    newemail.Subject = subject;
                    // The same order template serves both adjustments and loans.
                    newemail.Body = await Cyrivel.Core.V2.Helpers.EmailHelper.RenderViewToStringAsync("OrderTemplate.html");
                    // Unlike the adjustment branch, no logo path is substituted in the loan email.
                    newemail.Body = newemail.Body.Replace("@Model.Title", "Loan")
                                                 .Replace("@Model.Header", WebUtility.HtmlEncode(subject))
                                                 .Replace("@Model.DetailTable", detailTable.ToString())
                                                 .Replace("@Model.ItemTable", itemTable.ToString());
                    // The requester is added to the email list whatever the loan's state.
                    recipients.EmailRecipients.Add(new EmailRecipient { Name = requester.Username, Email = requester.Email });
                    #endregion
                }

                #region send notifications
                // The web channel has its own try block, so a web failure does not stop the email
                // attempt that follows.
                try
                {
                    // All rows are collected first so that they can be written in one bulk insert.
                    var notifMsgDapperList = new List<a_notification_message>();
                    // One message row is created per web recipient, each carrying the same
                    // serialized payload. A user who appears twice in the list gets two rows.
                    foreach (var recipientId in recipients.WebRecipients)
                    {
                        // Each row starts unread and unsent. CreatedBy is the acting userId, and
                        // CreatedDate is server local time from DateTime.Now.
                        a_notification_message notifMsgObj = new a_notification_message
                        {
                            NotificationId = notificationId.Value,
                            Message = Newtonsoft.Json.JsonConvert.SerializeObject(newmessage),
                            IsRead = false,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IntendedTo = recipientId,
                            IsSent = false
                        };

                        // Each recipient id in the list adds one row, so a duplicate id adds a
                        // duplicate row.
                        notifMsgDapperList.Add(notifMsgObj);
                    }
                    // With no web recipients, nothing is inserted and the hub is not called.
                    if (notifMsgDapperList.Count == 0)
                    {
                        // This empty-list outcome counts as a web failure in the response.
                        response.WebSuccess = false;
                        response.WebMessage = "No valid recipient configured";
                    }
                    else
                    {
                        // The rows are committed before the hub is signalled, so clients that
                        // react to the signal can already read them.
                        using (TransactionScope ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                        {
                            // The bulk insert runs inside the scope. Complete marks it for commit
                            // when the scope is disposed; if anything throws before Complete, the
                            // insert is rolled back.
                            context.BulkInsert(notifMsgDapperList);
                            // Complete is the last step in the scope, so the rows are committed
                            // only after the whole bulk insert has succeeded.
                            ts.Complete();
                        }

                        // The hub address is the CurrentSystemURL parameter of company 1, whatever
                        // company the order belongs to.
                        var hubAddress = StandardHelper.GetSystemParameter<string>(1, 
                            SystemParameter.CurrentSystemURL);

                        // The hub call carries no payload; the notifications themselves are the
                        // inserted rows. "serverConnection=true" is sent as the connection query
                        // string.
                        var hubConnection = new HubConnection(hubAddress + "/SignalR", "serverConnection=true");
                        // The proxy targets the hub named UserSessionHub.
                        IHubProxy hub = hubConnection.CreateHubProxy("UserSessionHub");
                        // The connection is started synchronously with Wait, which blocks this
                        // thread until the hub connection is established or fails.
                        hubConnection.Start().Wait();
                        // Success is recorded only after the invoke completes. If the hub call
                        // fails, the rows committed above stay in place while the response reports
                        // a web failure.
                        await hub.Invoke("SendNotification");
                        // Set only after both the insert and the hub signal have succeeded.
                        response.WebSuccess = true;
                        response.WebMessage = "Web notification sent successfully";
                    }
                }
                catch (Exception ex)
                {
                    // The exception text from LogHelper is embedded in the response message, so
                    // callers see the cause.
                    response.WebSuccess = false;
                    // Example result: "Failed to send web notification [Error: ...]" with the
                    // exception text in the brackets.
                    response.WebMessage = "Failed to send web notification [Error: " + LogHelper.GetExceptionMessage(ex) + "]";
                }

                // The email channel runs regardless of how the web channel ended.
                try
                {
                    // One message is built for all recipients, and every address goes into To, so
                    // each recipient can see the others.
                    MailMessage mailmsg = new MailMessage();
                    // The sender address is EmailHelper.Sender, which is also used as the SMTP
                    // user name below.
                    mailmsg.From = new MailAddress(EmailHelper.Sender);
                    mailmsg.Subject = newemail.Subject;
                    mailmsg.Body = newemail.Body;
                    // The template output is HTML, so the body is flagged as HTML.
                    mailmsg.IsBodyHtml = true;
                    // The requester added in the type branch is in this list alongside the
                    // configured recipients.
                    foreach (var recipientId in recipients.EmailRecipients)
                    {
                        // Null or empty addresses, such as external rows stored without an email,
                        // are skipped before the pattern check.
                        if (!string.IsNullOrEmpty(recipientId.Email))
                        {
                            // Addresses that fail this pattern are skipped without error, rather
                            // than letting MailAddress throw and abort the whole email.
                            if (Regex.IsMatch(recipientId.Email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase))
                                mailmsg.To.Add(new MailAddress(recipientId.Email));
                        }
                    }
                    // If every address was skipped or empty, no SMTP call is made and email is
                    // reported as failed.
                    if (mailmsg.To.Count == 0)
                    {
                        // Counted as an email failure even though no send was attempted.
                        response.EmailSuccess = false;
                        response.EmailMessage = "No valid recipient configured";
                    }
                    else
                    {
                        // The client is created per send and disposed at the end of the using
                        // block, with host and port taken from EmailHelper.
                        using (SmtpClient smtpClient = new SmtpClient(EmailHelper.Host, EmailHelper.Port))
                        {
                            // Default Windows credentials are turned off so that the explicit
                            // sender credentials below are used.
                            smtpClient.UseDefaultCredentials = false;
                            // Authenticates as the sender address with EmailHelper.Password.
                            smtpClient.Credentials = new NetworkCredential(EmailHelper.Sender, EmailHelper.Password);
                            // TLS use follows the EmailHelper.EnableSSL setting.
                            smtpClient.EnableSsl = EmailHelper.EnableSSL;
                            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                            // The send is awaited, so SMTP errors reach the catch below and do not
                            // escape the method.
                            await smtpClient.SendMailAsync(mailmsg);
                        }
                        // Set only when SendMailAsync returned without an exception.
                        response.EmailSuccess = true;
                        response.EmailMessage = "Email sent successfully";
                    }


                }
                catch (Exception ex)
                {
                    // Any failure here, including an invalid From address, is reported in
                    // EmailMessage. The web result stays as it was.
                    response.EmailSuccess = false;
                    response.EmailMessage = "Failed to send email [Error: " + LogHelper.GetExceptionMessage(ex) + "]";
                }
                #endregion

                // The response carries separate web and email outcomes. HHTSuccess and HHTMessage
                // stay at their defaults on this path.
                return response;
            }
        }

        /// <summary>
        /// Collects recipients for a notify-only type across the origin warehouse and, when one is
        /// given, the destination warehouse. A user configured at both warehouses is added twice.
        /// The return value is null when the type is unknown or anything throws.
        /// </summary>
        public static async Task<NotificationRecipient> GetNotififyRecipients(string type, int warehouseId, int? destinationWarehouseId = null, int? notificationId = null)
        {
            // Same context-plus-connection pattern as GetApprovalRecipients.
            using (var db = new CyrivelDataEntities())
            using (DbConnection conn = db.Database.Connection)
            {
                // Any exception in the lookup, such as a null first config, makes the method
                // return null.
                try
                {
                    // Accumulates the three channel lists for the origin and destination
                    // warehouses.
                    var model = new NotificationRecipient();

                    // When the caller passes the id, the type query is skipped.
                    if (notificationId is null)
                    {
                        // The filter on !HasApprovalLevel restricts this to notify-only types, so
                        // an approval type name returns null.
                        notificationId = await conn.QueryFirstOrDefaultAsync<int?>("SELECT NotificationId FROM a_notification WHERE Name = @type AND !HasApprovalLevel;", new { type });
                        // An unknown or approval-flagged type returns null, which the send method
                        // reports as a recipient failure.
                        if (notificationId is null) return null;
                    }    

                    // With warehouseId 3 and destinationWarehouseId 5, active rows at 3 or 5
                    // match. With no destination, only warehouse 3 is used.
                    var recipients = db.a_notification_recipient.Where(x => (x.WarehouseId == warehouseId || (destinationWarehouseId != null && x.WarehouseId == destinationWarehouseId.Value)) && x.IsActive).ToList();
                    // Every active row from either warehouse is checked against its first config.
                    foreach (var recipient in recipients)
                    {
                        // A recipient with no config gives null here, and the Any below then
                        // throws into the catch.
                        var config = recipient.a_notification_cfg.FirstOrDefault();
                        // The condition ApprovalLevel >= 0 matches any configured entry for the
                        // notification; levels play no part in notify types.
                        if (config.a_notification_cfg_dtl.Any(x => x.NotificationId == notificationId && x.ApprovalLevel >= 0))
                        {
                            // As in approval lookups, web delivery needs a linked user id.
                            if (config.EnableWebNotification)
                            {
                                if (recipient.UserId.HasValue)
                                    model.WebRecipients.Add(recipient.UserId.Value);
                            }
                            // Linked users are emailed at their user address, and others at the
                            // address stored on the recipient row.
                            if (config.EnableEmailNotification)
                            {
                                if (recipient.UserId.HasValue)
                                {
                                    // a_user2 is the linked user navigation. A null value here
                                    // throws into the catch and ends in a null result.
                                    var user = recipient.a_user2;
                                    model.EmailRecipients.Add(new EmailRecipient { Name = user.Username, Email = user.Email });
                                }
                                else
                                    model.EmailRecipients.Add(new EmailRecipient { Name = recipient.Name, Email = recipient.Email });
                            }
                            // Handheld recipients are user ids that SendNotifyNotification later
                            // pushes to one by one.
                            if (config.EnableHHTNotification)
                            {
                                if (recipient.UserId.HasValue)
                                    model.HHTRecipients.Add(recipient.UserId.Value);
                            }
                        }
                    }
                    // May be empty when no row has a detail for this notification.
                    return model;
                }
                catch (Exception)
                {
                    // The exception is discarded, and the caller reports a generic recipient
                    // failure.
                    return null;
                }
            }
        }

        /// <summary>
        /// Sends a non-approval notification (transfer order, RFID offline, or warehouse sync
        /// downtime) as web messages, email and handheld pushes. The id is required for transfer
        /// orders, and warehouseId is required for the other two types.
        /// </summary>
        public static async Task<NotificationResponse> SendNotifyNotification(int userId, string type, long? id = null, int? warehouseId = null)
        {
            // Owns the context, its connection and the DapperPlusContext for the insert, all
            // disposed on return.
            using (var db = new CyrivelDataEntities())
            using (DbConnection conn = db.Database.Connection)
            using (DapperPlusContext context = new DapperPlusContext(conn))
            {
                // Unlike the approval path, this response also receives the handheld push result
                // at the end.
                var response = new NotificationResponse();
                // Filled per type with a title and message. Destination is set only for transfer
                // orders.
                var newmessage = new NotificationMessageJson();
                // Subject and body are set in each known type branch.
                var newemail = new ModelEmailTask();
                // A type that passes the database check but has no branch below keeps these empty
                // lists. Web and email then report no valid recipient, and the handheld loop does
                // nothing.
                var recipients = new NotificationRecipient();

                // An empty type fails all three channels before any database access.
                if (string.IsNullOrEmpty(type))
                {
                    response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                    response.WebMessage = response.EmailMessage = response.HHTMessage = "Unspecified notification type!";
                    return response;
                }

                // Only types without approval levels are accepted here, which mirrors the check in
                // SendApprovalNotification.
                var notificationId = await conn.QueryFirstOrDefaultAsync<int?>("SELECT NotificationId FROM a_notification WHERE Name = @type AND !HasApprovalLevel;", new { type });
                // The name is unknown or has approval levels, so nothing is sent.
                if (notificationId is null)
                {
                    response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                    response.WebMessage = response.EmailMessage = response.HHTMessage = "Invalid notification type!";
                    return response;
                }

                // Type names are compared exactly against the three supported literals.
                if (type == "Transfer Order")
                {
                    // The order is looked up by the nullable id. As in the approval path,
                    // exceptions before the send region are not caught here.
                    var order = await db.a_order.FindAsync(id);
                    // The origin warehouse supplies the subject suffix and the "Ori." row.
                    var warehouse = StandardHelper.GetWarehouse(order.WarehouseId);
                    // When there is no destination, the warehouse is looked up with id 0.
                    var destWarehouse = StandardHelper.GetWarehouse(order.DestinationWarehouseId ?? 0);
                    // Recipients at the destination warehouse are included only when the order has
                    // one.
                    if (order.DestinationWarehouseId.HasValue)
                        recipients = await GetNotififyRecipients(type, order.WarehouseId, order.DestinationWarehouseId.Value, notificationId);
                    else
                        recipients = await GetNotififyRecipients(type, order.WarehouseId, notificationId: notificationId);
                    // A failed lookup ends the method with all channels marked failed.
                    if (recipients is null)
                    {
                        response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                        response.WebMessage = response.EmailMessage = response.HHTMessage = "Unable to retrieve notification recipients!";
                        return response;
                    }
                    // The reference number becomes the web message Destination.
                    newmessage.Destination = order.RefNo;
                    // Cancellation overrides every other status flag.
                    if (order.IsCancelled)
                    {
                        newmessage.Title = "Transfer Out Cancelled";
                        newmessage.Message = "Transfer Out order has been cancelled. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                    }
                    else
                    {
                        // Status is checked in this order: cancelled, then short close (closed
                        // with any line under-issued), then excess (issued with any line
                        // over-issued), then completed, then new. This branch and the subject and
                        // status branch below must stay in step.
                        if (order.IsClosed && order.a_order_detail.Any(s => s.Qty > s.IssuedQty))
                        {
                            // For example, a closed order with a line of Qty 10 and IssuedQty 8 is
                            // reported as short closed.
                            newmessage.Title = "Transfer Out Short Close";
                            newmessage.Message = "Transfer Out order has been short closed. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                        }
                        else if (order.IsIssued && order.a_order_detail.Any(s => s.IssuedQty > s.Qty))
                        {
                            newmessage.Title = "Transfer Out Completed (Excess)";
                            newmessage.Message = "Transfer Out order has been completed with excess issued quantity. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                        }
                        else if (order.IsIssued)
                        {
                            // Issued with no line over-issued.
                            newmessage.Title = "Transfer Out Completed";
                            newmessage.Message = "Transfer Out order has been completed. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                        }
                        else
                        {
                            // Neither cancelled, closed with shortfall, nor issued. An order that
                            // is closed but has no short line also falls here.
                            newmessage.Title = "New Transfer Out";
                            newmessage.Message = "A new Transfer Out order has been created. [Ref No.: " + order.RefNo + ", Created Date: " + order.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                        }
                    }

                    #region email
                    // The destination row comes before the origin row. The creator's name comes
                    // from AclHelper.GetUserName rather than from a navigation.
                    var fields = new List<Tuple<string, string>>
                    {
                        new Tuple<string, string>("Order No:", order.RefNo),
                        new Tuple<string, string>("Doc Type:", order.DocType),
                        new Tuple<string, string>("Created By:", AclHelper.GetUserName(order.CreatedBy)),
                        new Tuple<string, string>("Timestamp:", order.CreatedDate.ToString("F")),
                        new Tuple<string, string>("Dest. " + Localization.a_warehouse_Code + ":", destWarehouse.Code + " - " + destWarehouse.Description),
                        new Tuple<string, string>("Ori. " + Localization.a_warehouse_Code + ":", warehouse.Code + " - " + warehouse.Description),
                    };

                    // Subject and status are derived by the same rule as the web title above.
                    string subject = "";
                    // The status values are Cancelled, Short Close, Completed (Excess), Completed
                    // and Active. Active pairs with the "New Transfer Out" title.
                    string status = "";
                    if (order.IsCancelled)
                    {
                        // A cancelled order's subject carries the origin warehouse, like every
                        // other status.
                        status = "Cancelled";
                        subject = "Transfer Out Cancelled | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                    }
                    else
                    {
                        // The same short-close test as the message branch, over every line.
                        if (order.IsClosed && order.a_order_detail.Any(s => s.Qty > s.IssuedQty))
                        {
                            status = "Short Close";
                            subject = "Transfer Out Short Close | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                        }
                        else if (order.IsIssued && order.a_order_detail.Any(s => s.IssuedQty > s.Qty))
                        {
                            // Excess status pairs with the "Completed (Excess)" subject prefix.
                            status = "Completed (Excess)";
                            subject = "Transfer Out Completed (Excess) | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                        }
                        else if (order.IsIssued)
                        {
                            status = "Completed";
                            subject = "Transfer Out Completed | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                        }
                        else
                        {
                            // Active is used whenever none of the earlier statuses apply.
                            status = "Active";
                            subject = "New Transfer Out | " + order.RefNo + " | " + warehouse.Code + " - " + warehouse.Description;
                        }
                    }
                    // The status row is added after the warehouse rows, so it appears last in the
                    // detail table.
                    fields.Add(new Tuple<string, string>("Order Status:", status));

                    // Cells are HTML-encoded as they are appended.
                    StringBuilder detailTable = new StringBuilder();
                    foreach (var field in fields)
                    {
                        detailTable.Append("<tr>" +
                                                  $"<td>{WebUtility.HtmlEncode(field.Item1)}</td>" +
                                                  $"<td>{WebUtility.HtmlEncode(field.Item2)}</td>" +
                                              $"</tr>");
                    }

                    // Exactly one of two header layouts is written, and the row loop below picks
                    // the matching cell count.
                    StringBuilder itemTable = new StringBuilder();
                    // A closed or issued order also shows the issued quantity and gets a total
                    // row. An open order shows only the order and balance quantities.
                    if (order.IsClosed || order.IsIssued)
                    {
                        // Six columns: number, code, description, order, issued and balance
                        // quantities.
                        itemTable.Append("<tr>" +
                                                $"<td>No</td>" +
                                                $"<td>{Localization.a_item_master_Code}</td>" +
                                                $"<td>{Localization.a_item_master_Description}</td>" +
                                                $"<td>Order Qty</td>" +
                                                $"<td>Issued Qty</td>" +
                                                $"<td>Bal. Qty</td>" +
                                            $"</tr>");
                    }
                        
                    else
                    {
                        // Five columns, with the issued column left out for open orders.
                        itemTable.Append("<tr>" +
                                                $"<td>No</td>" +
                                                $"<td>{Localization.a_item_master_Code}</td>" +
                                                $"<td>{Localization.a_item_master_Description}</td>" +
                                                $"<td>Order Qty</td>" +
                                                $"<td>Bal. Qty</td>" +
                                            $"</tr>");
                    }

                    // The counter numbers active lines from 1.
                    int i = 0;
                    // Decimal totals accumulate over active lines and are used only in the total
                    // row.
                    decimal orderQty = 0, issuedQty = 0;
                    // Rows and totals count only active lines, while the status checks above look
                    // at every line, inactive ones included.
                    foreach (var orderDetail in order.a_order_detail.Where(s => s.IsActive).ToList())
                    {
                        i++;
                        // Inactive lines contribute nothing to the totals.
                        orderQty += orderDetail.Qty;
                        issuedQty += orderDetail.IssuedQty;
                        // Uses the same condition as the header, so each row has the header's
                        // column count.
                        if (order.IsClosed || order.IsIssued)
                        {
                            // The interpolated string turns {{0}} into a literal {0}, which
                            // string.Format then fills. For example, Qty 10 and IssuedQty 8
                            // produce cells "10", "8" and "2".
                            itemTable.Append(string.Format($"\n                                            <tr>\n                                                <td>{{0}}</td>\n                                                <td>{{1}}</td>\n                                                <td>{{2}}</td>\n                                                <td>{{3}}</td>\n                                                <td>{{4}}</td>\n                                                <td>{{5}}</td>\n                                            </tr>", i, WebUtility.HtmlEncode(orderDetail.a_item_master.Code), WebUtility.HtmlEncode(orderDetail.a_item_master.Description), orderDetail.Qty.ToString("#"), orderDetail.IssuedQty.ToString("#"), (orderDetail.Qty - orderDetail.IssuedQty).ToString("#")));
                        }
                        else
                        {
                            // The balance is Qty minus IssuedQty, so excess lines show negative.
                            // For example, 5 - 7 is shown as "-2", and a fully issued line shows
                            // an empty cell.
                            itemTable.Append(string.Format($"\n                                            <tr>\n                                                <td>{{0}}</td>\n                                                <td>{{1}}</td>\n                                                <td>{{2}}</td>\n                                                <td>{{3}}</td>\n                                                <td>{{4}}</td>\n                                            </tr>", i, WebUtility.HtmlEncode(orderDetail.a_item_master.Code), WebUtility.HtmlEncode(orderDetail.a_item_master.Description), orderDetail.Qty.ToString("#"), (orderDetail.Qty - orderDetail.IssuedQty).ToString("#")));
                        }
                    }
                    
                    if (order.IsClosed || order.IsIssued)
                    {
                        // The total row sums order and issued quantities only. Its balance cell is
                        // left blank.
                        itemTable.Append($"\n                                            <tr>\n                                                <td></td>\n                                                <td></td>\n                                                <td>Total</td>\n                                                <td>{orderQty.ToString("#")}</td>\n                                                <td>{issuedQty.ToString("#")}</td>\n                                                <td></td>\n                                            </tr>");
                    }

                    // The logo path is built from the company 1 system URL, as in the adjustment
                    // email.
                    var path = StandardHelper.GetSystemParameter<string>(1, SystemParameter.CurrentSystemURL);
                    newemail.Subject = subject;
                    // Transfer orders use the same order template as adjustments and loans.
                    newemail.Body = await Cyrivel.Core.V2.Helpers.EmailHelper.RenderViewToStringAsync("OrderTemplate.html");
                    // Header is encoded here, while both tables go in as already-encoded rows.
                    newemail.Body = newemail.Body.Replace("@Model.Title", "Transfer Order")
                                                 .Replace("@Model.Header", WebUtility.HtmlEncode(subject))
                                                 .Replace("@Model.DetailTable", detailTable.ToString())
                                                 .Replace("@Model.ItemTable", itemTable.ToString())
                                                 .Replace("@Model.Logo", path + "/Content/Images/logoSelmedor.png");
                    #endregion
                }
                else if (type == "RFID Offline")
                {
                    // warehouseId.Value is read from here on, which throws
                    // InvalidOperationException when no warehouse id was passed. The company id is
                    // used for the watchdog duration parameter.
                    var compId = AclHelper.GetCompanyIdByUserId(userId);
                    // All readers of the warehouse's stations are loaded, and the offline ones are
                    // picked out below.
                    var allReaders = await db.a_rfid_reader.Where(x => x.a_rfid_station.WarehouseId == warehouseId.Value).ToListAsync();
                    // The warehouse code and description prefix both the web message and the email
                    // subject.
                    var destWarehouse = StandardHelper.GetWarehouse(warehouseId.Value);
                    // The watchdog duration is read as a decimal number of seconds.
                    var sec = StandardHelper.GetSystemParameter<decimal>(compId, SystemParameter.RFIDWatchdogDuration);
                    // The duration is in seconds and shown in minutes only above 60. For example,
                    // 90 becomes "1.5 minutes" and 60 stays "60 seconds".
                    var dur = sec > 60 ? $"{sec / 60} minutes" : $"{sec} seconds";
                    // Only the given warehouse is searched. RFID alerts have no destination
                    // warehouse.
                    recipients = await GetNotififyRecipients(type, warehouseId.Value, notificationId: notificationId);
                    // A failed lookup ends the method before the reader lists are built.
                    if (recipients is null)
                    {
                        response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                        response.WebMessage = response.EmailMessage = response.HHTMessage = "Unable to retrieve notification recipients!";
                        return response;
                    }

                    // Collects labels of readers that are offline as a whole.
                    List<string> readers = new List<string>();
                    // Collects labels of offline antennas on readers that are themselves online.
                    List<string> ants = new List<string>();
                    // Each reader contributes either its own entry or its offline antennas, never
                    // both.
                    foreach (var reader in allReaders)
                    {
                        // An offline reader is listed by itself. Its antennas are checked only
                        // when the reader is online.
                        if (!reader.IsOnline)
                        {
                            // Label format is "station - reader (ip)".
                            readers.Add($"{reader.a_rfid_station.Name} - {reader.ReaderName} ({reader.IpAddress})");
                        }
                        else
                        {
                            // a_rfid_reader_cfg holds the antenna entries of this reader.
                            foreach (var ant in reader.a_rfid_reader_cfg)
                            {
                                if (!ant.IsOnline)
                                {
                                    // The antenna label adds the antenna number after the reader
                                    // label, as in "station - reader (ip) - 2".
                                    ants.Add($"{ant.a_rfid_reader.a_rfid_station.Name} - {ant.a_rfid_reader.ReaderName} ({reader.IpAddress}) - {ant.AntNo}");
                                }
                            }
                        }
                    }

                    // The title is fixed regardless of which devices are offline.
                    newmessage.Title = "RFID Device(s) Offline";
                    // For a 300-second watchdog the text reads "offline for 5 minutes. [". With
                    // both lists empty, the message ends with "[]".
                    newmessage.Message = destWarehouse.Code + " - " + destWarehouse.Description + " | RFID Reader/Antenna(s) has been offline for " + dur + ". [";
                    // The bracket opened above is always closed on the next line. When both lists
                    // are non-empty, a second bracket pair is written between them.
                    if (readers.Count > 0 && ants.Count > 0)
                        newmessage.Message += "Offline Reader(s): " + String.Join(", ", readers) + "] [Offline Antenna(s): " + String.Join(", ", ants);
                    else if (readers.Count > 0)
                        newmessage.Message += "Offline Reader(s): " + String.Join(", ", readers);
                    else if (ants.Count > 0)
                        newmessage.Message += "Offline Antenna(s): " + String.Join(", ", ants);
                    // Closes the bracket opened above.
                    newmessage.Message += "]";


                    // The subject names the warehouse being watched.
                    var subject = "RFID Device(s) Offline | " + destWarehouse.Code + " - " + destWarehouse.Description;
                    // Collects offline reader rows despite its name. It fills the template's
                    // DetailTable slot.
                    var itemTable = new StringBuilder();
                    // Collects offline antenna rows despite its name. It fills the template's
                    // ItemTable slot.
                    var detailTable = new StringBuilder();
                    // A header row is written only when there is at least one reader to list.
                    if (readers.Count > 0)
                    {
                        itemTable.Append($"<tr><th>Offline Readers:</th></tr>");
                        foreach (var item in readers)
                            itemTable.Append($"<tr><td>{WebUtility.HtmlEncode(item)}</td></tr>");
                    }
                    // Antenna rows get their own header, again only when there are entries.
                    if (ants.Count > 0)
                    {
                        detailTable.Append($"<tr><th>Offline Antennas:</th></tr>");
                        foreach (var item in ants)
                            detailTable.Append($"<tr><td>{WebUtility.HtmlEncode(item)}</td></tr>");
                    }

                    // Same company 1 system URL used for the logo in other emails.
                    var path = StandardHelper.GetSystemParameter<string>(1, SystemParameter.CurrentSystemURL);
                    // The subject is set before the body so the send section can use both.
                    newemail.Subject = subject;
                    // The RFID email reuses the order template, filled with the reader and antenna
                    // tables.
                    newemail.Body = await Cyrivel.Core.V2.Helpers.EmailHelper.RenderViewToStringAsync("OrderTemplate.html");
                    // Offline readers fill the DetailTable slot of the template, and offline
                    // antennas fill the ItemTable slot.
                    newemail.Body = newemail.Body.Replace("@Model.Title", "RFID Device Offline")
                                                 .Replace("@Model.Header", WebUtility.HtmlEncode(subject))
                                                 .Replace("@Model.DetailTable", itemTable.ToString())
                                                 .Replace("@Model.ItemTable", detailTable.ToString())
                                                 .Replace("@Model.Logo", path + "/Content/Images/logoSelmedor.png");
                }
                else if (type == "Warehouse Sync Downtime")
                {
                    // Company of the acting user, used below to read the culture parameter.
                    var compId = AclHelper.GetCompanyIdByUserId(userId);
                    // warehouseId.Value throws here when no warehouse id was passed.
                    var destWarehouse = StandardHelper.GetWarehouse(warehouseId.Value);
                    // Recipients are taken from the given warehouse alone.
                    recipients = await GetNotififyRecipients(type, warehouseId.Value, notificationId: notificationId);
                    // The failure message here has no trailing exclamation mark, unlike the other
                    // branches.
                    if (recipients is null)
                    {
                        response.WebSuccess = response.EmailSuccess = response.HHTSuccess = false;
                        response.WebMessage = response.EmailMessage = response.HHTMessage = "Unable to retrieve notification recipients";
                        return response;
                    }

                    // The culture name comes from the company's CultureInfoAppWide parameter.
                    var culture = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.CultureInfoAppWide);
                    // When no culture is configured, en-GB is applied to CurrentCulture, which
                    // affects how dates and numbers are formatted afterwards on this thread.
                    if (culture != null && !string.IsNullOrEmpty(culture))
                    {
                        System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(culture);
                        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);
                    }
                    else
                        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-GB");

                    // If the warehouse has never synced, its creation date is reported as the time
                    // since which no sync was seen.
                    var date = destWarehouse.LastSyncDate.HasValue ? destWarehouse.LastSyncDate.Value.ToString("yyyy-MM-dd HH:mm:ss") : destWarehouse.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss");

                    // The title uses the localized warehouse label, so the wording follows the
                    // resource culture.
                    newmessage.Title = $"{Localization.a_warehouse_Code} Sync Alert";
                    // Example text: "W01 - Main | No syncing activity has been detected since
                    // 2024-03-05 14:07:09. Please check...".
                    newmessage.Message = destWarehouse.Code + " - " + destWarehouse.Description + " | No syncing activity has been detected since " + date +
                        ". Please check the system to ensure that synchronization is running as expected.";

                    // Logo path from the company 1 system URL again.
                    var path = StandardHelper.GetSystemParameter<string>(1, SystemParameter.CurrentSystemURL);
                    // The subject is built from the localized label plus the warehouse code and
                    // description.
                    newemail.Subject = $"{Localization.a_warehouse_Code} Sync Alert | " + destWarehouse.Code + " - " + destWarehouse.Description;
                    // This type uses the StockCountAction template, whose Name placeholder is left
                    // blank.
                    newemail.Body = await Cyrivel.Core.V2.Helpers.EmailHelper.RenderViewToStringAsync("StockCountAction.html");
                    // Four placeholders are replaced: Title, an empty Name, Type with the alert
                    // sentence, and Logo.
                    newemail.Body = newemail.Body.Replace("@Model.Title", $"{Localization.a_warehouse_Code} Sync Alert")
                                                 .Replace("@Model.Name", "")
                                                 .Replace("@Model.Type", "No syncing activity has been detected since " + date + ". Please check the system to ensure that synchronization is running as expected.")
                                                 .Replace("@Model.Logo", path + "/Content/Images/logoSelmedor.png");
                }

                #region send notifications
                // From here on the code matches the approval send region, with the handheld push
                // section added at the end.
                try
                {
                    var notifMsgDapperList = new List<a_notification_message>();
                    // Builds one unread, unsent row per web recipient id, with duplicates kept.
                    foreach (var recipientId in recipients.WebRecipients)
                    {
                        // The serialized payload has the title, message and any Destination set in
                        // the type branch.
                        a_notification_message notifMsgObj = new a_notification_message
                        {
                            NotificationId = notificationId.Value,
                            Message = Newtonsoft.Json.JsonConvert.SerializeObject(newmessage),
                            IsRead = false,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IntendedTo = recipientId,
                            IsSent = false
                        };

                        // Rows are only collected here. The database write happens once, below.
                        notifMsgDapperList.Add(notifMsgObj);
                    }
                    // No web recipients means no insert and no hub call.
                    if (notifMsgDapperList.Count == 0)
                    {
                        response.WebSuccess = false;
                        response.WebMessage = "No valid recipient configured";
                    }
                    else
                    {
                        // The async flow option lets the ambient transaction follow any await
                        // inside the scope.
                        using (TransactionScope ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                        {
                            // The rows are written in one bulk call through the DapperPlusContext.
                            context.BulkInsert(notifMsgDapperList);
                            ts.Complete();
                        }

                        // The hub address uses the company 1 system URL whatever the
                        // notification's warehouse.
                        var hubAddress = StandardHelper.GetSystemParameter<string>(1, 
                            SystemParameter.CurrentSystemURL);

                        // The connection is made as a server connection, identified by its query
                        // string.
                        var hubConnection = new HubConnection(hubAddress + "/SignalR", "serverConnection=true");
                        IHubProxy hub = hubConnection.CreateHubProxy("UserSessionHub");
                        // Start is waited on synchronously before the invoke below.
                        hubConnection.Start().Wait();
                        // Signals the hub with no arguments. Clients read the new rows themselves.
                        await hub.Invoke("SendNotification");
                        response.WebSuccess = true;
                        response.WebMessage = "Web notification sent successfully";
                    }
                }
                catch (Exception ex)
                {
                    // A failure after the commit leaves the inserted rows in place.
                    response.WebSuccess = false;
                    response.WebMessage = "Failed to send web notification [Error: " + LogHelper.GetExceptionMessage(ex) + "]";
                }

                try
                {
                    // One message carries every valid address in its To list.
                    MailMessage mailmsg = new MailMessage();
                    mailmsg.From = new MailAddress(EmailHelper.Sender);
                    mailmsg.Subject = newemail.Subject;
                    mailmsg.Body = newemail.Body;
                    mailmsg.IsBodyHtml = true;
                    // Each entry is checked for an address and then for the pattern below.
                    foreach (var recipientId in recipients.EmailRecipients)
                    {
                        if (!string.IsNullOrEmpty(recipientId.Email))
                        {
                            // Addresses that do not match are left out without any message.
                            if (Regex.IsMatch(recipientId.Email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase))
                                mailmsg.To.Add(new MailAddress(recipientId.Email));
                        }
                    }
                    // No valid address means no SMTP call, which is reported as a failure.
                    if (mailmsg.To.Count == 0)
                    {
                        response.EmailSuccess = false;
                        response.EmailMessage = "No valid recipient configured";
                    }
                    else
                    {
                        // A new client per call, disposed after the send.
                        using (SmtpClient smtpClient = new SmtpClient(EmailHelper.Host, EmailHelper.Port))
                        {
                            smtpClient.UseDefaultCredentials = false;
                            smtpClient.Credentials = new NetworkCredential(EmailHelper.Sender, EmailHelper.Password);
                            smtpClient.EnableSsl = EmailHelper.EnableSSL;
                            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                            // Awaited, so SMTP errors are caught below.
                            await smtpClient.SendMailAsync(mailmsg);
                        }
                        // Reached only after a send without an exception.
                        response.EmailSuccess = true;
                        response.EmailMessage = "Email sent successfully";
                    }
                }
                catch (Exception ex)
                {
                    // The email failure is recorded without changing the web result.
                    response.EmailSuccess = false;
                    response.EmailMessage = "Failed to send email [Error: " + LogHelper.GetExceptionMessage(ex) + "]";
                }

                try
                {
                    // Pushes go out one user at a time. An exception stops the remaining users and
                    // marks the handheld channel as failed; a push that fails is kept as the result.
                    foreach (var recipientId in recipients.HHTRecipients)
                    {
                        // Each push is awaited in turn. Title and message are the same strings as
                        // the web notification.
                        var pushResponse = await PushNotification(recipientId, newmessage.Title, newmessage.Message);
                        // HHTMessage is null before the first push, so the first result is taken.
                        // For results true, false, true, the response ends false with
                        // "Notification failed to send". With no handheld recipients, HHTMessage
                        // stays null.
                        if (response.HHTSuccess || response.HHTMessage == null)
                        {
                            response.HHTSuccess = pushResponse.HHTSuccess;
                            response.HHTMessage = pushResponse.HHTMessage;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception discards any earlier push result and reports the error text.
                    response.HHTSuccess = false;
                    response.HHTMessage = "Failed to send hht notification [Error: " + LogHelper.GetExceptionMessage(ex) + "]";
                }
                #endregion

                // Returns web, email and handheld outcomes together.
                return response;
            }
        }

        /// <summary>
        /// Broadcasts a message to every active user under the "System" notification, with the
        /// sysadmin account as sender. If either of those is missing, the failure is caught and
        /// reported in the response.
        /// </summary>
        public static async Task<WebNotificationResponse> SendSystemWebNotification(NotificationMessageJson message)
        {
            // Context, connection and DapperPlusContext are disposed when the broadcast finishes.
            using (var db = new CyrivelDataEntities())
            using (DbConnection conn = db.Database.Connection)
            using (DapperPlusContext context = new DapperPlusContext(conn))
            {
                // Only a single Success flag and Message are reported for this web-only broadcast.
                var response = new WebNotificationResponse();

                // A null message returns before any database work.
                if (message is null)
                {
                    response.Success = false;
                    response.Message = "Unspecified notification content!";
                    return response;
                }

                // Every failure below, such as a missing System notification or sysadmin user,
                // becomes a failed response rather than an exception.
                try
                {
                    var notifMsgDapperList = new List<a_notification_message>();

                    // Matches the notification by the exact name "System".
                    var notification = await db.a_notification.FirstOrDefaultAsync(x => x.Name == "System");
                    // Every active user is loaded, and each becomes a recipient.
                    var allUsers = await db.a_user.Where(x => x.IsActive).ToListAsync();
                    // The sender is found by the exact username "sysadmin" among active users. If
                    // that user is inactive, the lookup gives null and the row building throws.
                    var adminUser = allUsers.FirstOrDefault(x => x.Username == "sysadmin");
                    // This includes sysadmin itself, so the sender also receives the message.
                    var recipients = allUsers.Select(x => x.UserId).ToList();

                    // Iterates over a copied list of the user ids.
                    foreach (var recipientId in recipients.ToList())
                    {
                        // Each row carries the same serialized message, with sysadmin as
                        // CreatedBy.
                        a_notification_message notifMsgObj = new a_notification_message
                        {
                            NotificationId = notification.NotificationId,
                            Message = Newtonsoft.Json.JsonConvert.SerializeObject(message),
                            IsRead = false,
                            CreatedBy = adminUser.UserId,
                            CreatedDate = DateTime.Now,
                            IntendedTo = recipientId,
                            IsSent = false
                        };

                        notifMsgDapperList.Add(notifMsgObj);
                    }
                    // The list is empty only when no user is active.
                    if (notifMsgDapperList.Count == 0)
                    {
                        response.Success = false;
                        response.Message = "No active user registered in the system";
                    }
                    else
                    {
                        // The insert commits as one unit, under the same scope pattern as the send
                        // methods.
                        using (TransactionScope ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                        {
                            context.BulkInsert(notifMsgDapperList);
                            ts.Complete();
                        }

                        // Hub address from the company 1 system URL, as in the other senders.
                        var hubAddress = StandardHelper.GetSystemParameter<string>(1, 
                            SystemParameter.CurrentSystemURL);

                        // Opened as a server connection to the SignalR endpoint under the system
                        // URL.
                        var hubConnection = new HubConnection(hubAddress + "/SignalR", "serverConnection=true");
                        IHubProxy hub = hubConnection.CreateHubProxy("UserSessionHub");
                        hubConnection.Start().Wait();
                        // The hub is signalled after the rows have been committed.
                        await hub.Invoke("SendNotification");
                        // Success is reported only after both the insert and the hub call.
                        response.Success = true;
                        response.Message = "System notification sent successfully";
                    }
                }
                catch (Exception ex)
                {
                    // The exception text is embedded in the returned message.
                    response.Success = false;
                    response.Message = "Failed to send system notification [Error: " + LogHelper.GetExceptionMessage(ex) + "]";
                }

                // Returns the single outcome of the broadcast.
                return response;
            }
        }

        /// <summary>
        /// Sends one FCM push to the device token stored on the user's first session. If the user
        /// id is unknown, nothing is sent and the method still reports success. A type (for
        /// example "Receiving") is sent with the push as its data.
        /// </summary>
        public static async Task<NotificationResponse> PushNotification(int userId, string title, string body, string type = null)
        {
            // Holds at most one message, because one user id gives at most one token.
            List<MessageModel> listMessageModelObj = new List<MessageModel>();
            using (var db = new CyrivelDataEntities())
            {
                // Find looks up by primary key. An unknown id leaves the list empty.
                var user = db.a_user.Find(userId);
                if (user != null)
                {
                    // A null session collection skips the push. An empty collection makes
                    // FirstOrDefault return null, and reading Token then throws out of this
                    // method.
                    if (user.a_user_session != null)
                    {
                        // The data field is null when no type is given, and the JsonProperty
                        // setting on that field then drops it from the JSON.
                        MessageModel messageModelObj = new MessageModel
                        {
                            message = new NotificationModel
                            {
                                token = user.a_user_session.FirstOrDefault().Token,
                                data = type == null ? null : new Dictionary<string, string> { { "type", type } },
                                notification = new NotificationBody
                                {
                                    body = body,
                                    title = title
                                }
                            }
                        };
                        // Added only after a token was found for the user.
                        listMessageModelObj.Add(messageModelObj);
                    }
                }
            }
            // An empty list skips sending and falls through to the success result.
            if (listMessageModelObj.Any())
            {
                foreach (var item in listMessageModelObj)
                {
                    // The model is serialized by hand to a JSON string, which is then sent as the
                    // request body.
                    string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(item);

                    // The call uses the FCM HTTP v1 send endpoint (PushNotificationUrl). Each
                    // request carries exactly one device token.
                    var request = new RestRequest(PushNotificationUrl, Method.Post);
                    // _firebaseToken is set only by GetAccessTokenAsync. It stays empty until
                    // InitializePushNotification has completed.
                    request.AddHeader("Authorization", "Bearer " + _firebaseToken);
                    // Declares the body as JSON for the FCM endpoint.
                    request.AddHeader("Content-Type", "application/json");
                    // The already-serialized JSON text is passed as the body.
                    request.AddJsonBody(jsonBody);

                    // _restClient is created only in InitializePushNotification. That method must
                    // have run before any push is sent.
                    RestResponse result = await _restClient.ExecuteAsync(request);

                    // A 401 is taken to mean the cached token has expired. The token is fetched
                    // again and the whole send for this user is repeated through a recursive call.
                    // Any other status on that retry goes through the same checks, so a further
                    // 401 starts another refresh and resend.
                    if (result.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        await GetAccessTokenAsync();
                        return await PushNotification(userId, title, body, type);
                    }
                    else if (!result.IsSuccessful)
                    {
                        // The first failed send returns at once with a generic failure message.
                        return new NotificationResponse { HHTSuccess = false, HHTMessage = "Notification failed to send" };
                    }
                }
            }

            // Reached after every send succeeded, or when there was nothing to send.
            return new NotificationResponse { HHTSuccess = true, HHTMessage = "Notification sent successfully" };
        }

        /// <summary>
        /// These property names are lowercase because they serialize straight into the FCM v1
        /// request body (message, token, notification, title, body).
        /// </summary>
        internal class MessageModel
        {
            /// <summary>
            /// The top-level "message" object of the FCM v1 request.
            /// </summary>
            public NotificationModel message { get; set; }
        }

        /// <summary>
        /// Carries the target device token, optional data and the visible notification.
        /// </summary>
        internal class NotificationModel
        {
            /// <summary>
            /// Device registration token taken from the user's first session.
            /// </summary>
            public string token { get; set; }
            /// <summary>
            /// Null data is left out of the JSON, so pushes without a type send no data key.
            /// </summary>
            [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
            public Dictionary<string, string> data { get; set; }
            /// <summary>
            /// The title and body shown on the device.
            /// </summary>
            public NotificationBody notification { get; set; }
        }

        /// <summary>
        /// Serialized as the "notification" object with title and body fields.
        /// </summary>
        internal class NotificationBody
        {
            /// <summary>
            /// Set from the web message title for notify pushes.
            /// </summary>
            public string title { get; set; }
            /// <summary>
            /// Set from the web message text for notify pushes.
            /// </summary>
            public string body { get; set; }
        }

        /// <summary>
        /// A single cached bearer token shared by every push. Each refresh overwrites it for all
        /// callers.
        /// </summary>
        private static string _firebaseToken;
        /// <summary>
        /// A single client shared by all pushes, set only in InitializePushNotification.
        /// </summary>
        private static RestClient _restClient;

        /// <summary>The FCM HTTP v1 send endpoint (FirebaseMessaging:URISettings:SendUrl).</summary>
        public static string PushNotificationUrl;

        /// <summary>
        /// This method is used to call the Firebase API to generate a token for accessing the server side on Firebase
        /// </summary>
        public static async void InitializePushNotification()
        {
            // MaxTimeout is in milliseconds, so 180000 allows each request up to 180 seconds.
            var options = new RestClientOptions()
            {
                MaxTimeout = 180000
            };

            // The client has no base address, so each request carries the full
            // PushNotificationUrl.
            _restClient = new RestClient(options);
            // Because the method is async void, its caller resumes at this await, before the token
            // is stored, and cannot await or catch a failure here.
            await GetAccessTokenAsync();
        }

        /// <summary>
        /// Builds a Google service-account credential from the embedded JSON and exchanges it for
        /// an access token scoped to Firebase messaging. The token is cached in _firebaseToken and
        /// is refreshed only when a push comes back unauthorized.
        /// </summary>
        private static async Task GetAccessTokenAsync()
        {
            #region Credentials
            // The service-account description is held inline as a verbatim string. Changing the
            // account means editing this literal.
            string jsonCredential = @"
            {
                'type': 'service_account',
                'project_id': 'YOUR_FIREBASE_PROJECT_ID',
                'private_key_id': 'YOUR_PRIVATE_KEY_ID',
                'private_key': 'YOUR_PRIVATE_KEY',
                'client_email': 'YOUR_CLIENT_EMAIL',
                'client_id': 'YOUR_CLIENT_ID',
                'auth_uri': 'https://accounts.google.com/o/oauth2/auth',
                'token_uri': 'https://oauth2.googleapis.com/token',
                'auth_provider_x509_cert_url': 'https://www.googleapis.com/oauth2/v1/certs',
                'client_x509_cert_url': 'YOUR_CLIENT_X509_CERT_URL',
                'universe_domain': 'googleapis.com'
            }";
            #endregion
            // GoogleCredential.FromStream reads from a stream, so the JSON text is wrapped in a
            // memory stream.
            byte[] bytes = Encoding.UTF8.GetBytes(jsonCredential);
            // The stream is disposed once the credential has been read from it.
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                // The credential is scoped to firebase.messaging, and the access token string it
                // returns replaces the cached token.
                _firebaseToken = await Google.Apis.Auth.OAuth2.GoogleCredential.FromStream(stream).CreateScoped("https://www.googleapis.com/auth/firebase.messaging").UnderlyingCredential.GetAccessTokenForRequestAsync();
            }
        }
    }
}
