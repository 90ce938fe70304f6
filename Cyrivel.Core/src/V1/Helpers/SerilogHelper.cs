/*
 * Builds a Serilog logger tagged with the request type, requester, user and message; the message
 * is logged with its properties destructured, not as a plain string.
 */
using System.Web;
using Serilog;

namespace Cyrivel.Core.V1.Helpers
{
    public class SerilogHelper
    {
        public static ILogger CreateLogContext(string requestType, string requestBy, string username, object requestMessage)
        {
            return Log.ForContext("RequestType", requestType)
                .ForContext("RequestBy", requestBy)
                .ForContext("RequestUser", username)
                .ForContext("RequestMessage", requestMessage, true);
        }
    }
}
