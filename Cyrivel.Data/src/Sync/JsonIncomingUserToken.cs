/*
 * Wraps a list of a_user_token rows with a Success flag and a Message; the constructor sets the
 * list empty so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserToken
    {
        public JsonIncomingUserToken()
        {
            UserTokens = new List<a_user_token>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_token> UserTokens { get; set; }
    }
}
