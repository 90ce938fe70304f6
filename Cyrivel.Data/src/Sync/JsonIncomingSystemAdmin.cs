/*
 * Holds a Success flag, a Message and a list of a_system_admin rows, which the constructor sets
 * empty so a new instance is non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingSystemAdmin
    {
        public JsonIncomingSystemAdmin()
        {
            SystemAdmins = new List<a_system_admin>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_system_admin> SystemAdmins { get; set; }
    }
}
