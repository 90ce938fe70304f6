/*
 * Sets up ASP.NET Identity: a user type that builds its claims identity, and the Identity Entity
 * Framework context that holds the user tables.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Data.Entity;
using System.Data.Entity.Validation;



namespace Cyrivel.Data.Models

{
    public class ApplicationUser : IdentityUser
    {
        /// <summary>
        /// Returns the claims identity from the manager under the "ApplicationCookie"
        /// authentication type, which must match the type the cookie middleware uses.
        /// </summary>
        public async Task<ClaimsIdentity> GenerateUserIdentityAsync(UserManager<ApplicationUser> manager)
        {
            return await manager.CreateIdentityAsync(this, "ApplicationCookie");

        } 
    }

    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        /// <summary>
        /// Uses the connection string CyrivelDataEntities; throwIfV1Schema false skips the
        /// Identity v1 schema check.
        /// </summary>
        public ApplicationDbContext() : base("CyrivelDataEntities", throwIfV1Schema: false)
        { 
        
        }

        /// <summary>
        /// Factory that returns a new context on each call.
        /// </summary>
        public static ApplicationDbContext Create()
        { return new ApplicationDbContext(); }
    }


}
