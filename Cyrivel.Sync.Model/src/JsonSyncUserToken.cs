/*
 * Envelope pairing a success flag and message with a j_user_token list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserToken
    {
        public JsonSyncUserToken()
        {
            UserTokens = new List<j_user_token>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_token> UserTokens { get; set; }
    }
}
