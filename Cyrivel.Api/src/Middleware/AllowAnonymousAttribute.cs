/*
 * Empty marker attribute that can be placed only on methods.
 */
using System;

namespace Cyrivel.Api.Middleware
{
    [AttributeUsage(AttributeTargets.Method)]
    public class AllowAnonymousAttribute : Attribute
    {
    }
}
