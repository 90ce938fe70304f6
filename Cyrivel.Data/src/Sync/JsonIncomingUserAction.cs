/*
 * Carries a Success flag, a Message and a list of a_user_action rows; the constructor starts the
 * list empty so it begins non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserAction
    {
        public JsonIncomingUserAction()
        {
            UserActions = new List<a_user_action>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_action> UserActions { get; set; }
    }
}
