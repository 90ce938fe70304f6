/*
 * Wraps a list of a_user_group rows with a Success flag and a Message; the constructor builds that
 * list empty so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserGroup
    {
        public JsonIncomingUserGroup()
        {
            UserGroups = new List<a_user_group>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_group> UserGroups { get; set; }
    }
}
