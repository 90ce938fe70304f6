/*
 * Pairs a Success flag and a Message with a list of a_system_layout rows; the constructor creates
 * that list empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingSystemLayout
    {
        public JsonIncomingSystemLayout()
        {
            SystemLayouts = new List<a_system_layout>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_system_layout> SystemLayouts { get; set; }
    }
}
