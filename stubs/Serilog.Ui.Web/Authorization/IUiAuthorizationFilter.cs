// Stand-in for the Serilog.Ui.Web package, written for this project: only what the project's code calls.
using Microsoft.AspNetCore.Http;

namespace Serilog.Ui.Web.Authorization
{
    /// <summary>Decides whether a request may see the log viewer.</summary>
    public interface IUiAuthorizationFilter
    {
        bool Authorize(HttpContext httpContext);
    }
}
