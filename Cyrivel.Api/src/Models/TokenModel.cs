/*
 * Carries an issued token string together with its expiry and generation times.
 */
using System;

namespace Cyrivel.Api.Models
{
    public class TokenModel
    {
        public string Token { get; set; }
        public DateTime ValidTill { get; set; }
        public DateTime GeneratedDate { get; set; }
    }
}
