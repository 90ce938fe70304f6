// Stand-in for the System.Web assembly of the .NET Framework, written for this project: only what the
// project's code calls, answered from the ASP.NET Core request being served.
using System.Collections.Specialized;
using Microsoft.AspNetCore.Http;

namespace System.Web
{
    /// <summary>The request being served, as the older web stack showed it.</summary>
    public class HttpContext
    {
        private HttpContext(Microsoft.AspNetCore.Http.HttpContext context)
        {
            Request = new HttpRequest(context);
        }

        /// <summary>
        /// The request this code runs for, or null outside a request. It is found the way
        /// IHttpContextAccessor finds it, so the program must register that accessor (AddHttpContextAccessor).
        /// </summary>
        public static HttpContext Current
        {
            get
            {
                var context = new HttpContextAccessor().HttpContext;
                return context == null ? null : new HttpContext(context);
            }
        }

        public HttpRequest Request { get; }
    }

    /// <summary>The request's details.</summary>
    public class HttpRequest
    {
        internal HttpRequest(Microsoft.AspNetCore.Http.HttpContext context)
        {
            ServerVariables = new NameValueCollection
            {
                ["REMOTE_ADDR"] = context.Connection.RemoteIpAddress?.ToString()
            };
        }

        /// <summary>Server variables; holds REMOTE_ADDR, the client's address.</summary>
        public NameValueCollection ServerVariables { get; }
    }
}
