/*
 * Envelope pairing a success flag and message with a j_user_ext list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserExt
    {
        public JsonSyncUserExt()
        {
            UserExts = new List<j_user_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_ext> UserExts { get; set; }
    }
}
