using System;

namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Marks an action whose request and response RequestResponseLoggingMiddleware writes to the log.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class RequestResponseLoggingAttribute : Attribute
    {
    }
}
