/*
 * Carries a Success flag, a Message and a list of a_user_session rows; the constructor starts that
 * list empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserSession
    {
        public JsonIncomingUserSession()
        {
            UserSessions = new List<a_user_session>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_session> UserSessions { get; set; }
    }
}
