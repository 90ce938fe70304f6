/*
 * Attribute carrying an integer order value for a controller, set only through its constructor.
 */
using System;

namespace Cyrivel.Api.Middleware
{
    public class SwaggerControllerOrderAttribute : Attribute
    {
        public int Order { get; private set; }

        public SwaggerControllerOrderAttribute(int order)
        {
            Order = order;
        }
    }
}
