/*
 * Wraps the rest of the pipeline and turns an exception thrown from it into a JSON body carrying
 * the exception's message. KeyNotFoundException becomes 404; anything else is logged with the
 * request path and becomes 500.
 */
using Microsoft.AspNetCore.Http;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Turns an exception that escapes the pipeline into a JSON answer with its message.
    /// </summary>
    public class ErrorHandlerMiddleware
    {
        private readonly RequestDelegate _next;

        public ErrorHandlerMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (Exception error)
            {
                var response = context.Response;
                // Once the response has begun, its status and headers can no longer change, so the
                // exception is rethrown unchanged.
                if (response.HasStarted)
                    throw;

                response.ContentType = "application/json";

                switch (error)
                {
                    // A missing key is answered as not found without being logged.
                    case KeyNotFoundException:
                        // not found error
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                        break;
                    default:
                        // unhandled error
                        Log.Error(error, "Unhandled error on {Path}", context.Request.Path.ToString());
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        break;
                }

                // The body is {"message": ...} in both cases.
                var result = JsonSerializer.Serialize(new { message = error?.Message });
                await response.WriteAsync(result);
            }
        }
    }
}
