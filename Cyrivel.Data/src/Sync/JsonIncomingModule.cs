/*
 * Carries Success, Message and a list of a_module records. The constructor gives Modules an empty
 * list so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingModule
    {
        public JsonIncomingModule()
        {
            Modules = new List<a_module>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_module> Modules { get; set; }
    }
}
