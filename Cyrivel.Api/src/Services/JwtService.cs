/*
 * Issues and checks HMAC-SHA256 signed JWTs using the JWT:SecretKey configuration value. A token
 * carries the user id, an IAT claim holding the local issue time as text, and the username, and it
 * expires after seven days. Validation checks the signature and lifetime, then asks
 * IUserService.CheckIAT whether that issue time is still accepted for the user's session. Both
 * methods must see the same key and the same culture, because the IAT text is written with
 * ToString and read back with DateTime.Parse.
 */
using Cyrivel.Api.Models;
using Cyrivel.Data.Model;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using T = System.Threading.Tasks;

namespace Cyrivel.Api.Services
{
    public class JwtService : IJwtService
    {
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly IUserService _userService;

        public JwtService(Microsoft.Extensions.Configuration.IConfiguration configuration, IUserService userService)
        {
            _configuration = configuration;
            _userService = userService;
        }

        public TokenModel GenerateToken(a_user user)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // A missing configuration value makes GetBytes throw ArgumentNullException.
            var key = Encoding.ASCII.GetBytes(_configuration["JWT:SecretKey"]);

            // The default format drops fractional seconds, so an issue time of 10:15:30.742 is
            // stored as 10:15:30. The same text is parsed back into GeneratedDate so that it
            // matches the claim exactly.
            var stringTime  = DateTime.Now.ToString();
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new Claim[]
                {
                    new Claim("id", user.UserId.ToString()),
                    new Claim("IAT", stringTime),
                    new Claim("Name", user.Username.ToString())
                }),
                Expires = DateTime.UtcNow.AddDays(7),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);

            // ValidTill is the token's UTC expiry seven days out, while GeneratedDate is local
            // time, so the two are in different time zones.
            var tokenModel = new TokenModel()
            {
                Token = tokenHandler.WriteToken(token),
                ValidTill = token.ValidTo,
                GeneratedDate = DateTime.Parse(stringTime)
            };

            return tokenModel;
        }

        public int? ValidateToken(string token)
        {
            // A null token returns null before the configuration is read.
            if (token == null)
                return null;
            var tokenHandler = new JwtSecurityTokenHandler();
            var key = Encoding.ASCII.GetBytes(_configuration["JWT:SecretKey"]);

            try
            {
                // Lifetime is checked here as well, and with zero clock skew a token fails the
                // moment it expires. Issuer and audience are not checked; any failure throws and
                // is caught below.
                tokenHandler.ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ClockSkew = TimeSpan.Zero
                }, out SecurityToken validatedToken);

                var jwtToken = (JwtSecurityToken)validatedToken;
                // A missing id or IAT claim makes First throw, and a malformed value makes Parse
                // throw; both end in the catch and yield null.
                var userId = int.Parse(jwtToken.Claims.First(x => x.Type == "id").Value);
                var issuedDate = DateTime.Parse(jwtToken.Claims.First(x => x.Type == "IAT").Value);
                // For example, a session time of 10:00:05 rejects a token issued at 10:00:04 and
                // accepts one issued at 10:00:05 or later.
                var checkIAT = _userService.CheckIAT(userId, issuedDate);
                if (!checkIAT)
                {
                    return null;
                }

                return userId;
            }
            catch
            {
                // Every failure, whatever its cause, is reported the same way as an invalid token.
                return null;
            }
        }
    }
}
