/*
 * Pairs a Success flag and a Message with a list of a_user rows; the constructor sets that list
 * empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUser
    {
        public JsonIncomingUser()
        {
            Users = new List<a_user>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user> Users { get; set; }
    }
}
