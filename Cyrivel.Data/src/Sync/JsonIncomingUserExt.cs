/*
 * Holds a Success flag, a Message and a list of a_user_ext rows, which the constructor creates
 * empty rather than leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserExt
    {
        public JsonIncomingUserExt()
        {
            UserExts = new List<a_user_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_ext> UserExts { get; set; }
    }
}
