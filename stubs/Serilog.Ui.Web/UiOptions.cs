// Stand-in for the Serilog.Ui.Web package, written for this project: only what the project's code calls.
using System.Collections.Generic;
using Serilog.Ui.Web.Authorization;

namespace Serilog.Ui.Web
{
    /// <summary>How the viewer's users say who they are (the filters read it from the request).</summary>
    public enum AuthenticationType
    {
        Jwt
    }

    /// <summary>Who may see the viewer: every filter must accept the request.</summary>
    public class AuthorizationOptions
    {
        public AuthenticationType AuthenticationType { get; set; }

        public IEnumerable<IUiAuthorizationFilter> Filters { get; set; } = new IUiAuthorizationFilter[0];
    }

    /// <summary>Where the viewer is mounted and who may see it.</summary>
    public class UiOptions
    {
        /// <summary>The path the viewer answers under, without slashes ("log" for /log).</summary>
        public string RoutePrefix { get; set; } = "log";

        public AuthorizationOptions Authorization { get; set; } = new AuthorizationOptions();
    }
}
