using Cyrivel.Api.Services;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Middleware
{
    /// <summary>
    /// Reads the bearer token of the request and, when it is valid, attaches its user to HttpContext.Items["User"].
    /// </summary>
    public class JWTMiddleware
    {
        private readonly RequestDelegate _next;

        public JWTMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IUserService userService, IJwtService jwtService)
        {
            var token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();
            var userId = jwtService.ValidateToken(token);
            if (userId != null)
            {
                // attach user to context on successful jwt validation
                context.Items["User"] = userService.IsValidUserInformation(userId.Value);
            }

            await _next(context);
        }
    }
}
