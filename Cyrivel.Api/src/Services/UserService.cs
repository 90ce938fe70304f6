/*
 * Looks up users through a data context created per service instance. It checks logins by
 * comparing the encrypted password text, by username or by email, and explains why a login failed.
 * It reads the current user that an authorization filter stored in the "User" request item, and
 * decides through CheckIAT whether a token's issue time is still accepted. The parameterless
 * constructor leaves the accessor null, so accessor-based methods throw on such an instance.
 */
using Cyrivel.Api.Models;
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using System.Linq;
using Microsoft.Extensions.Options;
using Cyrivel.Core.Helpers;
using Dapper;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;

namespace Cyrivel.Api.Services
{
    public class UserService : IUserService
    {

        private readonly IHttpContextAccessor _context;
        /// <summary>
        /// One context serves every call made on this instance.
        /// </summary>
        CyrivelDataEntities db = new CyrivelDataEntities();

        public UserService(IHttpContextAccessor context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public UserService()
        {
        }

        public UserLoginModel GetUser(string username, string password)
        {
            // Stored passwords are compared as encrypted text, so this only matches if Encrypt
            // gives the same output for the same password every time.
            var cipherText = UtilitiesHelper.Encrypt(password);
            var user = db.a_user.FirstOrDefault(x => x.Username == username && x.Password == cipherText && x.IsActive == true);
            if (user != null)
            {
                var result = new UserLoginModel
                {
                    User = user,
                    HasUser = true,
                    PasswordCorrect = true,
                    SuccessLogin = true
                };
                return result;
            }
            else
            {
                // A second query tells the failure reasons apart. An inactive user gets the
                // activation message, an active user gets the wrong-password message, and an
                // unknown name gets "Username not found", with HasUser and the other flags left at
                // their defaults.
                var result = new UserLoginModel();
                var hasUser = db.a_user.FirstOrDefault(x => x.Username == username);
                if (hasUser != null)
                {
                    if (!hasUser.IsActive)
                    {
                        result.LoginMessage = "Account is not activate, please contact administrator";
                    }
                    else
                    {
                        result.LoginMessage = "Incorrect username or password, please try again";
                    }
                }
                else
                {
                    result.LoginMessage = "Username not found";
                }
                return result;
            }

        }

        /// <summary>
        /// Works like GetUser, but matches on Email and uses slightly different messages.
        /// </summary>
        public UserLoginModel GetUserByEmail(string email, string password)
        {
            var cipherText = UtilitiesHelper.Encrypt(password);
            var user = db.a_user.FirstOrDefault(x => x.Email == email && x.Password == cipherText && x.IsActive == true);
            if (user != null)
            {
                var result = new UserLoginModel
                {
                    User = user,
                    HasUser = true,
                    PasswordCorrect = true,
                    SuccessLogin = true
                };
                return result;
            }
            else
            {
                var result = new UserLoginModel();
                var hasUser = db.a_user.FirstOrDefault(x => x.Email == email);
                if (hasUser != null)
                {
                    if (!hasUser.IsActive)
                    {
                        result.LoginMessage = "Account is not activate, please contact administrator";
                    }
                    else
                    {
                        result.LoginMessage = "Incorrect login password, please try again";
                    }
                }
                else
                {
                    result.LoginMessage = "Username not found!";
                }
                return result;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id, and also for a null id, which matches no
        /// row.
        /// </summary>
        public a_user IsValidUserInformation(int? id)
        {
            return GetUserById(id);
        }

        public int GetUserId()
        {
            // When no user was attached to the request, the cast yields null and reading UserId
            // throws NullReferenceException; the other accessor methods share this rule.
            var user = (a_user)_context.HttpContext.Items["User"];

            return user.UserId;
        }

        public string GetUsername()
        {
            var user = (a_user)_context.HttpContext.Items["User"];

            return user.Username;
        }

        public a_company GetUserCompany()
        {
            var user = (a_user)_context.HttpContext.Items["User"];

            // Find returns null when no company has that id.
            var companyInfo = db.a_company.Find(GetUserCompanyId());

            return companyInfo;

        }

        public int GetUserCompanyId()
        {
            var user = (a_user)_context.HttpContext.Items["User"];

            // Reaches the company through warehouse, entity and entity group, so every link in
            // that chain must be present.
            return user.a_warehouse.a_entity.a_entity_group.CompanyId;
        }

        public int GetUserWarehouseId()
        {
            var user = (a_user)_context.HttpContext.Items["User"];


            return user.WarehouseId;
        }

        //helper methods

        private a_user GetUserById(int? id)
        {
            var user = db.a_user.FirstOrDefault(x => x.UserId == id);

            if (user == null)
                throw new KeyNotFoundException("User not found");

            return user;
        }

        public bool CheckIAT(int userId, DateTime issuedTime)
        {
            bool result = false;
            // Only the first session row found for the user is compared.
            var currentActiveUser = db.a_user_session.FirstOrDefault(x => x.UserId == userId);
            if (currentActiveUser != null)
            {
                // A session time earlier than or equal to the token's issue time accepts the
                // token; no session row at all rejects it.
                if (currentActiveUser.TokenIssuedTime <= issuedTime)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }

            }
            return result;
        }
    }
}
