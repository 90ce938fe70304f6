// Stand-in for the Microsoft.AspNet.Identity packages, written for this project: only what the project's
// code calls.
using System;
using System.Data.Entity;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    /// <summary>A user that signs in.</summary>
    public class IdentityUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
        }

        public virtual string Id { get; set; }

        public virtual string UserName { get; set; }
    }

    /// <summary>An Entity Framework context holding the users of type TUser.</summary>
    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        /// <summary>A context on the named connection string (or the connection string itself); throwIfV1Schema is accepted and not checked.</summary>
        public IdentityDbContext(string nameOrConnectionString, bool throwIfV1Schema)
            : base(nameOrConnectionString)
        {
        }
    }
}
