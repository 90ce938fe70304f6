/*
 * Envelope pairing a success flag and message with a j_user_group_assign list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserGroupAssign
    {
        public JsonSyncUserGroupAssign()
        {
            UserGrpAssigns = new List<j_user_group_assign>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_group_assign> UserGrpAssigns { get; set; }
    }
}
