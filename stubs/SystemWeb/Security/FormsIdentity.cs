// Stand-in for the System.Web assembly of the .NET Framework, written for this project: only what the
// project's code calls. Nothing in this program signs users in with forms tickets, so no identity
// it sees is a FormsIdentity.
using System.Security.Claims;

namespace System.Web.Security
{
    /// <summary>An identity signed in by a forms authentication ticket.</summary>
    public class FormsIdentity : ClaimsIdentity
    {
        public FormsIdentity(FormsAuthenticationTicket ticket)
            : base(null, "Forms")
        {
            Ticket = ticket ?? throw new ArgumentNullException(nameof(ticket));
        }

        public FormsAuthenticationTicket Ticket { get; }
    }

    /// <summary>A forms authentication ticket.</summary>
    public class FormsAuthenticationTicket
    {
        public FormsAuthenticationTicket(string userData)
        {
            UserData = userData;
        }

        /// <summary>Data the application stored with the ticket.</summary>
        public string UserData { get; }
    }
}
