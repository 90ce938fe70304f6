/*
 * Declares issuing a token model for an a_user and validating a token string into a nullable int.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Cyrivel.Api.Models;
using Cyrivel.Data.Model;

namespace Cyrivel.Api.Services
{
    public interface IJwtService
    {
        TokenModel GenerateToken(a_user user);
        int? ValidateToken(string token);
    }
}
