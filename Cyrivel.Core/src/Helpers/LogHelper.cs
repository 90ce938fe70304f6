/*
 * Writes audit and error entries for the current request. Log, LogAsync, CreateLog and
 * ExceptionLog add one a_system_log row each through a new CyrivelDataEntities context.
 * LogException writes an a_system_exception_log row over its own MySQL connection. The caller sets
 * the four request properties first, and every row takes its client, controller, action and user
 * from them. GetExceptionMessage and ExceptionInfo turn an exception into readable text; Log uses
 * that text when its own write fails.
 */
using Cyrivel.Data.Model;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.Entity.Validation;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.Helpers
{
    public class LogHelper
    {
        public enum SUBMIT_ACTION
        {
            Create,
            Read,
            Update,
            Delete
        }

        /// <summary>
        /// Request context copied into every row; each stays null until the caller sets it, and a
        /// null is stored as is by Log, LogAsync and ExceptionLog.
        /// </summary>
        public string Username { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
        public string ClientIP { get; set; }

        /// <summary>
        /// Operation name CreateLog entries are written under when they only inform.
        /// </summary>
        public const string LOG_INFO = "Info";

        /// <summary>
        /// Modules whose names are written as the operation of an entry.
        /// </summary>
        public enum LogType
        {
            Picking,
            Receiving
        }

        /// <summary>
        /// Writes one entry with the given level as its operation, under company 0.
        /// </summary>
        public void CreateLog(string description, string level)
        {
            // Here the level string is stored in the Operation column, so CreateLog(text,
            // LOG_INFO) files the entry under the operation "Info".
            Log(0, level, description);
        }

        /// <summary>
        /// Saves the row first and then, if textpath is given, also writes the description to its
        /// own text file; any failure in either step is caught and recorded as a second row
        /// instead.
        /// </summary>
        public void Log(int compId, string operation, string description, string textpath = null)
        {
            var db = new Data.Model.CyrivelDataEntities();

            try
            {
                // A zero or negative compId is stored as 0 (-5 becomes 0), and the same mapping is
                // used in every method that builds a row.
                var logObj = new Data.Model.a_system_log()
                {
                    CompanyId = compId > 0 ? compId : 0,
                    ClientIP = ClientIP,
                    Controller = Controller,
                    Action = Action,
                    Operation = operation,
                    Description = description,
                    TransactedBy = Username,
                    TransactedDate = DateTime.Now,
                };

                db.a_system_log.Add(logObj);
                db.SaveChanges();

                if (string.IsNullOrEmpty(textpath) == false)
                {
                    Directory.CreateDirectory(textpath);
                    // The file name is appended straight onto textpath, so the path must end with
                    // a directory separator; "logs/" with operation "Picking" yields "logs/" + 14
                    // timestamp digits + "_" + four fraction digits + "_Picking.txt".
                    textpath += DateTime.Now.ToString("yyyyMMddHHmmss_ffff_") + operation + ".txt";
                    string desc = description + Environment.NewLine;
                    File.WriteAllText(textpath, desc);
                }
            }
            catch (Exception er)
            {
                // If SaveChanges succeeded but the file write failed, this adds a second row
                // beside the first one, with the exception text as its description.
                var logObj = new Data.Model.a_system_log()
                {
                    CompanyId = compId > 0 ? compId : 0,
                    ClientIP = ClientIP,
                    Controller = Controller,
                    Action = Action,
                    Operation = operation,
                    Description = GetExceptionMessage(er),
                    TransactedBy = Username,
                    TransactedDate = DateTime.Now,
                };

                // A new context is used because the old one still holds the row that failed to
                // save, which would be sent again; an exception here is not caught and reaches the
                // caller.
                db = new Data.Model.CyrivelDataEntities();
                db.a_system_log.Add(logObj);
                db.SaveChanges();
            }
        }

        public async Task LogAsync(int compId, string operation, string description)
        {
            var db = new Data.Model.CyrivelDataEntities();

            var logObj = new Data.Model.a_system_log()
            {
                CompanyId = compId > 0 ? compId : 0,
                ClientIP = ClientIP,
                Controller = Controller,
                Action = Action,
                Operation = operation,
                Description = description,
                TransactedBy = Username,
                TransactedDate = DateTime.Now,
            };

            db.a_system_log.Add(logObj);
            // Unlike Log, nothing is caught here, so a failed save faults the returned task.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Logs like LogAsync(compId, operation, description), with the request and response
        /// objects written after the description as JSON (a null object is left out).
        /// </summary>
        public async Task LogAsync(int compId, string operation, string description, object incomingData, object outgoingData)
        {
            // Example: description "Saved" with incoming {Id:1} and null outgoing becomes "Saved |
            // Incoming: {"Id":1}".
            string text = description;
            if (incomingData != null)
                text += " | Incoming: " + JsonConvert.SerializeObject(incomingData);
            if (outgoingData != null)
                text += " | Outgoing: " + JsonConvert.SerializeObject(outgoingData);
            await LogAsync(compId, operation, text);
        }

        /// <summary>
        /// For non-validation exceptions only the top-level Message is stored, with no inner
        /// exception or stack location, unlike GetExceptionMessage.
        /// </summary>
        public void ExceptionLog(int compId, string operation, Exception ex)
        {
            var db = new Data.Model.CyrivelDataEntities();

            //Before logging exception to the log table, detect and get detail message if its validation exception..
            StringBuilder desc = new StringBuilder();
            string desctxt = "";
            int linenum = 0;

            if (ex is DbEntityValidationException)
            {
                foreach (DbEntityValidationResult validationResult in ((DbEntityValidationException)ex).EntityValidationErrors)
                {
                    desc.Append(string.Format("Exception Caught! Table: \"{0}\" & State: \"{1}\" ", validationResult.Entry.Entity.GetType().Name, validationResult.Entry.State));

                    foreach (DbValidationError validationError in validationResult.ValidationErrors)
                    {
                        // The counter is not reset per entity: two entities with two and one
                        // errors give [1), [2) for the first and [3) for the second.
                        linenum += 1;
                        desc.Append(string.Format("[{0}) Property: \"{1}\" & Error: \"{2}\"]", linenum, validationError.PropertyName, validationError.ErrorMessage));
                    }
                }
                desctxt = desc.ToString();
            }
            else
            {
                desctxt = ex.Message;
            }

            var logObj = new Data.Model.a_system_log()
            {
                CompanyId = compId > 0 ? compId : 0,
                ClientIP = ClientIP,
                Controller = Controller,
                Action = Action,
                Operation = operation,
                Description = desctxt,
                TransactedBy = Username,
                TransactedDate = DateTime.Now,
            };

            db.a_system_log.Add(logObj);
            db.SaveChanges();
        }

        /// <summary>
        /// Builds the text Log stores on failure. Validation errors are listed per entity and
        /// property; otherwise the message of the inner exception two levels down is used, else the
        /// first inner one, else the exception's own message. The stack location from ExceptionInfo
        /// is then added after a newline.
        /// </summary>
        public static string GetExceptionMessage(Exception ex)
        {
            var db = new Data.Model.CyrivelDataEntities();

            //Before logging exception to the log table, detect and get detail message if its validation exception..
            StringBuilder desc = new StringBuilder();
            string desctxt = "";
            int linenum = 0;

            if (ex is DbEntityValidationException)
            {
                foreach (DbEntityValidationResult validationResult in ((DbEntityValidationException)ex).EntityValidationErrors)
                {
                    desc.Append(string.Format("Exception Caught! Table: \"{0}\" & State: \"{1}\" ", validationResult.Entry.Entity.GetType().Name, validationResult.Entry.State));

                    foreach (DbValidationError validationError in validationResult.ValidationErrors)
                    {
                        linenum += 1;
                        desc.Append(string.Format("[{0}) Property: \"{1}\" & Error: \"{2}\"]", linenum, validationError.PropertyName, validationError.ErrorMessage));
                    }
                }
                desctxt = desc.ToString();
            }
            else if (ex.InnerException != null && ex.InnerException.InnerException != null)
            {
                desctxt = ex.InnerException.InnerException.Message;
            }
            else if (ex.InnerException != null)
            {
                desctxt = ex.InnerException.Message;
            }
            else
            {
                desctxt = ex.Message;
            }

            desctxt = desctxt + "\n" + ExceptionInfo(ex);

            return desctxt;
        }

        private static string ExceptionInfo(Exception ex)
        {
            // Passing true loads file and line data; without symbol files the line and column read
            // as 0 and the file name as null.
            StackTrace st = new StackTrace(ex, true);
            // Frames run from the throw point outward, so the last frame is the outermost method
            // the exception passed through before it was caught.
            StackFrame frame = st.GetFrame(st.FrameCount - 1);

            return string.Format("At line {0} column {1} in {2}: {3} {4}", frame.GetFileLineNumber().ToString(), frame.GetFileColumnNumber(), frame.GetMethod().Name, Environment.NewLine, frame.GetFileName());
        }

        /// <summary>
        /// The caller attributes fill in the calling file path and member name at compile time, so
        /// callers normally leave the last two arguments out.
        /// </summary>
        public void LogException(
            Exception ex,
            string clientIP = null,
            string version = null,
            bool isHHT = false,
            string operation = null,
            object incomingData = null,
            object outgoingData = null,
            string transactedBy = null,
            [CallerFilePath] string filePath = null,
            [CallerMemberName] string methodName = null)
        {
            if (ex == null)
                return;

            try
            {
                // Example: a caller in ".../PickingController.cs" gives module
                // "PickingController", which is used only when the Controller property is null.
                string module = Path.GetFileNameWithoutExtension(filePath); // default to calling file name

                using (IDbConnection db = new MySqlConnection(Cyrivel.Data.GlobalVariables.ConnectionStrings))
                {
                    // Values set on the instance take precedence over the arguments; clientIP,
                    // methodName and transactedBy are used only where the matching property is
                    // null.
                    var exLog = new a_system_exception_log
                    {
                        ClientIP = this.ClientIP ?? clientIP,
                        Version = version,
                        IsHHT = isHHT,
                        Module = this.Controller ?? module,
                        Function = this.Action ?? methodName,
                        Operation = operation,
                        Error = ex.ToString(),
                        IncomingData = incomingData != null ? JsonConvert.SerializeObject(incomingData) : null,
                        OutgoingData = outgoingData != null ? JsonConvert.SerializeObject(outgoingData) : null,
                        TransactedBy = this.Username ?? transactedBy,
                        TransactedDate = DateTime.Now
                    };

                    // Goes through Dapper Plus on a separate MySQL connection instead of the
                    // entity context, so this write does not depend on a context that may have
                    // just failed.
                    db.BulkInsert(exLog);
                }
            }
            catch (Exception logEx)
            {
                // Logging failures are swallowed and only printed to the console, so LogException
                // never throws to its caller.
                Console.WriteLine("Failed to log exception: " + logEx.Message);
            }
        }

    }
}
