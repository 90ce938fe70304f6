/*
 * Declares user lookup by id, by username or email with a password, accessors for the current
 * user's id, name, company and warehouse, and an issued-at check.
 */
using System;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;

namespace Cyrivel.Api.Services
{
    public interface IUserService
    {
        a_user IsValidUserInformation(int? id);
        UserLoginModel GetUser(string username, string password);

        UserLoginModel GetUserByEmail(string email, string password);

        int GetUserId();

        string GetUsername();

        int GetUserCompanyId();

        int GetUserWarehouseId();

        a_company GetUserCompany();

        bool CheckIAT(int userId, DateTime issuedDate);
    }
}
