/*
 * Logs the request and response bodies of actions marked with RequestResponseLoggingAttribute,
 * while other requests pass straight through. The request body is read from a buffered stream and
 * rewound so the action can read it again. The response is captured in a pooled memory stream,
 * copied to the real body, then logged with method, path, status and the user attached by
 * JWTMiddleware.
 */
using Cyrivel.Data.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.IO;
using Serilog;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Writes the request and the response of the actions marked with [RequestResponseLogging] to the log.
    /// </summary>
    public class RequestResponseLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly RecyclableMemoryStreamManager _recyclableMemoryStreamManager;

        public RequestResponseLoggingMiddleware(RequestDelegate next)
        {
            _next = next;
            // One manager per middleware instance, so memory buffers are pooled across requests.
            _recyclableMemoryStreamManager = new RecyclableMemoryStreamManager();
        }

        public async Task Invoke(HttpContext context)
        {
            var endpoint = context.GetEndpoint();
            // With no endpoint (an unmatched route) or no attribute, nothing is buffered or
            // logged.
            if (endpoint == null || endpoint.Metadata.GetMetadata<RequestResponseLoggingAttribute>() == null)
            {
                await _next(context);
                return;
            }

            // request
            context.Request.EnableBuffering();
            string requestBody;
            // leaveOpen is true so disposing the reader does not close the request body.
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, 1024, true))
            {
                requestBody = await reader.ReadToEndAsync();
            }
            // Rewound so model binding reads the body from its start.
            context.Request.Body.Position = 0;

            // response
            var originalBodyStream = context.Response.Body;
            string responseBody;
            using (var responseStream = _recyclableMemoryStreamManager.GetStream())
            {
                // The action writes into the memory stream instead of to the client.
                context.Response.Body = responseStream;
                try
                {
                    await _next(context);
                }
                finally
                {
                    // In finally, even when the action throws, whatever was written reaches the
                    // client and the original body is restored; the log line below is then
                    // skipped, because the exception propagates.
                    responseStream.Position = 0;
                    using (var reader = new StreamReader(responseStream, Encoding.UTF8, false, 1024, true))
                    {
                        responseBody = await reader.ReadToEndAsync();
                    }
                    responseStream.Position = 0;
                    await responseStream.CopyToAsync(originalBodyStream);
                    context.Response.Body = originalBodyStream;
                }
            }

            // Null when no valid token attached a user.
            var user = context.Items["User"] as a_user;
            Log.ForContext("RequestType", "Incoming")
                .ForContext("RequestBy", context.Connection.RemoteIpAddress?.ToString())
                .ForContext("RequestUser", user?.Username)
                .ForContext("RequestBody", requestBody)
                .ForContext("ResponseBody", responseBody)
                .Information("[Incoming] {Method} {Path}{QueryString}, Status Code: {StatusCode}",
                    context.Request.Method, context.Request.Path.ToString(), context.Request.QueryString.ToString(), context.Response.StatusCode);
        }
    }
}
