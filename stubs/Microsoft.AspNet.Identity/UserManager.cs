// Stand-in for the Microsoft.AspNet.Identity packages, written for this project: only what the project's
// code calls.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Works with the users of type TUser.</summary>
    public class UserManager<TUser> where TUser : IdentityUser
    {
        /// <summary>A claims identity for the user (its id and name), of the given authentication type.</summary>
        public virtual Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            var identity = new ClaimsIdentity(authenticationType, ClaimTypes.Name, ClaimTypes.Role);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id ?? ""));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName ?? ""));
            return Task.FromResult(identity);
        }
    }
}
