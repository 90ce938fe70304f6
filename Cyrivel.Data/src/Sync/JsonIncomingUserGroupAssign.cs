/*
 * Holds a Success flag, a Message and a UserGrpAssigns list of a_user_group_assign rows; the
 * constructor sets the list empty so it is never null at first.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserGroupAssign
    {
        public JsonIncomingUserGroupAssign()
        {
            UserGrpAssigns = new List<a_user_group_assign>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_group_assign> UserGrpAssigns { get; set; }
    }
}
